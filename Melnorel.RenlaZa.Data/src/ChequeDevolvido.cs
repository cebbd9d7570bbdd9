/*
 * Represents a returned cheque entity with bank, account and number, dates, value, holder and
 * responsible person, an operator message, company and shift data, and references to Banco,
 * Alineas and Quitacao. SiglaOuIdEmpresa derives one company label. Equality and hashing use only
 * primitive, string, DateTime and TimeSpan properties, so the references and the int? properties
 * IdEmpresa, Turno and PFWinId are left out.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class ChequeDevolvido
    {
        public virtual int Id { get; set; }
        public virtual Data.Banco Banco { get; set; }
        public virtual string Agencia { get; set; }
        public virtual string ContaCorrente { get; set; }
        public virtual string NumeroCheque { get; set; }
        public virtual System.DateTime DataMovimento { get; set; }
        public virtual System.DateTime DataDeposito { get; set; }
        public virtual System.DateTime DataEmissao { get; set; }
        public virtual double Valor { get; set; }
        public virtual string NumeroCPFCNPJTitular { get; set; }
        public virtual string NomeTitular { get; set; }
        public virtual string Observacao { get; set; }
        public virtual string MensagemOperador { get; set; }
        public virtual string NumeroCPFCNPJResponsavel { get; set; }
        public virtual string NomeResponsavel { get; set; }
        public virtual int? IdEmpresa { get; set; }
        public virtual string SiglaEmpresa { get; set; }
        public virtual Data.Alineas Alineas { get; set; }
        public virtual int? Turno { get; set; }
        public virtual int? PFWinId { get; set; }
        /// <summary>
        /// Gives SiglaEmpresa untrimmed when it is non-blank, else IdEmpresa as text when it is
        /// above zero, else null; for SiglaEmpresa null and IdEmpresa 0 or null, the result is
        /// null.
        /// </summary>
        public virtual string SiglaOuIdEmpresa {
            get { return (this.SiglaEmpresa != null && this.SiglaEmpresa.Trim().Length > 0) ? this.SiglaEmpresa : (this.IdEmpresa > 0 ? this.IdEmpresa.ToString() : null); }
        }
        public virtual Data.Quitacao Quitacao { get; set; }

        public override bool Equals(System.Object obj) {
            if (System.Object.ReferenceEquals(this, obj)) return true;

            if ((obj == null) || (obj.GetType() != this.GetType())) return false;

            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // SiglaOuIdEmpresa passes the filter, so IdEmpresa counts through it when no sigla is
            // set, though Turno and PFWinId never count.
            foreach (System.Reflection.PropertyInfo propriedade in infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                if (valor1 != null && valor2 != null) {
                    // Strings compare ordinally, so a MensagemOperador that differs only in case
                    // makes two records unequal; Valor compares as an exact double.
                    if (!valor1.Equals(valor2)) return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null)) return false;
            }

            return true;
        }

        public override int GetHashCode() {
            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // Sixteen properties pass, so the pattern runs from "{0}|" to "{15}|" in name order.
            System.Collections.Generic.IEnumerable<System.Reflection.PropertyInfo> propriedadesFiltradas = infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string estruturaRepeticao = string.Empty;
            object[] parametros = new object[propriedadesFiltradas.Count()];

            int indice = 0;

            foreach (System.Reflection.PropertyInfo propriedade in propriedadesFiltradas) {
                estruturaRepeticao = string.Concat(estruturaRepeticao, "{", indice.ToString(), "}|");
                parametros[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // Null strings format as empty text, so a null Observacao and an empty one produce the
            // same hashed text.
            int hashCode = string.Format(estruturaRepeticao, parametros).GetHashCode();

            return hashCode;
        }
    }
}
