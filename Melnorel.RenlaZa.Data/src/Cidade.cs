/*
 * Holds a city with Id, Codigo, Nome, UF and a Pais reference. Equality and hash code are computed
 * by reflection from the simple values only.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class Cidade
	{
		#region Members

		public virtual Int32 Id
		{ get; set; }

		public virtual Int32 Codigo
		{ get; set; }

		public virtual String Nome
		{ get; set; }

		public virtual String UF
		{ get; set; }
		public virtual Pais Pais
		{ get; set; }

		#endregion

		#region Equals / GetHashCode

		public override bool Equals(object obj)
		{
			#region Igualdade baseando em todas as propriedades usando Reflectioon
			if (this == obj)
				return true;

			if (obj == null || obj.GetType() != this.GetType())
				return false;

			PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

			// Id, Codigo, Nome and UF are compared. Pais is an entity reference and is skipped, so
			// two cities that differ only in country are equal.
			foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				object thisValue = prop.GetValue(this, null);
				object thatValue = prop.GetValue(obj, null);

				// Two nulls, such as two missing UF values, count as equal. A null on only one
				// side makes the cities unequal.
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
			// Sorting by name gives the fixed order Codigo, Id, Nome, UF in the formatted string.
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

			// With Codigo 10, Id 1, Nome "A" and UF "B", the formatted string is "10|1|A|B|", and
			// that string is what gets hashed.
			int hc = String.Format(results, objs).GetHashCode();

			return hc;
			#endregion
		}
		#endregion
	}
}
