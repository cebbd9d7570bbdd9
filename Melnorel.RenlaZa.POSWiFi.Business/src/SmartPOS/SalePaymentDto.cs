/*
 * Maps a sale payment: SalePayment ties a sale id and a layout column count to a QRBeltaro object.
 * QRBeltaro lists wallets, holds a WebService block and carries receipt texts. It maps snake_case
 * JSON keys such as payment_id onto camelCase properties, so the C# names differ from the names in
 * the JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class SalePayment
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        /// <summary>
        /// Binds to the top-level QRBeltaro below, whereas CupomFiscalResponse uses its own nested
        /// QRBeltaro with a different shape.
        /// </summary>
        [JsonProperty("qrBeltaro")]
        public QRBeltaro qrBeltaro { get; set; }
        [JsonProperty("layoutColumns")]
        public int layoutColumns { get; set; }
    }

    public class QRBeltaro
    {
        [JsonProperty("payment_id")]
        public string paymentId { get; set; }

        [JsonProperty("order_id")]
        public string orderId { get; set; }

        /// <summary>
        /// dateTime and expireDate are DateTime, so Newtonsoft.Json parses the JSON strings when
        /// reading; a missing key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("date_time")]
        public DateTime dateTime { get; set; }

        [JsonProperty("expire_date")]
        public DateTime expireDate { get; set; }

        [JsonProperty("qrcode")]
        public string qrCode { get; set; }

        [JsonProperty("wallets")]
        public List<Wallets> wallets { get; set; }

        [JsonProperty("webservice")]
        public WebService webService { get; set; }

        [JsonProperty("pos_id")]
        public string posId { get; set; }

        [JsonProperty("payment_methods")]
        public string paymentMethods { get; set; }

        [JsonProperty("report")]
        public string report { get; set; }

        /// <summary>
        /// Here storeReceipt and customerReceipt are single strings, whereas the nested QRBeltaro in
        /// CupomFiscalResponse holds customerReceipt as a list of strings.
        /// </summary>
        [JsonProperty("storeReceipt")]
        public string storeReceipt { get; set; }

        [JsonProperty("customerReceipt")]
        public string customerReceipt { get; set; }
    }

    public class Wallets
    {
        [JsonProperty("payment_link")]
        public string paymentLink { get; set; }

        [JsonProperty("cnpj")]
        public string cnpj { get; set; }

        [JsonProperty("name")]
        public string name{ get; set; }

        [JsonProperty("trading_name")]
        public string tradingName { get; set; }

        [JsonProperty("logo_link")]
        public string logoLink { get; set; }

        [JsonProperty("logo_link_download")]
        public string logoLinkDownload { get; set; }
    }

    /// <summary>
    /// All seven values, porta and versao included, are strings, so none of them is parsed as a
    /// number.
    /// </summary>
    public class WebService
    {
        [JsonProperty("endereco")]
        public string endereco { get; set; }

        [JsonProperty("porta")]
        public string porta { get; set; }

        [JsonProperty("url")]
        public string url { get; set; }

        [JsonProperty("target")]
        public string target { get; set; }

        [JsonProperty("cnpj")]
        public string cnpj { get; set; }

        [JsonProperty("versao")]
        public string versao { get; set; }

        [JsonProperty("key")]
        public string key { get; set; }

    }
}
