/*
 * Maps each loyalty points line to ITEM_PONTUACAO_FID under a sequence key, holding points, item
 * number and promotion code. It links the line to its points record and to the sale item it
 * scores.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemPontuacaoProgramaFidelidadeMap : ClassMap<ItemPontuacaoProgramaFidelidade>
    {
        public ItemPontuacaoProgramaFidelidadeMap()
        {
            Table("ITEM_PONTUACAO_FID");

            Id(x => x.Id, "ITEM_PONTUACAO_FID_ID").UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_ITEM_PONTUACAO_FID_ID");

            Map(x => x.QtdPontos, "QTD_PONTOS");
            Map(x => x.NumeroItem, "NUMERO_ITEM");
            Map(x => x.CodigoPromocao, "COD_PROMOCAO");
            // PONTUACAO_FIDELIDADE_ID joins the line to its points record.
            References(x => x.PontuacaoProgramaFidelidade, "PONTUACAO_FIDELIDADE_ID")
                .ForeignKey("FK_ITEM_PONT_FID_PONT_FID");
            References(x => x.ItemVenda, "ITEM_VENDA_ID")
                .ForeignKey("FK_ITEM_PONT_FID_ITEM_VENDA");
        }
    }
}
