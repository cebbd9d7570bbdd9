/*
 * Describes a fuel or store product type with its description, codename, order, unit of measure,
 * flags and a code for direct pump operations. The unit is stored as a number and shown as a
 * two-letter code through SiglaUnidadeMedida. Equality and hashing compare every simple-typed
 * property, found by reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os Tipos de Combustiveis e Lojas
    /// </summary>
    public class TipoCombustivel
    {
        public virtual int Id { get; set; }
        public virtual string Descricao { get; set; }
        public virtual string Codinome { get; set; }
        public virtual int Ordem { get; set; }
        public virtual int UnidadeMedida { get; set; }
        public virtual bool LMC { get; set; }
        public virtual bool Combustivel { get; set; }

        /// <summary>
        /// Código DES associdado ao Fabricante e ao Tipo Combustivel, para operações na bomba diretamente.
        /// </summary>
        public virtual string CodigoDOS { get; set; }

        /// <summary>
        /// Indica qual o HashCode gerado pelo Programa de Registro. Campo usado no SpedPisCofins
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }

        /// <summary>
        ///  Unidade de Medida sendo tratado em Sigla
        /// </summary>
        public virtual string SiglaUnidadeMedida
        {
            // Only 2 maps to "M3"; every other value, including 0 and 1, yields "LT".
            get { return UnidadeMedida == 2 ? "M3" : "LT"; }
        }

        /// <summary>
        /// All stored properties here are simple types, so every one takes part. SiglaUnidadeMedida
        /// is compared as well, but it only restates UnidadeMedida and never changes the outcome.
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
                // The flags LMC and Combustivel come back as boxed bools and compare by value.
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
        /// Sorted by name the slots run CodigoDOS, Codinome, Combustivel, Descricao,
        /// HashCodePAFECF, Id, LMC, Ordem, SiglaUnidadeMedida, UnidadeMedida; booleans format as
        /// True or False.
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

            // HashCodePAFECF is only one slot in this text; the returned hash is not that stored
            // value.
            int hashReturn = string.Format(formatString, formatParams).GetHashCode();

            return hashReturn;
        }
    }
}
