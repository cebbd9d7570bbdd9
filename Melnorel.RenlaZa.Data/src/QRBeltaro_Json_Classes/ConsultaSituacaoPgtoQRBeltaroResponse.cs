/*
 * Maps the reply to a payment status check: the payment, order and transaction ids, the values,
 * the method, the remaining amount, a status object, the paying wallet and the payer CNPJs.
 * PaymentStatus and Data are nested types here. Wallet is not declared in this class, so it
 * resolves to the namespace-level Wallet.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class ConsultaSituacaoPgtoQRBeltaroResponse
    {
        /// <summary>
        /// Every property starts at its default, and lists and nested objects start null.
        /// </summary>
        public ConsultaSituacaoPgtoQRBeltaroResponse()
        {

        }
        /// <summary>
        /// Id is an int here, while the namespace-level PaymentStatus keeps it as a string;
        /// Newtonsoft converts a numeric JSON value but fails on a non-numeric one.
        /// </summary>
        public class PaymentStatus
        {
            [JsonProperty("id")]
            public int Id { get; set; }
            [JsonProperty("name")]
            public string Name { get; set; }
        }
        public class ClientePagadorPagamento
        {
            [JsonProperty("cnpj")]
            public string CNPJ { get; set; }
         }
        public class Data
        {
            [JsonProperty("payment_id")]
            public string PaymentId { get; set; }
            [JsonProperty("order_id")]
            public string OrderId { get; set; }
            [JsonProperty("transaction_id")]
            public string TransactionId { get; set; }
            [JsonProperty("discount_value")]
            public double DiscountValue { get; set; }
            [JsonProperty("value")]
            public double Value { get; set; }
            [JsonProperty("date_time")]
            public DateTime DateTime { get; set; }
            [JsonProperty("payment_method")]
            public string PaymentMethod { get; set; }
            /// <summary>
            /// Stored as received; nothing here relates it to Value or DiscountValue.
            /// </summary>
            [JsonProperty("remaining_amount")]
            public double RemainingAmount { get; set; }
            [JsonProperty("payment_status")]
            public PaymentStatus PaymentStatus {get;set;}
            [JsonProperty("wallet")]
            public Wallet Wallet { get; set; }
            /// <summary>
            /// Null, not empty, when the reply omits client_payer_payments.
            /// </summary>
            [JsonProperty("client_payer_payments")]
            public List<ClientePagadorPagamento> ClientePagadorPagamentos { get; set; }
        }
        
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("data")]
        public Data Dados { get; set; }
    }
}
