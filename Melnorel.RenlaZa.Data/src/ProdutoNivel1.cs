/*
 * Holds a top-level product group with virtual properties and gives it value equality through
 * reflection. Equals and GetHashCode consider only public instance properties whose type is
 * primitive, string, DateTime or TimeSpan. Two instances with the same runtime type and matching
 * values in those properties compare equal and produce the same hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data
{
    public class ProdutoNivel1
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual bool Lubrificante { get; set; }
        public virtual bool AditivoReagente { get; set; }
        public virtual string Tipo { get; set; }
        /// <summary>
        /// Nullable ints are not primitive types, so Equals and GetHashCode skip these three codes,
        /// and the Coberturas set below is skipped too.
        /// </summary>
        public virtual int? CodigoTicketTefDedicado { get; set; }
        public virtual int? CodigoTicketTefDiscado { get; set; }
        public virtual int? CodigoValeCard { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ProdutoNivel1Cobertura> Coberturas { get; set; }
        public virtual double FatorConversaoPontos { get; set; }
        public virtual string CodigoFidelidadeDotz { get; set; }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if ((obj == null) || (obj.GetType() != GetType()))
				return false;
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// The filter keeps Id, Descricao, Lubrificante, AditivoReagente, Tipo,
			// FatorConversaoPontos and CodigoFidelidadeDotz. A null on one side and a value on the
			// other is a mismatch, while two nulls match.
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
				// The seven properties are sorted by name, so the pattern grows to
				// "{0}|{1}|…|{6}|". With AditivoReagente false and CodigoFidelidadeDotz null, the
				// text starts "False||", because a null argument formats as empty.
				identifierPattern += "{" + indexProp + "}" + "|";
				objs[indexProp] = prop.GetValue(this, null);

				indexProp++;
			}

			return string.Format(identifierPattern, objs).GetHashCode();
		}
    }
}
