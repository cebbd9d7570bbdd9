/*
 * Maps PedidoLeituraTanques to PEDIDO_LEITURA_TANQUES: request time, requester, tank code, status,
 * message, an indexed PFWinId and an optional link to a RespostaPedidoLeituraTanques row.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PedidoLeituraTanquesMap : ClassMap<PedidoLeituraTanques>
    {
        public PedidoLeituraTanquesMap()
        {
            Table("PEDIDO_LEITURA_TANQUES");

            Id(x => x.Id, "PEDIDO_LEITURA_TANQUES_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PEDIDO_LEITURA_TANQUES_ID");
            Map(x => x.DataHoraPedido, "DH_PEDIDO");
            Map(x => x.SolicitanteNumerico, "SOLICITANTE");
            Map(x => x.CodigoTanque, "CODIGO_TANQUE");
            Map(x => x.SituacaoNumerica, "STATUS");
            Map(x => x.Mensagem, "MENSAGEM").Length(512);
            // Schema export creates index IDX_PEDIDO_LEIT_TANQ_PFWIN_ID on this column.
            Map(x => x.PFWinId, "PFWIN_ID").Index("IDX_PEDIDO_LEIT_TANQ_PFWIN_ID");
            // Because the reference is nullable, a request can be saved before any response
            // exists, and RESP_PEDIDO_LEITURA_TQ_ID then stays null.
            References(x => x.RespostaPedidoLeituraTanques, "RESP_PEDIDO_LEITURA_TQ_ID")
                .Nullable()
                .ForeignKey("FK_PEDIDO_LEITURA_TANQUES_RESP");
        }
    }
}
