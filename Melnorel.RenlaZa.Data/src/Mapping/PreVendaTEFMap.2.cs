/*
 * Maps card-payment pre-sales to PRE_VENDA_TEF and always takes their keys from sequence
 * GEN_PRE_VENDA_TEF_ID. Items are removed together with their pre-sale, while card payments are
 * never cascaded.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PreVendaTEFMap : ClassMap<PreVendaTEF>
    {
        public PreVendaTEFMap()
            : base()
        {
            Table("PRE_VENDA_TEF");

            Id(x => x.Id, "PRE_VENDA_TEF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRE_VENDA_TEF_ID");

            Map(x => x.DataHoraCPU, "DAT_HORA_CPU");
            Map(x => x.CPFCNPJCliente, "CPF_CNPJ_CLIENTE");
            Map(x => x.OperacaoAdministrativa, "OPER_ADMIN");
            Map(x => x.NumeroDocImpresso, "NUM_COO_CUPOM");
            // SITUACAO and NUM_PDV_IMPRESSAO share one index name, and TRANS_TEF_CONFIRMADA and
            // NUM_TERMINAL share another. This gives two composite indexes, one for each pair of
            // columns.
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("PRE_VENDA_TEF_IDX_SIT_PDV");
            Map(x => x.NumeroPDVImpressao, "NUM_PDV_IMPRESSAO").Index("PRE_VENDA_TEF_IDX_SIT_PDV");
            Map(x => x.TransacaoTEFConfirmada, "TRANS_TEF_CONFIRMADA").Index("PRE_VENDA_TEF_IDX_CONF_TERM");
            Map(x => x.NumeroTerminal, "NUM_TERMINAL").Index("PRE_VENDA_TEF_IDX_CONF_TERM");
            Map(x => x.ImpressaoViaPOS, "IMPRESSAO_POS");
            Map(x => x.TextoDocumentoFiscal, "TEXTO_DOC_FISCAL").CustomType("StringClob").Length(1073741823);

            Map(x => x.Finalizado, "FINALIZADO");
            Map(x => x.NIDTransacaoTEF, "NID_TRN_TEF");

            // Cascade.Delete removes the items when the pre-sale is deleted but does not insert or
            // update them on save. Because of Inverse, the item side owns the key column.
            HasMany(x => x.Itens)
                .KeyColumn("PRE_VENDA_TEF_ID")
                .Inverse()
                .AsSet()
                .Cascade.Delete();

            HasMany(x => x.PagamentosComCartao)
                .KeyColumn("PRE_VENDA_TEF_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();

            References(x => x.Atendente, "FUNCIONARIO_ID")
                .ForeignKey("FK_PRE_VENDA_TEF_FUNC");
        }
    }
}
