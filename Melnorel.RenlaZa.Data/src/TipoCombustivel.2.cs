/*
 * Holds mapped descriptive and flag values plus a derived unit label, and compares instances by
 * value: Equals and GetHashCode reflect over every public property of primitive, string, DateTime
 * or TimeSpan type, which here is all ten, the computed SiglaUnidadeMedida included.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	public class TipoCombustivel
	{
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual string Descricao { get; set; }
		public virtual string Codinome { get; set; }
		public virtual int Ordem { get; set; }
		public virtual Int32 UnidadeMedida { get; set; }
		public virtual bool LMC { get; set; }
		public virtual bool Combustivel { get; set; }
		public virtual string CodigoDOS { get; set; }
		public virtual Int32 HashCodePAFECF { get; set; }

		/// <summary>
		/// Only UnidadeMedida 2 yields "M3"; every other value, 0 included, yields "LT". As a
		/// public string, this read-only label is also compared and hashed, though it adds nothing
		/// beyond UnidadeMedida.
		/// </summary>
		public virtual String SiglaUnidadeMedida { get { return UnidadeMedida != 2 ? "LT" : "M3"; } }

		#endregion

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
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

				// Both null lets the loop continue; one null alone returns false.
				if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Sorting by name fixes the slot order; bool values appear as True or False in the
			// hashed string.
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

			return string.Format(mascara, ps).GetHashCode();
		}

	}
}
