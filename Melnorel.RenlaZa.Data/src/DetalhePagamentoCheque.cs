/*
 * Cheque payment record linking a payment to a set of cheques, with the same reflective equality
 * and hash as the other payment details. Only primitive, string, DateTime and TimeSpan properties
 * are compared, so Id is the only one that counts and Pagamento and Cheques are ignored. Two
 * saved records with equal Id are therefore equal whatever cheques they hold; an unsaved record
 * (Id 0) equals only itself.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class DetalhePagamentoCheque
    {
        #region propriedades mapeaveis

        public virtual int Id { get; set; }
        public virtual Pagamento Pagamento { get; set; }

        public virtual ISet<Cheque> Cheques { get; set; }

        #endregion

        public DetalhePagamentoCheque()
        {
            // Starts with an empty OrderedSet, which keeps insertion order, so cheques can be
            // added without a null check.
            Cheques = new OrderedSet<Cheque>();
        }

        #region GetHashCode e Equals

        /// <summary>
        /// Compara a igualdade de todas as propriedades deste objeto com o informado
        /// </summary>
        /// <param name="obj">Objeto a ser comparado</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // The same reference is always equal.
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;
            if (Id == 0) return false;

            //pega as propriedades
            System.Reflection.PropertyInfo[] propriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            //percorre as propriedades, mas apenas primitivos, string e DateTime serao avaliados
            foreach (var prop in propriedades.Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive ||
                new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                // Only Id reaches this loop, so the comparison is a single int check that is never
                // null.
                var valor1 = prop.GetValue(this, null);
                var valor2 = prop.GetValue(obj, null);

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
                // With only Id, the format is "{0}|"; for Id 7 the hashed text is "7|".
                sFormat += "{" + i + "}|";
                os[i] = prop.GetValue(this, null);
                i++;
            }

            return string.Format(sFormat, os).GetHashCode();
        }

        #endregion

    }
}
