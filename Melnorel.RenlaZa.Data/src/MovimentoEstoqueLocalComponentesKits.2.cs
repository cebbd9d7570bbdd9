/*
 * Records the quantity of a kit component moved out of a stock location for a sale item. Equals
 * and GetHashCode look only at public properties of primitive, String, DateTime or TimeSpan type,
 * which leaves Id and QuantidadeMovimentada. The ItemVenda, ProdutoComponente and LocalEstoque
 * links are never compared.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
   public class MovimentoEstoqueLocalComponentesKits
    {
        public virtual Int32 Id { get; set; }
        public virtual ItemVenda ItemVenda { get; set; }        
        public virtual Produto ProdutoComponente { get; set; }
        public virtual LocalEstoque LocalEstoque { get; set; }
        public virtual Double QuantidadeMovimentada { get; set; }
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // As a result, two movements with the same Id and quantity are equal even when they
            // point at different products or locations.
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             select p;

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);

                var val2 = property.GetValue(obj, null);

                // Both values are boxed value types, so neither can be null and every pair goes
                // through object.Equals.
                if (val1 != null && val2 != null)
                {
                    if (!object.Equals(val1, val2))
                    {
                        return false;
                    }
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                {
                    return false;
                }
            }
            return true;
        }
        public override int GetHashCode()
        {
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             orderby p.Name ascending
                             select p;
            // Id sorts before QuantidadeMovimentada, so Id 4 with quantity 2.5 yields "4|2.5|", or
            // "4|2,5|" under a comma-decimal culture, before hashing.
            var mask = string.Empty;
            var values = new object[properties.Count()];
            int index = 0;
            foreach (PropertyInfo property in properties)
            {
                mask += "{" + index + "}|";
                values[index] = property.GetValue(this, null);
                index++;
            }
            return string.Format(mask, values).GetHashCode();
        }
    }
}
