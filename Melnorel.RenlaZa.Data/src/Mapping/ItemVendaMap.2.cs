/*
 * Maps sale items to ITEM_VENDA using most of the columns of ITEM_PRE_CONTA, plus ICMS reduction,
 * fiscal-document item number, kit flag and ledger account. Sale, fuel, nozzle, product, service,
 * attendant and automation fueling are many-to-one references. The originating pre-tab item is
 * kept only as a raw id. The key strategy depends on CacheDados.UFAdotaPAFECF at configuration
 * time.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemVendaMap : ClassMap<ItemVenda>
    {
        public ItemVendaMap()
        {
            Table("ITEM_VENDA");
            // The flag is read once, when the map is built. With the flag set, the caller assigns
            // the Id; otherwise GEN_ITEM_VENDA_ID fills it on insert. Either way, an Id of 0 marks
            // an unsaved item.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "ITEM_VENDA_ID").UnsavedValue("0").GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "ITEM_VENDA_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ITEM_VENDA_ID");
            }
            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_ITEM_VENDA_VENDA");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_VENDA_COMB");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_VENDA_BICO");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_VENDA_SERV");
            References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_ITEM_VENDA_PROD");
            References(x => x.Atendente, "FUNCIONARIO_ID").ForeignKey("FK_ITEM_VENDA_FUNC");
            // Cascade.None means saving a sale item never writes the fueling record, which must
            // already be stored.
            References(x => x.AbastecimentoAutomacao, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_ITEM_VENDA_ABASTEC").Cascade.None();
            Map(x => x.NumeroItem, "NUMERO_ITEM");
            Map(x => x.Quantidade, "QTDE");
            Map(x => x.PrecoUnitario, "PRC_UNITARIO");
            Map(x => x.PrecoEspecial, "PRC_ESPECIAL");
            Map(x => x.ValorDescontoAcrescimo, "VAL_DESC_ACRES_TOTAL");
            Map(x => x.ValorRateadoDescontoAcrescimoSubtotal, "RATEIO_DESC_ACRES_SUBTOTAL");
            Map(x => x.PrecoFaturamento, "PRC_FATURAMENTO");
            Map(x => x.TipoDescontoAcrescimoNumerico, "TIPO_DESC_ACRES");
            Map(x => x.ValorTotal, "VAL_TOTAL");
            Map(x => x.SituacaoNumerica, "SITUACAO");
            Map(x => x.TipoTributacaoNumerico, "TIPO_TRIBUT");
            Map(x => x.PercentualImposto, "PER_IMPOSTO");
            Map(x => x.PercentualReducaoICMS, "PER_REDUCAO_ICMS");
            Map(x => x.ItemReferenciaCancelamento, "ITEM_REF_CANCELAMENTO");
            Map(x => x.SequenciaCancelamento, "SEQ_CANCELAMENTO");
            Map(x => x.ModoIdentificacaoAtendenteNumerico, "MODO_IDENTIF_ATENDENTE");
            Map(x => x.IndiceAliquotaECF, "INDICE_ALIQ_ECF");
            // This is a plain value, not a reference. NHibernate neither loads the ItemPreConta
            // nor checks that it exists, and nothing in this map keeps the id pointing at a stored
            // ITEM_PRE_CONTA row.
            Map(x => x.IdItemPreContaOrigem, "ITEM_PRE_CONTA_ID");
            Map(x => x.NumeroTerminal, "NUM_TERMINAL");
            Map(x => x.IdLocalEstoque, "LOCAL_ESTOQUE_ID");
            Map(x => x.ItemCanceladoNaPreConta, "CANCELADO_PRE_CONTA");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            Map(x => x.NumeroItemDocumentoFiscal, "NUMERO_ITEM_DOCUMENTO_FISCAL");
            Map(x => x.ItemVendaReferenteKitProdutos, "KIT_PRODUTOS");
            Map(x => x.ValorISSRetido, "VAL_ISS_RETIDO");
            Map(x => x.ModoIdentificacaoEntidadeItemVendaNumerico, "MODO_IDENTIF_ITEM");
            Map(x => x.IdContaContabil, "CONTA_CONTABIL_ID");
        }
    }
}
