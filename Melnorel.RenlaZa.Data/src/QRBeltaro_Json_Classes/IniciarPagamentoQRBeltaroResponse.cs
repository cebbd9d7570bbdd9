/*
 * Maps the reply to starting a QR wallet payment: the payment and order ids, a status, a
 * timestamp, the QR code text and the wallets that accept it. Data, Wallet and PaymentStatus are
 * declared at namespace level. Classes in this namespace that lack a nested type of the same name
 * use these, as the wallet in the status check reply does.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class IniciarPagamentoQRBeltaroResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// The property and its type share the name Data; C# allows this and resolves the type to
        /// the namespace-level Data below.
        /// </summary>
        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    public class Data
    {
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }

        [JsonProperty("order_id")]
        public string OrderId { get; set; }

        [JsonProperty("payment_status")]
        public PaymentStatus PaymentStatus { get; set; }

        [JsonProperty("date_time")]
        public string DateTime { get; set; }

        [JsonProperty("qrcode")]
        public string Qrcode { get; set; }

        [JsonProperty("wallets")]
        public List<Wallet> Wallets { get; set; }
    }

    public class Wallet
    {
        [JsonProperty("cnpj")]
        public string Cnpj { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("trading_name")]
        public string TradingName { get; set; }

        [JsonProperty("logo_link")]
        public string LogoLink { get; set; }

        [JsonProperty("logo_link_download")]
        public string LogoLinkDownload { get; set; }
    }

    public class PaymentStatus
    {
        /// <summary>
        /// Id is a string here, while the nested status type in the status check reply reads it as
        /// an int.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

}
