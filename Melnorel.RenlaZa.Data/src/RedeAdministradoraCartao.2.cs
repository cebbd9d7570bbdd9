/*
 * Describes a card network by Id and description, shows the description as its text, and compares
 * and hashes instances by those two properties through reflection.
 */
namespace Melnorel.RenlaZa.Data
{
	using System;
	using System.Linq;
	using System.Reflection;

	/// <summary>
	/// Descrição das redes administradoras de cartões.
	/// </summary>
	public class RedeAdministradoraCartao
	{

		/// <summary>
		/// Id da rede administradora de cartão.
		/// </summary>
		public virtual int Id
		{
			get;
			set;
		}

		/// <summary>
		/// Nome da rede administradora de cartão, exemplo, Mastercard, Visa, American express.
		/// </summary>
		public virtual string Descricao
		{
			get;
			set;
		}

		/// <summary>
		/// Returns Descricao unchanged, so an instance without a description yields null.
		/// </summary>
		public override string ToString()
		{
			return Descricao;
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
			// Both Id and Descricao pass the filter. Two instances are equal only when both match,
			// and a null Descricao matches only another null.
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

		/// <summary>
		/// Hashes the formatted values of Id and Descricao, so it agrees with Equals.
		/// </summary>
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
			// Properties sort as Descricao then Id. Descricao "Visa" with Id 3 formats as
			// "Visa|3|" before hashing.
			return string.Format(formatter, campos).GetHashCode();
		}
	}
}
