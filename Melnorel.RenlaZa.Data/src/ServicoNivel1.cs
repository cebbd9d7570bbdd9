/*
 * Describes a service group, whose description Servico exposes, and compares groups by their
 * simple property values.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ServicoNivel1
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual int? IdContaContabilCredito { get; set; }

        /// <summary>
        /// Only Id and Descricao take part: IdContaContabilCredito is an int?, and nullable types
        /// are not primitive, so two groups differing only in that account are still equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Reference check first: the same instance is equal without reading any property.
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
        /// Example: Id 5 and Descricao "Lavagem" sort by name to Descricao, Id and give the text
        /// "Lavagem|5|", whose string hash is returned; a null Descricao yields "|5|".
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

            // The account id is left out here too, matching what Equals compares.
            int hashReturn = string.Format(formatString, formatParams).GetHashCode();

            return hashReturn;
        }
    }
}
