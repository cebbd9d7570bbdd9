/*
 * Two strings, name and cpf, bound to lowercase JSON keys; an absent key leaves the property null.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class CustomerDriverResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("cpf")]
        public string Cpf { get; set; }
    }
}
