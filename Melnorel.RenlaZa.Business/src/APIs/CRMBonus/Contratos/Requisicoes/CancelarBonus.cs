/*
 * Bonus cancellation request sending the user id and bonus id, both empty strings unless set.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
    public class CancelarBonus
    {
        [JsonProperty("user_id")]
        public string IdUsuario { get; set; }

        [JsonProperty("bonus_id")]
        public string IdBonus { get; set; }

        public CancelarBonus()
        {
            IdUsuario = "";
            IdBonus = "";
        }
    }
}
