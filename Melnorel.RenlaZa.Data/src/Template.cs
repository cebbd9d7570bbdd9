/*
 * Holds up to three biometric templates of a person as byte arrays. Equality and hashing use
 * reflection over simple-typed properties. Byte arrays and the Pessoa reference are not among
 * them, so only Id is compared.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Tabela: TEMPLATES
    /// </summary>
    public class Template
    {

        #region Propriedades

        public virtual int Id { get; set; }
        public virtual Pessoa Pessoa { get; set; }
        /// <summary>
        /// No member of this class reads these bytes.
        /// </summary>
        public virtual byte[] Template1 { get; set; }
        public virtual byte[] Template2 { get; set; }
        public virtual byte[] Template3 { get; set; }
        #endregion

        #region Sobreescrever_Comparação

        /// <summary>
        /// Because only Id qualifies, two templates with the same Id are equal even if their
        /// biometric data differ, and two new instances left at Id 0 are equal too.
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
                    // The Id values arrive boxed, and Equals on a boxed int compares the numbers.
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
        /// The hash text is just the Id and a separator, e.g. Id 7 gives "7|", so it changes only
        /// when Id does.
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
