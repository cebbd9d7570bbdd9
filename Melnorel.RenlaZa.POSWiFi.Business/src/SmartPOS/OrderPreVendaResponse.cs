/*
 * Reads a single orderId, which is 0 if absent; the class has internal access, so it is visible
 * only inside its assembly.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    class OrderPreVendaResponse
    {
        [JsonProperty("orderId")]
        public int orderId;
    }
}
