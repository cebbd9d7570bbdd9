/*
 * Holds the license server's reply to a client registration: the contracted and in-use counts, the
 * status, offline days and an entity key, all as strings.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.LicenseServer_Json_Classes
{
    public class RespostaCadastroLicenseServer
    {
        [DefaultValue("")]
        public string Id { get; set; }
        [DefaultValue("")]
        public string Tipo { get; set; }
        /// <summary>
        /// QtdeContratada and QtdeEmUso are strings, so compare them only after parsing; compared
        /// as text, "10" sorts before "9".
        /// </summary>
        [DefaultValue("")]
        public string QtdeContratada { get; set; }
        [DefaultValue("")]
        public string QtdeEmUso { get; set; }
        [DefaultValue("")]
        public string LxStatusLicencaCliente { get; set; }
        [DefaultValue("")]
        public string DiasOffline { get; set; }
        [DefaultValue("")]
        public string EntityUniqueKey { get; set; }
        [DefaultValue("")]
        public string LxStatusLicencaClienteName { get; set; }
    }
}
