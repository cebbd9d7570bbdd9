/*
 * Maps DescontoApp99 to DESCONTO_APP_99 with a sequence key, a code, an order id, a timestamp and
 * a link to its sale.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class DescontoApp99Map : ClassMap<DescontoApp99>
    {
        public DescontoApp99Map()
        {
            Table("DESCONTO_APP_99");
            Id(x => x.Id, "DESCONTO_APP_99_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_DESCONTO_APP_99_ID");
            Map(x => x.Codigo, "CODIGO").Length(50);
            Map(x => x.OrderId, "ORDER_ID").Length(64);
            Map(x => x.DataHoraMovimento, "DATA_HORA_MOVIMENTO");
            // No cascade is set, so the referenced Venda is saved on its own.
            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_DESCONTO_APP_99_VENDA");
        }
    }
}
