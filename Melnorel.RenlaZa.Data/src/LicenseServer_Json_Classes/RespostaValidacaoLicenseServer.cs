/*
 * Holds the license server's answer to a validation. Every member, including DiasOffline and
 * Periodicidade, is a string, so any numeric use needs parsing first.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.LicenseServer_Json_Classes
{
    public class RespostaValidacaoLicenseServer
    {
        /// <summary>
        /// DefaultValue marks a default for serializers or designers that read it; it does not
        /// initialize the property.
        /// </summary>
        [DefaultValue("")]
        public string Id { get; set; }
        [DefaultValue("")]
        public string Tipo { get; set; }
        [DefaultValue("")]
        public string IdLicencaUso { get; set; }
        [DefaultValue("")]
        public string LxStatusChave { get; set; }
        [DefaultValue("")]
        public string Periodicidade { get; set; }
        [DefaultValue("")]
        public string DiasOffline { get; set; }
        [DefaultValue("")]
        public string Mensagem { get; set; }
        [DefaultValue("")]
        public string TemporaryIdLicencaUso { get; set; }
    }
}
