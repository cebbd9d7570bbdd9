/*
 * Maps an employee's id, code, name and rfid; rfid is a string, so its text is kept exactly as
 * sent.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class Employee
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("rfid")]
        public string Rfid { get; set; }
    }
}
