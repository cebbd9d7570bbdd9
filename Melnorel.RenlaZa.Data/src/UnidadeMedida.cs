/*
 * Describes a unit of measure by Descricao and Sigla. All three properties are simple types, so
 * equality and hashing cover the whole object: two instances with the same Id, Descricao and Sigla
 * are equal even when they were loaded separately.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class UnidadeMedida
	{
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual string Descricao { get; set; }
		public virtual string Sigla { get; set; }

		#endregion

        #region Sobrescritas de Comparação 
        /// <summary>
        /// Strings compare with ordinal, case-sensitive String.Equals, so Sigla "L" and "l" differ.
        /// A null Descricao equals only another null, not an empty string.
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

            // For each property, two nulls count as a match and a single null ends the comparison
            // with false; otherwise the values' own Equals decides.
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
        /// Sorted by name the slots are Descricao, Id and Sigla, so Id 3, "Litro", "L" formats as
        /// "Litro|3|L|". A null formats as empty text, so a null Sigla and an empty one hash alike
        /// even though Equals keeps them apart.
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
		#endregion

	}
}
