/*
 * Models the JSON of the restaurant marketplace API: event entries, merchant details with opening
 * hours, and orders with merchant, payment and customer data. Each property is bound by its
 * JsonProperty key, so the lowercase C# names do not affect the wire format. EventosResponse and
 * PedidoIFood share their names with classes in the grocery namespace, so code that uses both has
 * to qualify them by namespace. Nested objects and lists stay null when their key is missing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.IFood_Json_Classes
{
    /// <summary>
    /// Base address type; AddressMerchant extends it, so merchant addresses carry these eight
    /// fields plus coordinates.
    /// </summary>
    public class Address
    {
        [JsonProperty("formattedAddress")]
        public string formattedAddress { get; set; }

        [JsonProperty("country")]
        public string country { get; set; }

        [JsonProperty("state")]
        public string state { get; set; }

        [JsonProperty("city")]
        public string city { get; set; }

        [JsonProperty("neighborhood")]
        public string neighborhood { get; set; }

        [JsonProperty("streetName")]
        public string streetName { get; set; }

        [JsonProperty("streetNumber")]
        public string streetNumber { get; set; }

        [JsonProperty("postalCode")]
        public string postalCode { get; set; }
    }
    /// <summary>
    /// Event entry; unlike the grocery event, its id is a string, and CorrelationID is read from
    /// correlationId.
    /// </summary>
    public class EventosResponse
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("correlationId")]
        public string CorrelationID { get; set; }

        /// <summary>
        /// CreatedAt needs a parseable date; when the key is absent it stays DateTime.MinValue.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Resposta do estabelecimento na API iFood
    /// </summary>
    public class MerchantResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }        

        [JsonProperty("deliveryTime")]
        public int DeliveryTime { get; set; }

        /// <summary>
        /// Resources is a List&lt;object&gt;, so Newtonsoft stores nested JSON objects as JObject
        /// and arrays as JArray, and plain values as primitives such as string or long.
        /// </summary>
        [JsonProperty("resources")]
        public List<object> Resources { get; set; }

        /// <summary>
        /// The property is named OpeningHourss but binds to the key openingHours.
        /// </summary>
        [JsonProperty("openingHours")]
        public OpeningHours OpeningHourss { get; set; }

        [JsonProperty("address")]
        public AddressMerchant Address { get; set; }
    }

    public class OpeningHours
    {
        [JsonProperty("storeId")]
        public string StoreId { get; set; }

        [JsonProperty("shifts")]
        public List<Shift> Shifts { get; set; }
    }

    /// <summary>
    /// One opening shift; Start stays a string and Duration an integer, both as sent.
    /// </summary>
    public class Shift
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("storeId")]
        public string StoreId { get; set; }

        [JsonProperty("dayOfWeek")]
        public string DayOfWeek { get; set; }

        [JsonProperty("start")]
        public string Start { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }
    }    

    /// <summary>
    /// Inherits every Address key and adds coordinates, all read from one JSON object.
    /// </summary>
    public class AddressMerchant : Address
    {
        [JsonProperty("coordinates")]
        public Coordinates Coordinates { get; set; }
    }

    /// <summary>
    /// Root of a restaurant order; id, reference and shortReference are all strings.
    /// </summary>
    public class PedidoIFood
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("reference")]
        public string reference { get; set; }

        [JsonProperty("shortReference")]
        public string shortReference { get; set; }

        [JsonProperty("createdAt")]
        public DateTime createdAt { get; set; }

        [JsonProperty("scheduled")]
        public bool scheduled { get; set; }

        [JsonProperty("type")]
        public string type { get; set; }

        [JsonProperty("merchant")]
        public Merchant merchant { get; set; }

        [JsonProperty("payments")]
        public List<Payment> payments { get; set; }

        [JsonProperty("customer")]
        public Customer customer { get; set; }

        [JsonProperty("items")]
        public List<Item> items { get; set; }

        /// <summary>
        /// subTotal, totalPrice and deliveryFee are read as sent; nothing here derives one from the
        /// others.
        /// </summary>
        [JsonProperty("subTotal")]
        public double subTotal { get; set; }

        [JsonProperty("totalPrice")]
        public double totalPrice { get; set; }

        [JsonProperty("deliveryFee")]
        public double deliveryFee { get; set; }

        [JsonProperty("deliveryAddress")]
        public DeliveryAddress deliveryAddress { get; set; }

        /// <summary>
        /// deliveryDateTime and preparationStartDateTime are non-nullable, so a missing value
        /// appears as DateTime.MinValue.
        /// </summary>
        [JsonProperty("deliveryDateTime")]
        public DateTime deliveryDateTime { get; set; }

        [JsonProperty("preparationStartDateTime")]
        public DateTime preparationStartDateTime { get; set; }

        [JsonProperty("localizer")]
        public Localizer localizer { get; set; }

        [JsonProperty("preparationTimeInSeconds")]
        public int preparationTimeInSeconds { get; set; }

        [JsonProperty("isTest")]
        public bool isTest { get; set; }

        [JsonProperty("benefits")]
        public List<Benefit> benefits { get; set; }
    }

    /// <summary>
    /// Merchant summary inside the order; phones is a string list, and address uses the base
    /// Address without coordinates.
    /// </summary>
    public class Merchant
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("shortId")]
        public string shortId { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("phones")]
        public List<string> phones { get; set; }

        [JsonProperty("address")]
        public Address address { get; set; }
    }

    /// <summary>
    /// Payment line; prepaid is a boolean, while transaction, issuer, collector and
    /// authorizationCode are kept as strings.
    /// </summary>
    public class Payment
    {
        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("code")]
        public string code { get; set; }

        [JsonProperty("value")]
        public double value { get; set; }

        [JsonProperty("prepaid")]
        public bool prepaid { get; set; }

        [JsonProperty("transaction")]
        public string transaction { get; set; }

        [JsonProperty("issuer")]
        public string issuer { get; set; }

        [JsonProperty("collector")]
        public string collector { get; set; }

        [JsonProperty("authorizationCode")]
        public string authorizationCode { get; set; }
    }

    public class Customer
    {
        [JsonProperty("id")]
        public string id { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        /// <summary>
        /// CPFCNPJ is filled from the key taxPayerIdentificationNumber, so its name differs from
        /// the wire key.
        /// </summary>
        [JsonProperty("taxPayerIdentificationNumber")]
        public string CPFCNPJ { get; set; }

        [JsonProperty("phone")]
        public string phone { get; set; }

        [JsonProperty("email")]
        public string email { get; set; }

        /// <summary>
        /// ordersCountOnRestaurant is an integer count read as sent.
        /// </summary>
        [JsonProperty("ordersCountOnRestaurant")]
        public int ordersCountOnRestaurant { get; set; }
    }
}
