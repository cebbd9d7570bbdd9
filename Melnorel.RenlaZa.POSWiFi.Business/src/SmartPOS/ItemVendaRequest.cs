/*
 * Describes one sale line: quantity, unit price and totals, pump and fuelling ids, product id,
 * barcode, salesman id and a list of combo Item entries. Every int defaults to 0, so callers must
 * set each value they want sent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class ItemVendaRequest
    {
        [JsonProperty("quantity")]
        public int quantity { get; set; }

        [JsonProperty("unitPrice")]
        public double unitPrice { get; set; }

        [JsonProperty("subtotal")]
        public int subtotal { get; set; }

        [JsonProperty("discount")]
        public int discount { get; set; }

        [JsonProperty("addition")]
        public int addition { get; set; }

        [JsonProperty("total")]
        public int total { get; set; }

        [JsonProperty("fuelPumpId")]
        public int fuelPumpId { get; set; }

        [JsonProperty("fuellingId")]
        public int fuellingId { get; set; }

        [JsonProperty("productId")]
        public int productId { get; set; }

        [JsonProperty("barcode")]
        public string barcode { get; set; }

        [JsonProperty("salesmanId")]
        public int salesmanId { get; set; }

        /// <summary>
        /// comboItems stays null unless it is assigned.
        /// </summary>
        [JsonProperty("comboItems")]
        public List<Item> comboItems { get; set; }
    }

    /// <summary>
    /// Each combo entry repeats an id, an integer quantity and a double unitPrice.
    /// </summary>
    public class Item
    {
        [JsonProperty("id")]
        public int id { get; set; }

        [JsonProperty("quantity")]
        public int quantity { get; set; }

        [JsonProperty("unitPrice")]
        public double unitPrice { get; set; }
    }
}
