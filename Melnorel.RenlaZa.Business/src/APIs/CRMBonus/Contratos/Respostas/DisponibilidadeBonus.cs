/*
 * Response contracts for the bonus availability query. Servico reads Dados.TemBonus to decide
 * whether to apply a discount, BonusDisponivel as the amount to subtract from the sale, and
 * FlagAcumularBonus with PerguntaAcumularBonus to ask whether the operator wants to use or keep
 * the bonus. The data object and its lists are created in the constructors, so a response without
 * "data" still reads as "no bonus" with zero amounts.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class DisponibilidadeBonus : Resposta
    {
        /// <summary>
        /// Redeclared with JsonIgnore so the serializer skips Status for this response. Reads and
        /// writes still go to the base value.
        /// </summary>
        [JsonIgnore]
        public new bool Status 
        { 
            get => base.Status;
            set => base.Status = value;
        }

        [JsonProperty("data")]
        public DisponibilidadeBonusDados Dados { get; set; }

        public DisponibilidadeBonus()
        {
            Dados = new DisponibilidadeBonusDados();
        }
    }

    public class DisponibilidadeBonusDados
    {
        [JsonProperty("bonus_has")]
        public bool TemBonus { get; set; }

        [JsonProperty("bonus_balance")]
        public double SaldoBonus { get; set; }

        /// <summary>
        /// Subtracted directly from the sale's net total by AplicarDesconto.
        /// </summary>
        [JsonProperty("bonus_available")]
        public double BonusDisponivel { get; set; }

        [JsonProperty("bonus_accumulate_flag")]
        public bool FlagAcumularBonus { get; set; }

        /// <summary>
        /// Shown as-is in the Sim/Não prompt when FlagAcumularBonus is true.
        /// </summary>
        [JsonProperty("bonus_accumulate_question")]
        public string PerguntaAcumularBonus { get; set; }

        [JsonProperty("bonus_ids")]
        public List<string> IdsBonus { get; set; }

        [JsonProperty("use_sku_rescue")]
        public bool UsarSkuResgate { get; set; }

        [JsonProperty("items")]
        public List<DisponibilidadeBonusItem> Itens { get; set; }

        public DisponibilidadeBonusDados()
        {
            TemBonus = false;
            SaldoBonus = 0; 
            BonusDisponivel = 0; //bonus_available
            FlagAcumularBonus = false;
            PerguntaAcumularBonus = "";
            IdsBonus = new List<string>();
            UsarSkuResgate = false;
            Itens = new List<DisponibilidadeBonusItem>();
        }
    }

    /// <summary>
    /// Adds a display name to the common bonus item fields.
    /// </summary>
    public class DisponibilidadeBonusItem : ItemBonus
    {
        [JsonProperty("name")]
        public string Nome { get; set; }

        public DisponibilidadeBonusItem()
        {
            Nome = "";
        }
    }
}
