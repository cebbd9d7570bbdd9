/*
 * Maps ItemPromocao, a fuel line of a promotion, to ITEM_PROMOCAO, with a key drawn from a
 * sequence and links to Combustivel and Promocao.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPromocaoMap : ClassMap<ItemPromocao>
    {
        public ItemPromocaoMap()
        {
            Table("ITEM_PROMOCAO");
            Id(x => x.Id, "ITEM_PROMOCAO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ITEM_PROMOCAO_ID");
            Map(x => x.QtdReferencia, "QTD_REFERENCIA");
            // Property names differ from their columns: QtdMaximaBD is stored in QTD_MAXIMA and
            // FatorCalculo in PERCENTUAL_CALCULO.
            Map(x => x.QtdMaximaBD, "QTD_MAXIMA");
            Map(x => x.FatorCalculo, "PERCENTUAL_CALCULO");

            References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ITEM_PROMOCAO_COMB");
            References(x => x.Promocao, "PROMOCAO_ID").ForeignKey("FK_ITEM_PROMOCAO_PROM");
        }
    }
}
