/*
 * Maps the ItemPreConta entity onto ITEM_PRE_CONTA. Scalar properties become columns, and each
 * References line becomes a many-to-one link through an id column to the tab, fuel, nozzle,
 * product, service, attendant, automation fueling or production order. NHibernate runs this
 * constructor once while it builds its configuration. The key strategy chosen from
 * CacheDados.UFAdotaPAFECF is therefore fixed for the life of the session factory built from it.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPreContaMap : ClassMap<ItemPreConta>
    {
        public ItemPreContaMap()
        {
            Table("ITEM_PRE_CONTA");
            // When the flag is set, the application must assign the Id before saving. Otherwise
            // the named database sequence supplies it on insert. In both cases UnsavedValue 0 is
            // how NHibernate tells a new item from a stored one.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "ITEM_PRE_CONTA_ID").UnsavedValue("0").GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "ITEM_PRE_CONTA_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ITEM_PRE_CONTA_ID");
            }
            References(x => x.PreConta, "PRE_CONTA_ID").ForeignKey("FK_ITEM_PRE_CONTA_PRE_CONTA");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_PRE_CONTA_COMB");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_PRE_CONTA_BICO");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_PRE_CONTA_PROD");
            References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_ITEM_PRE_CONTA_SERV");
            References(x => x.Atendente, "FUNCIONARIO_ID").ForeignKey("FK_ITEM_PRE_CONTA_FUNC");
            // With Cascade.None, saving the item never inserts or updates the fueling record. That
            // record must already be persisted so its id can be written to
            // ABASTECIMENTO_AUTOMACAO_ID.
            References(x => x.AbastecimentoAutomacao, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_ITEM_PRE_CONTA_ABASTEC").Cascade.None();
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
            // Length(100) sizes the column in generated schema and the string parameter. The
            // mapping itself does not trim longer text.
            Map(x => x.Observacao, "OBSERVACAO").Length(100);
            Map(x => x.OrigemPreContaExterna, "ORIGEM_PRE_CONTA_EXTERNA").Length(15);
            Map(x => x.IntegradorPreContaNumerico, "INTEGRADOR_PRE_CONTA");
            Map(x => x.NumeroAtendimento, "NUMERO_ATENDIMENTO");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            Map(x => x.ValorISSRetido, "VAL_ISS_RETIDO");
            Map(x => x.ModoIdentificacaoEntidadeItemVendaNumerico, "MODO_IDENTIF_ITEM");
        }
    }
}
