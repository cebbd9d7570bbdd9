/*
 * Compares instances by value: Equals and GetHashCode use reflection to pick the public properties
 * of primitive, string, DateTime or TimeSpan type, here Id, TipoTelefone, NumeroTelefone and
 * Observacao, so the Pessoa reference plays no part in either.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Telefone
	{
		#region Propriedades

		public virtual int Id { get; set; }

		public virtual int TipoTelefone { get; set; }

		public virtual string NumeroTelefone { get; set; }

		public virtual string Observacao { get; set; }

		public virtual Pessoa Pessoa { get; set; }

		#endregion

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			// Requires the exact same runtime type, so an instance of a subclass is never equal to
			// this one.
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

				// Two nulls pass this check and the loop goes on; exactly one null makes the
				// objects unequal.
				if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Sorting by name fixes the slot order: Id 5, NumeroTelefone "123", Observacao null
			// and TipoTelefone 1 format to "5|123||1|", with the null becoming an empty slot.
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
