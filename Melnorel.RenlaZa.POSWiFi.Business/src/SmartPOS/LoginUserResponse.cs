/*
 * JSON reply to a user login: the bearer token, the salesman name and a nested Permissions object
 * whose two flags tell the terminal whether cancelling sales and changing settings are allowed.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Security;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class LoginUserResponse
    {
        [JsonProperty("token")]
        public string Token;

        [JsonProperty("salesmanName")]
        public string SalesmanName;

        [JsonProperty("permissions")]
        public Permissions Permissions;
    }

    public class Permissions {
        [JsonProperty("saleCancel")]
        public bool SaleCancel;

        [JsonProperty("changeSettings")]
        public bool ChangeSettings;
    }
}
