/*
 * Holds a magnetic card number with its owner Pessoa and a discount or surcharge percentage.
 * Equality and hash code are computed by reflection from the simple values only.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class CartaoMagnetico
	{
		#region Members

		public virtual Int32 Id
		{ get; set; }

		public virtual Pessoa Pessoa
		{ get; set; }

		public virtual String NumeroCartao
		{ get; set; }

		public virtual double PercentualDescontoAcrescimo
		{ get; set; }

		#endregion

		#region Equals / GetHashCode

		public override Boolean Equals(object obj)
		{
			#region Igualdade baseando em todas as propriedades usando Reflectioon
			if (this == obj)
				return true;

			if (obj == null || obj.GetType() != this.GetType())
				return false;

			PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

			// Id, NumeroCartao and PercentualDescontoAcrescimo are compared. The Pessoa reference
			// is not primitive, so two cards with different owners but the same values are equal.
			foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
			{
				object thisValue = prop.GetValue(this, null);
				object thatValue = prop.GetValue(obj, null);

				// Two null card numbers count as equal, and a null against a value does not.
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

		public override Int32 GetHashCode()
		{
			#region HashCode baseando em todas as propriedades usando Reflectioon
			PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			// The properties are sorted by name, so the formatted string always lists Id,
			// NumeroCartao and then PercentualDescontoAcrescimo.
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

			// A null NumeroCartao is formatted as empty text before hashing.
			int hc = string.Format(results, objs).GetHashCode();

			return hc;
			#endregion
		}
		#endregion
	}
}
