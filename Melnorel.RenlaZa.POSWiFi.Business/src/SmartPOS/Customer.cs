/*
 * Maps a customer record with id and code, name, nickname, cpf, inscEstadual, an address split
 * over seven strings, and an ExtraInfoCustomer block. Because the address parts are strings,
 * values such as addressNumber and zipCode keep their exact text, including any leading zeros.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class Customer
    {
        /// <summary>
        /// Id and Code are two separate integers, and each is 0 if its key is missing.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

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

        [JsonProperty("extraInfo")]
        public ExtraInfoCustomer ExtraInfo { get; set; }

        [JsonProperty("inscEstadual")]
        public string InscEstadual { get; set; }

        [JsonProperty("nickname")]
        public string Nickname { get; set; }

        [JsonProperty("cpf")]
        public string Cpf { get; set; }
    }

    /// <summary>
    /// Has the same three keys as ExtraInfoSaleCustomerValidation but is kept as its own type; an
    /// absent extraInfo leaves ExtraInfo null rather than creating an empty instance.
    /// </summary>
    public class ExtraInfoCustomer
    {
        [JsonProperty("isRequiredNFE")]
        public bool IsRequiredNFE { get; set; }

        [JsonProperty("codigoIBGECidade")]
        public string CodigoIBGECidade { get; set; }

        [JsonProperty("clienteAvulsoID")]
        public int ClienteAvulsoID { get; set; }
    }
}
