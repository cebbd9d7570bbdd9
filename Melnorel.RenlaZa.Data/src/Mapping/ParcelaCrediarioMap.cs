/*
 * Maps ParcelaCrediario instalments to PARCELA_CREDIARIO. Each holds a due date, document number,
 * value, instalment number and status, and links to its requisition and a boleto.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ParcelaCrediarioMap : ClassMap<ParcelaCrediario>
    {
        public ParcelaCrediarioMap()
        {
            Table("PARCELA_CREDIARIO");

            Id(x => x.Id, "PARCELA_CREDIARIO_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_PARCELA_CREDIARIO_ID");

            Map(x => x.DataVencimento, "DAT_VENCIMENTO");
            Map(x => x.NumeroDocumento, "NUM_DOCUMENTO").Length(10);
            Map(x => x.Valor, "VALOR");
            Map(x => x.EmpresaId, "EMPRESA_ID");
            Map(x => x.RequisicaoPFWinId, "REQUISICAO_PFWIN_ID");
            Map(x => x.NumeroParcela, "NUMERO_PARCELA");

            // REQUISICAO_ID is the owning side of RequisicaoMap's inverse Parcelas set. It shares
            // IDX_PARC_CRED_REQ_SITUACAO with SITUACAO, which gives one composite index over
            // requisition and status.
            References(x => x.Requisicao, "REQUISICAO_ID").ForeignKey("FK_PARC_CREDIARIO_REQ").Index("IDX_PARC_CRED_REQ_SITUACAO");
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_PARC_CRED_REQ_SITUACAO");
            References(x => x.Boleto, "BOLETO_ID").ForeignKey("FK_PARC_CREDIARIO_BOLETO");
        }
    }
}
