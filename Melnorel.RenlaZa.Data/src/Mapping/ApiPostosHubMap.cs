/*
 * Maps ApiPostosHub to API_POSTOS_HUB with the same columns and limits as ApiLicenseServerMap, but
 * with its own table and id sequence, so the two records are stored apart.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ApiPostosHubMap : ClassMap<ApiPostosHub>
    {
        public ApiPostosHubMap()
        {
            Table("API_POSTOS_HUB");

            Id(x => x.Id, "API_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_API_POSTOS_HUB_ID");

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
