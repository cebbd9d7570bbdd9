/*
 * Body of a cash top-up request, bound by Newtonsoft.Json from the keys value, info and
 * layoutColumns; the amount is a Double, so cents are subject to binary floating-point rounding.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Services;
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Net.Http;


namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    public class SuprimentoRequest
    {
        [JsonProperty("value")]
        public Double Value { get; set; }

        [JsonProperty("info")]
        public String Info { get; set; }

        [JsonProperty("layoutColumns")]
        public int LayoutColumns { get; set; }

    }
}
