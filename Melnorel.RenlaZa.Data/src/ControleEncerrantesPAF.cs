/*
 * Records, for one pump nozzle, the meter reading and fueling Id at the last Z reduction, the most
 * recent ones, and the quantity accumulated in the period. Equals and GetHashCode compare
 * instances by reflection over their public properties of primitive, string, DateTime or TimeSpan
 * type. The Bico reference therefore never takes part, and two rows for different nozzles that
 * hold the same numbers compare equal. Both methods query the properties again on every call and
 * keep no state.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Armazena o último encerrante de abastecimento de cada bico do posto, para determinar quando um
    /// usuário está tentando emitir um cupom fiscal com um encerrante inferior ao que já foi fechado em cupom anterior.
    /// </summary>
    public class ControleEncerrantesPAF
    {
        /// <summary>Id no banco de dados.</summary>
        public virtual int Id { get; set; }

        /// <summary>Bico relacionado.</summary>
        public virtual Bico Bico { get; set; }

        /// <summary>Id do último <see cref="Abastecimento"/> de uma última redução Z.</summary>
        public virtual int IdUltimoAbastecimentoUltimaRZ { get; set; }

        /// <summary>Encerrante de um <see cref="Abastecimento"/> do bico na última redução Z.</summary>
        public virtual double EncerranteUltimaRZ { get; set; }

        /// <summary>Id do último <see cref="Abastecimento"/> que foi registrado.</summary>
        public virtual int IdUltimoAbastecimentoAtual { get; set; }

        /// <summary>Encerrante de um <see cref="Abastecimento"/> do bico mais recente que foi registrado.</summary>
        public virtual double EncerranteAtual { get; set; }

        /// <summary>
        /// Quantidade total (diferença de encerrantes) abastecida do bico desde
        /// a geração da primeira RZ para o PAF que ainda está vigente.
        /// Passa a ser zerado na geração de uma nova RZ.
        /// </summary>
        public virtual double QuantidadeTotalAbastecidaPeriodo { get; set; }

        /// <summary>Id do último AbastecimentoPendente já considerado para o bico.</summary>
        public virtual int IdUltimoAbastecimentoPendente { get; set; }

        #region Implementação da comparação por propriedades da classe.

        /// <summary>
        /// Two objects are equal only when their runtime types match exactly and every selected
        /// property value matches, so an instance of a derived runtime type never equals this one.
        /// </summary>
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
            // Selects the int and double properties here, Id included, while enums and entity
            // references are not primitive and drop out. GetProperties returns no fixed order,
            // which does not matter for a pairwise check.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

                // Value-type properties box to non-null objects, so this branch is always taken
                // here. double.Equals is exact, so readings of 1234.5 and 1234.5000001 make the
                // rows unequal.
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
            // Sorting by name fixes the slot order across calls: EncerranteAtual,
            // EncerranteUltimaRZ, Id, IdUltimoAbastecimentoAtual, IdUltimoAbastecimentoUltimaRZ,
            // QuantidadeTotalAbastecidaPeriodo.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                                           new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string resultado = string.Empty;
            object[] valoresPropriedades = new object[propriedades.Count()];
            int indice = 0;
            foreach (var propriedade in propriedades)
            {
                // Builds "{0}|{1}|...{5}|", one placeholder and one separator per selected
                // property.
                resultado += "{" + indice.ToString() + "}|";
                valoresPropriedades[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // Values are formatted with the current culture, so an EncerranteAtual of 1500.5
            // becomes "1500,5" under pt-BR. Equal objects always yield the same text and hash.
            // Changing any property while the object is in a hash set or is a dictionary key moves
            // its hash, and lookups then miss it.
            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
