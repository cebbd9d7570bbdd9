/*
 * Situação de crédito do cliente para venda a prazo: código e mensagem, saldo da conta e limites de cada motorista.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// StatusCode and StatusMessage carry the credit outcome in the body, separate from the HTTP
    /// status.
    /// </summary>
    public class RestricaoCreditoClienteResponse
    {
        [JsonProperty("statusCode")]
        public int StatusCode { get; set; }
        [JsonProperty("statusMessage")]
        public string StatusMessage { get; set; }
        /// <summary>
        /// May be null when the reply carries only a status, so callers must check it before use.
        /// </summary>
        [JsonProperty("details")]
        public Details Details { get; set; }
    }

    public class Details
    {
        [JsonProperty("account")]
        public Account Account { get; set; }
        [JsonProperty("customerCredit")]
        public CustomerCredit CustomerCredit { get; set; }
        [JsonProperty("drivers")]
        public List<Driver> Drivers { get; set; }
    }

    /// <summary>
    /// Three amounts, with no check here that available plus used equals the total.
    /// </summary>
    public class Account
    {
        [JsonProperty("amountAvailable")]
        public double AmountAvailable { get; set; }
        [JsonProperty("amountUsed")]
        public double AmountUsed { get; set; }
        [JsonProperty("totalAmount")]
        public double TotalAmount { get; set; }
    }

    /// <summary>
    /// Inherits the three amounts from Account, so its JSON has amountAvailable, amountUsed and
    /// totalAmount along with id and name.
    /// </summary>
    public class CustomerCredit : Account
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// A driver under the customer.
    /// </summary>
    public class Driver
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("blocked")]
        public bool Blocked { get; set; }
        /// <summary>
        /// A separate flag from Blocked, so a driver can be blocked only at weekends while Blocked
        /// stays false.
        /// </summary>
        [JsonProperty("blockedWeekend")]
        public bool BlockedWeekend { get; set; }
        [JsonProperty("blockingReason")]
        public string BlockingReason { get; set; }
        /// <summary>
        /// May be null or empty when no limit applies.
        /// </summary>
        [JsonProperty("limits")]
        public List<Limit> Limits { get; set; }
    }

    /// <summary>
    /// A limit held both in money and in liters, with the same available, used and total layout for
    /// each.
    /// </summary>
    public class Limit
    {
        [JsonProperty("typeName")]
        public string TypeName { get; set; }
        [JsonProperty("amountAvailable")]
        public double AmountAvailable { get; set; }
        [JsonProperty("amountUsed")]
        public double AmountUsed { get; set; }
        [JsonProperty("totalAmount")]
        public double TotalAmount { get; set; }
        [JsonProperty("litersAvailable")]
        public double LitersAvailable { get; set; }
        [JsonProperty("litersUsed")]
        public double LitersUsed { get; set; }
        [JsonProperty("totalLiters")]
        public double TotalLiters { get; set; }
    }
}
