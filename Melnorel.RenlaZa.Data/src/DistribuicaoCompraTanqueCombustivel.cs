/*
 * Record of how much of one fuel purchase went into a tank on a given purchase date and shift,
 * compared and hashed by reflection over its simple-typed values. Id, DataCompra, Turno and
 * Quantidade are compared. Tanque and Combustivel are references and are skipped, so two records
 * that differ only in tank or fuel are equal and hash alike.
 */
using System;
using System.Linq;
namespace Melnorel.RenlaZa.Data
{
    public class DistribuicaoCompraTanqueCombustivel
    {
        #region Atributos mapeáveis

        public virtual int Id { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual DateTime DataCompra { get; set; }
        public virtual short Turno { get; set; }
        /// <summary>
        /// Compared exactly as a double, so 1000.0 and 999.9999 are different values.
        /// </summary>
        public virtual double Quantidade { get; set; }
           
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
            // The same reference is equal; null or a different runtime type is not.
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

                if (valor1 != null && valor2 != null)
                {
                    // DataCompra is compared to the tick, so the same day with a different time of
                    // day makes the records unequal.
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
                // Sorted by name, the values are DataCompra, Id, Quantidade and Turno, giving the
                // format "{0}|{1}|{2}|{3}|". For example, Id 5, Quantidade 1500 and Turno 2
                // produce the date text followed by "|5|1500|2|".
                os[i] = prop.GetValue(this, null);
                i++;
            }

            return string.Format(sFormat, os).GetHashCode();
        }

        #endregion

    }
}
