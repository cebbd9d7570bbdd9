/*
 * Maps Requisicao to REQUISICAO with keys drawn from GEN_REQUISICAO_ID. It holds dates, the
 * PDV_ID, EMPRESA_ID and PFWIN_ID numbers, plate and value. It also maps non-cascading links to
 * Cliente, Conveniado, Extrato, NotaFiscal and DetalhePagamentoNotaPrazo, and the inverse Parcelas
 * set.
 */
namespace Melnorel.RenlaZa.Data.Mapping
{
    using FluentNHibernate.Mapping;

    public class RequisicaoMap : ClassMap<Requisicao>
    {
        public RequisicaoMap()
        {
            Table("REQUISICAO");
            Id(x => x.Id, "REQUISICAO_ID")
                .UnsavedValue("0")
                .GeneratedBy
                .Sequence("GEN_REQUISICAO_ID");

            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            Map(x => x.DataFechamento, "DAT_FECHAMENTO");
            Map(x => x.DataInclusao, "DAT_INCLUSAO");
            Map(x => x.NumeroPDV, "PDV_ID");
            Map(x => x.EmpresaId, "EMPRESA_ID");
            Map(x => x.PFWinId, "PFWIN_ID");
            Map(x => x.Placa, "PLACA").Length(10);
            Map(x => x.Valor, "VALOR");
            // Because of Cascade.None, saving a Requisicao never saves the linked Cliente, so it
            // must already be persisted. The same holds for the references below. CLIENTE_ID and
            // SITUACAO share one index.
            References(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_REQUISICAO_CLIENTE").Cascade.None().Index("IDX_REQ_CLIENTE_SITUACAO");
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_REQ_CLIENTE_SITUACAO");
            References(x => x.Conveniado, "CONVENIADO_ID").ForeignKey("FK_REQUISICAO_CONVENIADO").Cascade.None();
            References(x => x.Extrato, "EXTRATO_ID").ForeignKey("FK_REQUISICAO_EXTRATO").Cascade.None();
            References(x => x.NotaFiscal, "NF_MODELO1_ID").ForeignKey("FK_REQUISICAO_NF_MODELO1").Cascade.None();
            References(x => x.DetalhePagamentoNotaPrazo, "DET_PGTO_NOTA_PRAZO_ID").ForeignKey("FK_REQUISICAO_DET_PGTO_NP").Cascade.None();
            // Inverse leaves REQUISICAO_ID to ParcelaCrediario.Requisicao, so adding a parcel only
            // to this set writes nothing. With Cascade.None, each parcel must also be saved on its
            // own.
            HasMany(x => x.Parcelas).KeyColumn("REQUISICAO_ID").Inverse().AsSet().Cascade.None();
        }
    }
}
