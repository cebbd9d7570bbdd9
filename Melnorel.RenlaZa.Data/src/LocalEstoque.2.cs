using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Class LocalEstoque - Classe de entidade do local de estoque
    /// </summary>
    public class LocalEstoque
    {
        #region Get/Set
        /// <summary>
        /// Método - Obtém ou define o id do local de estoque
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Método - Obtém ou define o objeto de cobertura
        /// </summary>
        public virtual Cobertura Cobertura { get; set; }
        /// <summary>
        /// Método - Obtém ou define a descrição do local de estoque
        /// </summary>
        public virtual string Descricao { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Método - Sobrescreve o método de comparação de igualdade entre objetos
        /// </summary>
        ///
        /// <param name="obj">Sobrecarga do objeto entidade</param>
        ///
        /// <returns>bool</returns>        
        public override bool Equals(object obj)
        {
            // Equality is by value over simple properties only. A same-instance check comes first.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Both objects must have the exact same runtime type.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Cobertura is not a primitive, string, DateTime or TimeSpan, so it is ignored. Only
            // Id and Descricao decide equality.
            foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
            {
                object value1 = pi.GetValue(this, null);
                object value2 = pi.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    if (value1.Equals(value2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Método - Sobrescreve o método de obtenção do código hash para o objeto entidade
        /// </summary>
        ///
        /// <returns>int</returns>  
        public override int GetHashCode()
        {
            // The hash uses the same properties as Equals, ordered by name (Descricao, Id), so
            // equal objects get equal hashes.
            IEnumerable<PropertyInfo> orderedProperties =
                GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                        .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                        .OrderBy(p => p.Name);

            string formatedString = string.Empty;
            object[] args = new object[orderedProperties.Count()];

            int i = 0;

            foreach (PropertyInfo pi in orderedProperties)
            {
                // For example, Descricao "Tanque" with Id 3 gives the input "Tanque|3|".
                formatedString += "{" + i.ToString() + "}|";
                args[i] = pi.GetValue(this, null);
                i++;
            }

            // Changing Descricao or Id changes the hash, so instances must not be altered while
            // stored in a hashed collection.
            return String.Format(formatedString, args).GetHashCode();
        }
        #endregion

    }
}
