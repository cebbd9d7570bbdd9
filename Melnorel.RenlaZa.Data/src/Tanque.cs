/*
 * Describes a fuel tank with its automation code, ballast, coverage, installation and deactivation
 * dates and shifts, and links to its fuel, tank type and product. The display code is derived from
 * Id. Equality and hashing compare only the simple-typed properties, found by reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Tanque
    {
        public virtual int Id { get; set; }

        /// <summary>
        /// Id padded to at least two digits after a "T": Id 3 gives "T03", Id 123 gives "T123".
        /// </summary>
        public virtual string Codigo { get { return "T" + Id.ToString("00"); } }

        /// <summary>
        /// Código do tanque no Programa de Automação
        /// </summary>
        public virtual string CodigoAutomacao { get; set; }

        /// <summary>
        /// Indica se as leituras do tanque devem ser feitas isoladamente dos demais tanques não irmãos que compõem o mesmo bico e combustivel.
        /// </summary>
        public virtual bool LeituraEspecifica { get; set; }

        /// <summary>
        /// Quanto o lastro declarado no sensor para o tanque;
        /// </summary>
        public virtual double? Lastro { get; set; }

        /// <summary>
        /// Se o tanque é coberto.
        /// </summary>
        public virtual Cobertura Cobertura { get; set; }

        public virtual Combustivel Combustivel { get; set; }

        public virtual TipoTanque Tipo { get; set; }

        public virtual DateTime DataInstalacao { get; set; }
        public virtual int TurnoInstalacao { get; set; }
        public virtual DateTime DataDesativacao { get; set; }
        public virtual int TurnoDesativacao { get; set; }

        public virtual Produto Produto { get; set; }

        /// <summary>
        /// Compared properties are Id, Codigo, CodigoAutomacao, LeituraEspecifica and the
        /// installation and deactivation dates and shifts. The double? Lastro and the Cobertura,
        /// Combustivel, Tipo and Produto properties are skipped. Since Codigo comes from Id, it
        /// never disagrees with the Id check.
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
                    // DateTime values are compared by ticks, so two dates differing by any
                    // fraction of a second are unequal.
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
        /// Dates enter the hashed text in the current culture's general format, which shows no
        /// fractions of a second. Values differing only below a second therefore hash alike, while
        /// Equals still tells them apart.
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
