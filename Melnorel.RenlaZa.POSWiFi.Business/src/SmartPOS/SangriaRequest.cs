/*
 * Sangria pedida pelo terminal: tipo de retirada, valor, observação e colunas do comprovante.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Newtonsoft.Json reads the body by the names in the JsonProperty attributes, so a field
    /// missing from the JSON keeps its default: 0 for Id, Value and LayoutColumns, and null for
    /// Info.
    /// </summary>
    public class SangriaRequest
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("value")]
        public double Value { get; set; }
        [JsonProperty("info")]
        public string Info { get; set; }
        [JsonProperty("layoutColumns")]
        public int LayoutColumns { get; set; }
    }

    /// <summary>
    /// The answer holds only the receipt text, written under the JSON name receipt.
    /// </summary>
    public class SangriaResponse
    {
        [JsonProperty("receipt")]
        public string Receipt { get; set; }
    }
}
