/*
 * Builds the JSON body that confirms QR wallet payments for a point of sale, with snake_case wire
 * names fixed by JsonProperty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class ConfirmarPgtoQRBeltaroRequest
    {
        /// <summary>
        /// Payments starts as an empty list, so callers can add entries without creating it first.
        /// </summary>
        public ConfirmarPgtoQRBeltaroRequest()
        {
            this.Payments = new List<Payment>();
        }
        /// <summary>
        /// This nested Payment shadows the namespace-level Payment inside this class, so Payments
        /// carries payment_id, discount_value and value.
        /// </summary>
        public class Payment
        {
            [JsonProperty("payment_id")]
            public string PaymentId { get; set; }
            [JsonProperty("discount_value")]
            public double DiscountValue { get; set; }
            [JsonProperty("value")]
            public double Value { get; set; }

        }

        [JsonProperty("pos_id")]
        public string PosId { get; set; }
        [JsonProperty("payments")]
        public List<Payment> Payments { get; set; }
    }
}
