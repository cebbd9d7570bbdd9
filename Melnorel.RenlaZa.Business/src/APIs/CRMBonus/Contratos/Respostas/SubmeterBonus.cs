/*
 * Response of registering a campaign bonus on a sale, with the bonus id, order id and bonus SKU
 * list under "data". Servico checks only that the response is not null.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class SubmeterBonus : Resposta
    {
        [JsonProperty("data")]
        public SubmeterBonusDados Dados { get; set; }

        public SubmeterBonus()
        {
            Dados = new SubmeterBonusDados();
        }
    }

    public class SubmeterBonusDados
    {
        [JsonProperty("bonus_id")]
        public string IdBonus { get; set; }

        [JsonProperty("order_id")]
        public string IdPedido { get; set; }

        [JsonProperty("bonus_sku")]
        public List<string> SkuBonus { get; set; }

        /// <summary>
        /// Defaults keep the ids as empty strings and the SKU list empty when the fields are
        /// absent.
        /// </summary>
        public SubmeterBonusDados()
        {
            IdBonus = "";
            IdPedido = "";
            SkuBonus = new List<string>();
        }
    }
}
