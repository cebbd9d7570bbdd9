/*
 * Maps DespesaNivel1 to DESPESA_NIVEL1 with an application-assigned key, a required description of
 * up to 25 characters, and a one-character GERAR_RESULTADO_OPERACIONAL column.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DespesaNivel1Map : ClassMap<DespesaNivel1>
    {
        public DespesaNivel1Map()
        {
            Table("DESPESA_NIVEL1");
            Id(x => x.Id ,"DESPESA_NIVEL1_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.Descricao , "DESCRICAO").Length(25).Not.Nullable();
            Map(x => x.GerarResultadoOperacional , "GERAR_RESULTADO_OPERACIONAL").Length(1);
        }
    }
}
