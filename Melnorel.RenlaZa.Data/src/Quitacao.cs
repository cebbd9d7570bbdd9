/*
 * Holds one settlement with its total, payments, change items and many links and flags, works out
 * the balance still due from the payments, and compares and hashes instances by reflection over
 * their simple-valued properties. SaldoAPagar is itself a public double, so it also takes part in
 * Equals and GetHashCode, and adding a payment changes both. The constructor starts both sets
 * empty; DocumentosQuitacao stays null until assigned.
 */
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class Quitacao
    {
        public virtual int Id { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual DateTime DataHoraCPU { get; set; }
        public virtual int NumeroCOO { get; set; }
        public virtual int NumeroCONF { get; set; }
        public virtual double ValorTotal { get; set; }
        public virtual Iesi.Collections.Generic.ISet<Pagamento> Pagamentos { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ItemTrocoOperacao> ItensTroco { get; set; }
        public virtual bool EmAndamento { get; set; }
        /// <summary>
        /// Starts from ValorTotal, subtracts each payment and rounds to two decimals after every
        /// step, then clamps at zero. A total of 100 with payments of 30.10 and 50 gives 69.9 and
        /// then 19.9; payments adding up to 120 give -20, which is returned as 0.
        /// </summary>
        public virtual double SaldoAPagar
        {
            get
            {
                // A zero or negative total returns 0 before Pagamentos is read.
                if (ValorTotal <= 0) { return 0; }

                double valorPagamento = this.ValorTotal;

                foreach (var pagamento in this.Pagamentos)
                {
                    valorPagamento = Math.Round(valorPagamento - pagamento.Valor, 2);
                }

                return valorPagamento <= 0 ? 0 : valorPagamento;
            }
        }
        public virtual string Observacao { get; set; }
        public virtual HaverAdiantamento HaverGerado { get; set; }
        public virtual HaverAdiantamento AdiantamentoGerado { get; set; }
        public virtual double JurosGerado { get; set; }
        public virtual double DescontoGerado { get; set; }
        public virtual string NumeroCPFCNPJ { get; set; }
        public virtual Cliente Cliente { get; set; }
        public virtual List<DocumentoQuitacaoPostoFacil> DocumentosQuitacao { get; set; }
        public virtual bool Devolucao { get; set; }
        public virtual bool OcorreuErroImpressaoComprovante { get; set; }
        public virtual bool Efetivada { get; set; }
        public virtual bool CanceladaPeloUsuario { get; set; }
        public virtual bool QuitacaoCheques { get; set; }
        public virtual int IdRecibo { get; set; }
        public virtual double ValorHaverGerado { get; set; }
        public virtual bool EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }
        public virtual ECF ECF { get; set; }
        public virtual DateTime DataMovimentoECF { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        public virtual int HashCodePAFECF { get; set; }
        /// <summary>
        /// Guid is not a primitive type, so it is left out of Equals and GetHashCode.
        /// </summary>
        public virtual Guid Guid { get; set; }

        public Quitacao()
        {
            Pagamentos = new OrderedSet<Pagamento>();
            ItensTroco = new OrderedSet<ItemTrocoOperacao>();
        }

        /// <summary>
        /// Two settlements are equal when they have exactly the same runtime type and match on
        /// every public property that is a primitive, string, DateTime or TimeSpan, Id included.
        /// References, collections and Guid are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            { return true; }

            if ((obj == null) || (obj.GetType() != GetType()))
            { return false; }

            PropertyInfo[] propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

            foreach (PropertyInfo propriedade in propriedades.Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valorEsta = propriedade.GetValue(this, null);
                object valorOutro = propriedade.GetValue(obj, null);

                // Only string properties can be null here. Two nulls count as equal, but null and
                // an empty string do not.
                if (valorEsta != null && valorOutro != null)
                {
                    if (!valorEsta.Equals(valorOutro))
                    {
                        return false;
                    }
                }
                else if ((valorEsta == null && valorOutro != null) || (valorEsta != null && valorOutro == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Uses the same properties as Equals, sorted by name so the values always join in one
            // fixed order. The hash changes whenever any of them, SaldoAPagar included, changes.
            IEnumerable<PropertyInfo> propriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string format = string.Empty;
            object[] values = new object[propriedades.Count()];

            int i = 0;
            foreach (PropertyInfo propriedade in propriedades)
            {
                format += "{" + i + "}|";
                values[i] = propriedade.GetValue(this, null);
                i++;
            }

            // Values are formatted with the current culture, and a null string prints as nothing.
            // Null and empty strings therefore share a hash even though Equals tells them apart.
            int hash = String.Format(format, values).GetHashCode();

            return hash;
        }
    }
}
