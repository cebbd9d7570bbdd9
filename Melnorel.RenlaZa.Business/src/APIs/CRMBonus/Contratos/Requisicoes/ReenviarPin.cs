/*
 * PIN resend request identified only by the user id, an empty string unless set.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
    public class ReenviarPin
    {
        [JsonProperty("user_id")]
        public string IdUsuario { get; set; }

        public ReenviarPin()
        {
            IdUsuario = "";
        }
    }
}
