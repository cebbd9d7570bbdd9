/*
 * Describes a fleet-card product by its network code, its product code within that network, a
 * description, Ramo and Tipo. Every property is an int or a string, so the reflection-based Equals
 * and GetHashCode compare the whole record, Id included.
 */
namespace Melnorel.RenlaZa.Data
{
    using System;
    using System.Linq;

    public class ProdutoFrotaTEF
    {
        public virtual int Id { get; set; }

        public virtual int CodigoRede { get; set; }

        public virtual int CodigoProdutoRede { get; set; }

        public virtual string Descricao { get; set; }

        public virtual int Ramo { get; set; }

        public virtual int Tipo { get; set; }

        #region Equalls e HashCode
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // Different runtime types never compare equal.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Because Id is included, two records with the same product data but different Id
            // values are unequal.
            foreach (var property in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                object val1 = property.GetValue(this, null);
                object val2 = property.GetValue(obj, null);

                // Only Descricao can be null here: two null descriptions match, and a null against
                // any text does not.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, the slots are CodigoProdutoRede, CodigoRede, Descricao, Id, Ramo and
            // Tipo. Values 5, 2, "Diesel", 1, 3 and 4 produce "5|2|Diesel|1|3|4|" for the string
            // hash.
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] parameters = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                formatString += "{" + i + "}|";
                parameters[i] = property.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(formatString, parameters).GetHashCode();

            return hashCode;
        }
        #endregion
    }
}
