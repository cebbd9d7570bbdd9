/*
 * Maps ApiLicenseServer to API_LICENSE_SERVER, storing the URLCriptografado, UsuarioCriptografado
 * and SenhaCriptografado strings under length limits, plus a numeric AMBIENTE value.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ApiLicenseServerMap : ClassMap<ApiLicenseServer>
    {
        public ApiLicenseServerMap()
        {
            Table("API_LICENSE_SERVER");

            // An Id of 0 marks a new row, and NHibernate then takes the key from
            // GEN_API_LICENSE_SERVER_ID on insert.
            Id(x => x.Id, "API_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_API_LICENSE_SERVER_ID");

            Map(x => x.URLCriptografado, "URL")
               .Length(2048);

            Map(x => x.UsuarioCriptografado, "USUARIO")
               .Length(255);

            Map(x => x.SenhaCriptografado, "SENHA")
               .Length(255);

            Map(x => x.AmbienteNumerico, "AMBIENTE");
        }
    }
}
