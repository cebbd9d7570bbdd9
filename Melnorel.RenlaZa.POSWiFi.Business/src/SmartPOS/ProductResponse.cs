/*
 * Uma página da lista de produtos.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// NextPage and PrevPage are plain ints, so a page number that is not set is sent as 0.
    /// </summary>
    public class ProductResponse
    {
        [JsonProperty("products")]
        public List<Product> Products;
        [JsonProperty("nextPage")]
        public int NextPage;
        [JsonProperty("prevPage")]
        public int PrevPage;
    }
}
