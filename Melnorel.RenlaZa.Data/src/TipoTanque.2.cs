/*
 * Holds a capacity with a fallback view of it and compares instances by value; Equals and
 * GetHashCode reflect over the public primitive, string, DateTime or TimeSpan properties, here Id,
 * Descricao, Capacidade and the computed CapacidadeTratada.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class TipoTanque
	{
		#region Propriedades

		public virtual int Id { get; set; }

		public virtual string Descricao { get; set; }

		public virtual double Capacidade { get; set; }

		/// <summary>
		/// A Capacidade of zero or below gives 15000, so 0 and -5 both read as 15000, while 20000
		/// stays 20000.
		/// </summary>
		public virtual double CapacidadeTratada => Capacidade > 0 ? Capacidade : 15000;

		#endregion

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			// Requires the same runtime type; a subclass instance is never equal.
			if (obj == null || obj.GetType() != GetType()) return false;

			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).ToArray();

			foreach (PropertyInfo p in properties)
			{
				object valor1 = p.GetValue(this, null);
				object valor2 = p.GetValue(obj, null);

				if (valor1 != null && valor2 != null)
				{
					if (valor1.Equals(valor2))
						continue;

					return false;
				}

				if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name).ToArray();

			string mascara = string.Empty;
			object[] ps = new object[properties.Count()];
			int i = 0;

			foreach (PropertyInfo p in properties)
			{
				mascara += "{" + i + "}|";
				ps[i] = p.GetValue(this, null);
				i++;
			}

			// Values are placed in name order, Capacidade, CapacidadeTratada, Descricao, Id, each
			// followed by a bar, before the string is hashed.
			return string.Format(mascara, ps).GetHashCode();
		}
	}
}
