/*
 * Configurações que o SmartPOS lê ao iniciar: bandeira, retaguarda, formas de pagamento, tipos de sangria e as opções de venda.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Backoffice, Franchise and Withdrawals start as new instances, so they are written as an
    /// object or an empty list even when never filled. DeviceLog and Payments start as null and are
    /// written as JSON null unless they are assigned.
    /// </summary>
    public class SettingResponse
    {
        [JsonProperty("backoffice")]
        public Backoffice Backoffice { get; set; } = new Backoffice();
        [JsonProperty("franchise")]
        public Franchise Franchise { get; set; } = new Franchise();
        [JsonProperty("deviceLog")]
        public DeviceLog DeviceLog { get; set; }
        [JsonProperty("payments")]
        public List<Payment> Payments { get; set; }
        [JsonProperty("withdrawals")]
        public List<Withdrawal> Withdrawals { get; set; } = new List<Withdrawal>();
        [JsonProperty("showProducts")]
        public bool ShowProducts { get; set; }
        [JsonProperty("showFuelPumps")]
        public bool ShowFuelPumps { get; set; }
        [JsonProperty("requestSalesman")]
        public bool RequestSalesman { get; set; }
        [JsonProperty("requestLogin")]
        public bool RequestLogin { get; set; }
        [JsonProperty("enableNFE")]
        public bool EnableNFE { get; set; }
        [JsonProperty("checkSaleCustomer")]
        public bool CheckSaleCustomer { get; set; }
        [JsonProperty("checkItemInventory")]
        public bool CheckItemInventory { get; set; }
        [JsonProperty("closeReportPrintMode")]
        public int CloseReportPrintMode { get; set; }
        [JsonProperty("groupedUserMode")]
        public int GroupedUserMode { get; set; }
        [JsonProperty("shiftWorkMode")]
        public int ShiftWorkMode { get; set; }
        [JsonProperty("isPafEcf")]
        public bool IsPafEcf { get; set; }
        [JsonProperty("reserveFuelling")]
        public bool ReserveFuelling { get; set; }
        [JsonProperty("voucherPostoAki")]
        public bool VoucherPostoAki { get; set; }
        /// <summary>
        /// replaceNotApprovedPayment and codeActive keep lower-case C# names, but the JSON names
        /// come from the attributes, so renaming these properties does not change the JSON.
        /// </summary>
        [JsonProperty("replaceNotApprovedPayment")]
        public bool replaceNotApprovedPayment { get; set; }
        [JsonProperty("codeActive")]
        public string codeActive { get; set; }
    }

    /// <summary>
    /// Until it is filled, the default instance from SettingResponse's initializer has Id 0 and a
    /// null Name and Phone.
    /// </summary>
    public class Backoffice
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("phone")]
        public string Phone { get; set; }
    }

    public class Franchise
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Interval and Timeout are plain ints whose unit the type does not state. When the fields are
    /// absent, an object that is read back has Active false and both numbers zero.
    /// </summary>
    public class DeviceLog
    {
        [JsonProperty("active")]
        public bool Active { get; set; }
        [JsonProperty("interval")]
        public int Interval { get; set; }
        [JsonProperty("timeout")]
        public int Timeout { get; set; }
    }

    /// <summary>
    /// This is one payment method in the settings list. CreditCheck is false and Dtef is 0 when
    /// their JSON fields are absent.
    /// </summary>
    public class Payment
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// Dtef is a byte, so it can only hold values from 0 to 255.
        /// </summary>
        [JsonProperty("dtef")]
        public byte Dtef { get; set; }
        [JsonProperty("creditCheck")]
        public bool CreditCheck { get; set; }
    }

    /// <summary>
    /// This is one withdrawal type in the settings list, made of an id and a display name.
    /// </summary>
    public class Withdrawal
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
