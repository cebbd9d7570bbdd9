/*
 * Records the last meter reading for one Bico, with IdUltimoAbastecimentoRecebidoAutomacao and the
 * time of the reading. Equality and hashing are by value over its int, double and DateTime
 * properties, so the Bico reference plays no part in them.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class UltimoEncerranteBico
    {
        public virtual int Id { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual double UltimoEncerrante { get; set; }
        public virtual int IdUltimoAbastecimentoRecebidoAutomacao { get; set; }
        public virtual DateTime DataHoraUltimoEncerrante { get; set; }
        /// <summary>
        /// Compares Id, UltimoEncerrante, IdUltimoAbastecimentoRecebidoAutomacao and
        /// DataHoraUltimoEncerrante. The reading is a double compared with Equals, so 1234.5 and
        /// 1234.5000001 count as different readings.
        /// </summary>
        public override bool Equals(object obj) {
            if(this == obj)
                return true;

            // Requiring the exact runtime type stops a derived instance from equalling a base one,
            // even when the values match.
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
        /// Values are joined through String.Format under the current culture, so a DateTime shows
        /// only to the second. Two readings a few milliseconds apart format alike and share a hash
        /// while Equals still tells them apart, which the hash contract allows.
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

            // The pattern has four slots in name order, "{0}|{1}|{2}|{3}|":
            // DataHoraUltimoEncerrante, Id, IdUltimoAbastecimentoRecebidoAutomacao, then
            // UltimoEncerrante.
            return String.Format(hashCodePattern, propValues).GetHashCode();
        }
    }
}
