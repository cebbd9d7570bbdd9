/*
 * Describes a tank type with its description and capacity, supplying a fallback capacity when none
 * is set, and compares types by their simple property values.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TipoTanque
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual double Capacidade { get; set; }

        /// <summary>
        ///   Se a capacidade não foi informada, assume 15.000 Litros
        /// </summary>
        public virtual double CapacidadeTratada
        {
            get
            {
                // Only a positive capacity is used as is; 0 or a negative value gives 15000, e.g.
                // Capacidade 0 reads as 15000 while 20000 stays 20000.
                if (Capacidade > 0)
                    return Capacidade;
                return 15000;
            }
        }

        /// <summary>
        /// Id, Descricao, Capacidade and CapacidadeTratada are compared. Types with capacity 0 and
        /// -1 share the same CapacidadeTratada, but they still differ through Capacidade.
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
                    // Capacities are doubles compared exactly, so 15000 and 15000.0000001 are
                    // different.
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
        /// Example: Id 2, Descricao "Aereo" and Capacidade 0 sort to Capacidade, CapacidadeTratada,
        /// Descricao, Id and give "0|15000|Aereo|2|". The numbers are written in the current
        /// culture.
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
    }
}
