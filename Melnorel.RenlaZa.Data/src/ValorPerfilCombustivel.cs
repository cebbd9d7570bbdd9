/*
 * ValorPerfilCombustivel is a persisted row holding one string value that ties a PerfilCombustivel
 * to a Combustivel. Equality and hashing use only the public properties of primitive, string,
 * DateTime or TimeSpan type, which here are Id and Valor. The PerfilCombustivel and Combustivel
 * references are skipped, so they never influence comparisons or set membership.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o objeto ValorPerfilCombustivel
    /// </summary>
    public class ValorPerfilCombustivel
    {
        /// <summary>
        /// Represeta o Id do Valor Perfil Combustivel.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Representa o valor do parâmetro.
        /// </summary>
        public virtual string Valor { get; set; }

        /// <summary>
        /// Representa o PerfilCombustivel, parte da tabela que liga Valor a um PerfilCombustivel específico.
        /// </summary>
        public virtual PerfilCombustivel PerfilCombustivel { get; set; }

        /// <summary>
        /// Representa o Combustivel, parte da tabela que liga Valor a um Combustivel específico.
        /// </summary>
        public virtual Combustivel Combustivel { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // A null argument or any runtime type other than exactly ValorPerfilCombustivel,
            // subclasses included, makes the instances unequal.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (var prop in from p in propertyInfos.Cast<PropertyInfo>()
                                 where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                 select p)
                if (prop.GetValue(this, null) != null && prop.GetValue(obj, null) != null)
                {
                    // Reached only when both values are non-null; Id compares through boxed int
                    // Equals and Valor through ordinal string equality.
                    if (!prop.GetValue(this, null).Equals(prop.GetValue(obj, null)))
                        return false;
                }
                else if (prop.GetValue(this, null) == null && prop.GetValue(obj, null) == null)
                    continue;
                else if ((prop.GetValue(this, null) == null && prop.GetValue(obj, null) != null) || (prop.GetValue(this, null) != null && prop.GetValue(obj, null) == null))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Only Id and Valor pass this filter, and ordering them by name keeps the hash stable
            // regardless of the order in which reflection returns the properties.
            var propertyInfos = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                orderby p.Name
                                select p;

            var hashCode = string.Empty;

            var values = new object[propertyInfos.Count()];
            var counter = 0;
            foreach (var prop in propertyInfos)
            {
                hashCode += "{" + counter + "}|";

                values[counter] = prop.GetValue(this, null);

                counter++;
            }

            // With Id 5 and a null Valor the string is "5||", the same as with an empty Valor, so
            // those two hash alike even though Equals tells them apart.
            return string.Format(hashCode, values).GetHashCode();
        }
    }
}
