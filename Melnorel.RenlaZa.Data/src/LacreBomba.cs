/*
 * Record of a pump seal with its number and the date and shift when it was applied. Equality and
 * hashing use reflection over the simple-typed properties only.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data {
	public class LacreBomba {
		#region Propriedades

		public virtual int Id { get; set; }
		/// <summary>
		/// Bomba is an entity reference, so the reflective Equals and GetHashCode skip it. Two
		/// seals that differ only in pump compare equal.
		/// </summary>
		public virtual Bomba Bomba { get; set; }
		public virtual string Numero { get; set; }
		public virtual DateTime DataAplicacao { get; set; }
		public virtual int TurnoAplicacao { get; set; }

		#endregion

		public override bool Equals (object obj) {
			if (this == obj)
				return true;

			if (obj == null || obj.GetType () != GetType ())
				return false;

			var propriedades = GetType ().GetProperties ().Cast<PropertyInfo> ().Where (p => p.PropertyType.IsPrimitive || new Type[] { typeof (string), typeof (DateTime), typeof (TimeSpan) }.Contains (p.PropertyType));

			foreach (var propriedade in propriedades) {
				var valorInstancia = propriedade.GetValue (this, null);
				var valorObj = propriedade.GetValue (obj, null);

				if (valorInstancia != null) {
					if (!valorInstancia.Equals(valorObj))
						return false;
				} else if (valorInstancia == null && valorObj != null || valorInstancia != null && valorObj == null)
					return false;
			}

			return true;
		}

		public override int GetHashCode () {
			// Sorted by name, the properties are DataAplicacao, Id, Numero and TurnoAplicacao,
			// giving the format "{0}|{1}|{2}|{3}|". A null Numero formats as empty text.
			var propriedades = GetType ().GetProperties ().Cast<PropertyInfo> ().Where (p => p.PropertyType.IsPrimitive || new Type[] { typeof (string), typeof (DateTime), typeof (TimeSpan) }.Contains (p.PropertyType)).OrderBy (p => p.Name);
			var format = string.Empty;
			var args = new object[propriedades.Count ()];

			var invariavel = 0;
			foreach (var propriedade in propriedades) {
				format += "{" + invariavel.ToString () + "}" + "|";
				args [invariavel] = propriedade.GetValue (this, null);

				invariavel++;
			}
				
			return string.Format (format, args).GetHashCode();
		}
	}
}
