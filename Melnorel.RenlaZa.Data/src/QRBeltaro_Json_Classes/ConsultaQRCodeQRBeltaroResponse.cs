/*
 * Maps the reply to a QR code lookup: the store CNPJ, the QR code text and the wallets that can
 * pay it, wrapped in the usual success, message and data envelope.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class ConsultaQRCodeQRBeltaroResponse
    {
        /// <summary>
        /// This nested Wallet has the same five fields as the namespace-level Wallet, but it is a
        /// separate type, so instances cannot be assigned across without copying.
        /// </summary>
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
        public class Data
        {
            [JsonProperty("store_cnpj")]
            public string StoreCnpj { get; set; }
            [JsonProperty("qrcode")]
            public string QRCode { get; set; }
            [JsonProperty("wallets")]
            public List<Wallet> Wallets {get;set;}
        }
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        /// <summary>
        /// Null when the reply has no data member, because Newtonsoft leaves missing members unset.
        /// </summary>
        [JsonProperty("data")]
        public Data Dados { get; set; }
    }
}
