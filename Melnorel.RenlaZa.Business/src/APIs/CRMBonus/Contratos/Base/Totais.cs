/*
 * Money totals of a sale, sent as the totals object of a bonus request; all six start at zero.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class Totais
	{
		public Totais()
		{
			Taxa = 0;
			Impostos = 0;
			Subtotal = 0;
			DescontosCrm = 0;
			OutrosDescontos = 0;
			Total = 0;
		}

		[JsonProperty("fee")]
		public double Taxa { get; set; }

		[JsonProperty("taxes")]
		public double Impostos { get; set; }

		[JsonProperty("subtotal")]
		public double Subtotal { get; set; }

		[JsonProperty("crm_discounts")]
		public double DescontosCrm { get; set; }

		[JsonProperty("other_discounts")]
		public double OutrosDescontos { get; set; }

		/// <summary>
		/// Total is set by the caller; nothing here derives it from the subtotal, fee, taxes or
		/// discounts.
		/// </summary>
		[JsonProperty("total")]
		public double Total { get; set; }
	}
}
