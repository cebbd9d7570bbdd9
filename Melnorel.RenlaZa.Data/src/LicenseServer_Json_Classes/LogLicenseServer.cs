/*
 * Holds one log record sent to the license server, with the product, client, key, user,
 * authentication name, terminal, time, branch and details. All members sit in a single Envio
 * region. The int, bool and DateTime members always carry a value: zero, false or
 * DateTime.MinValue when unset.
 */
using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.LicenseServer_Json_Classes
{
    public class LogLicenseServer
    {
        #region Envio
        public int IdProduto { get; set; }
        [DefaultValue("")]
        public string IdCliente { get; set; }
        [DefaultValue("")]
        public string Chave { get; set; }
        [DefaultValue("")]
        public string Usuario { get; set; }
        public int IdUsuario { get; set; }
        [DefaultValue("")]
        public string NomeAutenticacao { get; set; }
        [DefaultValue("")]
        public string Terminal { get; set; }
        [DefaultValue("")]
        public DateTime Data { get; set; }
        [DefaultValue("")]
        public string CodigoFilial { get; set; }
        [DefaultValue("")]
        public string NomeFilial { get; set; }
        public bool IndicaLoja { get; set; }
        public int IdBeltaro { get; set; }
        [DefaultValue("")]
        public string Detalhes { get; set; }

        #endregion


    }
}
