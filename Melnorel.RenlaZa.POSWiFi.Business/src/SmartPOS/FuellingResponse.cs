/*
 * Maps a page of fuellings, each with its pump, quantities, prices, totals, salesman and a fuel
 * product. The members are public fields, which Newtonsoft.Json reads the same way as properties,
 * and an absent key leaves a field at its default.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class FuellingResponse
    {
        [JsonProperty("fuellings")]
        public List<Fuelling> Fuellings;

        /// <summary>
        /// NextPage and PrevPage are 0 when the JSON omits them.
        /// </summary>
        [JsonProperty("nextPage")]
        public int NextPage;

        [JsonProperty("prevPage")]
        public int PrevPage;
    }

    public class Fuelling
    {
        /// <summary>
        /// A string, like FuelPump.Id, so a fuelling can be compared with its pump's id without
        /// conversion.
        /// </summary>
        [JsonProperty("fuelPumpId")]
        public string FuelPumpId;

        [JsonProperty("id")]
        public int Id;

        /// <summary>
        /// Kept as the raw JSON string, so no date parsing happens here.
        /// </summary>
        [JsonProperty("datetime")]
        public string Datetime;

        [JsonProperty("quantity")]
        public double Quantity;

        [JsonProperty("unitPrice")]
        public double UnitPrice;

        [JsonProperty("price")]
        public int Price;

        [JsonProperty("subtotal")]
        public double Subtotal;

        [JsonProperty("discount")]
        public double Discount;

        [JsonProperty("addition")]
        public double Addition;

        [JsonProperty("total")]
        public double Total;

        [JsonProperty("customerId")]
        public int CustomerId;

        [JsonProperty("salesmanId")]
        public int SalesmanId;

        [JsonProperty("salesmanCode")]
        public int SalesmanCode;

        [JsonProperty("salesmanName")]
        public string SalesmanName;

        [JsonProperty("product")]
        public ProductFuelling Product;
    }


    /// <summary>
    /// Adds only requestSalesman to what Product carries; both are read from the same product
    /// object.
    /// </summary>
    public class ProductFuelling : Product
    {
        [JsonProperty("requestSalesman")]
        public bool RequestSalesman;
    }
}
