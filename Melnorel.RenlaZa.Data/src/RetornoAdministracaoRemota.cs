/*
 * Holds a remote administration reply. The attributes map the JSON keys "erro" and "conteudo" onto
 * these properties for Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// <remarks>
    /// Esta classe é a estrutura de dados que representa o JSON de Retorno do Request de Administração remota.
    /// </remarks>
    /// </summary>
    public class RetornoAdministracaoRemota : System.Object
    {
        [JsonProperty("erro")]
        public bool Erro { get; set; }

        /// <summary>
        /// Typed as object, so Newtonsoft.Json fills it with a JToken for nested JSON. Callers must
        /// convert it themselves.
        /// </summary>
        [JsonProperty("conteudo")]
        public object Conteudo { get; set; }
    }
}
