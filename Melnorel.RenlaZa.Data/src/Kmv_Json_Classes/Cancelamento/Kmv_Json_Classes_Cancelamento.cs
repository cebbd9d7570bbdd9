/*
 * Shapes a Kmv cancellation message with an integer code, the order code, a CPF, a terminal date
 * string and a list of origin NSUs. Each NSU is wrapped in a CodigosNsu object, so the list
 * serializes as objects each holding an nsuOrigem key rather than as plain strings, and the
 * integer code goes out as 0 if never set.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.Kmv_Json_Classes.Cancelamento
{
    public class CancelamentoKmv
    {
        [JsonProperty("codigoInternoIpirangaAbadi")]
        public int CodigoInternoIpirangaAbadi { get; set; }

        [JsonProperty("codigoPedido")]
        public string CodigoPedido { get; set; }

        [JsonProperty("vipCPF")]                                            
        public string VipCPF { get; set; }

        [JsonProperty("dataTerminal")]                                            
        public string DataTerminal { get; set; }

        [JsonProperty("codigosNsu")]                                            
        public List<CodigosNsu> CodigosNsu { get; set; }
    }

    public class CodigosNsu
    {
        [JsonProperty("nsuOrigem")]
        public string NsuOrigem { get; set; }
    }
}
