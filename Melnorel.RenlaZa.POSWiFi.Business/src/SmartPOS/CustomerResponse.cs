/*
 * Wraps one page of Customer objects with nextPage and prevPage numbers; Customers is null and
 * both numbers are 0 when their keys are absent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class CustomerResponse
    {
        [JsonProperty("customers")]
        public List<Customer> Customers { get; set; }

        [JsonProperty("nextPage")]
        public int NextPage { get; set; }

        [JsonProperty("prevPage")]
        public int PrevPage { get; set; }
    }
}
