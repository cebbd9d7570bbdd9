/*
 * Adds to DocumentoFiscal the receipt counter, the operation order counter, the printer's opening
 * time and the ECF that issued the receipt. Equals and GetHashCode reflect over the runtime type.
 * Qualifying public properties inherited from DocumentoFiscal are compared and hashed along with
 * the ones declared here, while the ECF reference and other entity properties are left out.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa o Cupom Fiscal.
    /// Também conhecido por Cupom Fiscal ou ECF.
    /// </summary>
    public class CupomFiscal : DocumentoFiscal
    {
        /// <summary>
        /// Número sequencial do cupom fiscal.
        /// </summary>
        public virtual int ContadorCuponsFiscais { get; set; }

        /// <summary>
        /// Número lógico sequencial.
        /// </summary>
        public virtual int ContadorOrdemOperacao { get; set; }

        /// <summary>
        /// Dia e Hora da abertura da impressora fiscal.
        /// </summary>
        public virtual DateTime DataHoraAberturaECF { get; set; }

        /// <summary>
        /// ECF que registrou o cupom fiscal.
        /// </summary>
        public virtual ECF ECF { get; set; }

        #region Implementação da comparação por propriedades da classe.

        /// <summary>
        /// Overrides any equality from DocumentoFiscal. Because the runtime types must match, a
        /// CupomFiscal never equals a plain DocumentoFiscal or an instance of another subclass.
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
            // DataHoraAberturaECF qualifies as a DateTime. DateTime.Equals compares ticks only, so
            // two values with the same clock time but a different Kind still count as equal.
            var propriedades = GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) ||
                                                                                                            (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));
            foreach (var propriedade in propriedades)
            {
                var valorThis = propriedade.GetValue(this, null);
                var valorOutro = propriedade.GetValue(obj, null);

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
            // The same selection, sorted by name so that placeholders line up with the same
            // properties on every call.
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

            // Formatting a DateTime with the default pattern drops fractions of a second, so
            // openings at 10:00:00.1 and 10:00:00.9 give the same text and hash while Equals tells
            // them apart. This stays consistent because equal objects always format alike.
            return string.Format(resultado, valoresPropriedades).GetHashCode();
        }

        #endregion
    }
}
