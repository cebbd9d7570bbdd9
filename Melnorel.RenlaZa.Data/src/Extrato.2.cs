/*
 * Holds a due date, an amount, a status and references to a Pessoa and a Boleto, and compares
 * instances by value through reflection. Equals and GetHashCode read only public properties typed
 * primitive, string, DateTime or TimeSpan, so Cliente and Boleto are ignored.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class Extrato
	{
		public virtual int Id { get; set; }
		public virtual Pessoa Cliente { get; set; }
		public virtual Boleto Boleto { get; set; }
		public virtual DateTime DataVencimento { get; set; }
		public virtual double Valor { get; set; }
		public virtual SituacoesNotaPrazo Situacao { get; set; }
		/// <summary>
		/// Exposes Situacao as a short; the setter casts back and accepts any short, even one
		/// matching no named SituacoesNotaPrazo member.
		/// </summary>
		public virtual short SituacaoNumerica { get { return (short)this.Situacao; } set { this.Situacao = (SituacoesNotaPrazo)value; } }
        public virtual int EmpresaId { get; set; }
        public virtual int PFWinId { get; set; }

        #region Equals / GetHashCode
        public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;

			// Runtime types must match exactly before any property is read.
			if (obj == null || obj.GetType() != this.GetType())
				return false;

			// Enum types are not primitive, so Situacao is skipped, while SituacaoNumerica, a
			// short, carries the same status into the comparison.
			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				 .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));

			foreach (var p in properties)
			{
				var thisValue = p.GetValue(this, null);
				var objValue = p.GetValue(obj, null);
				// Two nulls count as equal and the loop continues.
				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue))
						continue;
					else
						return false;
				}
				else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Values are formatted in property-name order, so DataVencimento comes first and Valor
			// last.
			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);
			string formatString = string.Empty;

			var arrProps = new object[properties.Count()];
			short i = 0;
			foreach (var p in properties)
			{
				formatString += "{" + i + "}|";
				arrProps[i] = p.GetValue(this, null);
				i += 1;
			}

			return string.Format(formatString, arrProps).GetHashCode();
		}
		#endregion
	}
}
