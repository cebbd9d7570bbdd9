/*
 * Keeps one counter per kind of sequential numbering, split by Referencia for kinds that repeat,
 * with ProximoNumero holding the next number to hand out. The kind is stored as
 * TipoNumeroSequencial and mirrored by a short property that reads and writes the same value. The
 * reflection-based Equals and GetHashCode see the kind only through that short. Equality and hash
 * take Id, Referencia, ProximoNumero and the short kind, and nothing here advances the counter.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Armazena numerações para serem usadas em subordem de negócio, exemplo:
    /// controle para ECF, controle para NFCe, controle para NFCe contingência,
    /// controle para NFCe problema técnico, controle para Pré Venda, dentre outros.
    /// </summary>
    public class ControleNumeroSequencial
    {
        /// <summary>Id no banco de dados.</summary>
        public virtual int Id { get; set; }

        /// <summary>Enum que identifica o tipo da numeração sequencial.</summary>
        public virtual TiposNumeroSequencial TipoNumeroSequencial { get; set; }
            
        /// <summary>
        /// Setting 2 stores (TiposNumeroSequencial)2 and reading casts back, so both properties
        /// always agree. The setter does no range check on the incoming number.
        /// </summary>
        public virtual short TipoNumeroSequencialNumerico
        {
            get { return (short)TipoNumeroSequencial; }
            set { TipoNumeroSequencial = (TiposNumeroSequencial)value; }
        }

        /// <summary>Referência para os tipos que repetem, exemplo, contadores de ECF.</summary>
        public virtual short Referencia { get; set; }

        /// <summary>Próximo número da numeração sequencial desejada.</summary>
        public virtual int ProximoNumero { get; set; }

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
            // TipoNumeroSequencial is not a primitive type, so it drops out here, and the short
            // mirror carries the kind into the comparison.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

                // All four selected properties are value types, so values are never null and each
                // pair uses its own Equals. A counter whose ProximoNumero moved from 10 to 11 no
                // longer equals a copy taken before the change.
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
            // In name order the slots are Id, ProximoNumero, Referencia and
            // TipoNumeroSequencialNumerico. Id 1, next number 42, reference 0 and kind 3 therefore
            // hash the text "1|42|0|3|".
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

            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
