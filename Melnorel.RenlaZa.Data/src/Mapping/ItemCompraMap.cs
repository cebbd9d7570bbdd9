/*
 * Maps a purchase line to ITEM_COMPRA and links it to its purchase and to fuel and product rows.
 * Quantities, prices and tax values are stored as plain columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemCompraMap : ClassMap<ItemCompra>
    {
        public ItemCompraMap()
        {
            Table("ITEM_COMPRA");

            // The caller assigns the Id, so it must be set before saving. Because the unsaved
            // value is 0, a SaveOrUpdate on a nonzero Id updates the row rather than inserting
            // one.
            Id(x => x.Id, "ITEM_COMPRA_ID").UnsavedValue(0).GeneratedBy.Assigned();

            References(x => x.Compra, "COMPRA_ID").ForeignKey("FK_ITEM_COMPRA_COMPRA");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_COMPRA_COMB");
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_COMPRA_PROD");
            Map(x => x.Quantidade, "QTDE");
            Map(x => x.QuantidadeTotalUnidades, "QTDE_CAIXA");
            Map(x => x.PrecoUnitario, "PRC_UNITARIO");
            Map(x => x.PrecoRetencao, "PRC_RETENCAO");
            Map(x => x.ValorICMS, "VAL_ICMS");
            Map(x => x.ValorICMSSubstituicaoTributaria, "VAL_ICMS_ST");
            Map(x => x.ValorTotal, "VAL_TOTAL");
            Map(x => x.ValorICMSSubstituto, "VAL_ICMS_SUBSTITUTO");
        }
    }
}
