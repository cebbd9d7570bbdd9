/*
 * Holds a cheque return reason as an Id and a Descricao. Equality and hash code are computed by
 * reflection from those two values.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class Alineas
	{
		#region Members

		public virtual Int32 Id
		{ get; set; }

		public virtual String Descricao
		{ get; set; }

		#endregion

		#region Equals / GetHashCode

		public override bool Equals(object obj)
		{
			#region Igualdade baseando em todas as propriedades usando Reflectioon
			// A reference match is equal at once. Otherwise the types must match exactly, and then
			// each string and primitive property is compared, with two nulls counting as equal.
			if (this == obj)
				return true;

			if (obj == null || obj.GetType() != this.GetType())
				return false;

			PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

			foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				object thisValue = prop.GetValue(this, null);
				object thatValue = prop.GetValue(obj, null);

				if (thisValue != null && thatValue != null)
				{
					if (!thisValue.Equals(thatValue))
						return false;
				}
				else if (!(thisValue == null && thatValue == null) && (thisValue != null || thatValue != null))
					return false;
			}
			#endregion

			return true;
		}

		public override int GetHashCode()
		{
			#region HashCode baseando em todas as propriedades usando Reflectioon
			PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// Properties are sorted by name so that the formatted string has a stable layout.
			// Descricao sorts before Id.
			var filtered = from p in props.Cast<PropertyInfo>()
						   where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
						   orderby p.Name
						   select p;

			String results = String.Empty;
			Object[] objs = new Object[filtered.Count()];

			int i = 0;

			foreach (PropertyInfo prop in filtered)
			{
				results += "{" + i + "}|";
				objs[i] = prop.GetValue(this, null);
				i++;
			}

			// With Id 7 and Descricao "X" the formatted string is "X|7|". A null Descricao gives
			// "|7|" instead.
			int hc = String.Format(results, objs).GetHashCode();

			return hc;
			#endregion
		}
		#endregion
	}
}
