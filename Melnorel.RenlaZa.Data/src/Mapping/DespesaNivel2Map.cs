/*
 * Maps the middle expense category level to DESPESA_NIVEL2, with ids set by the caller, a required
 * 25-character description, and a reference up to its DespesaNivel1 parent.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DespesaNivel2Map : ClassMap<DespesaNivel2>
    {
        public DespesaNivel2Map()
        {
            Table("DESPESA_NIVEL2");

            Id(x => x.Id, "DESPESA_NIVEL2_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(25).Not.Nullable();

            References(x => x.DespesaNivel1, "DESPESA_NIVEL1_ID").ForeignKey("FK_DESPESA_NIVEL2_NIVEL1");
        }
    }
}
