/*
 * Sends a customer's identity, address and vehicle data for sale validation. It repeats most
 * Customer fields under the same JSON keys and adds driver, plate, mileage and isPrinterNFE. Id,
 * Mileage and the bools are value types, so they hold 0 or false unless the sender sets them.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class CustomerSaleValidationRequest
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("cpf")]
        public string Cpf { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("addressNumber")]
        public string AddressNumber { get; set; }

        [JsonProperty("addressComplement")]
        public string AddressComplement { get; set; }

        [JsonProperty("neighborhood")]
        public string Neighborhood { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("zipCode")]
        public string ZipCode { get; set; }

        /// <summary>
        /// Driver is a plain string here, while CustomerDriverResponse models a driver as an object
        /// with name and cpf.
        /// </summary>
        [JsonProperty("driver")]
        public string Driver { get; set; }

        [JsonProperty("plate")]
        public string Plate { get; set; }

        [JsonProperty("mileage")]
        public int Mileage { get; set; }

        [JsonProperty("extraInfo")]
        public ExtraInfoSaleCustomerValidation ExtraInfo { get; set; }

        [JsonProperty("inscEstadual")]
        public string InscEstadual { get; set; }

        [JsonProperty("isPrinterNFE")]
        public bool IsPrinterNFE { get; set; }
    }

    /// <summary>
    /// Has the same three keys as ExtraInfoCustomer but is a separate type, so a Customer's
    /// ExtraInfo cannot be assigned to ExtraInfo here without copying its values.
    /// </summary>
    public class ExtraInfoSaleCustomerValidation
    {
        [JsonProperty("isRequiredNFE")]
        public bool IsRequiredNFE { get; set; }

        [JsonProperty("codigoIBGECidade")]
        public string CodigoIBGECidade { get; set; }

        [JsonProperty("clienteAvulsoID")]
        public int ClienteAvulsoID { get; set; }
    }
}
