/*
 * Describes the flat records sent to the retail data lake (customers, products, inventory
 * readings, salespeople, sold items and stores) built from shared address, web-info, payment,
 * company and economic-group pieces, with MensagemDataLake as the envelope that carries them. No
 * JsonProperty attributes are used, so each JSON key is the property name exactly as written, and
 * renaming a property changes the wire format. Strings carry DefaultValue(""), numbers are
 * nullable and lists start as null; the attribute assigns nothing, so a new record holds null
 * everywhere until it is filled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.DataLake_Json_Classes
{
    /// <summary>
    /// Customer record; cpf and cnpj are separate strings side by side, and contact data comes as
    /// lists of plain strings plus address and web-info objects.
    /// </summary>
    public class JsonDataLake_Customer
    {
        /// <summary>
        /// DefaultValue matters only to a serializer that reads it: with Newtonsoft.Json's
        /// DefaultValueHandling.Ignore an empty string is left out of the output, with Populate a
        /// missing key is read in as an empty string, and under the default Include setting it has
        /// no effect.
        /// </summary>
        [DefaultValue("")]
        public string division { get; set; }

        [DefaultValue("")]
        public string databaseId { get; set; }

        [DefaultValue("")]
        public string name { get; set; }

        [DefaultValue("")]
        public string gender { get; set; }

        [DefaultValue("")]
        public string storeCnpj { get; set; }

        [DefaultValue("")]
        public string domain { get; set; }

        [DefaultValue("")]
        public string birthDate { get; set; }

        public List<string> emails { get; set; }

        [DefaultValue("")]
        public string rg { get; set; }

        [DefaultValue("")]
        public string cpf { get; set; }

        [DefaultValue("")]
        public string cnpj { get; set; }

        public List<WebInfo> webInfos { get; set; }

        [DefaultValue("")]
        public string channel { get; set; }

        public List<JsonDataLake_Address> addresses { get; set; }

        public List<string> phones { get; set; }

        [DefaultValue("")]
        public string storeBrand { get; set; }
    }
    /// <summary>
    /// Address shape shared by the customer, salesperson and store records, so a change here alters
    /// all three outputs.
    /// </summary>
    public class JsonDataLake_Address
    {
        [DefaultValue("")]
        public string addressType { get; set; }

        [DefaultValue("")]
        public string city { get; set; }

        [DefaultValue("")]
        public string complement { get; set; }

        [DefaultValue("")]
        public string country { get; set; }

        [DefaultValue("")]
        public string district { get; set; }

        [DefaultValue("")]
        public string number { get; set; }

        [DefaultValue("")]
        public string state { get; set; }

        [DefaultValue("")]
        public string street { get; set; }

        [DefaultValue("")]
        public string zipcode { get; set; }
    }

    /// <summary>
    /// Product master record; gtin is a list here, while the inventory and sold-item records hold a
    /// single gtin string, so a value must be picked out when copying between them. commerciable is
    /// a nullable bool, so null stays distinct from false.
    /// </summary>
    public class JsonDataLake_Product
    {
        [DefaultValue("")]
        public string division { get; set; }

        [DefaultValue("")]
        public string unit { get; set; }

        [DefaultValue("")]
        public string NCM { get; set; }

        public List<string> gtin { get; set; }

        [DefaultValue("")]
        public string productCode { get; set; }

        [DefaultValue("")]
        public string storeCnpj { get; set; }

        public List<string> categories { get; set; }

        [DefaultValue("")]
        public string domain { get; set; }

        [DefaultValue("")]
        public string channel { get; set; }

        [DefaultValue("")]
        public string name { get; set; }

        public bool? commerciable { get; set; }

        [DefaultValue("")]
        public string storeBrand { get; set; }
    }    
    /// <summary>
    /// One price and stock reading for a product; price and stock are nullable so an unknown value
    /// goes out as null instead of 0, and datetime is a string whose format is set by whoever fills
    /// it.
    /// </summary>
    public class JsonDataLake_ProductInventory
    {
        [DefaultValue("")]
        public string apiKey { get; set; }

        [DefaultValue("")]
        public string currency { get; set; }
        
        [DefaultValue("")]
        public string datetime { get; set; }
        
        [DefaultValue("")]
        public string division { get; set; }
        
        [DefaultValue("")]
        public string domain { get; set; }
        
        [DefaultValue("")]
        public string gtin { get; set; }
        
        public double? price { get; set; }
        
        public double? stock { get; set; }
        
        [DefaultValue("")]
        public string unit { get; set; }
        
        [DefaultValue("")]
        public string storeCnpj { get; set; }
        
        [DefaultValue("")]
        public string productCode { get; set; }
    }

    /// <summary>
    /// Salesperson record with the same address, email and phone shapes as the customer record;
    /// lastUpdated, like birthDate, is a string, not a DateTime.
    /// </summary>
    public class JsonDataLake_SalesPerson
    {
        public List<JsonDataLake_Address> addresses { get; set; }

        [DefaultValue("")]
        public string birthDate { get; set; }

        [DefaultValue("")]
        public string cpf { get; set; }

        [DefaultValue("")]
        public string databaseId { get; set; }

        [DefaultValue("")]
        public string domain { get; set; }

        [DefaultValue("")]
        public string educationLevel { get; set; }

        public List<string> emails { get; set; }

        [DefaultValue("")]
        public string gender { get; set; }

        [DefaultValue("")]
        public string lastUpdated { get; set; }

        [DefaultValue("")]
        public string maritalStatus { get; set; }

        [DefaultValue("")]
        public string name { get; set; }

        public List<string> phones { get; set; }

        [DefaultValue("")]
        public string rg { get; set; }

        [DefaultValue("")]
        public string socialClass { get; set; }

        [DefaultValue("")]
        public string storeBrand { get; set; }

        [DefaultValue("")]
        public string storeCnpj { get; set; }
    }

    /// <summary>
    /// Device details, used as a list on customer records and as a single object on sold-item
    /// records.
    /// </summary>
    public class WebInfo
    {
        [DefaultValue("")]
        public string device { get; set; }

        [DefaultValue("")]
        public string os { get; set; }

        [DefaultValue("")]
        public string ipAddress { get; set; }
    }

    /// <summary>
    /// One payment of an order; value is nullable, so a payment with no known amount serializes as
    /// null rather than 0.
    /// </summary>
    public class OrderPayment
    {
        [DefaultValue("")]
        public string paymentType { get; set; }

        public double? value { get; set; }
    }

    /// <summary>
    /// One sold line: item-level values (unitPrice, quantity, discountValue, additionValue,
    /// productCode) sit beside order-level ones (orderId, orderTotalValue, orderDiscountValue,
    /// orderAdditionValue, orderPayments) in the same flat record.
    /// </summary>
    public class JsonDataLake_SoldItem
    {
        [DefaultValue("")]
        public string status { get; set; }

        [DefaultValue("")]
        public string division { get; set; }

        [DefaultValue("")]
        public string domain { get; set; }

        public WebInfo webInfo { get; set; }
        
        /// <summary>
        /// A nullable short, so only values from -32768 to 32767 fit.
        /// </summary>
        public short? sequenceNumber { get; set; }
        
        public List<OrderPayment> orderPayments { get; set; }

        [DefaultValue("")]
        public string datetime { get; set; }

        [DefaultValue("")]
        public string currency { get; set; }

        [DefaultValue("")]
        public string customerDatabaseId { get; set; }

        [DefaultValue("")]
        public string cfop { get; set; }

        [DefaultValue("")]
        public string device { get; set; }

        public double? unitPrice { get; set; }

        [DefaultValue("")]
        public string unit { get; set; }

        [DefaultValue("")]
        public string productCode { get; set; }

        [DefaultValue("")]
        public string productName { get; set; }

        [DefaultValue("")]
        public string storeCnpj { get; set; }

        public double? orderDiscountValue { get; set; }

        public double? orderAdditionValue { get; set; }

        [DefaultValue("")]
        public string orderId { get; set; }

        [DefaultValue("")]
        public string documentNumber { get; set; }

        public double? orderTotalValue { get; set; }

        [DefaultValue("")]
        public string documentModel { get; set; }

        [DefaultValue("")]
        public string channel { get; set; }

        public double? quantity { get; set; }

        [DefaultValue("")]
        public string terminalId { get; set; }

        public double? discountValue { get; set; }

        public double? additionValue { get; set; }

        [DefaultValue("")]
        public string customerCnpj { get; set; }

        [DefaultValue("")]
        public string customerCpf { get; set; }

        [DefaultValue("")]
        public string customerEmail { get; set; }

        [DefaultValue("")]
        public string documentSerialNumber { get; set; }

        [DefaultValue("")]
        public string gtin { get; set; }

        [DefaultValue("")]
        public string salesChannel { get; set; }

        [DefaultValue("")]
        public string salespersonId { get; set; }
    }
    
    /// <summary>
    /// Store record; company and economicGroup are nested objects, while cnae and
    /// distributionCenter are lists of plain strings.
    /// </summary>
    public class JsonDataLake_Store
    {
        [DefaultValue("")]
        public string id { get; set; }

        [DefaultValue("")]
        public string division { get; set; }

        [DefaultValue("")]
        public string domain { get; set; }

        public List<JsonDataLake_Address> addresses { get; set; }

        [DefaultValue("")]
        public string brand { get; set; }

        public List<string> cnae { get; set; }

        [DefaultValue("")]
        public string cnpj { get; set; }

        public Company company { get; set; }

        public List<string> distributionCenter { get; set; }

        public EconomicGroup economicGroup { get; set; }

        public List<string> emails { get; set; }

        [DefaultValue("")]
        public string lastUpdated { get; set; }

        [DefaultValue("")]
        public string municipalRegistration { get; set; }

        [DefaultValue("")]
        public string name { get; set; }

        public List<string> phones { get; set; }

        [DefaultValue("")]
        public string stateRegistration { get; set; }

        [DefaultValue("")]
        public string tradingName { get; set; }

        [DefaultValue("")]
        public string tributaryOption { get; set; }
    }

    public class Company
    {
        [DefaultValue("")]
        public string code { get; set; }

        [DefaultValue("")]
        public string name { get; set; }
    }

    public class EconomicGroup
    {
        [DefaultValue("")]
        public string code { get; set; }

        [DefaultValue("")]
        public string name { get; set; }
    }

    /// <summary>
    /// Envelope with a reference time, the company's identity and one slot per record kind. The
    /// slots are typed object, so any record class can be placed in them; Newtonsoft.Json writes
    /// the runtime type's properties, but reading this class back puts JObject or JArray values in
    /// those slots, not the record classes. DataHoraReferencia is a non-nullable DateTime and holds
    /// DateTime.MinValue if never set.
    /// </summary>
    public class MensagemDataLake
    {
        public System.DateTime DataHoraReferencia { get; set; }
        public string CNPJEmpresa { get; set; }
        public string NomeEmpresaOuRede { get; set; }
        public List<object> ListaDadosItensVenda { get; set; }
        public object Produto { get; set; }
        public object Cliente { get; set; }
        public object Funcionario { get; set; }
        public object EstoqueInicialDiario { get; set; }
        public object Empresa { get; set; }
    }
}
