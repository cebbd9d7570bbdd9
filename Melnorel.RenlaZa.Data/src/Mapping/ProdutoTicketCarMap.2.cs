/*
 * Maps ProdutoTicketCar rows to PRODUTO_TICKETCAR. The key is Assigned, so callers must set Id
 * before saving, and an Id of 0 marks an unsaved object.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ProdutoTicketCarMap : ClassMap<ProdutoTicketCar>
    {
        public ProdutoTicketCarMap()
            : base()
        {
            Table("PRODUTO_TICKETCAR");

            Id(x => x.Id, "PRODUTO_TICKETCAR_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.CodigoTicket, "CODIGO_TICKET"); ;
            Map(x => x.Descricao, "DESCRICAO").Length(30); ;
            Map(x => x.Ramo, "RAMO");
            Map(x => x.Tipo, "TIPO"); ;

        }
    }
}
