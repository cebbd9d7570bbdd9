/*
 * Maps SubtipoPrazo to SUB_TIPO_PRAZO with a 25-character description. Its ids are assigned by the
 * caller, not generated.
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
