/*
 * Corpo da venda que o SmartPOS envia para fechar: o Uid da venda no terminal, o cliente, os itens, os totais e os pagamentos (as classes Items/Payments/Tefs da venda de autoatendimento).
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class SaleRequest
    {
        [JsonProperty("uid")]
        public Guid Uid { get; set; }
        [JsonProperty("customer")]
        public SaleCustomer Customers { get; set; }
        [JsonProperty("items")]
        public List<Items> Items { get; set; }
        [JsonProperty("layoutColumns")]
        public int LayoutColumns { get; set; }
        [JsonProperty("subtotal")]
        public double Subtotal { get; set; }
        [JsonProperty("discount")]
        public double Discount { get; set; }
        [JsonProperty("addition")]
        public double Addition { get; set; }
        [JsonProperty("total")]
        public double Total { get; set; }
        [JsonProperty("salesmanId")]
        public int SalesmanId { get; set; }
        [JsonProperty("payments")]
        public List<Payments> Payments { get; set; }
        [JsonProperty("customTefReceipts")]
        public string CustomTefReceipts { get; set; }
    }

    /// <summary>
    /// Um pagamento da venda: cartão (Tefs, TefModule = adquirente do SmartPOS), QR Beltaro,
    /// dinheiro ou a prazo pelo Id.
    /// </summary>
    public class Payments
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("value")]
        public double Value { get; set; }
        [JsonProperty("troco")]
        public double Troco { get; set; }
        [JsonProperty("discount")]
        public double Discount { get; set; }
        [JsonProperty("addition")]
        public double Addition { get; set; }
        [JsonProperty("qrBeltaro")]
        public QRBeltaro QrBeltaro { get; set; }
        [JsonProperty("tef")]
        public Tefs Tefs { get; set; }
        [JsonProperty("tefModule")]
        public string TefModule { get; set; }
    }

    public class SaleCustomer : Customers
    {
        [JsonProperty("extraInfo")]
        public ExtraInfoCustomer ExtraInfo { get; set; }
    }
}
