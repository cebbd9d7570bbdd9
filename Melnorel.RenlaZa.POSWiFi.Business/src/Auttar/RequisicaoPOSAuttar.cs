/*
 * JSON shape of a checkout request. The snake_case field names map to properties, and fuel-pump
 * details are nested under details. Both amount fields are doubles.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.Auttar
{
    public class CheckoutAuttar
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("document_number")]
        public string DocumentNumber { get; set; }

        /// <summary>
        /// Accepts any JSON value. Outside this assembly it is set only by deserialization, which
        /// the JsonProperty attribute allows through the non-public setter.
        /// </summary>
        [JsonProperty("company_chain_code")]
        public object CompanyChainCode { get; internal set; }

        [JsonProperty("company_group_code")]
        public object CompanyGroupCode { get; internal set; }

        [JsonProperty("company_code")]
        public string CompanyCode { get; set; }

        [JsonProperty("store_code")]
        public string StoreCode { get; set; }

        [JsonProperty("store_cnpj")]
        public string StoreCnpj { get; set; }
        
        [JsonProperty("pos_code")]
        public string PosCode { get; set; }
        
        [JsonProperty("amount")]
        public double Amount { get; set; }

        [JsonProperty("id_employee")]
        public string IdEmployee { get; set; }

        /// <summary>
        /// Defaults to false when the field is absent from the JSON.
        /// </summary>
        [JsonProperty("print_receipt")]
        public bool PrintReceipt { get; set; }

        [JsonProperty("details")]
        public CheckoutDetails CheckoutDetails { get; set; }
    }
    
    public class CheckoutDetails
    {
        [JsonProperty("fuel_pump_code")]
        public string FuelPumpCode { get; set; }

        [JsonProperty("amount")]
        public double Amount { get; set; }

        /// <summary>
        /// Kept as a double separately from the details amount, so the two are read independently.
        /// </summary>
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        
        [JsonProperty("vendor")]
        public string Vendor { get; set; }
    }
}
