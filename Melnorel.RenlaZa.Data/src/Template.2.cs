/*
 * Stores an Id, a Pessoa reference and three byte arrays, and compares instances by value through
 * reflection; only properties of primitive, string, DateTime or TimeSpan type are used, so Id is
 * the only value compared or hashed.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Template
	{
		#region Propriedades

		public virtual int Id { get; set; }

		public virtual Pessoa Pessoa { get; set; }

		/// <summary>
		/// byte[] is not among the compared types, so Template1 to Template3 never affect Equals or
		/// GetHashCode.
		/// </summary>
		public virtual byte[] Template1 { get; set; }

		public virtual byte[] Template2 { get; set; }

		public virtual byte[] Template3 { get; set; }		

		#endregion

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			// An instance of any other runtime type, subclasses included, is never equal.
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

			// With Id as the single property the format string is "{0}|", so Id 7 hashes the
			// string "7|".
			return string.Format(mascara, ps).GetHashCode();
		}
	}
}
