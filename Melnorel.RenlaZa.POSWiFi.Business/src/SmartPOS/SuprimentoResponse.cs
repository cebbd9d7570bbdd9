/*
 * Reply to a cash top-up, carrying only the receipt text as a string under the JSON key receipt.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Net.Http;


namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class SuprimentoResponse
    {
        [JsonProperty("receipt")]
        public string Receipt { get; set; }

    }
}
