/*
 * Holds a cash deposit that extends MovimentoCaixa with one int. Equality and hashing use
 * reflection over HashCodePAFECF and every inherited public property of primitive, string,
 * DateTime or TimeSpan type, because GetProperties returns inherited public members as well.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data
{
    public class Suprimento : MovimentoCaixa
    {
        public virtual int HashCodePAFECF { get; set; }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			// The exact runtime type must match, so a Suprimento never equals an instance of
			// another MovimentoCaixa subclass.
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
			// Inherited qualifying properties are sorted by name together with HashCodePAFECF. The
			// text therefore depends on the base class's property names as well.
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
