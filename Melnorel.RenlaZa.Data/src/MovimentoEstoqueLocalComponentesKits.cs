/*
 * Records the quantity of one kit component a sale item moved in a stock location. Equality and
 * hashing read only primitive properties by reflection, which here are Id and
 * QuantidadeMovimentada. ItemVenda, ProdutoComponente and LocalEstoque are references and take no
 * part.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class MovimentoEstoqueLocalComponentesKits
    {
        public virtual int Id { get; set; }

        public virtual ItemVenda ItemVenda { get; set; }

        public virtual Produto ProdutoComponente { get; set; }

        public virtual LocalEstoque LocalEstoque { get; set; }

        public virtual double QuantidadeMovimentada { get; set; }

        /// <summary>
        /// Two unsaved moves with Id 0 and quantity 2 are equal even for different products or
        /// locations, because only those two values are compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;
            else
            {
                var propertyInfos = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                foreach (var item in propertyInfos.Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                {
                    var valualeThis = item.GetValue(this, null);
                    var valueObj = item.GetValue(obj, null);
                    if (valualeThis != null && valueObj != null)
                    {
                        if (!(valualeThis.Equals(valueObj)))
                            return false;
                    }
                    else
                    {
                        // Both null passes and one null fails, though with only int and double
                        // compared here neither value is null.
                        if (!(valualeThis == null && valueObj == null) && ((valualeThis == null && valueObj != null) || (valualeThis != null && valueObj == null)))
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Id sorts before QuantidadeMovimentada, so Id 0 with quantity 2 hashes "0|2|". A quantity
        /// of 2.5 is written with the current culture's decimal separator.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => (p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                    .OrderBy(p => p.Name);

            var format = string.Empty;
            var values = new object[properties.Count()];

            int i = 0;
            foreach (var item in properties)
            {
                format += "{" + i.ToString() + "}|";
                values[i] = item.GetValue(this, null);
                i += 1;
            }

            return string.Format(format, values).GetHashCode();
        }
    }
}
