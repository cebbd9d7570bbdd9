/*
 * Carries an error reply as four public fields: detail, status, title and type.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class ErrorResponse
    {
        /// <summary>
        /// The parameterless constructor lets Newtonsoft.Json create an instance and then fill the
        /// fields from the JSON.
        /// </summary>
        public ErrorResponse() { }

        /// <summary>
        /// Leaves Title and Type null; use the four-argument form to set them.
        /// </summary>
        public ErrorResponse(string detail, int status) 
        {
            Detail = detail;
            Status = status;
        }

        public ErrorResponse(string detail, int status, string title, string type)
        {
            Detail = detail;
            Status = status;
            Title = title;
            Type = type;
        }

        [JsonProperty("detail")]
        public string Detail;

        [JsonProperty("status")]
        public int Status;

        [JsonProperty("title")]
        public string Title;

        [JsonProperty("type")]
        public string Type;
    }
}
