/*
 * Payment settlement record tied to a Caixa. It holds a total, the payments applied to it, change
 * items, generated credit, interest and discount, and flags for printing and completion.
 * SaldoAPagar derives the remaining balance from ValorTotal and Pagamentos. Equals and GetHashCode
 * compare instances through their primitive, string, DateTime and TimeSpan properties, found by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;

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
        /// The remaining amount is never negative. A zero or negative total returns 0 without
        /// looking at Pagamentos, and overpayment also returns 0 rather than a negative balance.
        /// </summary>
        public virtual double SaldoAPagar
        {
            get
            {
                if (this.ValorTotal <= 0)
                {
                    return 0;
                }

                double saldoAPagar = this.ValorTotal;

                foreach (Pagamento pagamento in this.Pagamentos)
                {
                    // The balance is rounded to cents after every subtraction rather than once at
                    // the end. With ValorTotal 100 and payments of 30.333 and 50, the steps give
                    // 69.67 and then 19.67.
                    saldoAPagar = Math.Round(saldoAPagar - pagamento.Valor, 2);
                }

                if (saldoAPagar <= 0)
                {
                    return 0;
                }

                return saldoAPagar;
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

        public Quitacao()
        {
            // Both sets start empty, so SaldoAPagar can run on a new Quitacao; DocumentosQuitacao
            // is not created here and stays null until assigned.
            this.Pagamentos = new OrderedSet<Pagamento>();
            this.ItensTroco = new OrderedSet<ItemTrocoOperacao>();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) { return true; }
            if (obj == null || obj.GetType() != GetType()) { return false; }

            // SaldoAPagar is a public double, so it joins the compared set and each Equals call
            // also walks both objects' Pagamentos. Navigation properties such as Caixa, Cliente,
            // ECF and Funcionario are not compared.
            foreach (var propertyInfo in GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueOfThisObject = propertyInfo.GetValue(this, null);
                var valueToCompareTo = propertyInfo.GetValue(obj, null);

                if (valueOfThisObject != null && valueToCompareTo != null)
                {
                    if (valueOfThisObject.Equals(valueToCompareTo)) { continue; }
                    return false;
                }

                if ((valueOfThisObject == null && valueToCompareTo != null) || (valueOfThisObject != null && valueToCompareTo == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Doubles such as ValorTotal and DateTime values such as DataHoraCPU are formatted in
            // the current culture into the hashed text, and SaldoAPagar is computed again on each
            // call.
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            var stringFormatCode = string.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var pi in properties)
            {
                stringFormatCode += "{" + i + "}|";
                values[i] = pi.GetValue(this, null);
                i++;
            }

            return string.Format(stringFormatCode, values).GetHashCode();
        }

    }
}
