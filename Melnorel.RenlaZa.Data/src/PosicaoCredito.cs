/*
 * Snapshot of a customer's credit position, split into open notes and open cheques. Each has an
 * open total, a remaining balance and a count, and the oldest open note also records its due date.
 * Every property is an int, double or DateTime, so Equals and GetHashCode both cover all eight.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	//------------------------------------------------------------------------
	public class PosicaoCredito
	{
		//------------------------------------------------------------------------
		public virtual int Id { get; set; }
		public virtual double ValorTotalNotasEmAberto { get; set; }
		public virtual double SaldoCreditoNotasPrazo { get; set; }
		public virtual int QtdNotasEmAberto { get; set; }
		/// <summary>
		/// The date is non-nullable, so a position with no open note still carries one:
		/// DateTime.MinValue unless set.
		/// </summary>
		public virtual DateTime DataVencimentoNotaMaisAntiga { get; set; }
		public virtual double ValorTotalChequesEmAberto { get; set; }
		public virtual double SaldoCreditoCheques { get; set; }
		public virtual int QtdChequesEmAberto { get; set; }

		//------------------------------------------------------------------------
		public override bool Equals(object obj)
		{
			PropertyInfo[] oPropriedades;

			if (ReferenceEquals(this, obj))
				return true;

			if ((obj == null) || (obj.GetType() != GetType()))
				return false;

			oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo oPropriedade in oPropriedades.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
			{
				object oPropriedadeValorThis = oPropriedade.GetValue(this, null);
				object oPropriedadeValorObj = oPropriedade.GetValue(obj, null);

				if (oPropriedadeValorThis != null && oPropriedadeValorObj != null)
				{
					// Doubles compare exactly, so totals of 0.1 + 0.2 and 0.3 count as different.
					if (!oPropriedadeValorThis.Equals(oPropriedadeValorObj))
						return false;
				}
				else if ((oPropriedadeValorThis == null && oPropriedadeValorObj != null) || (oPropriedadeValorThis != null && oPropriedadeValorObj == null))
					return false;
			}

			return true;
		}

		//------------------------------------------------------------------------
		public override int GetHashCode()
		{
			// Name order puts DataVencimentoNotaMaisAntiga first and ValorTotalNotasEmAberto last.
			// Doubles and the date are formatted with the current culture, so the same position
			// can hash differently under different culture settings.
			var oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);

			var oFormatoObjeto = string.Empty;
			var oValores = new object[oPropriedades.Count()];
			int iIndice = 0;

			foreach (var oPropriedade in oPropriedades)
			{
				oFormatoObjeto += "{" + iIndice + "}" + "|";
				oValores[iIndice] = oPropriedade.GetValue(this, null);
				iIndice++;
			}

			return string.Format(oFormatoObjeto, oValores).GetHashCode();
		}
		//------------------------------------------------------------------------
	}
	//----------------------------------------------------------------------------
}
