/*
 * Holds the refund exchange for a QR wallet payment. The request names the payment and point of
 * sale, an amount, two flags and an external cancel number. The response returns the refunded
 * value, a numeric status code and the list of individual refunds. CancelNumberExt appears both in
 * the request and in the response data.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class EstornoPagamentoQRBeltaroRequest
    {
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }
        [JsonProperty("pos_id")]
        public string PosId { get; set; }
        /// <summary>
        /// CancelAuth and Admin are always serialized, as false when unset, because bools have no
        /// null state.
        /// </summary>
        [JsonProperty("cancel_auth")]
        public bool CancelAuth { get; set; }
        [JsonProperty("admin")]
        public bool Admin { get; set; }
        [JsonProperty("value")]
        public double Value { get; set; }
        [JsonProperty("cancel_numberext")]
        public string CancelNumberExt { get; set; }
        [JsonProperty("reason_message")]
        public string ReasonMessage { get; set; }
    }

    public class EstornoPagamentoQRBeltaroResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        /// <summary>
        /// Dados uses the nested Data declared below, not the namespace-level Data; C# resolves
        /// nested types regardless of the order in which they are declared.
        /// </summary>
        [JsonProperty("data")]
        public Data Dados { get; set; }

        public class Refund
        {
            [JsonProperty("refund_id")]
            public string RefundId { get; set; }
            [JsonProperty("date_time")]
            public DateTime DateTime { get; set; }
        }
        public class Data
        {
            [JsonProperty("payment_id")]
            public string PaymentId { get; set; }
            [JsonProperty("order_id")]
            public string OrderId { get; set; }
            [JsonProperty("value")]
            public double Value { get; set; }
            /// <summary>
            /// Kept as a raw int; nothing here maps it to named states.
            /// </summary>
            [JsonProperty("refund_status_code")]
            public int RefundStatusCode { get; set; }
            /// <summary>
            /// One payment can list several refunds, each with its own id and time.
            /// </summary>
            [JsonProperty("refunds")]
            public List<Refund> Refunds { get; set; }
            [JsonProperty("cancel_numberext")]
            public string CancelNumberExt { get; set; }
        }
    }
}
