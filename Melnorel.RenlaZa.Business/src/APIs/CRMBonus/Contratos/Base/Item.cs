/*
 * One sold product line: SKU, original value, unit value and quantity, all starting empty or zero.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class Item
	{
		public Item()
		{
			Sku = string.Empty;
			ValorOriginal = 0;
			ValorUnitario = 0;
			Quantidade = 0;
		}

		[JsonProperty("sku")]
		public string Sku { get; set; }

		[JsonProperty("value_of")]
		public double ValorOriginal { get; set; }

		[JsonProperty("value_per")]
		public double ValorUnitario { get; set; }

		/// <summary>
		/// Quantidade is a double, so fractional quantities such as 1.5 are allowed.
		/// </summary>
		[JsonProperty("quantity")]
		public double Quantidade { get; set; }
	}
}
