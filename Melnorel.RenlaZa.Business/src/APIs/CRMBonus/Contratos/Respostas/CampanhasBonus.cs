/*
 * Response contracts for the campaign list. The list is read from the "data" array, and each entry
 * carries id, name, texts, value and a start and end date kept as raw strings. Servico splits the
 * entries by Id: entries with an Id become selectable campaigns, and entries without one are added
 * up as active campaign value.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class CampanhasBonusDados
    {
        [JsonProperty("id")]
        public int? Id { get; set; }

        [JsonProperty("name")]
        public string Nome { get; set; }

        [JsonProperty("subtitle")]
        public string Subtitulo { get; set; }

        [JsonProperty("type")]
        public string Tipo { get; set; }

        [JsonProperty("text")]
        public string Texto { get; set; }

        [JsonProperty("value")]
        public double Valor { get; set; }

        [JsonProperty("start_date")]
        public string DataInicio { get; set; }

        [JsonProperty("end_date")]
        public string DataFim { get; set; }

        public CampanhasBonusDados()
        {
            // A null Id marks an entry that Servico sums as active rather than offers for
            // selection.
            Id = null;
            Nome = "";
            Subtitulo = "";
            Tipo = "";
            Texto = "";
            Valor = 0;
            DataInicio = "";
            DataFim = "";
        }
    }

    public class CampanhasBonus : Resposta
    {
        [JsonProperty("data")]
        public List<CampanhasBonusDados> Dados { get; set; }

        public CampanhasBonus()
        {
            // Starts with an empty list, so a response without "data" gives no entries instead of
            // null.
            Dados = new List<CampanhasBonusDados>();
        }
    }
}
