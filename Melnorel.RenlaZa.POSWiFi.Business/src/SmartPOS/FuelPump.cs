/*
 * Maps a pump's string id, name, manual flag and the Product it dispenses, all as public fields;
 * manual is false when the key is absent.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class FuelPump
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("manual")]
        public bool Manual;

        [JsonProperty("product")]
        public Product Product;
    }
}
