/*
 * Record with a product, type, points, validity start and end and a business field. Equality and
 * hashing compare every property by reflection, because all of them are primitive, string or
 * DateTime.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data {
	public class Kmv {
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual int Empresa_Id { get; set; }
		public virtual string Produto { get; set; }
		public virtual int Tipo { get; set; }
		public virtual int Pontos { get; set; }
		public virtual DateTime Vigencia_Ini { get; set; }
		public virtual DateTime Vigencia_Fim { get; set; }
		public virtual string Negocio { get; set; }

		#endregion

		/// <summary>
		/// Id is among the compared properties, so two rows with identical data but different Ids
		/// are not equal. Two unsaved instances with identical fields are equal.
		/// </summary>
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
			// Sorted by name, the order is Empresa_Id, Id, Negocio, Pontos, Produto, Tipo,
			// Vigencia_Fim, Vigencia_Ini. That gives the format
			// "{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|", and its string hash is returned.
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
