/*
 * ValorPerfil is a persisted row holding one string parameter value linked to a PerfilGenerico and
 * to a PDV and a PDA. Equality and hashing rely only on Id and Valor, the properties that pass the
 * primitive, string, DateTime or TimeSpan filter. Which profile or device the value belongs to
 * therefore never changes the outcome of either method.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o objeto ValorPerfil
    /// </summary>
    public class ValorPerfil
    {
        /// <summary>
        /// Represeta o Id do Parâmetro Valor Perfil.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Representa o valor do parâmetro.
        /// </summary>
        public virtual string Valor { get; set; }

        /// <summary>
        /// Representa o PerfilGenerico, parte da tabela que liga Valor a um PerfilGenerico específico.
        /// </summary>
        public virtual PerfilGenerico PerfilGenerico { get; set; }

        /// <summary>
        /// Representa o PDV, parte da tabela que liga Valor a um PDV específico.
        /// </summary>
        public virtual PDV PDV { get; set; }

        /// <summary>
        /// Representa o PDA, parte da tabela que liga Valor a um PDA específico.
        /// </summary>
        public virtual PDA PDA { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Reflection runs on every call, and each property getter is invoked several times,
            // once for each null test below.
            var propertyInfos = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            // The reference properties PerfilGenerico, PDV and PDA fail this type filter, so
            // whichever station or device the value belongs to does not affect the result.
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
            // Reached when every filtered property matched, including the case where both Valor
            // values are null.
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
                // Builds one placeholder per property, giving "{0}|{1}|" for Id and Valor.
                hashCode += "{" + counter + "}|";

                values[counter] = prop.GetValue(this, null);

                counter++;
            }

            // For example, Id 12 and Valor "abc" format to "12|abc|", and that string's hash is
            // returned.
            return string.Format(hashCode, values).GetHashCode();
        }
    }
}
