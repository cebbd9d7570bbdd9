/*
 * Maps the JSON reply that carries a sale's printable outputs: receipt texts, a QR code, a
 * barcode, a sale id, a copy count and structured receipts. Newtonsoft.Json fills each property
 * from the key in its JsonProperty attribute. A key absent from the JSON leaves its string or list
 * null and its int at 0.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class CupomFiscalResponse
    {
        [JsonProperty("storeTefReceipt")]
        public string storeTefReceipt { get; set; }

        [JsonProperty("qrCode")]
        public string qrCode { get; set; }

        [JsonProperty("taxReceipt")]
        public string taxReceipt { get; set; }

        [JsonProperty("invoiceReceiptSignature")]
        public string invoiceReceiptSignature { get; set; }

        [JsonProperty("infoAdditional")]
        public string infoAdditional { get; set; }

        [JsonProperty("taxReceiptContingency")]
        public string taxReceiptContingency { get; set; }

        [JsonProperty("customerTefReceipt")]
        public string customerTefReceipt { get; set; }

        [JsonProperty("invoiceReceiptAdditional")]
        public string invoiceReceiptAdditional { get; set; }

        [JsonProperty("saleId")]
        public int saleId { get; set; }

        [JsonProperty("invoiceReceiptSign")]
        public string invoiceReceiptSign { get; set; }

        [JsonProperty("invoiceReceipt")]
        public string invoiceReceipt { get; set; }

        [JsonProperty("invoiceReceiptCopies")]
        public int invoiceReceiptCopies { get; set; }

        [JsonProperty("barcode")]
        public string barcode { get; set; }

        [JsonProperty("customTefReceipts")]
        public string customTefReceipts { get; set; }

        /// <summary>
        /// Inside this class the name QRBeltaro binds to the nested class below, not to the top-level
        /// QRBeltaro in the same namespace, so the two types cannot be swapped for each other.
        /// </summary>
        [JsonProperty("qrBeltaro")]
        public QRBeltaro qrBeltaro { get; set; }


        /// <summary>
        /// The JSON key is plural but the property is singular, so code must use receipt, not
        /// receipts.
        /// </summary>
        [JsonProperty("receipts")]
        public List<Receipts> receipt { get; set; }

        /// <summary>
        /// Each entry pairs a name with a list of commands, plus question and message texts.
        /// </summary>
        public class Receipts
        {
            [JsonProperty("name")]
            public string name { get; set; }

            [JsonProperty("commands")]
            public List<Commands> commands { get; set; }

            [JsonProperty("question")]
            public string question { get; set; }

            [JsonProperty("message")]
            public string message { get; set; }
        }

        public class Commands
        {
            [JsonProperty("command")]
            public string command { get; set; }

            /// <summary>
            /// The values are a list of strings, not one string, so a single command can carry
            /// several values or none.
            /// </summary>
            [JsonProperty("value")]
            public List<string> value { get; set; }
        }

        public class QRBeltaro
        {
            [JsonProperty("storeReceipt")]
            public string storeReceipt { get; set; }

            [JsonProperty("customerReceipt")]
            public List<string> customerReceipt { get; set; }
        }
    }
}
