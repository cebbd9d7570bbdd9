/*
 * Cash movement that extends MovimentoCaixa with payments, change items, phone top-ups, bill
 * payments and status flags. SaldoAPagar subtracts the payments from Valor. Equals and GetHashCode
 * compare instances by reflecting over their primitive, string, DateTime and TimeSpan properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class Receita : MovimentoCaixa
    {
        public virtual TipoReceita TipoReceita { get; set; }
        public virtual int IdCentroCusto { get; set; }
        public virtual Iesi.Collections.Generic.ISet<Pagamento> Pagamentos { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ItemTrocoOperacao> ItensTroco { get; set; }
        public virtual bool CanceladaPeloUsuario { get; set; }
        public virtual bool OcorreuErro { get; set; }
        public virtual bool EmitiuComprovanteRecebimentoNaoFiscalEspecifico { get; set; }
        public virtual bool EmAndamento { get; set; }
        public virtual List<RecargaCelular> RecargasCelular { get; set; }
        public virtual List<PagamentoConta> PagamentosConta { get; set; }
        public virtual int HashCodePAFECF { get; set; }

        public Receita() 
        {
            // Pagamentos, ItensTroco and RecargasCelular start empty; PagamentosConta is not
            // created here and stays null until set.
            this.Pagamentos = new OrderedSet<Pagamento>();
            this.ItensTroco = new OrderedSet<ItemTrocoOperacao>();
            this.RecargasCelular = new List<RecargaCelular>();
        }

        /// <summary>
        /// Balance left after payments, floored at 0. A non-positive Valor returns 0 at once, and
        /// payments that reach or pass Valor also give 0.
        /// </summary>
        public virtual double SaldoAPagar
        {
            get
            {
                if (this.Valor <= 0)
                {
                    return 0;
                }

                double saldoAPagar = this.Valor;

                foreach (Pagamento pagamento in this.Pagamentos)
                {
                    // Rounding to cents happens at each step: Valor 80 with payments of 25.5 and
                    // 30.25 goes to 54.5 and then 24.25.
                    saldoAPagar = Math.Round(saldoAPagar - pagamento.Valor, 2);
                }

                if (saldoAPagar <= 0)
                {
                    return 0;
                }

                return saldoAPagar;
            }         
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) { return true; }
            if (obj == null || obj.GetType() != GetType()) { return false; }

            // GetProperties also returns public inherited properties, so the filter picks up
            // qualifying MovimentoCaixa properties as well as IdCentroCusto, the four flags,
            // HashCodePAFECF and SaldoAPagar. The sets and lists are not compared.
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
            // Objects that are equal produce the same name-ordered text, so the hash agrees with
            // Equals; evaluating SaldoAPagar here walks Pagamentos as well.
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
