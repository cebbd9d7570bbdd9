/*
 * Holds the text value of a ParametroAtributoLogico for one Veiculo. Equality and hashing reach
 * only Id and Valor, so two equal instances may have different Veiculo and ParametroAtributoLogico
 * references.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class ValorParametroVeiculo
	{
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual string Valor { get; set; }
		public virtual ParametroAtributoLogico ParametroAtributoLogico { get; set; }
		public virtual Veiculo Veiculo { get; set; }

        #endregion

        #region Sobrescritas de Comparação 
        /// <summary>
        /// Because Id is compared, two unsaved instances with Id 0 and the same Valor are equal,
        /// while saved ones with different Ids never are.
        /// </summary>
        public override bool Equals(object obj) {
            if(this == obj)
                return true;

            if(obj == null || obj.GetType() != this.GetType())
                return false;

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | 
  					                                                  BindingFlags.Public);

            // A property is kept only if its type is primitive or is String, DateTime or TimeSpan.
            // Enums, nullable types, decimals and entity references fall outside this filter.
            var propertiesToCompare = properties.Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                               (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan) 
                                                               }).Contains(p.PropertyType));

            foreach(PropertyInfo prop in propertiesToCompare) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                // Values arrive boxed, so the boxed type's own Equals runs here: Id 7 equals Id 7
                // by value, not by box identity.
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
        /// GetProperties does not promise an order, so sorting by name fixes the slots as Id then
        /// Valor, for example "7|ON|" for Id 7 and Valor "ON".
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
