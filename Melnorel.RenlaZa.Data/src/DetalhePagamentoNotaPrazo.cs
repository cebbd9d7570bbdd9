/*
 * Deferred-payment record tying a payment to a Requisicao and a SubtipoPrazo, compared and hashed
 * by reflection over its simple-typed properties. Id is the only property of an accepted type, so
 * Pagamento, Requisicao and SubTipoPrazo never affect equality or the hash. Two records with the
 * same Id are equal, including two that both have Id 0.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// No constructor is declared, so every property starts null or 0.
    /// </summary>
    public class DetalhePagamentoNotaPrazo
    {
        #region propriedades mapeaveis

        public virtual int Id { get; set; }
        public virtual Pagamento Pagamento { get; set; }
        
        public virtual Requisicao Requisicao { get; set; }
                
        public virtual SubtipoPrazo SubTipoPrazo { get; set; }

        #endregion

        #region GetHashCode e Equals

        /// <summary>
        /// Compara a igualdade de todas as propriedades deste objeto com o informado
        /// </summary>
        /// <param name="obj">Objeto a ser comparado</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Null or a different runtime type is never equal; after this check obj is known to
            // expose the same properties read below.
            if (obj == null || obj.GetType() != GetType()) return false;

            //pega as propriedades
            System.Reflection.PropertyInfo[] propriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            //percorre as propriedades, mas apenas primitivos, string e DateTime serao avaliados
            foreach (var prop in propriedades.Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive ||
                new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valor1 = prop.GetValue(this, null);
                var valor2 = prop.GetValue(obj, null);

                // Only Id reaches this comparison; as a boxed int it is never null, so the null
                // branch below does not apply here.
                if (valor1 != null && valor2 != null)
                {
                    if (!valor1.Equals(valor2)) return false;
                }
                else if (!(valor1 == null && valor2 == null) && //nao um null
                    ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))) //misturando null e nao null
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Retorna o HashCode deste objeto baseado nos valores de todas as suas propriedades
        /// </summary>
        /// <returns>o HashCode deste objeto</returns>
        public override int GetHashCode()
        {
            //pega as propriedades
            var todasProps = GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive ||
                new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string sFormat = string.Empty;
            object[] os = new object[todasProps.Count()];
            int i = 0;
            foreach (var prop in todasProps)
            {
                sFormat += "{" + i + "}|";
                // With Id as the only value, the format is "{0}|"; for Id 12 the hashed text is
                // "12|".
                os[i] = prop.GetValue(this, null);
                i++;
            }

            return string.Format(sFormat, os).GetHashCode();
        }

        #endregion

    }
}
