/*
 * Maps RespostaPedidoLeituraTanques onto RESP_PEDIDO_LEITURA_TQ with a key from a sequence, start
 * and end timestamps, and a one-to-many Itens collection.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class RespostaPedidoLeituraTanquesMap :
       ClassMap<RespostaPedidoLeituraTanques>
    {
        public RespostaPedidoLeituraTanquesMap()
        {
            Table("RESP_PEDIDO_LEITURA_TQ");

            Id(x => x.Id, "RESP_PEDIDO_LEITURA_TQ_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_RESP_PEDIDO_LEITURA_TQ_ID");
            Map(x => x.DataHoraInicio, "DH_INICIO");
            Map(x => x.DataHoraFim, "DH_FIM");

            // Inverse leaves RESP_PEDIDO_LEITURA_TQ_ID in the child rows for the item side to
            // write, and AsSet drops duplicate items. Cascade.None means saving or deleting this
            // object never saves or deletes its items.
            HasMany(x => x.Itens)
                .KeyColumn("RESP_PEDIDO_LEITURA_TQ_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
