/*
 * Maps each tank reading returned for a tank reading request to ITEM_RESP_PEDIDO_LEITURA_TQ under
 * a sequence key, storing time, volumes, temperature and density.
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

            Id(x => x.Id, "ITEM_RESP_PEDIDO_LEITURA_TQ_ID").UnsavedValue(0).GeneratedBy
                .Sequence("GEN_ITEM_RESP_PEDIDO_LEIT_TQ_ID");

            Map(x => x.DataHoraLeitura, "DH_LEITURA");
            Map(x => x.Volume, "VOLUME");
            Map(x => x.VolumeComplementar, "VOLUME_COMPLEMENTAR");
            Map(x => x.Temperatura, "TEMPERATURA");
            Map(x => x.Densidade, "DENSIDADE");

            // Both references are declared Nullable, so the generated schema lets an item exist
            // without a response or a tank, and code reading them must handle null.
            References(x => x.RespostaPedidoLeituraTanques, "RESP_PEDIDO_LEITURA_TQ_ID")
                .Nullable().ForeignKey("FK_ITEM_RESP_PED_LEIT_TQ_RESP");

            References(x => x.Tanque, "TANQUE_ID")
                .Nullable().ForeignKey("FK_ITEM_RESP_PED_LEIT_TQ_TQ");
        }
    }
}
