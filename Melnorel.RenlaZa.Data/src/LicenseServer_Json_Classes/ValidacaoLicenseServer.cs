/*
 * Holds the values sent to the license server to validate a license for a client, key, user,
 * terminal and version.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.LicenseServer_Json_Classes
{
    public class ValidacaoLicenseServer
    {
        public int IdLicenca { get; set; }
        /// <summary>
        /// DefaultValue is metadata only, so the strings still start null unless a serializer
        /// setting such as DefaultValueHandling reads it.
        /// </summary>
        [DefaultValue("")]
        public string IdCliente { get; set; }
        [DefaultValue("")]
        public string Chave { get; set; }
        [DefaultValue("")]
        public string Usuario { get; set; }
        [DefaultValue("")]
        public string Terminal { get; set; }
        [DefaultValue("")]
        public string Versao { get; set; }
    }
}
