/*
 * Maps card-payment pre-sale items to ITEM_PRE_VENDA_TEF, with keys taken from a database sequence
 * on insert. Each row links to its parent PreVendaTEF through PRE_VENDA_TEF_ID and to fuel,
 * nozzle, product, service and automation fueling records.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPreVendaTEFMap : ClassMap<ItemPreVendaTEF>
    {
        public ItemPreVendaTEFMap()
        {
            Table("ITEM_PRE_VENDA_TEF");
            Id(x => x.Id, "ITEM_PRE_VENDA_TEF_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ITEM_PRE_VENDA_TEF_ID");
            Map(x => x.NumeroItem, "NUMERO_ITEM");
            Map(x => x.Quantidade, "QUANTIDADE");
            Map(x => x.PrecoUnitario, "PRC_UNITARIO");
            Map(x => x.ValorTotal, "VALOR_TOTAL");
            // There is no cascade here, so the fueling must already be saved, and saving this item
            // leaves it untouched.
            References(x => x.AbastecimentoAutomacao, "ABASTECIMENTO_AUTOMACAO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_ABAST_AUT").Cascade.None();
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_BICO");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_COMB");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_PROD");
            References(x => x.Servico, "SERVICO_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_SERV");
            References(x => x.PreVendaTEF, "PRE_VENDA_TEF_ID").ForeignKey("FK_ITEM_PRE_VENDA_TEF_PRE_V");
        }
    }
}
