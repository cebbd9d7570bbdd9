/*
 * Maps Alineas to ALINEAS with a caller-assigned key and a required description of up to 140
 * characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class AlineasMap : ClassMap<Alineas>
    {
        public AlineasMap()
        {
            Table("ALINEAS");

            Id(x => x.Id, "ALINEAS_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(140).Not.Nullable();
        }
    }
}
