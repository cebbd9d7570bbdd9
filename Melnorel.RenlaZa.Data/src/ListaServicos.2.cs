using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
    /// Class ListaServicos - Classe da entidade de lista de serviços
	/// </summary>
	public class ListaServicos 
	{
		#region Get/Set

        /// <summary>
        /// Método - Obtém ou define o código do id da lista de serviços
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Método - Obtém ou define o código da lista de servicos
        /// </summary>
        public virtual string Codigo { get; set; }
        /// <summary>
        /// Método - Obtém ou define a descrição da lista de serviços
        /// </summary>
        public virtual string Descricao { get; set; }
		
		#endregion

        #region Get Methods
        /// <summary>
        /// Método - Sobrescreve o método de comparação de igualdade entre objetos
        /// </summary>
        ///
        /// <param name="obj">Sobrecarga do objeto entidade</param>
        ///
        /// <returns>bool</returns>        
        public override bool Equals(object obj)
        {
            // Equality is by value. The same instance returns true at once.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The types must match exactly, so a subclass or proxy type never equals the base
            // type.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // Only primitive, string, DateTime and TimeSpan properties are compared, so Id, Codigo
            // and Descricao take part. Two objects whose compared properties are all null are
            // equal.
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
            // Properties are sorted by name so the hash input is stable. The same filter as Equals
            // keeps equal objects on equal hashes.
            IEnumerable<PropertyInfo> orderedProperties =
                GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                        .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                        .OrderBy(p => p.Name);

            string formatedString = string.Empty;
            object[] args = new object[orderedProperties.Count()];

            int i = 0;

            foreach (PropertyInfo pi in orderedProperties)
            {
                // For example, with Codigo "A", Descricao "B" and Id 1, the input is "A|B|1|". A
                // null value contributes an empty slot.
                formatedString += "{" + i.ToString() + "}|";
                args[i] = pi.GetValue(this, null);
                i++;
            }

            // The hash changes whenever a compared property changes, so the object must not be
            // mutated while it is a key in a hashed collection.
            return String.Format(formatedString, args).GetHashCode();
        }
        #endregion
	}
}
