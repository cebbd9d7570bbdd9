/*
 * Sale cancellation request identified only by the checkout's internal order id.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
    public class CancelarVenda
    {
        [JsonProperty("internal_order_id")]
        public string IdPedidoInterno { get; set; }

        public CancelarVenda()
        {
            IdPedidoInterno = "";
        }
    }
}
