/*
 * Stores one integration-parameter value as text, optionally scoped by product-level, product,
 * fuel, service and company ids. Equality and hashing look at Id, Valor, Parametro and the scope
 * ids.
 */
using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class ValorParametroIntegracaoSistema
	{
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual ParametroIntegracaoSistema Parametro { get; set; }
		/// <summary>
		/// These are nullable, so null and 0 are different states; Equals and GetHashCode both
		/// read them.
		/// </summary>
		public virtual int? ProdutoNivel1Id { get; set; } // Produto Nível 1
		public virtual int? ProdutoId { get; set; } // Produto
		public virtual int? CombustivelId { get ; set; } // Produto de Combustível
		public virtual int? ServicoId { get; set; } // Serviço
		public virtual int? EmpresaId { get; set; } // Empresa
		public virtual string Valor { get; set; }

		#endregion

        #region Sobrescritas de Comparação 
        /// <summary>
        /// Example: two instances, both with Id 0 and Valor "S", differ if one has
        /// ProdutoId 5 and the other EmpresaId 2, because the scope ids are compared too.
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
                                                               (Nullable.GetUnderlyingType(p.PropertyType) ?? typeof(object)).IsPrimitive || 
                                                               (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan), 
                                                                             typeof(ParametroIntegracaoSistema) 
                                                               }).Contains(p.PropertyType));

            // Valor is compared ordinally, so "S", "s" and " S" are three different values.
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
        /// Sorted by name the slots run from CombustivelId to Valor, which gives text such as
        /// "||0|||||S|" when no scope is set. These are
        /// the same fields Equals reads, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode() {
            var propertiesToCompare = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                                                .Cast<PropertyInfo>()
                                                .Where(p => p.PropertyType.IsPrimitive || 
                                                             (Nullable.GetUnderlyingType(p.PropertyType) ?? typeof(object)).IsPrimitive || 
                                                             (new Type[] { typeof(String), 
                                                                             typeof(DateTime), 
                                                                             typeof(TimeSpan), 
                                                                             typeof(ParametroIntegracaoSistema) 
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

            // A null Valor formats as empty text, so it hashes like an empty string while Equals
            // still separates the two.
            return String.Format(hashCodePattern, propValues).GetHashCode();
        }
		#endregion

	}
}
