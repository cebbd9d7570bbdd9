/*
 * Maps ItemAfericao to ITEM_AFERICAO. Each row belongs to an Afericao and records a Bico, a
 * Combustivel, quantity, unit price and item value, and it may be tied to an
 * AbastecimentoAutomacao.
 */
using FluentNHibernate.Mapping;



namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemAfericaoMap : ClassMap<ItemAfericao>
    {
        public ItemAfericaoMap()
        {
            Table("ITEM_AFERICAO");
            Id(x => x.Id).Column("ITEM_AFERICAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_AFERICAO_ID");
            References<Afericao>(x => x.Afericao).Column("AFERICAO_ID").ForeignKey("FK_ITEM_AFERICAO_ID");
            References<Bico>(x => x.Bico).Column("BICO_ID").ForeignKey("FK_ITEM_AFERICAO_BICO");
            References<Combustivel>(x => x.Combustivel).Column("COMBUSTIVEL_ID").ForeignKey("FK_ITEM_AFERICAO_COMBUSTIVEL");
            Map(x => x.Quantidade).Column("QTDE");
            Map(x => x.PrecoUnitario).Column("PRC_UNITARIO");
            Map(x => x.ValorItem).Column("VAL_ITEM");
            // Cascade.None means saving or deleting this item never saves or deletes the linked
            // AbastecimentoAutomacao, so that record must be persisted on its own.
            References<AbastecimentoAutomacao>(x => x.AbastecimentoAutomacao).Column("ABAST_AUTOMACAO_ID").ForeignKey("FK_ITEM_AFERICAO_AUTOMACAO").Cascade.None();
        }
    }
}
