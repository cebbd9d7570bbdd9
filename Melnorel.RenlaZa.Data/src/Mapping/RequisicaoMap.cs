/*
 * Maps a credit requisition to REQUISICAO with a sequence key, movement, closing and inclusion
 * dates, till, company and PFWin ids, plate and value. It also holds references to client,
 * conveniado, statement, invoice and payment detail, plus an inverse set of instalments. No
 * reference or collection cascades, so related rows must be saved separately.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RequisicaoMap : ClassMap<Requisicao>
    {
        public RequisicaoMap()
        {
            Table("REQUISICAO");

            Id(x => x.Id, "REQUISICAO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_REQUISICAO_ID");

            Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            Map(x => x.DataFechamento, "DAT_FECHAMENTO");
            Map(x => x.DataInclusao, "DAT_INCLUSAO");
            Map(x => x.NumeroPDV, "PDV_ID");
            Map(x => x.EmpresaId, "EMPRESA_ID");
            Map(x => x.PFWinId, "PFWIN_ID");
            Map(x => x.Placa, "PLACA").Length(10);
            Map(x => x.Valor, "VALOR");

            // The client foreign key and SITUACAO share the index name IDX_REQ_CLIENTE_SITUACAO,
            // so the generated schema builds one composite index over both columns, suited to
            // finding a client's requisitions by status.
            References(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_REQUISICAO_CLIENTE").Cascade.None().Index("IDX_REQ_CLIENTE_SITUACAO");
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_REQ_CLIENTE_SITUACAO");
            References(x => x.Conveniado, "CONVENIADO_ID").ForeignKey("FK_REQUISICAO_CONVENIADO").Cascade.None();
            References(x => x.Extrato, "EXTRATO_ID").ForeignKey("FK_REQUISICAO_EXTRATO").Cascade.None();
            References(x => x.NotaFiscal, "NF_MODELO1_ID").ForeignKey("FK_REQUISICAO_NF_MODELO1").Cascade.None();
            References(x => x.DetalhePagamentoNotaPrazo, "DET_PGTO_NOTA_PRAZO_ID").ForeignKey("FK_REQUISICAO_DET_PGTO_NP").Cascade.None();

            HasMany(x => x.Parcelas)
                .KeyColumn("REQUISICAO_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
