/*
 * Maps ItemRespostaPedidoLeituraTanques to ITEM_RESP_PEDIDO_LEITURA_TQ, with ids from a sequence.
 * Each row is one tank reading with its time, volume, complementary volume, temperature and
 * density.
 */
using System;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemRespostaPedidoLeituraTanquesMap : ClassMap<ItemRespostaPedidoLeituraTanques>
    {
        public ItemRespostaPedidoLeituraTanquesMap()
        {
            Table("ITEM_RESP_PEDIDO_LEITURA_TQ");
            Id(x => x.Id).Column("ITEM_RESP_PEDIDO_LEITURA_TQ_ID").UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_ITEM_RESP_PEDIDO_LEIT_TQ_ID");
            Map(x => x.DataHoraLeitura).Column("DH_LEITURA");
            Map(x => x.Volume).Column("VOLUME");
            Map(x => x.VolumeComplementar).Column("VOLUME_COMPLEMENTAR");
            Map(x => x.Temperatura).Column("TEMPERATURA");
            Map(x => x.Densidade).Column("DENSIDADE");
            // Both references are explicitly Nullable, so a row can exist with no parent
            // RespostaPedidoLeituraTanques or no Tanque.
            References<RespostaPedidoLeituraTanques>(x => x.RespostaPedidoLeituraTanques).Column("RESP_PEDIDO_LEITURA_TQ_ID").Nullable()
                .ForeignKey("FK_ITEM_RESP_PED_LEIT_TQ_RESP");
            References<Tanque>(x => x.Tanque).Column("TANQUE_ID").Nullable()
                .ForeignKey("FK_ITEM_RESP_PED_LEIT_TQ_TQ");
        }
    }
}
