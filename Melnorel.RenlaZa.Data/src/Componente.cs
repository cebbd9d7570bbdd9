/*
 * Links a parent product to a component product with a quantity, and compares records by value.
 * Equals and GetHashCode reflect over public properties but keep only primitive, string, DateTime
 * and TimeSpan ones, which here are just Id and Quantidade. The two Produto references never take
 * part, so components of different products with the same Id and Quantidade are equal.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Componente
    {
        #region Getters/Setters
        public virtual Int32 Id { get; set; }
        public virtual Produto ProdutoPai { get; set; }
        public virtual Produto ProdutoComponente { get; set; }
        /// <summary>
        /// Compared with Double.Equals, so 2 and 2.0000001 differ; no tolerance is applied.
        /// </summary>
        public virtual Double Quantidade { get; set; }
        #endregion



        //sobrescrevendo acessadores equals e hashcode para validação de dados duplicatas (com problema operador '=' == ainda funcionando como do referenceCode e não do GetHashCode(), ideal sobrescrever o operador '=' tb
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact runtime type match is required before any property is read.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (var prop in (from p in properties.Cast<System.Reflection.PropertyInfo>()
                                  where p.PropertyType.IsPrimitive ||
                                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                  select p))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same property filter as Equals, so equal records always yield the same text and
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new Object[properties.Count()];
            var index = 0;

            foreach (var prop in properties)
            {
                // Properties are ordered by name, giving the format "{0}|{1}|" with Id first and
                // Quantidade second.
                format += "{" + index + "}" + "|";
                args[index] = prop.GetValue(this, null);

                index++;
            }

            // Example: Id 7 and Quantidade 2.5 give the text "7|2.5|" ("7|2,5|" under a
            // comma-decimal culture), and the hash of that string is returned.
            return String.Format(format, args).GetHashCode();
        }
    }
}
