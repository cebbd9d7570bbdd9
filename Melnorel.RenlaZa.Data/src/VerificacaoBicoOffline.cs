/*
 * Records one period in which a pump nozzle lost communication. It holds when the nozzle went
 * offline and at what Encerrante value, when it came back and at what value, the
 * QtdAfericoesPeriodo count, the communication status, and whether the remaining balance was
 * handled. Equality and hashing work by reflection over the simple-typed properties, as in the
 * other entities.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data {
	public class VerificacaoBicoOffline {
		public virtual int Id { get; set; }
		public virtual Bico Bico { get; set; }
		public virtual DateTime DataHoraPerdaComunicacao { get; set; }
		public virtual double EncerranteMomentoPerdaComunicacao { get; set; }
		public virtual DateTime DataHoraRetornoComunicacao { get; set; }
		public virtual double EncerranteMomentoRetornoComunicacao { get; set; }
		public virtual short QtdAfericoesPeriodo { get; set; }
		public virtual Enum.TiposStatusComunicacaoBico StatusComunicacaoBico { get; set; }
		/// <summary>
		/// Gives a short-typed view of the enum status. The cast does no range check, so any short
		/// value is accepted and stored even if no enum member has it.
		/// </summary>
		public virtual short StatusComunicacaoBicoNumerico {
			get {
				return (short)StatusComunicacaoBico;
			}
			set {
				StatusComunicacaoBico = (Enum.TiposStatusComunicacaoBico)value;
			}
		}
		public virtual bool TratamentoSaldoRemanescenteConcluido { get; set; }

		#region Sobrescrita de Métodos
		/// <summary>
		/// The enum-typed status is not primitive and is skipped. Its numeric view is a short and
		/// is compared, so the status still takes part; Bico is ignored.
		/// </summary>
		public override bool Equals(Object obj) {
			if (this == obj) {
				return true;
			}
			if (obj == null || obj.GetType() != this.GetType()) {
				return false;
			}

			var properties = this.GetType()
				.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));


			foreach (var item in properties) {
				var value1 = item.GetValue(this, null);
				var value2 = item.GetValue(obj, null);

				if (value1 != null && value2 != null) {
					if (!value1.Equals(value2)) {
						return false;
					}
				} else {
					if ((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
						return false;
					}
				}
			}

			return true;
		}

		public override int GetHashCode() {
			var properties = this.GetType()
				  .GetProperties(BindingFlags.Instance | BindingFlags.Public)
				  .Cast<PropertyInfo>()
				  .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
				  .OrderBy(p => p.Name);

			string items = string.Empty;
			object[] objArray = new object[properties.Count()];
			int i = 0;
			foreach (var item in properties) {
				items += "{" + i.ToString() + "}|";
				objArray[i] = item.GetValue(this, null);
				i++;
			}

			return string.Format(items, objArray).GetHashCode();
		}
		#endregion
	}

}
