/*
 * Holds the partner-app discount breakdown for one sale item, linking an ItemVenda to its
 * DescontoApp99 along with the order item id, the product code and four amounts. Equality and
 * hashing use reflection over the scalar properties only: Id, OrderItemId, ProductCode and the
 * four double amounts. The two references are never compared.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ItemDescontoApp99
    {
        #region Propriedades

        public virtual int Id { get; set; }
        public virtual ItemVenda ItemVenda { get; set; }
        public virtual DescontoApp99 DescontoApp99 { get; set; }

        public virtual string OrderItemId { get; set; }

        public virtual string ProductCode { get; set; }

        public virtual double DiscountAmount { get; set; }

        public virtual double StationDiscount { get; set; }

        public virtual double Discount99 { get; set; }

        public virtual double PartnershipFee { get; set; }

        #endregion Propriedades

        #region Implementação

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var property in properties.Cast<PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive
                || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var outro = property.GetValue(obj, null);
                // Doubles are compared exactly through Equals, so amounts that differ only by
                // floating-point rounding, such as 0.1 + 0.2 and 0.3, count as different.
                if (value != null && outro != null)
                {
                    if (!value.Equals(outro))
                        return false;
                }
                else if ((value == null && outro != null) || (value != null && outro == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Ordered by name, the hash text is built from Discount99, DiscountAmount, Id,
            // OrderItemId, PartnershipFee, ProductCode and StationDiscount, each followed by a
            // bar. The doubles are formatted under the current culture.
            var properties = from p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan), }.Contains(p.PropertyType)
                             orderby p.Name
                             select p;

            var format = string.Empty;
            var list = new object[properties.Count()];
            var index = 0;
            foreach (var property in properties)
            {
                format += $"{{{index}}}|";
                list[index] = property.GetValue(this, null);
                index++;
            }

            return string.Format(format, list).GetHashCode();
        }

        #endregion Implementação
    }
}
