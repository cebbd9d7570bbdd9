/*
 * JSON shape returned for a cancelled sale: the sale id and state as text, a list of receipts and
 * a list of payments. Each payment entry nests an optional tef part and an optional dinheiro part.
 * Each receipt holds a list of commands, and each command pairs a name with a list of string
 * arguments.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class VendaCanceladaResponse
    {
        [JsonProperty("saleId")]
        public string saleId { get; set; }

        [JsonProperty("state")]
        public string state { get; set; }

        /// <summary>
        /// Serialized under the key receipts even though the C# property is named receipt; clients
        /// see the JSON key, not the property name.
        /// </summary>
        [JsonProperty("receipts")]
        public List<Receipts> receipt { get; set; }

        [JsonProperty("payments")]
        public List<PagamentosVendaCancelada> payments { get; set; }

    }
    /// <summary>
    /// Either member may be null, and Newtonsoft.Json writes a null member as null unless the
    /// serializer settings ignore nulls.
    /// </summary>
    public class PagamentosVendaCancelada{

        [JsonProperty("tef")]
        public TefVendaCancelada tef { get; set; }

        [JsonProperty("dinheiro")]
        public DinheiroVendaCancelada dinheiro { get; set; }
    }

    public class TefVendaCancelada {

        [JsonProperty("value")]
        public double value { get; set; }

        [JsonProperty("nsuNumber")]
        public string nsuNumber { get; set; }

        /// <summary>
        /// Date and time travel as plain strings, so the format is whatever the producer writes;
        /// nothing here parses or checks them.
        /// </summary>
        [JsonProperty("dateTime")]
        public string dateTime { get; set; }

        [JsonProperty("authorizationCode")]
        public string authorizationCode { get; set; }

        [JsonProperty("transactionId")]
        public string transactionId { get; set; }

        [JsonProperty("transactionAcquirerCode")]
        public string transactionAcquirerCode { get; set; }

    }

    public class DinheiroVendaCancelada
    {
        [JsonProperty("id")]
        public int id { get; set; }

        [JsonProperty("value")]
        public double value { get; set; }

        [JsonProperty("dateTime")]
        public string dateTime { get; set; }

    }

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

        [JsonProperty("value")]
        public List<string> value { get; set; }

    }

}
