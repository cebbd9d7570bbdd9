/*
 * Maps the lowest expense category level, the level each Despesa points to, to DESPESA_NIVEL3,
 * with ids set by the caller and a reference up to its DespesaNivel2 parent.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DespesaNivel3Map : ClassMap<DespesaNivel3>
    {
        public DespesaNivel3Map()
        {
            Table("DESPESA_NIVEL3");

            Id(x => x.Id, "DESPESA_NIVEL3_ID").UnsavedValue(0).GeneratedBy.Assigned();

            Map(x => x.Descricao, "DESCRICAO").Length(25).Not.Nullable();

            // The PRM_ columns are one character wide, while SN_INTEGRACAO_CONTABIL and
            // PERMITIR_LANC_CAIXA have no length and take the default for their property type.
            Map(x => x.EmissaoPag, "PRM_EMISSAO_PAG").Length(1);

            Map(x => x.FluxoCaixa, "PRM_FLUXO_CAIXA").Length(1);

            Map(x => x.DespesaUnica, "PRM_DESPESA_UNICA").Length(1);

            Map(x => x.CompraCombustivel, "PRM_COMPRA_COMBUSTIVEL").Length(1);

            Map(x => x.IntegracaoContabil, "SN_INTEGRACAO_CONTABIL");

            Map(x => x.PermitirLancamentoNoCaixa, "PERMITIR_LANC_CAIXA");

            References(x => x.DespesaNivel2, "DESPESA_NIVEL2_ID").ForeignKey("FK_DESPESA_NIVEL3_NIVEL2");
        }
    }
}
