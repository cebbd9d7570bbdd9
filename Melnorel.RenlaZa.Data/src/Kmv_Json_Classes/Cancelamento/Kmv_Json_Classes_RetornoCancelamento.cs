/*
 * Reply to a Kmv cancellation: one entry per origin NSU sent, with the service's message and, when
 * that NSU was refused, its error code (snake_case keys, as in ProdutosKmv).
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.Kmv_Json_Classes.Cancelamento
{
    public class RetornoCancelamentoKmv
    {
        [JsonProperty("codigos_nsu")]
        public List<CodigosNsuCancelamento> CodigosNsuCancelamento { get; set; }
    }

    public class CodigosNsuCancelamento
    {
        [JsonProperty("nsu_origem")]
        public string CodigoNsuCancelamento { get; set; }

        [JsonProperty("msg_kmv")]
        public string MsgKmv { get; set; }

        [JsonProperty("codigo_erro")]
        public string CodigoErro { get; set; }
    }
}
