/*
 * Holds one loyalty-bonus record tied to a Venda and keeps its sensitive fields in encoded form.
 * The plain properties ValorBonus, NumeroTelefone, SkuBonus and Itens are what the program reads
 * and writes. Each has a companion property that converts it through Util.CriptografarCompactado
 * and Util.DescriptografarCompactado on every access: reading a companion encodes the current
 * plain value, and assigning one decodes it and overwrites the plain value, so the two sides never
 * hold separate state. Most converters catch failures, log them through Util.GerarLog and return
 * null or leave the plain value unchanged.
 */
using Iesi.Collections.Generic;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace Melnorel.RenlaZa.Data
{
    public class CRMBonus
    {
        #region Propriedades.

        public virtual int Id { get; set; }

        public virtual string IdUsuario { get; set; }

        public virtual string IdCampanha { get; set; }

        public virtual bool UsouBonus { get; set; }

        public virtual bool PinMaster { get; set; }

        public virtual string IdBonus { get; set; }

        public virtual string IdPedido { get; set; }

        public virtual string IdVendaCRMBonus { get; set; }

        public virtual bool Cancelado { get; set; }

        public virtual double ValorBonus { get; set; }

        /// <summary>
        /// Encoded form of ValorBonus as Base64 text. The number goes out through ToString in the
        /// current culture and comes back through TryParse with the invariant culture, falling
        /// back to the current culture for values written in that culture's number format.
        /// </summary>
        public virtual string ValorBonusCriptografado
        {
            get
            {
                try
                {
                    var temp = Util.CriptografarCompactado(ValorBonus.ToString());
                    return Convert.ToBase64String(temp);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "CRMBonus - Erro ao criptografar o valor de bônus. " + ex.Message);
                    return null;
                }
            }
            set
            {
                // A null or empty stored value leaves ValorBonus at whatever it already holds. A
                // value that decodes but does not parse as a number is logged and also leaves
                // ValorBonus unchanged.
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        var bytes = Convert.FromBase64String(value);
                        var temp = Util.DescriptografarCompactado(bytes);
                        double valorBonus;
                        if (double.TryParse(temp, NumberStyles.Float, CultureInfo.InvariantCulture, out valorBonus) || double.TryParse(temp, out valorBonus))
                            ValorBonus = valorBonus;
                        else
                            Util.GerarLog(TiposLog.Erro, "CRMBonus - Erro ao converter ValorBonus para double.");
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Erro, "CRMBonus - Erro ao descriptografar o valor de bônus. " + ex.Message);
                    }
                }
            }
        }

        public virtual string NumeroTelefone { get; set; }

        /// <summary>
        /// This converter has no try/catch. Invalid Base64 makes Convert.FromBase64String throw
        /// FormatException out of the setter, and any failure of the encryption helpers reaches the
        /// caller.
        /// </summary>
        public virtual string NumeroTelefoneCriptografado
        {
            get
            {
                if (NumeroTelefone.IsNullOrEmpty())
                    return null;

                var bytes = Util.CriptografarCompactado(NumeroTelefone);
                return Convert.ToBase64String(bytes);
            }
            set
            {
                if (value.IsNullOrEmpty())
                    return;

                var bytes = Convert.FromBase64String(value);
                NumeroTelefone = Util.DescriptografarCompactado(bytes);
            }
        }

        public virtual Venda Venda { get; set; }

        public virtual ISet<string> SkuBonus { get; set; }

        /// <summary>
        /// Stores the SKU set as one encrypted byte array of the SKUs joined by semicolons, so
        /// {"A1","B2"} becomes "A1;B2". An empty set is stored as null, and reading null leaves
        /// SkuBonus as it was, so once persisted an empty set and no set look the same.
        /// </summary>
        public virtual byte[] SkuBonusCompactado
        {
            get
            {
                if (SkuBonus == null || SkuBonus.Count == 0)
                    return null;

                try
                {
                    var json = string.Join(";", SkuBonus);
                    return Util.CriptografarCompactado(json);
                }
                catch (Exception ex)
                {

                    Util.GerarLog(TiposLog.Erro, "Erro ao converter os bonus de CRMBonus. " + ex.Message);
                    return null;
                }
            }
            set
            {
                if (value == null)
                    return;

                try
                {
                    string json = Util.DescriptografarCompactado(value);
                    // Splitting on semicolons rebuilds the set, so an SKU that itself contains a
                    // semicolon comes back as two entries, and repeated pieces collapse into one
                    // entry.
                    if (!json.IsNullOrEmpty())
                        SkuBonus = new HashedSet<string>(json.Split(';'));
                }
                catch (Exception ex)
                {

                    Util.GerarLog(TiposLog.Erro, "Erro ao converter os bonus de CRMBonus. " + ex.Message);
                }
            }
        }

        public virtual ISet<object> Itens { get; set; }

        /// <summary>
        /// Serializes the items to JSON through ToJsonSemNulos and then encrypts that JSON. A null
        /// or empty set is stored as null.
        /// </summary>
        public virtual byte[] ItensCompactado
        {
            get
            {
                if (Itens == null || Itens.Count == 0)
                    return null;

                try
                {
                    var json = Itens.ToJsonSemNulos();
                    return Util.CriptografarCompactado(json);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "Erro ao converter os itens do CRMBonus. " + ex.Message);
                    return null;
                }
            }
            set
            {
                if (value == null)
                    return;

                try
                {
                    string json = Util.DescriptografarCompactado(value);
                    if (!json.IsNullOrEmpty())
                        Itens = new HashedSet<object>(JsonConvert.DeserializeObject<System.Collections.Generic.List<object>>(json));
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, "Erro ao converter os itens do CRMBonus. " + ex.Message);
                }
            }
        }

        #endregion
    }
}
