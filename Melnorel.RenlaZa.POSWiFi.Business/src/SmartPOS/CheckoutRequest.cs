/*
 * Conferência da venda antes do pagamento: itens, cliente e pagamentos que o terminal quer usar.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Deserialized from camelCase JSON. None of the lists has a default, so customer, items or
    /// payments missing from the request stay null and must be checked before use.
    /// </summary>
    public class CheckoutRequest
    {
        [JsonProperty("customer")]
        public CustomerCheckout Customer { get; set; }
        [JsonProperty("items")]
        public List<ItemsCheckout> Items { get; set; }
        [JsonProperty("payments")]
        public List<PaymentsCheckout> Payments { get; set; }
    }

    /// <summary>
    /// Id is an int, so a missing id arrives as 0.
    /// </summary>
    public class CustomerCheckout
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("cpf")]
        public string Cpf { get; set; }
    }

    /// <summary>
    /// One sale line. Subtotal and Total come from the terminal and are not computed here. Integer
    /// fields that are absent, such as FuellingId or FuelPumpId, become 0, so an explicit 0 and a
    /// missing value look the same.
    /// </summary>
    public class ItemsCheckout
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("productId")]
        public int ProductId { get; set; }
        [JsonProperty("fuellingId")]
        public int FuellingId { get; set; }
        [JsonProperty("fuelPumpId")]
        public int FuelPumpId { get; set; }
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        [JsonProperty("unitPrice")]
        public double UnitPrice { get; set; }
        [JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [JsonProperty("total")]
        public double Total { get; set; }
        [JsonProperty("salesmanId")]
        public int SalesmanId { get; set; }
    }

    /// <summary>
    /// One payment the terminal wants to use, given by its id and the amount to be paid with it.
    /// </summary>
    public class PaymentsCheckout
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("value")]
        public double Value { get; set; }
    }
}
