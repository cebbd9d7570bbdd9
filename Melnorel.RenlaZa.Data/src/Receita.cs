/*
 * Holds one income entry built on MovimentoCaixa, with its payments, change items, top-ups and
 * bill payments, works out the balance still due from Valor and the payments, and compares and
 * hashes by reflection. GetProperties also returns public properties inherited from
 * MovimentoCaixa, so those of simple types join the comparison along with SaldoAPagar.
 */
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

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

        /// <summary>
        /// Pagamentos, ItensTroco and RecargasCelular start empty; PagamentosConta stays null until
        /// assigned.
        /// </summary>
        public Receita() : base()
        {
            Pagamentos = new OrderedSet<Pagamento>();
            ItensTroco = new OrderedSet<ItemTrocoOperacao>();
            RecargasCelular = new List<RecargaCelular>();
        }

        /// <summary>
        /// Follows the same rule as the settlement balance but uses the inherited Valor. A Valor of
        /// 50 with payments of 20.05 and 29.95 gives 29.95 and then 0, and any overpayment is
        /// clamped to 0.
        /// </summary>
        public virtual double SaldoAPagar
        {
            get
            {
                // Returning here leaves Pagamentos unread when Valor is zero or negative.
                if (Valor <= 0) { return 0; }

                double valorPagamento = this.Valor;

                foreach (var pagamento in this.Pagamentos)
                {
                    valorPagamento = Math.Round(valorPagamento - pagamento.Valor, 2);
                }

                return valorPagamento <= 0 ? 0 : valorPagamento;
            }
        }

        /// <summary>
        /// Requires the same runtime type, so a Receita never equals an instance of a subclass even
        /// when the values are identical. TipoReceita and the collections are not compared.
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
            // SaldoAPagar is among the hashed values, so adding or removing a payment changes this
            // entry's hash.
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

            int hash = String.Format(format, values).GetHashCode();

            return hash;
        }
    }
}
