/*
 * Maps ItemPreVendaTEF, an item of a card-payment pre-sale, to ITEM_PRE_VENDA_TEF. It maps the
 * quantity, price, discount and total columns, and adds many-to-one links to the automation
 * dispense, Bico, Combustivel, Produto, Servico and the parent PreVendaTEF.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPreVendaTEFMap : ClassMap<ItemPreVendaTEF>
    {
        public ItemPreVendaTEFMap()
        {
            Table("ITEM_PRE_VENDA_TEF");

            // Unlike the pre-bill item, this key always comes from the GEN_ITEM_PRE_VENDA_TEF_ID
            // sequence, and an Id of 0 marks an unsaved item.
            Id(x => x.Id, "ITEM_PRE_VENDA_TEF_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_PRE_VENDA_TEF_ID");
            Map(x => x.NumeroItem, "NUMERO_ITEM");
            Map(x => x.Quantidade, "QUANTIDADE");
            Map(x => x.PrecoUnitario, "PRC_UNITARIO");
            Map(x => x.PrecoEspecial, "PRC_ESPECIAL");
            Map(x => x.ValorDescontoAcrescimento, "VAL_DESC_ACRES_TOTAL");
            Map(x => x.TipoDescontoAcrescimoNumerico, "TIPO_DESC_ACRES");
            Map(x => x.ValorTotal, "VALOR_TOTAL");

            // With Cascade.None, the linked AbastecimentoAutomacao is never saved or deleted
            // together with this item.
            References(x => x.AbastecimentoAutomacao, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_ABAST_AUT").Cascade.None();
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_BICO");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_COMB");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_PROD");
            References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_SERV");
            References(x => x.PreVendaTEF, "PRE_VENDA_TEF_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_PRE_V");
        }
    }
}
