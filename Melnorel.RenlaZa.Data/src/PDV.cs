/*
 * Describes a sale point: its Descricao, an Ativo flag, the time of its last sale, whether it is
 * ResponsavelFechamentoEncerrantes, and a Cobertura reference. Equality and hashing compare every
 * simple property, so updating DataHoraUltimaVenda after a sale makes the instance unequal to a
 * copy taken before it.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class PDV
    {
        public virtual int Id { get; set; }
		public virtual string Descricao { get; set; }
		public virtual bool Ativo { get; set; }
		public virtual Cobertura Cobertura { get; set; }
		public virtual DateTime DataHoraUltimaVenda { get; set; }
		public virtual bool ResponsavelFechamentoEncerrantes { get; set; }

        /// <summary>
        /// Cobertura is an entity reference and is not compared, so two sale points that differ
        /// only in Cobertura are equal.
        /// </summary>
        public override bool Equals(object obj) {
            if(this == obj)
                return true;

            if(obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | 
  					                                                  BindingFlags.Public);

            var propertiesToCompare = properties.Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                               (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan) 
                                                               }).Contains(p.PropertyType));

            // The compared properties are Ativo, DataHoraUltimaVenda, Descricao, Id and
            // ResponsavelFechamentoEncerrantes. DateTime equality is by ticks, so two times that
            // differ by a millisecond do not match.
            foreach(PropertyInfo prop in propertiesToCompare) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if(value1 != null && value2 != null) {
                    if(!value1.Equals(value2))
                        return false;
                }
                else if( value1 == null && value2 != null || 
                        value1 != null && value2 == null) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Booleans format as "True" or "False". For Id 2, Descricao "Pista", active and not
        /// responsible, the text in name order reads "True|(time)|Pista|2|False|".
        /// </summary>
        public override int GetHashCode() {
            var propertiesToCompare = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                                .Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                             (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan) 
                                                               }).Contains(p.PropertyType))
                                                .OrderBy(p => p.Name);

            string hashCodePattern = String.Empty;
            object[] propValues = new object[propertiesToCompare.Count()];
            int countProps = 0;

            foreach(var prop in propertiesToCompare)
            {
                hashCodePattern += "{" + countProps + "}|";
                propValues[countProps] = prop.GetValue(this, null);
                countProps++;
            }

            return String.Format(hashCodePattern, propValues).GetHashCode();
        }

    }
}
