/*
 * Links a parent Produto to a component Produto with a quantity. Equals and GetHashCode select
 * properties by reflection and exclude both Produto references, so only Id and Quantidade decide
 * equality and hash. Two rows with the same Id and Quantidade are equal even when they point to
 * different products.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Componente
    {
        public virtual int Id { get; set; }
        public virtual Produto ProdutoPai { get; set; }
        public virtual Produto ProdutoComponente { get; set; }
        public virtual double Quantidade { get; set; }
        #region Equals e GetHashCode

        /// <summary>
        /// Implementação do método Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // Runtime types must match exactly, so instances of a derived type never equal
            // instances of this type.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Of the four properties, only Id (int) and Quantidade (double) pass this filter.
            foreach (var property in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object ownValue = property.GetValue(this, null);
                object otherValue = property.GetValue(obj, null);

                // Quantidade is compared through double.Equals, which is exact and treats NaN as
                // equal to NaN.
                if (ownValue != null && otherValue != null)
                {
                    if (!ownValue.Equals(otherValue))
                        return false;

                    continue;
                }

                if ((ownValue == null && otherValue != null) || (ownValue != null && otherValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Implementação do método GetHashCode()
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Sorted by name, the order is Id then Quantidade. Under a culture with a dot decimal
            // separator, Id 7 and Quantidade 2.5 hash the text "7|2.5|".
            var properties = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            String format = String.Empty;

            var args = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                format += "{" + i + "}|";
                args[i] = property.GetValue(this, null);
                i++;
            }

            // The double is formatted with the current culture, so the same values produce
            // different text under a culture that uses a comma separator.
            return String.Format(format, args).GetHashCode();
        }

        #endregion
    }
}
