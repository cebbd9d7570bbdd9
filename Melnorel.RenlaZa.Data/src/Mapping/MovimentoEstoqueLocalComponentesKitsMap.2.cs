/*
 * Maps MovimentoEstoqueLocalComponentesKits onto MOV_ESTOQUE_LOCAL_COMP, linking an ItemVenda, a
 * ProdutoComponente and a LocalEstoque through many-to-one keys, together with a moved quantity.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MovimentoEstoqueLocalComponentesKitsMap : ClassMap<MovimentoEstoqueLocalComponentesKits>
    {
        public MovimentoEstoqueLocalComponentesKitsMap()
        {
            Table("MOV_ESTOQUE_LOCAL_COMP");

            // The GEN_MOV_ESTOQUE_LOCAL_COMP_ID sequence assigns the key on insert; new rows must
            // keep Id at 0.
            Id(x => x.Id, "MOV_ESTOQUE_LOCAL_COMP_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_MOV_ESTOQUE_LOCAL_COMP_ID");

            References(x => x.ItemVenda, "ITEM_VENDA_ID").ForeignKey("FK_MOV_ELC_ITEM_V");
            // The ForeignKey string only names the constraint; the referenced entity comes from
            // the type of the ProdutoComponente property.
            References(x => x.ProdutoComponente, "PROD_COMPONENTE_ID").ForeignKey("FK_MOV_ELC_LOCAL_COMP");
            References(x => x.LocalEstoque, "LOCAL_ESTOQUE_ID").ForeignKey("FK_MOV_ELC_LOCAL_EST");
            Map(x => x.QuantidadeMovimentada, "QTD_MOV");
        }
    }
}
