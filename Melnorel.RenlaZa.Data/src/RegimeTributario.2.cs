/*
 * Records a tax regime for a year, keeping the regime enum together with an Int16 twin of it.
 * Instances are compared and hashed through reflection over their scalar properties.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class RegimeTributario
	{
		public virtual int Id
		{
			get;
			set;
		}

		public virtual int Ano
		{
			get;
			set;
		}

		public virtual RegimesTributarios TipoRegimeTributario
		{
			get;
			set;
		}

		/// <summary>
		/// Both accessors go through TipoRegimeTributario. The setter accepts any short without
		/// checking that it names a RegimesTributarios member.
		/// </summary>
		public virtual Int16 TipoRegimeTributarioNumerico
		{
			get
			{
				return (Int16)TipoRegimeTributario;
			}
			set
			{
				TipoRegimeTributario = (RegimesTributarios)value;
			}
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
			// Id, Ano and TipoRegimeTributarioNumerico are compared. The enum property is skipped
			// because enums are not primitive, but its value is still covered through the twin.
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
			// Sorted names give the order Ano, Id, TipoRegimeTributarioNumerico. Ano 7, Id 5 and
			// twin 1 format as "7|5|1|".
			return string.Format(formatter, campos).GetHashCode();
		}

	}
}
