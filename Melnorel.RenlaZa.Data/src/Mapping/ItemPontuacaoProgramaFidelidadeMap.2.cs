/*
 * Maps ItemPontuacaoProgramaFidelidade to ITEM_PONTUACAO_FID. Each row pairs an ItemVenda with a
 * point count and a promotion code under a PontuacaoProgramaFidelidade.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPontuacaoProgramaFidelidadeMap : ClassMap<ItemPontuacaoProgramaFidelidade>
    {
        public ItemPontuacaoProgramaFidelidadeMap()
        {
            Table("ITEM_PONTUACAO_FID");
            // An Id of 0 marks an unsaved item, and on insert its key is taken from
            // GEN_ITEM_PONTUACAO_FID_ID.
            Id(x => x.Id).Column("ITEM_PONTUACAO_FID_ID").UnsavedValue(0)
                       .GeneratedBy.Sequence("GEN_ITEM_PONTUACAO_FID_ID");
            Map(x => x.QtdPontos).Column("QTD_PONTOS");
            Map(x => x.NumeroItem).Column("NUMERO_ITEM");
            Map(x => x.CodigoPromocao).Column("COD_PROMOCAO");
            References<PontuacaoProgramaFidelidade>(x => x.PontuacaoProgramaFidelidade).Column("PONTUACAO_FIDELIDADE_ID").ForeignKey("FK_ITEM_PONT_FID_PONT_FID");
            References<ItemVenda>(x => x.ItemVenda).Column("ITEM_VENDA_ID").ForeignKey("FK_ITEM_PONT_FID_ITEM_VENDA");
        }
    }
}
