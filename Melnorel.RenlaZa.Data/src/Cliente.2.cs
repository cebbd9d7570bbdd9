using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa a entidade Cliente.
    /// </summary>
    public class Cliente : Pessoa
    {
        /// <summary>
        /// Validar se cliente e consumidor ou preferencial.
        /// </summary>        
        public virtual bool ValidarClientePreferencialConsumidor()
        {
            // Case-insensitive substring match on Nome, so any name containing either word
            // qualifies; throws if Nome is null.
            return Nome.ToUpper().Contains("PREFERENCIAL") ||
                   Nome.ToUpper().Contains("CONSUMIDOR");
        }

        /// <summary>
        /// Determines whether the specified System.Object is equal to the current System.Object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>True if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Reference check first avoids the reflection pass.
            if (this == obj)
            {
                return true;
            }

            // Runtime type must match exactly, so a Cliente never equals a plain Pessoa.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Inherited Pessoa properties are included since GetProperties returns public instance
            // members of the whole hierarchy.
            foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object a = prop.GetValue(this, null);
                object b = prop.GetValue(obj, null);

                if (a != null && b != null)
                {
                    if (a.Equals(b))
                    {
                        continue;
                    }

                    return false;
                }

                // Exactly one side null means unequal; both null counts as a match.
                if (a == null && b != null || a != null && b == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>A hash code for the current System.Object.</returns>
        public override int GetHashCode()
        {
            // Ordered by name so equal objects produce equal hashes regardless of reflection
            // order.
            var props = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string fStr = string.Empty;
            object[] fObj = new object[props.Count()];
            int count = 0;

            foreach (var prop in props)
            {
                fStr += "{" + count + "}|";
                fObj[count] = prop.GetValue(this, null);
                count = count + 1;
            }

            // Null values format as empty text, so null and "" hash alike.
            return string.Format(fStr, fObj).GetHashCode();
        }
    }
}
