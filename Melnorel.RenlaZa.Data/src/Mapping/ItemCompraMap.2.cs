/*
 * Maps ItemCompra to ITEM_COMPRA, a line of a Compra. It carries references to Combustivel and
 * Produto, quantities, unit and retention prices, ICMS values and a total.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemCompraMap : ClassMap<ItemCompra>
    {
        public ItemCompraMap()
        {
            Table("ITEM_COMPRA");
            // With an assigned generator, the calling code must set Id before saving, and an Id of
            // 0 is read as unsaved.
            Id(x => x.Id).Column("ITEM_COMPRA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            References<Compra>(x => x.Compra).Column("COMPRA_ID").ForeignKey("FK_ITEM_COMPRA_COMPRA");
            References<Combustivel>(x => x.Combustivel).Column("COMBUSTIVEL_ID").ForeignKey("FK_ITEM_COMPRA_COMB");
            References<Produto>(x => x.Produto).Column("PRODUTO_ID").ForeignKey("FK_ITEM_COMPRA_PROD");
            Map(x => x.Quantidade).Column("QTDE");
            // QuantidadeTotalUnidades is stored in QTDE_CAIXA, so raw SQL must use that column
            // name.
            Map(x => x.QuantidadeTotalUnidades).Column("QTDE_CAIXA");
            Map(x => x.PrecoUnitario).Column("PRC_UNITARIO");
            Map(x => x.PrecoRetencao).Column("PRC_RETENCAO");
            Map(x => x.ValorICMS).Column("VAL_ICMS");
            Map(x => x.ValorICMSSubstituicaoTributaria).Column("VAL_ICMS_ST");
            Map(x => x.ValorTotal).Column("VAL_TOTAL");
        }
    }
}
