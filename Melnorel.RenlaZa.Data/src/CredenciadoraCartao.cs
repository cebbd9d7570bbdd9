/*
 * Holds the name and CNPJ of a card acquirer together with its database Id. Equals and GetHashCode
 * compare the Id, Nome and CNPJ values by reflection. Two instances match only when all three
 * agree, including null in the same places.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Registra dados de uma credenciadora de cartão de crédito/débito.
    /// </summary>
    public class CredenciadoraCartao
    {
        /// <summary>Identificador no banco de dados.</summary>
        public virtual int Id { get; set; }

        /// <summary>Nome da credenciadora.</summary>
        public virtual string Nome { get; set; }

        /// <summary>CNPJ da empresa credenciadora.</summary>
        public virtual string CNPJ { get; set; }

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
            // All three properties qualify: int for Id and string for the other two. GetProperties
            // yields them in no fixed order, which a pairwise check does not need.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

                // Strings compare with string.Equals, which is ordinal and case-sensitive, so "a"
                // against "A", or a CNPJ written with and without punctuation, makes the objects
                // unequal. A null on one side only is a mismatch, while null on both sides passes.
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
            // Sorted by name, the slots are CNPJ, Id, Nome.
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

            // string.Format prints a null argument as empty text. Id 5, Nome "A" and a null CNPJ
            // therefore give "|5|A|", the same hash as an empty CNPJ, although Equals still tells
            // the two apart.
            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
