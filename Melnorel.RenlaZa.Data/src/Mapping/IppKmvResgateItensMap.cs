/*
 * Maps each redeemed item to IPP_KMV_RESGATE_ITENS with its own sequence key, per-item balances
 * and the value redeemed, and links it back to its redemption header.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class IppKmvResgateItensMap : ClassMap<IppKmvResgateItens>
    {
        public IppKmvResgateItensMap()
        {
            Table("IPP_KMV_RESGATE_ITENS");

            Id(x => x.Id, "IPP_KMV_RESGATE_ITENS_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_KMV_RESGATE_ITENS_ID");

            // This reference writes IPP_KMV_RESGATE_ID, the same column the header's Itens set
            // reads. It must be set for the item to appear in that set.
            References(x => x.IppKmvResgate, "IPP_KMV_RESGATE_ID").ForeignKey("FK_IPP_KMV_RESGATE");
            Map(x => x.CodBarraIpp, "COD_BARRA_IPP");
            Map(x => x.NsuOrigem, "NSU_ORIGEM");
            Map(x => x.MsgKmv, "MSG_KMV");
            Map(x => x.CodigoErro, "CODIGO_ERRO");
            Map(x => x.ItemVendaId, "ITEM_VENDA_ID");
            Map(x => x.SaldoKmv, "SALDO_KMV");
            Map(x => x.SaldoReais, "SALDO_REAIS");
            Map(x => x.ValorResgatado, "VALOR_RESGATADO");
            Map (x => x.StatusResgate, "STATUS_RESGATE");
        }
    }
}
