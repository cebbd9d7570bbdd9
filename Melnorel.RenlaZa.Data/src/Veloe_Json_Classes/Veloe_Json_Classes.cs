/*
 * Request and response classes of the Veloe monitoring calls. The token call is an OAuth 2
 * client-credentials request (scope and grant_type go as form fields, so TokenRequest carries
 * nothing); its reply uses the OAuth 2 keys. The ping body identifies the establishment by its
 * Veloe id and CNPJ.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.Veloe_Json_Classes
{
    public class TokenRequest
    {
    }

    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string Description { get; set; }

        [JsonProperty("codeStatus")]
        public int CodeStatus { get; set; }
    }

    public class PingRequest
    {
        [JsonProperty("idEc")]
        public int IdEc { get; set; }

        [JsonProperty("cnpj")]
        public string Cnpj { get; set; }
    }

    public class PingResponse
    {
    }
}
