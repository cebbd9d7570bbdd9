/*
 * Maps tank-reading responses to RESP_PEDIDO_LEITURA_TQ. Each response has a start and end
 * date-time plus a set of items joined on RESP_PEDIDO_LEITURA_TQ_ID.
 */
using FluentNHibernate.Mapping;
namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RespostaPedidoLeituraTanquesMap : ClassMap<RespostaPedidoLeituraTanques>
    {
        public RespostaPedidoLeituraTanquesMap()
        {
            Table("RESP_PEDIDO_LEITURA_TQ");      
  
            Id (x => x.Id, "RESP_PEDIDO_LEITURA_TQ_ID").GeneratedBy.Sequence("GEN_RESP_PEDIDO_LEITURA_TQ_ID").UnsavedValue(0);      
       
            Map(x => x.DataHoraInicio, "DH_INICIO");
            
            Map(x => x.DataHoraFim, "DH_FIM");
            
            // Inverse means the items' side writes RESP_PEDIDO_LEITURA_TQ_ID, so adding to Itens
            // alone stores no link. With Cascade.None each item must be saved by itself. AsSet
            // drops duplicates by the items' equality.
            HasMany(x => x.Itens).KeyColumn("RESP_PEDIDO_LEITURA_TQ_ID").Inverse().AsSet().Cascade.None();
         
        }
    }
}
