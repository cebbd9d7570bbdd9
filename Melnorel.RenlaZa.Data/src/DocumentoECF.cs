/*
 * Holds one fiscal printer document: its type, the printer's operation counters, the movement day,
 * the closing time and the PAF-ECF configuration hash. Equals and GetHashCode use reflection to
 * read only public properties whose type is primitive, string, DateTime or TimeSpan. The ECF
 * reference and the enum Tipo are therefore skipped, while the short mirror TipoNumerico is
 * compared.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class DocumentoECF
    {
        /// <summary>
        /// usado somente para o mapeamento interno do AutoMap
        /// </summary>
        public virtual int Id { get; set; }

        public virtual TiposDocumentoECF Tipo { get; set; }
        /// <summary>
        /// Numeric view of Tipo with no storage of its own. The getter converts the enum's
        /// underlying value with Convert.ToInt16, which throws OverflowException outside the short
        /// range. The setter casts any short, whether or not it is a defined member.
        /// </summary>
        public virtual short TipoNumerico
        {
            get
            {
                return Convert.ToInt16(Tipo);
            }
            set
            {
                Tipo = (TiposDocumentoECF)value;
            }
        }

        public virtual int ContadorOrdemOperacao { get; set; }

        public virtual int ContadorRelatorioGerencial { get; set; }

        public virtual int ContadorEspecificoRelatorioGerencial { get; set; }

        public virtual int ContadorOperacaoNaoFiscal { get; set; }

        public virtual int ContadorComprovanteCreditoDebito { get; set; }

        public virtual ECF ECF { get; set; }

        public virtual DateTime DataMovimentoECF { get; set; }

        public virtual DateTime DataHoraEncerramentoDocumento { get; set; }
        
        /// <summary>
        /// Armazena o HashCode da configuração do PAF-ECF para identificar de que empresa o documento fiscal do ECF pertence
        /// Principalmente para poder diferenciar uma empresa da outra nas bases Remotas (DRE) do PostoFacil quando um segundo PAF-ECF for homologado
        /// </summary>
        public virtual int HashCodePAFECF { get; set; }

        //Implementação dos métodos Equals() e GetHashCode() para realizar uma comparação entre instâncias do objeto baseada nos valores do objeto
        public override bool Equals(object obj)
        {
            // The same reference is equal at once. Otherwise the exact runtime type must match, so
            // an instance of a derived type never equals a base instance.
            if (this == obj) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            // Enums are not primitive and class types are neither, so only Id, the counters, the
            // two dates, HashCodePAFECF and TipoNumerico enter the comparison.
            foreach (var prop in props.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                          (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object valOriginal = prop.GetValue(this, null);
                object valOutroObj = prop.GetValue(obj, null);

                // When at least one side is null, null on both sides counts as a match and null on
                // one side only makes the instances unequal.
                if (valOriginal != null && valOutroObj != null)
                {
                    if (!valOriginal.Equals(valOutroObj))
                        return false;
                }
                else if (!(valOriginal == null && valOutroObj == null) || (valOriginal != null && valOutroObj == null)) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Uses the same filter as Equals, sorted by name so the order is fixed. Values that
            // are equal under Equals therefore format to the same text and give the same hash.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                        .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                      (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                        .OrderBy(x => x.Name);

            string format = string.Empty;
            object[] args = new object[props.Count()];

            int i = 0;

            foreach (System.Reflection.PropertyInfo p in props)
            {
                // One slot per property, so the ten compared properties of this class give a
                // format running from "{0}|" to "{9}|".
                format += "{" + i.ToString() + "}|";
                args[i] = p.GetValue(this, null);
                i++;
            }

            // Values are formatted with the current culture, and the hash follows every compared
            // value. Changing any of them after the instance is put in a hash-based set leaves it
            // under the old hash.
            int hashCode = string.Format(format, args).GetHashCode();

            return hashCode;
        }
    }
}
