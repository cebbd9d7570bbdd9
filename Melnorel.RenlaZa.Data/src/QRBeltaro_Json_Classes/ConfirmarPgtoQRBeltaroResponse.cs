/*
 * Maps the reply to a payment confirmation: a success flag and message, plus a data block with the
 * point of sale, two timestamps and, for each payment, its method and report text. Payment and
 * Data are nested and shadow the namespace-level classes with those names, so only the members
 * declared here are read from the JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class ConfirmarPgtoQRBeltaroResponse
    {
        public class Payment
        {
            [JsonProperty("payment_id")]
            public string PaymentId { get; set; }
            [JsonProperty("payment_methods")]
            public string PaymentMethods { get; set; }
            /// <summary>
            /// Report is read as a plain string.
            /// </summary>
            [JsonProperty("report")]
            public string Report { get; set; }
        }
        public class Data
        {
            [JsonProperty("pos_id")]
            public string PosId { get; set; }
            [JsonProperty("date_time")]
            public DateTime DateTime { get; set; }
            [JsonProperty("date_confirm")]
            public DateTime DateConfirm { get; set; }
            [JsonProperty("payments")]
            public List<Payment> Payments { get; set; }
        }
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("data")]
        public Data Dados { get; set; }
    }
}
