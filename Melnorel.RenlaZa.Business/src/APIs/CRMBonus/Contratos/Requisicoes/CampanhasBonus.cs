/*
 * Campaign list request that adds the first_purchase flag, false by default, to the base campaign
 * fields.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Requisicoes
{
    public class CampanhasBonus : Base.CampanhasBonus
    {
        [JsonProperty("first_purchase")]
        public bool PrimeiraCompra { get; set; }

        public CampanhasBonus()
        {
            PrimeiraCompra = false;
        }
    }
}
