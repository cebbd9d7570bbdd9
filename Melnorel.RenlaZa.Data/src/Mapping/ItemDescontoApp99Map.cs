/*
 * Maps ItemDescontoApp99 to ITEM_DESCONTO_APP_99. Each row ties one sale item to a DescontoApp99
 * row and stores that item's order and product codes plus four amounts.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemDescontoApp99Map : ClassMap<ItemDescontoApp99>
    {
        public ItemDescontoApp99Map()
        {
            Table("ITEM_DESCONTO_APP_99");
            Id(x => x.Id, "ITEM_DESCONTO_APP_99_ID")
               .UnsavedValue(0)
               .GeneratedBy.Sequence("GEN_ITEM_DESCONTO_APP_99_ID");
            // Neither reference cascades, so the sale item and the discount must already be
            // persisted when this row is flushed.
            References(x => x.ItemVenda, "ITEM_VENDA_ID").ForeignKey("FK_ITEM_DESC_APP_99_ITEM_VENDA");
            References(x => x.DescontoApp99, "DESCONTO_APP_99_ID").ForeignKey("FK_ITEM_DESC_APP_99_DESCONTO");
            Map(x => x.OrderItemId, "ORDER_ITEM_ID").Length(64);
            Map(x => x.ProductCode, "PRODUCT_CODE").Length(64);
            Map(x => x.DiscountAmount, "DISCOUNT_AMOUNT");
            Map(x => x.StationDiscount, "STATION_DISCOUNT");
            Map(x => x.Discount99, "DISCOUNT_99");
            Map(x => x.PartnershipFee, "PARTNERSHIP_FEE");
        }
    }
}
