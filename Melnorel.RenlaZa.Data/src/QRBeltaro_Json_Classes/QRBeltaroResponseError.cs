/*
 * Maps an error body whose only top-level member is an error object holding a code, a numeric
 * type, a message and per-language descriptions. It shares no member with the success envelope.
 * Newtonsoft ignores unknown members by default, so this body read into one of the response
 * classes leaves Success false and data null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class QRBeltaroResponseError
    {
        public class Language 
        {
            [JsonProperty("tag")]
            public string Tag { get; set; }
            [JsonProperty("description")]
            public string Description { get; set; }
        }
        public class Erro 
        {
            [JsonProperty("code")]
            public string Code { get; set; }
            [JsonProperty("type")]
            public int Tipo { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
            [JsonProperty("languages")]
            public List<Language> Languages { get; set; }
        }
        [JsonProperty("error")]
        public Erro Error { get; set; }
    }
}
