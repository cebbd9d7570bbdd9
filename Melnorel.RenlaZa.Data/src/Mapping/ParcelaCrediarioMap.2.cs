/*
 * Maps ParcelaCrediario to PARCELA_CREDIARIO with keys drawn from GEN_PARCELA_CREDIARIO_ID. It
 * holds due date, document number, value and parcel number, plus many-to-one links to Requisicao
 * and Boleto.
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
                .UnsavedValue("0")
                .GeneratedBy
                .Sequence("GEN_PARCELA_CREDIARIO_ID");

            Map(x => x.DataVencimento, "DAT_VENCIMENTO");
            Map(x => x.NumeroDocumento, "NUM_DOCUMENTO").Length(10);
            Map(x => x.Valor, "VALOR");
            Map(x => x.EmpresaId, "EMPRESA_ID");
            Map(x => x.RequisicaoPFWinId, "REQUISICAO_PFWIN_ID");
            Map(x => x.NumeroParcela, "NUMERO_PARCELA");
            // This reference owns REQUISICAO_ID, which RequisicaoMap maps as the inverse Parcelas
            // set, so setting it here is what links the rows. SITUACAO uses the same index name,
            // which builds one index over both columns.
            References(x => x.Requisicao, "REQUISICAO_ID").ForeignKey("FK_PARC_CREDIARIO_REQ").Index("IDX_PARC_CRED_REQ_SITUACAO");
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_PARC_CRED_REQ_SITUACAO");
            References(x => x.Boleto, "BOLETO_ID").ForeignKey("FK_PARC_CREDIARIO_BOLETO");
        }
    }
}
