/*
 * Holds a second-level product group under a ProdutoNivel1, with sale restrictions and accounting
 * ids. Equality is by value through reflection over its own primitive and string properties, and
 * GetHashCode hashes a text built from the same properties, so equal instances hash alike.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ProdutoNivel2
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        /// <summary>
        /// Reference properties such as ProdutoNivel1 and FilaImpressao are not compared, and
        /// neither are the nullable ids below. Two instances that differ only in these still
        /// compare equal.
        /// </summary>
        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }
        public virtual bool ExigirLeituraCodigoBarrasNaVenda { get; set; }
        public virtual bool BloquearVendaComCartaoCredito { get; set; }
        public virtual bool BloquearVendaComCartaoDebito { get; set; }
        public virtual bool BloquearVendaComCartaoParcelado { get; set; }
        public virtual FilaImpressao FilaImpressao { get; set; }
        public virtual int? IdContaContabilCreditoRevenda { get; set; }
        public virtual int? IdContaContabilCreditoConsumo { get; set; }
        public virtual int? IdContaContabilCreditoAtivo { get; set; }
        public virtual int? IdContaContabilCreditoCestaBasica { get; set; }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			// Only the exact runtime type passes this check, so an instance of a subclass is never
			// equal to this one.
			if ((obj == null) || (obj.GetType() != GetType()))
				return false;
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// Compares Id, Descricao and the four bool flags, and returns false at the first
			// mismatch.
			foreach (PropertyInfo p in (from p in properties.Cast<PropertyInfo>()
										where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
										select p))
			{
				object val1 = p.GetValue(this, null);
				object val2 = p.GetValue(obj, null);

				if (val1 != null && val2 != null)
				{
					if (!val1.Equals(val2))
						return false;
				}
				else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
					return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			var fields = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
						 where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
						 orderby p.Name
						 select p;

			string identifierPattern = string.Empty;

			object[] objs = new object[fields.Count()];

			int indexProp = 0;
			foreach (var prop in fields)
			{
				// The six properties are sorted by name: the three Bloquear flags, Descricao,
				// ExigirLeituraCodigoBarrasNaVenda, Id. With all flags false, Descricao "X" and Id
				// 2, the text is "False|False|False|X|False|2|".
				identifierPattern += "{" + indexProp + "}" + "|";
				objs[indexProp] = prop.GetValue(this, null);

				indexProp++;
			}

			return string.Format(identifierPattern, objs).GetHashCode();
		}
    }
}
