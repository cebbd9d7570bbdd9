/*
 * Response of the PIN check, with the customer user id and flags for a valid PIN and for a master
 * PIN. Every field defaults to empty or false, so missing data reads as an invalid PIN.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class ValidarPin : Resposta
    {
        [JsonProperty("data")]
        public ValidarPinDados Dados { get; set; }

        public ValidarPin()
        {
            Dados = new ValidarPinDados();
        }
    }

    public class ValidarPinDados
    {
        [JsonProperty("user_id")]
        public string IdUsuario { get; set; }

        [JsonProperty("valid_pin")]
        public bool PinValido { get; set; }

        [JsonProperty("pin_master")]
        public bool PinMestre { get; set; }

        public ValidarPinDados()
        {
            IdUsuario = "";
            PinValido = false;
            PinMestre = false;
        }
    }
}
