/*
 * Token pair returned by authentication. The expiry fields are in seconds as sent by the service,
 * and zero or empty strings are the defaults when a field is missing from the JSON.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class Autenticacao
    {
        [JsonProperty("access_token")]
        public string TokenAcesso { get; set; }

        [JsonProperty("access_token_expires_in")]
        public int ExpiracaoTokenAcessoEmSegundos { get; set; }

        [JsonProperty("refresh_token")]
        public string TokenRenovacao { get; set; }

        [JsonProperty("refresh_token_expires_in")]
        public int ExpiracaoTokenRenovacaoEmSegundos { get; set; }

        public Autenticacao()
        {
            TokenAcesso = "";
            ExpiracaoTokenAcessoEmSegundos = 0;
            TokenRenovacao = "";
            ExpiracaoTokenRenovacaoEmSegundos = 0;
        }
    }
}
