/*
 * Holds a timestamp, texts, optional numbers and two references, and compares instances by value:
 * Equals and GetHashCode reflect over the public properties whose type is primitive, string,
 * DateTime or TimeSpan.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TrilhaAuditoria
	{
		#region Propriedades

		public virtual int Id { get; set; }
        public virtual DateTime DataHora { get; set; }
        public virtual string Login { get; set; }
        public virtual string Papel { get; set; }
        public virtual string SerialHD { get; set; }
        public virtual string Operacao { get; set; }
        /// <summary>
        /// A nullable type such as DateTime? or int? is neither primitive nor one of the listed
        /// types, so DataMovimento, FuncionarioAutorizador, Turno and PK1 to PK4 are left out of
        /// Equals and GetHashCode.
        /// </summary>
        public virtual DateTime? DataMovimento { get; set; }
        public virtual int? FuncionarioAutorizador { get; set; }
        public virtual int? Turno { get; set; }
        public virtual int? PK1 { get; set; }
        public virtual int? PK2 { get; set; }
        public virtual int? PK3 { get; set; }
        public virtual int? PK4 { get; set; }
        public virtual string Historico { get; set; }
        /// <summary>
        /// The PermissaoAcesso and PDV references are skipped too, leaving Id, DataHora, Login,
        /// Papel, SerialHD, Operacao and Historico as the compared set.
        /// </summary>
        public virtual PermissaoAcesso PermissaoAcesso { get; set; }
        public virtual PDV PDV { get; set; }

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

				// Two nulls keep the loop going; a single null makes the records unequal.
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

			// DataHora enters the hashed string in the current culture's default text form, and
			// null strings become empty slots between the bars.
			return string.Format(mascara, ps).GetHashCode();
		}
	}
}
