/*
 * Maps MovimentoEstoqueLocalComponentesKits to MOV_ESTOQUE_LOCAL_COMP. Each row records the
 * quantity of one component product moved at one stock location for one sale item, with ids from
 * GEN_MOV_ESTOQUE_LOCAL_COMP_ID.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MovimentoEstoqueLocalComponentesKitsMap : ClassMap<MovimentoEstoqueLocalComponentesKits>
    {
        public MovimentoEstoqueLocalComponentesKitsMap()
        {
            Table("MOV_ESTOQUE_LOCAL_COMP");      
  
            Id (x => x.Id, "MOV_ESTOQUE_LOCAL_COMP_ID").GeneratedBy.Sequence("GEN_MOV_ESTOQUE_LOCAL_COMP_ID").UnsavedValue(0);      
       
            References(x => x.ItemVenda, "ITEM_VENDA_ID").ForeignKey("FK_MOV_ELC_ITEM_V");
         
            References(x => x.ProdutoComponente, "PROD_COMPONENTE_ID").ForeignKey("FK_MOV_ELC_LOCAL_COMP");
         
            // LocalEstoque points to the LOCAL_ESTOQUE rows mapped by LocalEstoqueMap, whose ids
            // are caller-assigned.
            References(x => x.LocalEstoque, "LOCAL_ESTOQUE_ID").ForeignKey("FK_MOV_ELC_LOCAL_EST");
         
            Map(x => x.QuantidadeMovimentada, "QTD_MOV");
         
        }
    }
}
