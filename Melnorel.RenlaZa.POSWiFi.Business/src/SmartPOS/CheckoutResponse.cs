/*
 * Totais conferidos da venda (regra de preço, desconto, acréscimo) e os pagamentos com os valores finais; Erro/MensagemErro quando a venda não pode seguir.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Sent back as JSON with priceRule, the totals and the payments. Subtotal, Discount, Addition
    /// and Total are plain doubles that this class does not reconcile with each other.
    /// </summary>
    public class CheckoutResponse
    {
        [JsonProperty("priceRule")]
        public string PriceRule { get; set; }
        [JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [JsonProperty("discount")]
        public double Discount { get; set; }
        [JsonProperty("addition")]
        public double Addition { get; set; }
        [JsonProperty("total")]
        public double Total { get; set; }
        /// <summary>
        /// Starts as an empty list, so the reply contains [] instead of null when no payment is
        /// added.
        /// </summary>
        [JsonProperty("payments")]
        public List<Pay> Payments { get; set; } = new List<Pay>();
        /// <summary>
        /// JsonIgnore keeps Erro out of the JSON, so the error state stays on the server side.
        /// </summary>
        [JsonIgnore]
        public bool Erro { get; set; }
        /// <summary>
        /// Also ignored in serialization, so the message is only for server-side code.
        /// </summary>
        [JsonIgnore]
        public string MensagemErro { get; set; }
    }

    /// <summary>
    /// Totals for one payment. Id is the same kind of payment id that PaymentsCheckout sends.
    /// </summary>
    public class Pay
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [JsonProperty("discount")]
        public double Discount { get; set; }
        [JsonProperty("addition")]
        public double Addition { get; set; }
        [JsonProperty("total")]
        public double Total { get; set; }
    }
}
