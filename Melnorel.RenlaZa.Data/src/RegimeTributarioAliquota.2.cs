/*
 * Keeps PIS and COFINS rates for a period, and compares and hashes instances by Id, Periodo and
 * both rates through reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class RegimeTributarioAliquota
	{
		public virtual int Id
		{
			get;
			set;
		}

		public virtual DateTime Periodo
		{
			get;
			set;
		}

		public virtual Double AliquotaPIS
		{
			get;
			set;
		}
		
		public virtual Double AliquotaCOFINS
		{
			get;
			set;
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}
			if (obj == null || obj.GetType() != this.GetType())
			{
				return false;
			}
			var objType = this.GetType();
			// Double and DateTime pass the filter, so all four properties are compared.
			// Double.Equals compares rates exactly: 0.1 + 0.2 does not equal 0.3, while two NaN
			// rates count as equal.
			foreach (var prop in objType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
			{
				var val1 = prop.GetValue(this, null);
				var val2 = prop.GetValue(obj, null);
				if (val1 != null && val2 != null)
				{
					if (!val1.Equals(val2))
					{
						return false;
					}
				}
				else if (val1 == null && val2 != null || val1 != null && val2 == null)
				{
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			var type = this.GetType();
			var propriedades = type
				.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
				.OrderBy(x => x.Name);

			var formatter = string.Empty;
			var campos = new object[propriedades.Count()];
			var count = 0;
			foreach (var val in propriedades)
			{
				formatter += string.Format("{{{0}}}|", count);
				campos[count] = val.GetValue(this, null);
				count++;
			}
			// Slot order is AliquotaCOFINS, AliquotaPIS, Id, Periodo. The doubles and the date are
			// formatted with the current culture before the string is hashed.
			return string.Format(formatter, campos).GetHashCode();
		}

	}
}
