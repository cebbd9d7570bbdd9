/*
 * Bonus availability request with the user id, sale value and item list. Defaults are an empty id,
 * zero value and an empty list.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
    public class DisponibilidadeBonus
    {
        [JsonProperty("user_id")]
        public string IdUsuario { get; set; }

        [JsonProperty("value")]
        public double Valor { get; set; }

        [JsonProperty("items")]
        public List<DisponibilidadeBonusItem> Itens { get; set; }

        public DisponibilidadeBonus()
        {
            IdUsuario = "";
            Valor = 0;
            Itens = new List<DisponibilidadeBonusItem>();
        }
    }

    /// <summary>
    /// Uses the common item fields unchanged.
    /// </summary>
    public class DisponibilidadeBonusItem : Item
    {

    }
}
