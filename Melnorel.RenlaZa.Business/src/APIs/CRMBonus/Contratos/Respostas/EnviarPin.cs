/*
 * Response of the PIN send, wrapping the shared PIN data under "data", which is pre-created so it
 * is never null.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class EnviarPin : Resposta
    {
        [JsonProperty("data")]
        public DadosPin Dados { get; set; }

        public EnviarPin()
        {
            Dados = new DadosPin();
        }
    }
}
