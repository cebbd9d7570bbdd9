/*
 * Uma venda do terminal na lista de vendas: itens, pagamentos TEF e totais.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// None of these types has JsonProperty attributes, so Newtonsoft.Json uses the lower-case
    /// property names as the JSON keys. Renaming a property changes the JSON.
    /// </summary>
    public class VendaSmartPosResponse
    {
        public int id { get; set; }
        public string document { get; set; }
        public string datetime { get; set; }
        public double discount { get; set; }
        public double total { get; set; }
        public string productNames { get; set; }
        public string paymentNames { get; set; }
        public string paymentName { get; set; }
        public bool canceled { get; set; }
        /// <summary>
        /// items and payments are null until they are set and are then written as JSON null.
        /// </summary>
        public List<ItensVenda> items { get; set; }
        public List<Pagamentos> payments { get; set; }
    }

    public class ItensVenda
    {
        public int id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        /// <summary>
        /// quantity is a double, so fractional quantities are kept.
        /// </summary>
        public double quantity { get; set; }
        public double unitPrice { get; set; }
        public double total { get; set; }
        public string unit { get; set; }
        public string fuelPumpId { get; set; }
    }

    /// <summary>
    /// Each payment wraps one Tef. A payment with no card data has tef null.
    /// </summary>
    public class Pagamentos
    {
        public Tef tef { get; set; }
    }

    public class Tef
    {
        public double value { get; set; }
        public string nsuNumber { get; set; }
        public string dateTime { get; set; }
    }
}
