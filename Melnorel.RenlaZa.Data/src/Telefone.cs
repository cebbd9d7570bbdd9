/*
 * Stores a phone number of a person with its type, a note, a PFWinId and a Replicar flag, and
 * compares phone records by their simple property values.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Telefone
    {

        #region Propriedades

        public virtual int Id { get; set; }
        public virtual int TipoTelefone { get; set; }
        public virtual string NumeroTelefone { get; set; }
        public virtual string Observacao { get; set; }
        public virtual Pessoa Pessoa { get; set; }
        public virtual int PFWinId { get; set; }
        public virtual bool Replicar { get; set; }
         
        #endregion

        #region Sobreescrever_Comparação

        /// <summary>
        /// Id, TipoTelefone, NumeroTelefone, Observacao, PFWinId and Replicar are compared; the
        /// Pessoa reference is not, so records belonging to different people but equal in these
        /// values count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj) 
                return true;

            // Não pode ser comparado com Null, e deve ter o mesmo tipo da Classe
            if (obj == null || obj.GetType() != this.GetType()) 
                return false;

            // Pega as propriedades da classe
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>();

            // Compara valor de campos referentes a tipos primitivos
            foreach (var property in properties.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var value = property.GetValue(this, null);
                var otherValue = property.GetValue(obj, null);

                if (value != null && otherValue != null)
                {
                    // Strings compare with ordinal, case-sensitive equality, so a number written
                    // with other spacing or punctuation is a different value.
                    if (value.Equals(otherValue))
                        continue;
                    else
                        return false;
                }
                else if (value == null && otherValue == null)
                    continue;
                else if ((value == null && otherValue != null) || (value != null && otherValue == null))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Example: Id 1, NumeroTelefone "1234", Observacao null, PFWinId 0, Replicar false and
        /// TipoTelefone 2 sort by name and format as "1|1234||0|False|2|", which is then hashed.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var simpleProperties = from p in properties.Cast<PropertyInfo>()
                                   where p.PropertyType.IsPrimitive
                                   || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                   orderby p.Name
                                   select p;

            string formatString = string.Empty;
            // The array is sized by counting the query, and the loop enumerates it again; both
            // passes see the same properties.
            object[] formatParams = new object[simpleProperties.Count()]; 
            int i = 0; 
            foreach (var simpleProperty in simpleProperties)
            {
                formatString += "{" + i.ToString() + "}|";
                formatParams[i] = simpleProperty.GetValue(this, null);
                i++;
            }

            int hashReturn = string.Format(formatString, formatParams).GetHashCode();

            return hashReturn;
        }

        #endregion
    }
}
