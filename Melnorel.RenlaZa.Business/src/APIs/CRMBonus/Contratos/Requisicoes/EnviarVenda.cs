/*
 * Request body that reports a finished sale to the service: sale type, seller, generated bonus
 * ids, internal and referential order ids, customer, invoice, terminal, items, payments and
 * totals. Every nested object and list is created in the constructor, so a field left unfilled is
 * serialized as an empty string, empty array or default object rather than null.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
    public class EnviarVenda
    {
        [JsonProperty("sales_type")]
        public string TipoVenda { get; set; }

        [JsonProperty("seller_name")]
        public string NomeVendedor { get; set; }

        [JsonProperty("generated_bonus_ids")]
        public List<string> IdsBonusGerados { get; set; }

        [JsonProperty("internal_order_id")]
        public string IdPedidoInterno { get; set; }

        [JsonProperty("referential_order_id")]
        public string IdPedidoReferencial { get; set; }

        [JsonProperty("customer")]
        public Base.Cliente Cliente { get; set; }

        [JsonProperty("invoice")]
        public string NotaFiscal { get; set; }

        [JsonProperty("terminal")]
        public string Terminal { get; set; }

        [JsonProperty("items")]
        public List<ItemBonus> Itens { get; set; }

        [JsonProperty("payments")]
        public List<Base.Pagamento> Pagamentos { get; set; }

        [JsonProperty("totals")]
        public Totais Totais { get; set; }

        public EnviarVenda()
        {
            TipoVenda = "";
            NomeVendedor = "";
            IdsBonusGerados = new List<string>();
            IdPedidoInterno = "";
            IdPedidoReferencial = "";
            Cliente = new Base.Cliente();
            NotaFiscal = "";
            Terminal = "";
            Itens = new List<ItemBonus>();
            Pagamentos = new List<Base.Pagamento>();
            Totais = new Totais();
        }
    }
}
