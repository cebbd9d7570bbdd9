/*
 * Sale data shared by the bonus requests: sales type, user, items, payments and totals. The
 * constructor creates every member, so subclasses such as SubmeterBonus can add to the lists and
 * totals without null checks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base
{
	public class CampanhasBonus
	{
		public CampanhasBonus()
		{
			this.TipoVenda = string.Empty;
			this.IdUsuario = string.Empty;
			this.Itens = new List<ItemBonus>();
			this.Pagamentos = new List<Pagamento>();
			this.Totais = new Totais();
		}

		[JsonProperty("sales_type")]
		public string TipoVenda { get; set; }

		[JsonProperty("user_id")]
		public string IdUsuario { get; set; }

		[JsonProperty("items")]
		public List<ItemBonus> Itens { get; set; }

		[JsonProperty("payments")]
		public List<Pagamento> Pagamentos { get; set; }

		[JsonProperty("totals")]
		public Totais Totais { get; set; }
	}
}
