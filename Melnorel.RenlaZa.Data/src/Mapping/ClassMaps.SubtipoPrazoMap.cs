/*
 * Stores SubtipoPrazo in SUB_TIPO_PRAZO with an assigned key, so callers must set Id before
 * saving; Descricao holds up to 25 characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class SubtipoPrazoMap : ClassMap<SubtipoPrazo>
    {
        public SubtipoPrazoMap()
        {
            Table("SUB_TIPO_PRAZO");

            Id(x => x.Id, "SUB_TIPO_PRAZO_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(25);
        }
    }
}
