/*
 * Maps a country to PAIS, with an application-assigned key and a name of at most 60 characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PaisMap : ClassMap<Pais>
    {
        public PaisMap()
        {
            Table("PAIS");

            Id(x => x.Id, "PAIS_ID")
                .UnsavedValue(0)
                .GeneratedBy.Assigned();

            Map(x => x.Nome, "NOME").Length(60);
        }
    }
}
