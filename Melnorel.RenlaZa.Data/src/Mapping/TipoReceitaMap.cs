/*
 * Maps TipoReceita to TIPO_RECEITA with caller-assigned ids, a 25-character description, flags and
 * SubtipoNumerico. Receita references these rows through TIPO_RECEITA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class TipoReceitaMap : ClassMap<TipoReceita>
    {
        public TipoReceitaMap()
        {
            Table("TIPO_RECEITA");
            
            Id(x => x.Id, "TIPO_RECEITA_ID").UnsavedValue(0).GeneratedBy.Assigned();

            // Not.Nullable marks DESCRICAO as a required column.
            Map(x => x.Descricao, "DESCRICAO").Length(25).Not.Nullable();
            Map(x => x.GerarResultadoOperacional, "GERAR_RESULTADO_OPERACIONAL").Length(1);
            Map(x => x.IntegracaoContabil, "SN_INTEGRACAO_CONTABIL");
            Map(x => x.PermitirLancamentoNoCaixa, "PERMITIR_LANC_CAIXA");
            Map(x => x.SubtipoNumerico, "SUB_TIPO");
        }
    }
}
