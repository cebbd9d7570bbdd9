/*
 * Wraps one page of Employee objects with nextPage and prevPage numbers; an absent key leaves the
 * list null or the number 0.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class EmployeeResponse
    {
        [JsonProperty("employees")]
        public List<Employee> Employees { get; set; }

        [JsonProperty("nextPage")]
        public int NextPage { get; set; }

        [JsonProperty("prevPage")]
        public int PrevPage { get; set; }
    }
}
