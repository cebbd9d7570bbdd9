/*
 * Maps one pump calibration line to ITEM_AFERICAO with a sequence key. It links the line to the
 * calibration, nozzle, fuel, product and automation dispense rows, and stores quantity, unit price
 * and item value.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemAfericaoMap : ClassMap<ItemAfericao>
    {
        public ItemAfericaoMap()
        {
            Table("ITEM_AFERICAO");

            Id(x => x.Id, "ITEM_AFERICAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_AFERICAO_ID");

            References(x => x.Afericao, "AFERICAO_ID").ForeignKey("FK_ITEM_AFERICAO_ID");
            References(x => x.Bico, "BICO_ID").ForeignKey("FK_ITEM_AFERICAO_BICO");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_AFERICAO_COMBUSTIVEL");
            Map(x => x.Quantidade, "QTDE");
            Map(x => x.PrecoUnitario, "PRC_UNITARIO");
            // Quantity, unit price and item value are separate columns, and nothing here derives
            // one from the others.
            Map(x => x.ValorItem, "VAL_ITEM");

            // With no cascade, the automation dispense must already be persisted when this line is
            // flushed.
            References(x => x.AbastecimentoAutomacao, "ABAST_AUTOMACAO_ID").ForeignKey("FK_ITEM_AFERICAO_AUTOMACAO").Cascade.None();
            References(x => x.Produto, "PRODUTO_ID").ForeignKey("FK_ITEM_AFERICAO_PRODUTO");
        }
    }
}
