/*
 * Builds the JSON body that starts a QR wallet payment: the external order number, the point of
 * sale, the order totals, the payment split and the item lines. Payment and Item are declared at
 * namespace level, so every class in this namespace can see them. In classes that declare their
 * own nested Payment, the nested one takes precedence.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class IniciarPagamentoQRBeltaroRequest
    {
        /// <summary>
        /// Both lists are created here, so callers can add payments and items at once; left empty,
        /// they serialize as empty arrays, not null.
        /// </summary>
        public IniciarPagamentoQRBeltaroRequest()
        {
            this.Payments = new List<Payment>();
            this.Items = new List<Item>();
        }
        [JsonProperty("order_numberext")]
        public string OrderNumberExternal { get; set; }
        [JsonProperty("pos_id")]
        public string PosId { get; set; }
        /// <summary>
        /// Amount, Subtotal, DiscountValue and AddValue are stored independently, and no code here
        /// derives one from another.
        /// </summary>
        [JsonProperty("amount")]
        public double Amount { get; set; }
        [JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [JsonProperty("discount_value")]
        public double DiscountValue { get; set; }
        [JsonProperty("add_value")]
        public double AddValue { get; set; }
        [JsonProperty("payments")]
        public List<Payment> Payments { get; set; }
        [JsonProperty("items")]
        public List<Item> Items { get; set; }
    }

    public class Payment
    {
        [JsonProperty("value")]
        public double Value { get; set; }
        [JsonProperty("value_discount")]
        public double ValueDiscount { get; set; }
    }

    /// <summary>
    /// Each item repeats the order-level amount fields and adds its external number and NCM code.
    /// </summary>
    public class Item
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        [JsonProperty("amount")]
        public double Amount { get; set; }
        [JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [JsonProperty("discount_value")]
        public double DiscountValue { get; set; }
        [JsonProperty("add_value")]
        public double AddValue { get; set; }
        [JsonProperty("number_external")]
        public string NumberExternal { get; set; }
        [JsonProperty("ncm")]
        public string Ncm { get; set; }
    }
}
