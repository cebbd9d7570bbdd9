/*
 * Maps a card-paid pre-sale to PRE_VENDA_TEF. The Id is sequence-generated, and the row has an
 * item set, a card-payment set and a link to the attending employee.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PreVendaTEFMap : ClassMap<PreVendaTEF>
    {
        public PreVendaTEFMap()
        {
            Table("PRE_VENDA_TEF");

            Id(x => x.Id, "PRE_VENDA_TEF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRE_VENDA_TEF_ID");
            Map(x => x.DataHoraCPU, "DAT_HORA_CPU");
            Map(x => x.CPFCNPJCliente, "CPF_CNPJ_CLIENTE").Length(20);
            Map(x => x.OperacaoAdministrativa, "OPER_ADMIN");
            Map(x => x.NumeroDocImpresso, "NUM_COO_CUPOM");
            // Situation and printing PDV share one index name and form a composite index. The next
            // two columns form a second composite index over confirmation and terminal.
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("PRE_VENDA_TEF_IDX_SIT_PDV");
            Map(x => x.NumeroPDVImpressao, "NUM_PDV_IMPRESSAO").Index("PRE_VENDA_TEF_IDX_SIT_PDV");
            Map(x => x.TransacaoTEFConfirmada, "TRANS_TEF_CONFIRMADA").Index("PRE_VENDA_TEF_IDX_CONF_TERM");
            Map(x => x.NumeroTerminal, "NUM_TERMINAL").Index("PRE_VENDA_TEF_IDX_CONF_TERM");
            Map(x => x.ImpressaoViaPOS, "IMPRESSAO_POS");
            Map(x => x.RequerXmlDocumentoFiscal, "REQUER_XML_DOC_FISCAL");
            // The fiscal document text goes through StringClob with a very large length, so it is
            // stored as a large object rather than a bounded string.
            Map(x => x.TextoDocumentoFiscal, "TEXTO_DOC_FISCAL").CustomType("StringClob").Length(1073741823);
            Map(x => x.Finalizado, "FINALIZADO");
            Map(x => x.NIDTransacaoTEF, "NID_TRN_TEF").Length(50);
            Map(x => x.ValorPago, "VALOR_PAGO");
            Map(x => x.ValorTroco, "VALOR_TROCO");
            Map(x => x.IdVendaSmart, "ID_VENDA_SMART");

            // Unlike the card payments below, items use Cascade.Delete, so deleting a pre-sale
            // also deletes its items. Payments remain and must be removed separately. Both sets
            // are inverse, so the child rows own the foreign key.
            HasMany(x => x.Itens).KeyColumn("PRE_VENDA_TEF_ID").Inverse().AsSet().Cascade.Delete();
            HasMany(x => x.PagamentosComCartao).KeyColumn("PRE_VENDA_TEF_ID").Inverse().AsSet().Cascade.None();
            References(x => x.Atendente, "FUNCIONARIO_ID").ForeignKey("FK_PRE_VENDA_TEF_FUNC");
        }
    }
}
