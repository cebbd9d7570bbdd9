/*
 * Maps the delivery platform's JSON to plain classes for order items and their sub-items, delivery
 * addresses with coordinates, benefits split between sponsors, and the token and acknowledgement
 * exchanges. Item owns a list of SubItem, DeliveryAddress nests Coordinates and can render itself
 * as one address line, and Benefit nests SponsorshipValues. Every property carries a JsonProperty
 * name, so the wire key stays fixed even if the C# property is renamed. Any key missing from
 * incoming JSON leaves its property at the default: null for strings, lists and objects, 0 for
 * numbers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.IFood_Json_Classes
{
    /// <summary>
    /// One order line with its own money fields and the options in subItems; subItems stays null,
    /// not empty, when the key is absent, so check it before iterating.
    /// </summary>
    public class Item
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("quantity")]
        public double quantity { get; set; }

        [JsonProperty("price")]
        public double price { get; set; }

        [JsonProperty("subItemsPrice")]
        public double subItemsPrice { get; set; }

        [JsonProperty("totalPrice")]
        public double totalPrice { get; set; }

        [JsonProperty("discount")]
        public double discount { get; set; }

        [JsonProperty("addition")]
        public double addition { get; set; }

        [JsonProperty("externalId")]
        public string externalId { get; set; }

        [JsonProperty("externalCode")]
        public string externalCode { get; set; }

        [JsonProperty("subItems")]
        public List<SubItem> subItems { get; set; }

        [JsonProperty("observations")]
        public string observations { get; set; }
    }

    /// <summary>
    /// Unlike Item, the numeric-looking values here are held as strings, so any arithmetic on them
    /// needs parsing first.
    /// </summary>
    public class SubItem
    {
        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("quantity")]
        public string quantity { get; set; }

        [JsonProperty("price")]
        public string price { get; set; }

        [JsonProperty("totalPrice")]
        public string totalPrice { get; set; }

        [JsonProperty("discount")]
        public string discount { get; set; }

        [JsonProperty("addition")]
        public string addition { get; set; }

        [JsonProperty("externalCode")]
        public string externalCode { get; set; }
    }

    public class Coordinates
    {
        [JsonProperty("latitude")]
        public double latitude { get; set; }

        [JsonProperty("longitude")]
        public double longitude { get; set; }
    }

    public class DeliveryAddress
    {
        [JsonProperty("formattedAddress")]
        public string formattedAddress { get; set; }

        [JsonProperty("country")]
        public string country { get; set; }

        [JsonProperty("state")]
        public string state { get; set; }

        [JsonProperty("city")]
        public string city { get; set; }

        [JsonProperty("coordinates")]
        public Coordinates coordinates { get; set; }

        [JsonProperty("neighborhood")]
        public string neighborhood { get; set; }

        [JsonProperty("streetName")]
        public string streetName { get; set; }

        [JsonProperty("streetNumber")]
        public string streetNumber { get; set; }

        [JsonProperty("postalCode")]
        public string postalCode { get; set; }

        [JsonProperty("complement")]
        public string complement { get; set; }

        /// <summary>
        /// Joins the parts that are not empty in the order street, number, complement,
        /// neighborhood, city, state, postal code, putting a comma and a space before every part
        /// after the street; country, formattedAddress and coordinates are never used. Example:
        /// streetName "Rua A", streetNumber "10", complement blank, city "Cidade" gives "Rua A, 10,
        /// Cidade". If streetName is blank the separator before the first part is dropped, as in
        /// "10, Cidade", and if every part is blank the result is an empty string.
        /// </summary>
        public override string ToString()
        {
            string Endereco = string.Empty;

            if (!Util.IsNullOrTrimEmpty(streetName))
                Endereco += streetName;
            if (!Util.IsNullOrTrimEmpty(streetNumber))
                Endereco += ", " + streetNumber;
            if (!Util.IsNullOrTrimEmpty(complement))
                Endereco += ", " + complement;
            if (!Util.IsNullOrTrimEmpty(neighborhood))
                Endereco += ", " + neighborhood;
            if (!Util.IsNullOrTrimEmpty(city))
                Endereco += ", " + city;
            if (!Util.IsNullOrTrimEmpty(state))
                Endereco += ", " + state;
            if (!Util.IsNullOrTrimEmpty(postalCode))
                Endereco += ", " + postalCode;

            return Util.IsNullOrTrimEmpty(streetName) && Endereco.Length > 0 ? Endereco.Substring(2) : Endereco;
        }
    }

    public class Localizer
    {
        [JsonProperty("id")] 
        public string id { get; set; }
    }

    /// <summary>
    /// Splits a benefit's value between two sponsors under two upper-case JSON keys; the attributes
    /// keep that exact casing when writing.
    /// </summary>
    public class SponsorshipValues
    {
        [JsonProperty("IFOOD")] 
        public double IFOOD { get; set; }

        [JsonProperty("MERCHANT")]
        public double MERCHANT { get; set; }
    }

    public class Benefit
    {
        [JsonProperty("value")] 
        public double value { get; set; }

        [JsonProperty("sponsorshipValues")]
        public SponsorshipValues sponsorshipValues { get; set; }

        [JsonProperty("target")]
        public string target { get; set; }
        
        /// <summary>
        /// The property is spelled targetID, but the attribute keeps the wire key as targetId.
        /// </summary>
        [JsonProperty("targetId")]
        public int targetID { get; set; }
    }

    /// <summary>
    /// Holds the token fields beside timestamp, status, error, message and path, so one
    /// deserialization reads either reply shape; fields the reply lacks stay null. ExpiresIn and
    /// Status are strings, so numeric use needs parsing.
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }
        [JsonProperty("scope")]
        public string Scope { get; set; }
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
    }

    /// <summary>
    /// Token request body; Usuario and Senha go out under the keys username and password.
    /// </summary>
    public class TokenRequest
    {
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
        [JsonProperty("client_secret")]
        public string ClientSecret { get; set; }
        [JsonProperty("grant_type")]
        public string GrantType { get; set; }
        [JsonProperty("username")]
        public string Usuario { get; set; }
        [JsonProperty("password")]
        public string Senha { get; set; }        
    }

    public class AckRequest
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
