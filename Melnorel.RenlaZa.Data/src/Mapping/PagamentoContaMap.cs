/*
 * Maps PagamentoConta to PAGAMENTO_CONTA: operation and document type codes, bar code, due and
 * accounting dates, the four monetary values, transaction identifiers, status and reversal data,
 * plus a many-to-one Receita reference keyed by RECEITA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PagamentoContaMap : ClassMap<PagamentoConta>
    {
        public PagamentoContaMap()
        {
            Table("PAGAMENTO_CONTA");

            // New rows, with Id 0, get their key from sequence GEN_PAGAMENTO_CONTA_ID on insert.
            Id(x => x.Id, "PAGAMENTO_CONTA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PAGAMENTO_CONTA_ID");

            Map(x => x.TipoOperacaoNumerico, "TIPO_OPERACAO");
            Map(x => x.TipoDocumentoNumerico, "TIPO_DOCUMENTO");
            Map(x => x.CodigoBarra, "CODIGO_BARRA").Length(50);

            Map(x => x.DataVencimento, "DATA_VENCIMENTO");
            Map(x => x.DataContabilPagamento, "DATA_CONTABIL_PAGAMENTO");

            Map(x => x.ValorOriginal, "VALOR_ORIGINAL");
            Map(x => x.ValorDesconto, "VALOR_DESCONTO");
            Map(x => x.ValorAcrescimo, "VALOR_ACRESCIMO");
            Map(x => x.ValorPago, "VALOR_PAGO");

            // Each NSU and document-number column here is limited to 20 characters.
            Map(x => x.NSUTransacao, "NSU_TRANSACAO").Length(20);
            Map(x => x.NSUCorrespondenteBancario, "NSU_CORRESP_BANCARIO").Length(20);
            Map(x => x.NumeroDocumentoParaEstorno, "NUMERO_DOC_PARA_ESTORNO").Length(20);
            Map(x => x.SituacaoNumerica, "SITUACAO");
            Map(x => x.DataEstorno, "DATA_ESTORNO");

            // These are twin columns of the NSU pair above and use the same 20-character length.
            Map(x => x.NSUTransacaoOriginal, "NSU_TRANSACAO_ORIGINAL").Length(20);
            Map(x => x.NSUCorrespondenteBancarioOriginal, "NSU_CORRESP_BANCARIO_ORIGINAL").Length(20);

            References(x => x.Receita, "RECEITA_ID").ForeignKey("FK_PAGAMENTO_CONTA_RECEITA");
        }
    }
}
