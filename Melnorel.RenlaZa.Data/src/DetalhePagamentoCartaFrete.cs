/*
 * Links a Pagamento to the set of CartaFrete items it pays, with its own database Id. The
 * constructor starts every instance with an empty insertion-ordered set, so the collection is not
 * null unless something replaces it. Equals and GetHashCode keep only the int Id from reflection.
 * Two details with the same Id are therefore equal whatever payment and letters they hold.
 */
using Iesi.Collections.Generic;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class DetalhePagamentoCartaFrete
    {
        /// <summary>Identificador no banco de dados.</summary>
        public virtual int Id { get; set; }

        /// <summary>Pagamento associado a est representação do detalhe do pagamento.</summary>
        public virtual Pagamento Pagamento { get; set; }

        /// <summary>Cartas de frete que estão nesse pagamento.</summary>
        public virtual ISet<CartaFrete> CartasFrete { get; set; }

        /// <summary>
        /// OrderedSet keeps letters in the order they were added and ignores a letter equal to an
        /// existing member by CartaFrete's own Equals and GetHashCode.
        /// </summary>
        public DetalhePagamentoCartaFrete()
        {
            CartasFrete = new OrderedSet<CartaFrete>();
        }

        #region Implementação da comparação por propriedades da classe.

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if ((obj == null) || (obj.GetType() != GetType()))
            {
                return false;
            }
            // Pagamento and the ISet are neither primitive nor string, DateTime or TimeSpan, so Id
            // is the only property left.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

                // With only Id selected, a detail with Id 7 equals any other
                // DetalhePagamentoCartaFrete with Id 7, and two new instances both at Id 0 are
                // equal as well.
                if (valorThis != null && valorOutro != null)
                {
                    // Confere por igualdade.
                    if (!(valorThis.Equals(valorOutro)))
                    {
                        return false;
                    }
                }
                else if ((valorThis == null && valorOutro != null) || (valorThis != null && valorOutro == null))
                {
                    // Confere valores nulos.
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                                           new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string resultado = string.Empty;
            object[] valoresPropriedades = new object[propriedades.Count()];
            int indice = 0;
            foreach (var propriedade in propriedades)
            {
                resultado += "{" + indice.ToString() + "}|";
                valoresPropriedades[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // The format string is just "{0}|", so Id 7 hashes the text "7|". Replacing the set or
            // adding letters leaves the hash unchanged.
            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
