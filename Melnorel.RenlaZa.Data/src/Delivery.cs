/*
 * Holds the store Id and the client Id, client secret, user and password used for delivery access,
 * plus its database Id. Equals and GetHashCode compare all six values by reflection. Two records
 * are equal only when every credential matches, and the hash is built from their formatted text,
 * secrets included.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe para serialização dos dados de delivery no webservice.
    /// </summary>
    public class Delivery
    {
        /// <summary>
        /// Identificador da tabela no banco de dados.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Id da loja.
        /// </summary>
        public virtual string IdLoja { get; set; }

        /// <summary>
        /// Client ID do delivery.
        /// </summary>
        public virtual string ClientId { get; set; }

        /// <summary>
        /// Client secret do delivery.
        /// </summary>
        public virtual string ClientSecret { get; set; }

        /// <summary>
        /// Usuário do delivery.
        /// </summary>
        public virtual string Usuario { get; set; }

        /// <summary>
        /// Senha do delivery.
        /// </summary>
        public virtual string Senha { get; set; }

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
            // Every property is an int or a string, so all six take part.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

                // A changed password or secret alone makes two otherwise identical records
                // unequal. A null on one side only also fails, while null on both sides passes.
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
            // In name order, the slots are ClientId, ClientSecret, Id, IdLoja, Senha, Usuario.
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

            // With all strings null and Id 0, the text is "||0||||", the same hash as with empty
            // strings. Changing any credential while the object is a hash set member or dictionary
            // key moves its hash, and lookups then miss it.
            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
