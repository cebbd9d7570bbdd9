/*
 * Newtonsoft.Json fills these classes from the company-registry lookup response, one class per
 * nested JSON object, bound by the JsonProperty names. The HTTP status is not part of the JSON
 * body. It is kept as a raw int in StatusCode and exposed as an HttpStatusCode through
 * StatusRetCode. Nested objects and lists have no initializers, so they stay null when their keys
 * are absent.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;

namespace Melnorel.RenlaZa.Data.ApiCNPJ_Json_Classes
{
    //NOVA API CNPJ
    public class ApiCNPJResponse
    {
        /// <summary>
        /// The status is computed on each read. Code 429, the rate-limit status, is reported as
        /// InternalServerError, so callers handle it as a server failure; every other code is
        /// converted through the ToEnum extension.
        /// </summary>
        public HttpStatusCode StatusRetCode
        {//Conversao de status da requisição da API CNPJ
            get
            {
                if (this.StatusCode == 429)
                    return HttpStatusCode.InternalServerError;
                
                return StatusCode.ToEnum<HttpStatusCode>();
            }
        }

        /// <summary>
        /// It has no JsonProperty attribute, so it binds only to a key named like the property;
        /// otherwise the caller must set it before StatusRetCode is read.
        /// </summary>
        public int StatusCode { get; set; }

        [JsonProperty("update")]
        public string Updated { get; set; }

        [JsonProperty("taxID")]
        public string TaxID { get; set; }

        [JsonProperty("alias")]
        public string Alias { get; set; }

        [JsonProperty("head")]
        public string Head { get; set; }

        [JsonProperty("company")]
        public CompanyCNPJResponse Company { get; set; }

        /// <summary>
        /// This is a non-nullable DateTime, so a missing statusDate key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("statusDate")]
        public DateTime StatusDate { get; set; }

        [JsonProperty("status")]
        public StatusCNPJResponse Status { get; set; }

        [JsonProperty("address")]
        public AddressCNPJResponse Address { get; set; }

        [JsonProperty("phones")]
        public List<PhoneCNPJResponse> Phones { get; set; }

        [JsonProperty("emails")]
        public List<EmailCNPJResponse> Emails { get; set; }
    }

    public class CompanyCNPJResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class AddressCNPJResponse
    {
        [JsonProperty("municipality")]
        public string Municipality { get; set; }

        [JsonProperty("street")]
        public string Street { get; set; }

        /// <summary>
        /// The number is kept as a string, so values with letters or leading zeros are preserved.
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("zip")]
        public string Zip { get; set; }

        [JsonProperty("country")]
        public CountryCNPJResponse Country { get; set; }
    }

    public class PhoneCNPJResponse
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("area")]
        public string Area { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }
    }

    public class EmailCNPJResponse
    {
        [JsonProperty("ownership")]
        public string Ownership { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        /// <summary>
        /// Despite the plural name, this is filled from the singular domain key and holds one
        /// string.
        /// </summary>
        [JsonProperty("domain")]
        public string Domains { get; set; }
    }

    public class CountryCNPJResponse
    {
        /// <summary>
        /// Country and status ids are the only numeric fields, and most of the others are strings.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    public class StatusCNPJResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
