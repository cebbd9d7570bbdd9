/*
 * Newtonsoft.Json fills each property of this deserialization target for a postal-code lookup
 * reply from the JSON key named in its JsonProperty attribute. Renaming a C# property is harmless,
 * but changing an attribute string breaks the mapping.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.ApiCep_Json_Classes
{
    /// <summary>
    /// Every property is a string, so numeric-looking fields such as the IBGE code or the active
    /// flag arrive as text. A key missing from the reply leaves its property null.
    /// </summary>
    public class BeltaroCepResponse
    {
        [JsonProperty("ativo")]
        public string Ativo { get; set; }
        [JsonProperty("bairro")]
        public string Bairro { get; set; }
        [JsonProperty("baseatualizadaem")]
        public string Baseatualizadaem { get; set; }
        [JsonProperty("cep")]
        public string Cep { get; set; }
        [JsonProperty("cidade")]
        public string Cidade { get; set; }
        [JsonProperty("ibge")]
        public string Ibge { get; set; }
        [JsonProperty("idparidade")]
        public string Idparidade { get; set; }
        [JsonProperty("infadicional")]
        public string Infadicional { get; set; }
        [JsonProperty("logradourooficial")]
        public string Logradourooficial { get; set; }
        [JsonProperty("logradourorecomendado")]
        public string Logradourorecomendado { get; set; }
        [JsonProperty("nomecomplemento1")]
        public string Nomecomplemento1 { get; set; }
        [JsonProperty("nomecomplemento2")]
        public string Nomecomplemento2 { get; set; }
        [JsonProperty("numerocomplemento1")]
        public string Numerocomplemento1 { get; set; }
        [JsonProperty("numerocomplemento2")]
        public string Numerocomplemento2 { get; set; }
        [JsonProperty("preposicao")]
        public string Preposicao { get; set; }
        [JsonProperty("tipologradouro")]
        public string Tipologradouro { get; set; }
        [JsonProperty("trechofinal")]
        public string Trechofinal { get; set; }
        [JsonProperty("trechoinicial")]
        public string Trechoinicial { get; set; }
        /// <summary>
        /// This is the only key in upper case: the property is named Uf while the JSON key stays
        /// UF.
        /// </summary>
        [JsonProperty("UF")]
        public string Uf { get; set; }
    }
}
