/*
 * Holds the data sent to register a client with the license server: the license id, client id,
 * company name and CNPJ.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.LicenseServer_Json_Classes
{
    public class CadastroLicenseServer
    {
        public int IdLicenca { get; set; }

        [ DefaultValue("")]
        public string IdCliente { get; set; }
        [DefaultValue("")]
        public string RazaoSocial { get; set; }
        [DefaultValue("")]
        public string Cnpj { get; set; }
    }
}
