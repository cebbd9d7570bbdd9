/*
 * Two strings, plate and vehicle, bound to JSON keys of the same name; an absent key leaves null.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class CustomerFleetResponse
    {
        [JsonProperty("plate")]
        public string Plate { get; set; }

        [JsonProperty("vehicle")]
        public string Vehicle { get; set; }
    }
}
