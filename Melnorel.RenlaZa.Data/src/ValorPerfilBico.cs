/*
 * ValorPerfilBico is a persisted row holding one string value for a pair of PerfilBico and Bico
 * references. Its Equals and GetHashCode look only at public properties of primitive, string,
 * DateTime or TimeSpan type, which here means Id and Valor. The PerfilBico and Bico references
 * never take part, so two rows pointing at different nozzles but sharing Id and Valor compare
 * equal.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o objeto ValorPerfilBico
    /// </summary>
    public class ValorPerfilBico
    {
        /// <summary>
        /// Represeta o Id do Valor Perfil Bico.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Representa o valor do parâmetro.
        /// </summary>
        public virtual string Valor { get; set; }

        /// <summary>
        /// Representa o PerfilBico, parte da tabela que liga Valor a um PerfilBico específico.
        /// </summary>
        public virtual PerfilBico PerfilBico { get; set; }

        /// <summary>
        /// Representa o Bico, parte da tabela que liga Valor a um Bico específico.
        /// </summary>
        public virtual Bico Bico { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // A null argument, or any object whose runtime type differs from this one (a subclass
            // instance included), is unequal.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // Boxed primitives are never null, so the null branches below matter only for Valor:
            // null on both sides counts as a match, and null on exactly one side counts as a
            // mismatch.
            foreach (var prop in from p in propertyInfos.Cast<PropertyInfo>()
                                 where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                 select p)
                if (prop.GetValue(this, null) != null && prop.GetValue(obj, null) != null)
                {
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
            var propertyInfos = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                where p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                orderby p.Name
                                select p;

            var hashCode = string.Empty;

            var values = new object[propertyInfos.Count()];
            var counter = 0;
            foreach (var prop in propertyInfos)
            {
                // Placeholders are numbered in sorted-name order, so Id then Valor gives
                // "{0}|{1}|", and Id 3 with Valor "10" formats as "3|10|" before hashing.
                hashCode += "{" + counter + "}|";

                values[counter] = prop.GetValue(this, null);

                counter++;
            }

            return string.Format(hashCode, values).GetHashCode();
        }
    }
}
