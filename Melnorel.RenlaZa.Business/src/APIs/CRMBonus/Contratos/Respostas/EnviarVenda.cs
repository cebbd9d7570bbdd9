/*
 * Response of the sale report. Servico treats a non-empty sale_id as proof that the sale was
 * registered.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class EnviarVenda : Resposta
    {
        [JsonProperty("data")]
        public EnviarVendaDados Dados { get; set; }

        public EnviarVenda()
        {
            Dados = new EnviarVendaDados();
        }
    }

    public class EnviarVendaDados
    {
        [JsonProperty("sale_id")]
        public string IdVenda { get; set; }

        public EnviarVendaDados()
        {
            // An empty default means a response without sale_id counts as failure.
            IdVenda = "";
        }
    }
}
