/*
 * Maps a loyalty redemption header to IPP_KMV_RESGATE with a sequence key, and holds its items as
 * a set.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class IppKmvResgateMap : ClassMap<IppKmvResgate>
    {
        public IppKmvResgateMap()
        {
            Table("IPP_KMV_RESGATE");

            Id(x => x.Id, "IPP_KMV_RESGATE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_KMV_RESGATE_ID");

            Map(x => x.PdvId, "PDV_ID");
            Map(x => x.EmpresaId, "EMPRESA_ID");
            Map(x => x.CodPedido, "COD_PEDIDO");
            Map(x => x.CpfConsumidor, "CPF_CONSUMIDOR");
            Map(x => x.StatusProcessamento, "STATUS_PROCESSAMENTO");
            Map(x => x.DataInclusao, "DATA_INCLUSAO");

            // Deleting a redemption also deletes its items, but saving one does not save new
            // items. Inverse leaves the IPP_KMV_RESGATE_ID key to each item's IppKmvResgate
            // reference.
            HasMany(x => x.Itens)
                .KeyColumn("IPP_KMV_RESGATE_ID")
                .AsSet()
                .Cascade.Delete()
                .Inverse();
        }
    }
}
