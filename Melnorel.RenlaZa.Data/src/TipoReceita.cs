/*
 * Holds a revenue type with an accounting-result code and a subtype enum. Equality and hashing use
 * reflection over its public properties of primitive, string, DateTime or TimeSpan type, and this
 * includes the derived SubtipoNumerico and GerarResultadoOperacionalFormatado. Both methods
 * therefore run those getters.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class TipoReceita
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string GerarResultadoOperacional { get; set; }
        public virtual bool IntegracaoContabil { get; set; }
        public virtual bool PermitirLancamentoNoCaixa { get; set; }
        public virtual SubtipoReceita Subtipo { get; set; }
        /// <summary>
        /// Short mirror of Subtipo. Casting back to the enum does not check that the value is
        /// defined. Because short is primitive and the enum is not, this property is how Subtipo
        /// takes part in Equals and GetHashCode.
        /// </summary>
        public virtual short SubtipoNumerico
        {
            get { return (short)Subtipo; }
            set { Subtipo = (SubtipoReceita)value; }
        }
        /// <summary>
        /// Maps "S", "N" and "E" to their labels and any other code to an empty string. It calls
        /// Equals on each code, so a null GerarResultadoOperacional also yields an empty string.
        /// Equals and GetHashCode also read this getter.
        /// </summary>
        public virtual string GerarResultadoOperacionalFormatado
        {
            get
            {
                string retorno = string.Empty;
                if("S".Equals(GerarResultadoOperacional))
                    retorno = "GERA RESULTADO OPERACIONAL";
                else if("N".Equals(GerarResultadoOperacional))
                    retorno = "NÃO GERA RESULTADO OPERACIONAL";
                else if ("E".Equals(GerarResultadoOperacional))
                    retorno = "GERA RESULTADO NÃO OPERACIONAL";
                return retorno;
            }
        }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if ((obj == null) || (obj.GetType() != GetType()))
				return false;
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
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
			// The sorted names place Descricao first and SubtipoNumerico last. For example, Id 1
			// with code "S" yields a text holding "S", its label and the subtype number, each
			// followed by "|".
			var fields = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
						 where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
						 orderby p.Name
						 select p;

			string identifierPattern = string.Empty;

			object[] objs = new object[fields.Count()];

			int indexProp = 0;
			foreach (var prop in fields)
			{
				identifierPattern += "{" + indexProp + "}" + "|";
				objs[indexProp] = prop.GetValue(this, null);

				indexProp++;
			}

			return string.Format(identifierPattern, objs).GetHashCode();
		}

	}
}
