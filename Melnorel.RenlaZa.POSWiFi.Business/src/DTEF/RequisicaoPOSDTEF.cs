/*
 * Request envelope that the POS sends as JSON, with a header block under cabecalho and a payload
 * under dados.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.DTEF
{
    public class RequisicaoPOSDTEF
    {
        [JsonProperty("cabecalho")]
        public Cabecalho Cabecalho { get; set; }
        [JsonProperty("dados")]
        public Dados Dados { get; set; }
    }
}
