/*
 * Describes the JSON body of a self-service sale request: one customer, a list of items (each
 * possibly carrying combo components), monetary totals, a salesman id, a voucher string and a list
 * of payments, where a card payment carries its terminal details. Every property has an explicit
 * camel-case JSON name, so C# names can change without touching the wire format. Money and
 * quantities are double, so sums built from them can carry binary rounding error. Nothing here
 * checks that the subtotal, discount, addition and total agree.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class SaleRequestAutoAtendimento
    {
        /// <summary>
        /// The JSON value must parse as a GUID, or Newtonsoft's deserialization fails.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("uid")]
        public Guid Uid { get; set; }
        /// <summary>
        /// Maps the single "customer" object and stays null when the request carries none.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("customer")]
        public virtual Customers Customers { get; set; }
        /// <summary>
        /// Items and Payments stay null, not empty, when their fields are missing, so check for
        /// null before iterating.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("items")]
        public List<Items> Items { get; set; }
        [Newtonsoft.Json.JsonProperty("layoutColumns")]
        public int LayoutColumns { get; set; }
        [Newtonsoft.Json.JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [Newtonsoft.Json.JsonProperty("discount")]
        public double Discount { get; set; }
        [Newtonsoft.Json.JsonProperty("addition")]
        public double Addition { get; set; }
        /// <summary>
        /// Totals are stored as sent, not derived. If the sender gives subtotal 100, discount 10
        /// and addition 0 but total 95, the object keeps 95, and any reconciliation with the items
        /// must happen in the caller.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("total")]
        public double Total { get; set; }
        /// <summary>
        /// An absent salesmanId reads as 0; each item also carries its own salesmanId.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("salesmanId")]
        public int SalesmanId { get; set; }
        [Newtonsoft.Json.JsonProperty("voucherPostoAki")]
        public string VoucherPostoAki { get; set; }
        [Newtonsoft.Json.JsonProperty("payments")]
        public List<Payments> Payments { get; set; }
    }

    /// <summary>
    /// All fields except Id and Mileage are strings, so Cpf, Plate and ZipCode keep leading zeros
    /// and punctuation exactly as sent.
    /// </summary>
    public class Customers
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public int Id { get; set; }
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
        [Newtonsoft.Json.JsonProperty("cpf")]
        public string Cpf { get; set; }
        [Newtonsoft.Json.JsonProperty("address")]
        public string Address { get; set; }
        [Newtonsoft.Json.JsonProperty("addressNumber")]
        public string AddressNumber { get; set; }
        [Newtonsoft.Json.JsonProperty("addressComplement")]
        public string AddressComplement { get; set; }
        [Newtonsoft.Json.JsonProperty("neighborhood")]
        public string Neighborhood { get; set; }
        [Newtonsoft.Json.JsonProperty("city")]
        public string City { get; set; }
        [Newtonsoft.Json.JsonProperty("state")]
        public string State { get; set; }
        [Newtonsoft.Json.JsonProperty("zipCode")]
        public string ZipCode { get; set; }
        [Newtonsoft.Json.JsonProperty("driver")]
        public string Driver { get; set; }
        [Newtonsoft.Json.JsonProperty("plate")]
        public string Plate { get; set; }
        [Newtonsoft.Json.JsonProperty("mileage")]
        public int Mileage { get; set; }
        [Newtonsoft.Json.JsonProperty("signature")]
        public string Signature { get; set; }
        [Newtonsoft.Json.JsonProperty("photo")]
        public string Photo { get; set; }
        [Newtonsoft.Json.JsonProperty("subscription")]
        public string Subscription { get; set; }
    }

    /// <summary>
    /// A combo component carries only an id, quantity and unit price, with no totals of its own.
    /// </summary>
    public class ComboItem
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public int Id { get; set; }
        [Newtonsoft.Json.JsonProperty("quantity")]
        public double Quantity { get; set; }
        [Newtonsoft.Json.JsonProperty("unitPrice")]
        public double UnitPrice { get; set; }
    }

    public class Payments
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public int Id { get; set; }
        [Newtonsoft.Json.JsonProperty("value")]
        public double Value { get; set; }
        [Newtonsoft.Json.JsonProperty("troco")]
        public double Troco { get; set; }
        [Newtonsoft.Json.JsonProperty("discount")]
        public double Discount { get; set; }
        [Newtonsoft.Json.JsonProperty("addition")]
        public double Addition { get; set; }
        [Newtonsoft.Json.JsonProperty("qrBeltaro")]
        public List<string> QrBeltaro { get; set; }
        /// <summary>
        /// Maps the single "tef" object, which stays null when the payment has no card data.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tef")]
        public Tefs Tefs { get; set; }
    }

    /// <summary>
    /// Every card field, including installments and the date-time, is a string. Numbers and dates
    /// therefore arrive unparsed with leading zeros intact, and both receipt texts are held whole.
    /// </summary>
    public class Tefs
    {
        [Newtonsoft.Json.JsonProperty("cardBrandCode")]
        public string CardBrandCode { get; set; }
        [Newtonsoft.Json.JsonProperty("cardBrandName")]
        public string CardBrandName { get; set; }
        [Newtonsoft.Json.JsonProperty("acquirerCode")]
        public string AcquirerCode { get; set; }
        [Newtonsoft.Json.JsonProperty("acquirerCnpj")]
        public string AcquirerCnpj { get; set; }
        [Newtonsoft.Json.JsonProperty("transactionCode")]
        public string TransactionCode { get; set; }
        [Newtonsoft.Json.JsonProperty("responseCode")]
        public string ResponseCode { get; set; }
        [Newtonsoft.Json.JsonProperty("transactionId")]
        public string TransactionId { get; set; }
        [Newtonsoft.Json.JsonProperty("transactionAcquirerCode")]
        public string TransactionAcquirerCode { get; set; }
        [Newtonsoft.Json.JsonProperty("nsuNumber")]
        public string NsuNumber { get; set; }
        [Newtonsoft.Json.JsonProperty("nsuAuthorizer")]
        public string NsuAuthorizer { get; set; }
        [Newtonsoft.Json.JsonProperty("authorizationCode")]
        public string AuthorizationCode { get; set; }
        [Newtonsoft.Json.JsonProperty("cardBinNumber")]
        public string CardBinNumber { get; set; }
        [Newtonsoft.Json.JsonProperty("installments")]
        public string Installments { get; set; }
        [Newtonsoft.Json.JsonProperty("financingType")]
        public string FinancingType { get; set; }
        [Newtonsoft.Json.JsonProperty("datetime")]
        public string Datetime { get; set; }
        [Newtonsoft.Json.JsonProperty("storeTefReceipt")]
        public string StoreTefReceipt { get; set; }
        [Newtonsoft.Json.JsonProperty("customerTefReceipt")]
        public string CustomerTefReceipt { get; set; }
    }

    /// <summary>
    /// Pump and fuelling ids sit on the same line type as ProductId and Barcode. Every int field
    /// reads 0 when absent, so a 0 cannot be told apart from a missing value.
    /// </summary>
    public class Items
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public int Id { get; set; }
        [Newtonsoft.Json.JsonProperty("quantity")]
        public double Quantity { get; set; }
        [Newtonsoft.Json.JsonProperty("unitPrice")]
        public double UnitPrice { get; set; }
        [Newtonsoft.Json.JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [Newtonsoft.Json.JsonProperty("discount")]
        public double Discount { get; set; }
        [Newtonsoft.Json.JsonProperty("addition")]
        public double Addition { get; set; }
        /// <summary>
        /// Line amounts are not recomputed here either: quantity 2 at unitPrice 3.5 gives a
        /// subtotal of 7.0 only if the sender filled it in that way.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("total")]
        public double Total { get; set; }
        [Newtonsoft.Json.JsonProperty("fuelPumpId")]
        public int FuelPumpId { get; set; }
        [Newtonsoft.Json.JsonProperty("fuellingId")]
        public int FuellingId { get; set; }
        [Newtonsoft.Json.JsonProperty("productId")]
        public int ProductId { get; set; }
        [Newtonsoft.Json.JsonProperty("barcode")]
        public string Barcode { get; set; }
        [Newtonsoft.Json.JsonProperty("salesmanId")]
        public int SalesmanId { get; set; }
        /// <summary>
        /// ComboItems stays null when absent; each ComboItem has its own quantity and unit price.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("comboItems")]
        public List<ComboItem> ComboItems { get; set; }
    }
}
