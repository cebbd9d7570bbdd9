/*
 * Maps the JSON keys saleId, state and payments onto properties of the same names through
 * JsonProperty, with payments as a list of PagamentosVendaCanceladaAutoAtendimento.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    public class VendaCanceladaResponseAutoAtendimento
    {
        [JsonProperty("saleId")]
        public String saleId { get; set; }
        [JsonProperty("state")]
        public String state { get; set; }
        [JsonProperty("payments")]
        public List<PagamentosVendaCanceladaAutoAtendimento> payments { get; set; }
    }
}
