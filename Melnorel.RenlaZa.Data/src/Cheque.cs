/*
 * Represents a cheque entity: bank, branch, account and number, holder data, value, three deposit
 * dates, and company, shift and PDV data. It also holds references to its holder Pessoa, its check
 * result, its payment detail and a HaverAdiantamento. SituacaoNumerica exposes the Situacao enum
 * as a short, and SiglaOuIdEmpresa derives one company label. Equality and hashing read only
 * primitive, string, DateTime and TimeSpan properties. The references, the enum itself and the
 * int? properties NumeroParcela, IdEmpresa and PFWinId are left out, because a nullable type is
 * not primitive.
 */
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Cheque
    {
        public virtual int Id { get; set; }
        public virtual Banco Banco { get; set; }
        public virtual string Agencia { get; set; }
        public virtual string ContaCorrente { get; set; }
        public virtual string NumeroCheque { get; set; }
        public virtual string CPF_CNPJ_Titular { get; set; }
        public virtual string NomeTitular { get; set; }
        public virtual Data.Pessoa PessoaTitular { get; set; }
        public virtual string Observacao { get; set; }
        public virtual string CMC7 { get; set; }
        public virtual int? NumeroParcela { get; set; }
        public virtual double Valor { get; set; }
        public virtual System.DateTime DataDeposito { get; set; }
        public virtual System.DateTime DataDepositoOriginal { get; set; }
        public virtual System.DateTime DataDepositoValidada { get; set; }
        public virtual bool ImprimirCheque { get; set; }
        public virtual Data.RetornoConsultaCheque RetornoConsulta { get; set; }
        public virtual int? IdEmpresa { get; set; }
        public virtual string SiglaEmpresa { get; set; }
        public virtual bool ChequeValidado { get; set; }
        public virtual string CPF_CNPJ_Responsavel { get; set; }
        public virtual System.DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual Melnorel.RenlaZa.Data.Enum.SituacoesCheque Situacao { get; set; }
        /// <summary>
        /// Casts both ways with no range check; any short value is stored in Situacao as is.
        /// </summary>
        public virtual short SituacaoNumerica {
            get { return (short)Situacao; }
            set { Situacao = (Melnorel.RenlaZa.Data.Enum.SituacoesCheque)value; }
        }
        public virtual int? PFWinId { get; set; }
        public virtual short NumeroPDV { get; set; }
        public virtual Data.DetalhePagamentoCheque DetalhePagamentoCheque { get; set; }
        public virtual bool ConsultadoAtravesTEF { get; set; }
        public virtual Data.HaverAdiantamento HaverAdiantamento { get; set; }
        public virtual int ContadorCheque { get; set; }
        public virtual string SiglaOuIdEmpresa {
            // Returns SiglaEmpresa untrimmed when it has non-blank text, else IdEmpresa as text
            // when it is above zero, else null; a null IdEmpresa fails the lifted comparison. For
            // example, SiglaEmpresa " " with IdEmpresa 12 gives "12", and with IdEmpresa null
            // gives null.
            get { return (this.SiglaEmpresa != null && this.SiglaEmpresa.Trim().Length > 0) ? this.SiglaEmpresa : (this.IdEmpresa > 0 ? this.IdEmpresa.ToString() : null); }
        }

        public override bool Equals(System.Object obj) {
            if (System.Object.ReferenceEquals(this, obj)) return true;

            if ((obj == null) || (obj.GetType() != this.GetType())) return false;

            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // SiglaOuIdEmpresa passes the filter, so IdEmpresa still counts through it when no
            // sigla is set, even though IdEmpresa itself is skipped.
            foreach (System.Reflection.PropertyInfo propriedade in infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))) {
                object valor1 = propriedade.GetValue(this, null);
                object valor2 = propriedade.GetValue(obj, null);

                if (valor1 != null && valor2 != null) {
                    // Valor and the bool flags compare exactly, so ImprimirCheque or
                    // ConsultadoAtravesTEF alone can make two cheques unequal.
                    if (!valor1.Equals(valor2)) return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null)) return false;
            }

            return true;
        }

        public override int GetHashCode() {
            System.Reflection.PropertyInfo[] infoPropriedades = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // Twenty-three properties pass, so the pattern runs from "{0}|" to "{22}|"; a sigla of
            // "X" appears twice, once as SiglaEmpresa and once as SiglaOuIdEmpresa.
            System.Collections.Generic.IEnumerable<System.Reflection.PropertyInfo> propriedadesFiltradas = infoPropriedades.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new System.Type[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            string estruturaRepeticao = string.Empty;
            object[] parametros = new object[propriedadesFiltradas.Count()];

            int indice = 0;

            foreach (System.Reflection.PropertyInfo propriedade in propriedadesFiltradas) {
                estruturaRepeticao = string.Concat(estruturaRepeticao, "{", indice.ToString(), "}|");
                parametros[indice] = propriedade.GetValue(this, null);
                indice++;
            }

            // Null strings such as CMC7 format as empty text in their slot.
            int hashCode = string.Format(estruturaRepeticao, parametros).GetHashCode();

            return hashCode;
        }
    }
}
