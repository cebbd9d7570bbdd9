/*
 * Maps the ItemPreConta entity (an item of a pre-bill) to the ITEM_PRE_CONTA table for NHibernate.
 * The constructor picks the key strategy from a flag. It then links each item to its PreConta and
 * to its Combustivel, Bico, Produto, Servico, Atendente, dispense and OrdemProducao rows, and maps
 * the price, discount, tax, cancellation and origin columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPreContaMap : ClassMap<ItemPreConta>
    {
        public ItemPreContaMap()
        {
            Table("ITEM_PRE_CONTA");

            // The flag is read only when this constructor runs, so changing it later does not
            // alter a mapping already built. When it is true, the application must set Id before
            // saving. Otherwise NHibernate takes Id from the GEN_ITEM_PRE_CONTA_ID sequence on
            // insert. In both cases an Id of 0 marks the item as unsaved.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "ITEM_PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "ITEM_PRE_CONTA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_PRE_CONTA_ID");

            // Each References is a many-to-one: the named column holds the foreign key, and
            // ForeignKey only names the constraint when the schema is generated.
            References(x => x.PreConta, "PRE_CONTA_ID").ForeignKey("FK_ITEM_PRE_CONTA_PRE_CONTA");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_PRE_CONTA_COMB");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_PRE_CONTA_BICO");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_PRE_CONTA_PROD");
            References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_ITEM_PRE_CONTA_SERV");
            References(x => x.Atendente, "FUNCIONARIO_ID").ForeignKey("FK_ITEM_PRE_CONTA_FUNC");
            // With Cascade.None, saving or deleting an item never does the same to the linked
            // AbastecimentoAutomacao or AbastecimentoPendente, so those rows must already be
            // persisted when the item is flushed.
            References(x => x.AbastecimentoAutomacao, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_ITEM_PRE_CONTA_ABASTEC").Cascade.None();
            References(x => x.AbastecimentoPendente, "ABASTECIMENTO_PENDENTE_ID").ForeignKey("FK_ITEM_PRE_CONTA_ABASTEC_PEND").Cascade.None();
            References(x => x.OrdemProducao, "ORDEM_PRODUCAO_ID").ForeignKey("FK_ITEM_PRE_CONTA_ORDEM_PROD");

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
            Map(x => x.ItemReferenciaCancelamento, "ITEM_REF_CANCELAMENTO");
            Map(x => x.SequenciaCancelamento, "SEQ_CANCELAMENTO");
            Map(x => x.ModoIdentificacaoAtendenteNumerico, "MODO_IDENTIF_ATENDENTE");
            Map(x => x.IndiceAliquotaECF, "INDICE_ALIQ_ECF");
            Map(x => x.NumeroTerminal, "NUM_TERMINAL");
            Map(x => x.IdLocalEstoque, "LOCAL_ESTOQUE_ID");
            Map(x => x.IdFichaOrigemTransferencia, "ID_FICHA_ORIGEM");
            // Length sets the size of these string columns: 100 here, 15 for the external origin
            // and 20 for the customer card number.
            Map(x => x.Observacao, "OBSERVACAO").Length(100);
            Map(x => x.OrigemPreContaExterna, "ORIGEM_PRE_CONTA_EXTERNA").Length(15);
            Map(x => x.IntegradorPreContaNumerico, "INTEGRADOR_PRE_CONTA");
            Map(x => x.NumeroAtendimento, "NUMERO_ATENDIMENTO");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            Map(x => x.ValorISSRetido, "VAL_ISS_RETIDO");
            Map(x => x.ModoIdentificacaoEntidadeItemVendaNumerico, "MODO_IDENTIF_ITEM");

            Map(x => x.NumeroCartaoClientePAA, "NUM_CARTAO_CLIENTE_PAA").Length(20);
        }
    }
}
