/*
 * Links a ProdutoNivel1 to a Cobertura. Equals and GetHashCode reflect over primitive, string,
 * DateTime and TimeSpan properties, and neither linked entity is one of those, so identity rests
 * on Id alone.
 */
namespace Melnorel.RenlaZa.Data
{
    using System;
    using System.Linq;

    public class ProdutoNivel1Cobertura
    {
        public virtual int Id { get; set; }

        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }

        public virtual Cobertura Cobertura { get; set; }

        #region Equalls e HashCode
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // Different runtime types never match, even when they share the same Id.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Only Id passes this filter, so two unsaved links that both still hold Id 0 compare
            // equal whatever they point to.
            foreach (var property in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                object val1 = property.GetValue(this, null);
                object val2 = property.GetValue(obj, null);

                // Id is an int and is never null, so this comparison alone decides the result.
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
            // With Id as the only slot the format is "{0}|", so Id 7 hashes the string "7|".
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
