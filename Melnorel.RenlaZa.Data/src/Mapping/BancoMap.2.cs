/*
 * Maps Banco to table BANCO: the caller must set the key before saving, and the name is required
 * and at most 50 characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class BancoMap : ClassMap<Banco>
    {
        public BancoMap()
        {
            Table("BANCO");
            Id(x => x.Id, "BANCO_ID").GeneratedBy.Assigned();
            Map(x => x.NomeBanco, "NOM_BANCO").Length(50).Not.Nullable();
        }
    }
}
