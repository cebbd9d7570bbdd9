/*
 * Sends log data under a file name with two independent flags, starting and ending, which default
 * to false and may be set together.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class DeviceLogRequest
    {
        [JsonProperty("filename")]
        public string FileName { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }
        
        [JsonProperty("starting")]
        public bool Starting { get; set; }

        [JsonProperty("ending")]
        public bool Ending { get; set; }
    }
}
