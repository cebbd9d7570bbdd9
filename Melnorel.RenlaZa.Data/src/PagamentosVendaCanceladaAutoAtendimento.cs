/*
 * One card payment of a self-service sale that was cancelled, under the JSON key tef, as listed in
 * VendaCanceladaResponseAutoAtendimento.payments.
 */
using System;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    public class PagamentosVendaCanceladaAutoAtendimento
    {
        [JsonProperty("tef")]
        public TefVendaCanceladaAutoAtendimento tef { get; set; }
    }

    /// <summary>
    /// Value, terminal NSU and transaction time ('yyyy-MM-dd HH:mm:ss') of a cancelled card payment.
    /// </summary>
    public class TefVendaCanceladaAutoAtendimento
    {
        [JsonProperty("value")]
        public Double value { get; set; }
        [JsonProperty("nsuNumber")]
        public String nsuNumber { get; set; }
        [JsonProperty("dateTime")]
        public String dateTime { get; set; }
    }
}
