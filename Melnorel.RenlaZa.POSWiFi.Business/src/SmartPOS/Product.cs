/*
 * Produto (ou combo) vendável como o SmartPOS o mostra; combustíveis têm Type C, produtos M e kits K.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Uses public fields instead of properties; Newtonsoft serializes fields marked with
    /// JsonProperty the same way it serializes properties.
    /// </summary>
    public class Product
    {
        [JsonProperty("id")]
        public int Id;
        [JsonProperty("code")]
        public string Code;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("shortname")]
        public string Shortname;
        [JsonProperty("unit")]
        public string Unit;
        /// <summary>
        /// Nullable, so a product with no price is sent as null rather than as a price of 0.
        /// </summary>
        [JsonProperty("unitPrice")]
        public double? UnitPrice;
        [JsonProperty("type")]
        public string Type;
        /// <summary>
        /// Nullable, so a product with no group is sent as null.
        /// </summary>
        [JsonProperty("groupId")]
        public int? GroupId;
        [JsonProperty("barcode")]
        public string Barcode;
        /// <summary>
        /// Sent alongside the single Barcode, so both must be kept consistent by whoever fills
        /// them.
        /// </summary>
        [JsonProperty("barcodes")]
        public List<string> Barcodes;
        [JsonProperty("requestSalesman")]
        public bool RequestSalesman;
        /// <summary>
        /// Null or empty for products that are not combos.
        /// </summary>
        [JsonProperty("comboGroups")]
        public List<ComboGroup> ComboGroups;
    }

    /// <summary>
    /// A slot in a combo. Quantity is how much of the slot is taken, filled from the products in
    /// GroupProducts.
    /// </summary>
    public class ComboGroup
    {
        [JsonProperty("quantity")]
        public double Quantity;
        [JsonProperty("groupProducts")]
        public List<GroupProduct> GroupProducts;
    }

    /// <summary>
    /// A product choice within a combo slot. It carries its own UnitPrice, which may be null.
    /// </summary>
    public class GroupProduct
    {
        [JsonProperty("id")]
        public int Id;
        [JsonProperty("code")]
        public string Code;
        [JsonProperty("name")]
        public string Name;
        [JsonProperty("unit")]
        public string Unit;
        [JsonProperty("unitPrice")]
        public double? UnitPrice;
    }
}
