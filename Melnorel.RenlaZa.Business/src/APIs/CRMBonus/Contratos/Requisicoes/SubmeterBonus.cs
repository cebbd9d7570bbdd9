/*
 * Request body for submitting a sale to earn bonuses. It adds campaign, seller, invoice, terminal
 * and order fields to the sale data it inherits from CampanhasBonus, and Newtonsoft.Json writes
 * both sets as one flat object under their JsonProperty names.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
	public class SubmeterBonus : CampanhasBonus
	{
		/// <summary>
		/// The base constructor runs first, so the inherited lists and totals already exist before
		/// these fields are set.
		/// </summary>
		public SubmeterBonus() : base()
		{
			this.IdCampanha = string.Empty;
			this.PinMaster = false;
			this.NomeVendedor = string.Empty;
			this.IdsBonus = new List<string>();
			this.NotaFiscal = string.Empty;
			this.Terminal = string.Empty;
			this.IdPedidoInterno = string.Empty;
			this.IdPedidoReferencial = string.Empty;
		}

		[JsonProperty("campaign_id")]
		public string IdCampanha { get; set; }

		[JsonProperty("pin_master")]
		public bool PinMaster { get; set; }

		[JsonProperty("seller_name")]
		public string NomeVendedor { get; set; }

		[JsonProperty("bonus_ids")]
		public List<string> IdsBonus { get; set; }

		[JsonProperty("invoice")]
		public string NotaFiscal { get; set; }

		[JsonProperty("terminal")]
		public string Terminal { get; set; }

		[JsonProperty("internal_order_id")]
		public string IdPedidoInterno { get; set; }

		[JsonProperty("referential_order_id")]
		public string IdPedidoReferencial { get; set; }
	};
}
