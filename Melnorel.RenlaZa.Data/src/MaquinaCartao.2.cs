using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	/// <summary>
    /// Class MaquinaCartao - Classe da entidade de máquinas de cartão
	/// </summary>
	public class MaquinaCartao
	{
		#region Get/Set

        /// <summary>
        /// Método - Obtém ou define o id da máquina de cartão
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Método - Obtém ou define a descrição da máquina de cartão
        /// </summary>
        public virtual string Descricao { get; set; }
        /// <summary>
        /// Método - Obtém ou defineo PDV da máquina de cartão
        /// </summary>
        public virtual int PDV { get; set; }
        /// <summary>
        /// Método - Obtém ou define o Identificador do Gerenciador TEF ligado ao Cartão
        /// </summary>
        public virtual int GerenciadorTEFId { get; set; }
        /// <summary>
        /// Método - Obtém ou defineo codigo de terminal da máquina de cartão
        /// </summary>
        public virtual string NumeroTerminal { get; set; }
        /// <summary>
        /// Método - Obtém ou define se a máquina de cartão está ativa
        /// </summary>
        public virtual bool Ativo { get; set; }
        /// <summary>
        /// Método - Obtém ou define se o código do estabelecimento da máquina de cartão
        /// </summary>
        public virtual string CodigoEstabelecimento { get; set; }
        /// <summary>
        /// Método - Obtém ou define o número serial da máquina de cartão
        /// </summary>
        public virtual string SerialPOS { get; set; }
        /// <summary>
        /// Método - Obtém ou define a rede administradora do cartão
        /// </summary>
        public virtual RedeAdministradoraCartao RedeAdministradoraCartao { get; set; }
		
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
            // Equality is by value over simple properties. A same-instance check comes first.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Both objects must have the exact same runtime type.
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            // RedeAdministradoraCartao is excluded by the filter. Id, PDV, GerenciadorTEFId, Ativo
            // and the string properties decide equality.
            foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
            {
                object value1 = pi.GetValue(this, null);
                object value2 = pi.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    // Boxed ints and bools compare by value here, and strings compare ordinally.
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
            // The hash covers the same properties as Equals, ordered by name, so equal terminals
            // always produce the same hash.
            IEnumerable<PropertyInfo> orderedProperties =
                GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                        .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                        .OrderBy(p => p.Name);

            string formatedString = string.Empty;
            object[] args = new object[orderedProperties.Count()];

            int i = 0;

            foreach (PropertyInfo pi in orderedProperties)
            {
                // For example, with seven compared properties the format is "{0}|" through "{6}|".
                // A bool formats as "True" or "False".
                formatedString += "{" + i.ToString() + "}|";
                args[i] = pi.GetValue(this, null);
                i++;
            }

            // Changing Ativo or any other compared property changes the hash, so an instance must
            // not be mutated while it is a key in a hashed collection.
            return String.Format(formatedString, args).GetHashCode();
        }
        #endregion

	}
}
