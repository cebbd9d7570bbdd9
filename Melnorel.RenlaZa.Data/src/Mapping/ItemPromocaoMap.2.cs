/*
 * Maps promotion items to ITEM_PROMOCAO and links each to a promotion and a fuel. The FatorCalculo
 * property is stored in the PERCENTUAL_CALCULO column, and the key comes from a database sequence
 * on insert.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPromocaoMap : ClassMap<ItemPromocao>
    {
        public ItemPromocaoMap()
        {
            Table("ITEM_PROMOCAO");
            Id(x => x.Id, "ITEM_PROMOCAO_ID").UnsavedValue("0").GeneratedBy.Sequence("GEN_ITEM_PROMOCAO_ID");
            Map(x => x.QtdReferencia, "QTD_REFERENCIA");
            Map(x => x.QtdMaximaBD, "QTD_MAXIMA");
            Map(x => x.FatorCalculo, "PERCENTUAL_CALCULO");
            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_PROMOCAO_COMB");
            References(x => x.Promocao, "PROMOCAO_ID").ForeignKey("FK_ITEM_PROMOCAO_PROM");
        }
    }
}
