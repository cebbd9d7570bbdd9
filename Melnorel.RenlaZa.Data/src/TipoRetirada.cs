/*
 * Holds a cash withdrawal type with a full and a short description. Equality and hashing use
 * reflection over Id, Descricao and DescricaoAbreviada, so instances with the same values are
 * equal and hash alike.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TipoRetirada
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string DescricaoAbreviada { get; set; }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			// The exact runtime type must match, so an instance of a subclass is never equal to
			// this one.
			if ((obj == null) || (obj.GetType() != GetType()))
				return false;
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo p in (from p in properties.Cast<PropertyInfo>()
										where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
										select p))
			{
				object val1 = p.GetValue(this, null);
				object val2 = p.GetValue(obj, null);

				// Two nulls match, and a null against a value is a mismatch.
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
				// Names sort as Descricao, DescricaoAbreviada, Id. Descricao "A", a null
				// abbreviation and Id 3 yield "A||3|". A null and an empty abbreviation give the
				// same text, although Equals tells them apart.
				identifierPattern += "{" + indexProp + "}" + "|";
				objs[indexProp] = prop.GetValue(this, null);

				indexProp++;
			}

			return string.Format(identifierPattern, objs).GetHashCode();
		}

	}
}
