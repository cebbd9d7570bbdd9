/*
 * Maps ProdutoTicketCar to PRODUTO_TICKETCAR. Unlike the other product maps, its Id is assigned by
 * the caller rather than generated, and 0 means unsaved.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoTicketCarMap : ClassMap<ProdutoTicketCar>
    {
        public ProdutoTicketCarMap()
        {
            Table("PRODUTO_TICKETCAR");

            Id(x => x.Id, "PRODUTO_TICKETCAR_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.CodigoTicket, "CODIGO_TICKET");
            Map(x => x.Descricao, "DESCRICAO").Length(30);
            Map(x => x.Ramo, "RAMO");
            Map(x => x.Tipo, "TIPO");
        }
    }
}
