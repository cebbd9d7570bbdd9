/*
 * Models the activation exchange for a QR wallet point of sale. The request sends a status, the
 * store CNPJ, a description, an external code and a QR format, and the response returns the
 * assigned pos_id with its activation date. JsonProperty attributes fix the wire names, so
 * renaming a C# property leaves the JSON unchanged, while editing an attribute string changes the
 * contract.
 */
using Newtonsoft.Json;
using System;

namespace Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes
{
    public class AtivacaoQRBeltaroRequest
    {
        /// <summary>
        /// Formatqr is nested and is only reachable as AtivacaoQRBeltaroRequest.Formatqr; FormatQR
        /// stays null unless set, and under default settings Newtonsoft then writes it as null.
        /// </summary>
        public class Formatqr
        {
            [JsonProperty("type")]
            public string Tipo { get; set; }
            [JsonProperty("description")]
            public string Description { get; set; }
        }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("store_cnpj")]
        public string StoreCnpj { get; set; }
        [JsonProperty("pos_description")]
        public string PosDescription { get; set; }
        [JsonProperty("external_code")]
        public string ExternalCode { get; set; }
        [JsonProperty("formatqr")]
        public Formatqr FormatQR { get; set; }

    }
    public class AtivacaoQRBeltaroResponse
    {
        /// <summary>
        /// This nested Data shadows the namespace-level Data within the response, so Dados reads
        /// only these four fields.
        /// </summary>
        public class Data
        {
            [JsonProperty("pos_id")]
            public string PosID { get; set; }
            [JsonProperty("store_cnpj")]
            public string StoreCnpj { get; set; }
            [JsonProperty("pos_description")]
            public string PosDescription { get; set; }
            /// <summary>
            /// Parsed into a DateTime; a missing date_active leaves DateTime.MinValue.
            /// </summary>
            [JsonProperty("date_active")]
            public DateTime DateActive { get; set; }
        }
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("data")]
        public Data Dados { get; set; }
    }
}
