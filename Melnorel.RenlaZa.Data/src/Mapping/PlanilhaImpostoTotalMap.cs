/*
 * Maps PlanilhaImpostoTotal to PLANILHA_IMPOSTO_TOTAL with short key, version, source and UF
 * strings plus a start and end validity date.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PlanilhaImpostoTotalMap : ClassMap<PlanilhaImpostoTotal>
    {
        public PlanilhaImpostoTotalMap()
        {
            Table("PLANILHA_IMPOSTO_TOTAL");

            // The Id is assigned by the application and must be set before the entity is saved.
            Id(x => x.Id, "PLANILHA_IMPOSTO_TOTAL_ID").GeneratedBy.Assigned();

            Map(x => x.Chave, "CHAVE").Length(10);
            Map(x => x.Versao, "VERSAO").Length(10);
            Map(x => x.Fonte, "FONTE").Length(34);
            Map(x => x.DataVigenciaInicio, "DATA_VIGENCIA_INICIO");
            Map(x => x.DataVigenciaFim, "DATA_VIGENCIA_FIM");
            Map(x => x.UF, "UF").Length(2);
        }
    }
}
