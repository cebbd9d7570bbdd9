/*
 * Request and response classes for the postal-code service's token and address calls, serialized
 * by Newtonsoft.Json through their JsonProperty names. Each response keeps the raw HTTP status in
 * StatusCode and derives an HttpStatusCode from it.
 */
using Newtonsoft.Json;
using System.Net;


namespace Melnorel.RenlaZa.Data.ApiCep_Json_Classes
{
    public class TokenResponse
    {
        [JsonProperty("exp")]
        public string Exp { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// The status is converted on each read through ToEnum, and unlike the company-registry
        /// response there is no special case for 429.
        /// </summary>
        public HttpStatusCode Status { get => StatusCode.ToEnum<HttpStatusCode>(); }
        public int StatusCode { get; set; }
    }

    public class TokenRequest
    {
        /// <summary>
        /// These JsonProperty names set the keys under which the credentials are serialized in the
        /// token request.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }

    public class ApiCepResponse
    {
        [JsonProperty("linxcep")]
        public BeltaroCepResponse BeltaroCep { get; set; }
        public HttpStatusCode Status { get => StatusCode.ToEnum<HttpStatusCode>(); }
        public int StatusCode { get; set; }
    }
}
