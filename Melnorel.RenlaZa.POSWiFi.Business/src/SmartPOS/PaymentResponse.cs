/*
 * Forma de pagamento habilitada para o terminal.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Serialized as id, name, dtef and creditCheck.
    /// </summary>
    public class PaymentResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// A byte rather than a bool, so any value from 0 to 255 passes through unchanged.
        /// </summary>
        [JsonProperty("dtef")]
        public byte Dtef { get; set; }
        [JsonProperty("creditCheck")]
        public bool CreditCheck { get; set; }
    }
}
