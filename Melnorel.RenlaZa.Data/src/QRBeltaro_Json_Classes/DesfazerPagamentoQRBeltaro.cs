/*
 * Models undoing a QR wallet payment. The request sends the payment id, the point-of-sale id and
 * an external cancel number. The response returns the success envelope with that number at the top
 * level, and the payment, order, point-of-sale and transaction ids inside data. The data block is
 * a separate top-level class rather than a nested one.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class DesfazerPagamentoQRBeltaroRequest
    {
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }
        [JsonProperty("pos_id")]
        public string PosId { get; set; }
        [JsonProperty("cancel_numberext")]
        public string CancelNumberExt { get; set; }
    }

    public class DesfazerPagamentoQRBeltaroResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        /// <summary>
        /// Here CancelNumberExt sits beside success, not inside data as in the refund reply.
        /// </summary>
        [JsonProperty("cancel_numberext")]
        public string CancelNumberExt { get; set; }
        [JsonProperty("data")]
        public DataDesfazerPagamentoQRBeltaroResponse Data { get; set; }
        
    }

    public class DataDesfazerPagamentoQRBeltaroResponse
    {
        [JsonProperty("payment_id")]
        public string PaymentId { get; set; }
        [JsonProperty("order_id")]
        public string OrderId { get; set; }
        [JsonProperty("pos_id")]
        public string PosId { get; set; }
        [JsonProperty("transaction_id")]
        public string TransactionId { get; set; }
        /// <summary>
        /// Declared as a string, unlike the DateTime used for date_time in the refund and status
        /// replies.
        /// </summary>
        [JsonProperty("date_time")]
        public string DateTime { get; set; }
    }
}
