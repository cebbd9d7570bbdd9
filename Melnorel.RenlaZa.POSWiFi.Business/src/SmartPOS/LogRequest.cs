/*
 * Sends log entries with long start and end values; the entries stay untyped JTokens, so any JSON
 * shape passes through without a matching class.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class LogRequest
    {
        [JsonProperty("start")]
        public long Start { get; set; }

        [JsonProperty("end")]
        public long End { get; set; }

        [JsonProperty("data")]
        public List<JToken> Data { get; set; }
    }
}
