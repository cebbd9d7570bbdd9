/*
 * Maps Pais to the PAIS table with a key the application assigns and a NOME column of at most 60
 * characters. An Id of 0 marks an unsaved row.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class PaisMap : ClassMap<Pais>
    {
        public PaisMap()
        {
            Table("PAIS");
            Id(x => x.Id, "PAIS_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Assigned();

            Map(x => x.Nome, "NOME").Length(60);
        }
    }
}
