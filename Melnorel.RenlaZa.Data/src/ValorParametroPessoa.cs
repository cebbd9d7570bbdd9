/*
 * Links a text value to a Pessoa under a ParametroAtributoLogico. Only Id and Valor take part in
 * equality and hashing, because the person and the parameter are references and are skipped. So
 * the same Valor stored for two different people with the same Id compares equal.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class ValorParametroPessoa
	{
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual string Valor { get; set; }
		public virtual ParametroAtributoLogico ParametroAtributoLogico { get; set; }
		public virtual Pessoa Pessoa { get; set; }

		#endregion
        #region Sobrescritas de Comparação 
        /// <summary>
        /// Returns early on the same reference, before any reflection work.
        /// </summary>
        public override bool Equals(object obj) {
            if(this == obj)
                return true;

            // Needs exactly the same runtime type; a null or any other type gives false.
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

            // Walks Id and Valor. For example, Id 4 with "10" against Id 4 with "10" is true, but
            // against Id 4 with null it is false through the one-null branch.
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
        /// Reflection and String.Format run on every call, so each hash costs a property scan plus
        /// building a string. The result changes whenever Id or Valor changes.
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
