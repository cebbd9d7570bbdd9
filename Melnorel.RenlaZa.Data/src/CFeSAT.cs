/*
 * Extends DocumentoFiscal with paired sale and cancellation data for an electronic receipt: access
 * keys, return codes, error or alert codes and date-times, plus a cancellation number, a QR code
 * signature and a SAT reference. Equality and hashing reflect over the runtime type. Public
 * properties inherited from DocumentoFiscal that are primitive, string, DateTime or TimeSpan
 * therefore count along with these, while DadosSAT never counts.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class CFeSAT : DocumentoFiscal
    {
        public virtual string ChaveAcessoVenda { get; set; }
        public virtual string ChaveAcessoCancelamento { get; set; }
        public virtual int CodigoRetornoVenda { get; set; }
        public virtual int CodigoRetornoCancelamento { get; set; }
        public virtual int CodigoErroAlertaVenda { get; set; }
        public virtual int CodigoErroAlertaCancelamento { get; set; }
        public virtual long NumeroCFeCancelamento { get; set; }
        /// <summary>
        /// DateTime fields left unset hold DateTime.MinValue, and that value takes part in
        /// comparisons like any other.
        /// </summary>
        public virtual System.DateTime DataHoraVenda { get; set; }
        public virtual System.DateTime DataHoraCancelamento { get; set; }
        public virtual string AssinaturaQRCodeVenda { get; set; }
        public virtual SAT DadosSAT { get; set; }

        public override bool Equals(System.Object obj) {
            if (System.Object.ReferenceEquals(this, obj)) return true;

            // A CFeSAT never equals a plain DocumentoFiscal or another subclass, even when every
            // shared value matches.
            if ((obj == null) || (obj.GetType() != this.GetType())) return false;

            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (System.Reflection.PropertyInfo propriedade in infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                if (valor1 != null && valor2 != null) {
                    // String keys such as ChaveAcessoVenda compare ordinally, so a difference in
                    // letter case makes two receipts unequal.
                    if (!valor1.Equals(valor2)) return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null)) return false;
            }

            return true;
        }

        public override int GetHashCode() {
            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // Inherited and declared properties are sorted together by name, so slot order does
            // not depend on which class declares a property.
            System.Collections.Generic.IEnumerable<System.Reflection.PropertyInfo> propriedadesFiltradas = infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string estruturaRepeticao = string.Empty;
            object[] parametros = new object[propriedadesFiltradas.Count()];

            int indice = 0;

            foreach (System.Reflection.PropertyInfo propriedade in propriedadesFiltradas) {
                estruturaRepeticao = string.Concat(estruturaRepeticao, "{", indice.ToString(), "}|");
                parametros[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // Null keys format as empty text in their slot.
            int hashCode = string.Format(estruturaRepeticao, parametros).GetHashCode();

            return hashCode;
        }
    }
}
