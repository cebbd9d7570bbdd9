/*
 * Holds a card-payment sale made at a terminal, with its status, items, card payments, printing
 * data and the amounts paid and given as change. The constructor starts both collections empty,
 * and ValorTotal sums the items every time it is read. Equals and GetHashCode reflect over the
 * primitive, string and DateTime properties. These include the computed ValorTotal and
 * ErroNaFinalizacao and the status through SituacaoNumerica, so both methods walk Itens.
 */
namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Linq;

    public class PreVendaTEF
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual int NumeroTerminal { get; set; }

        public virtual DateTime DataHoraCPU { get; set; }

        public virtual StatusPreVendaTEF Situacao { get; set; }

        /// <summary>
        /// Exposes Situacao as a short. The setter casts any short to the enum without checking
        /// that it is a defined member.
        /// </summary>
        public virtual short SituacaoNumerica
        {
            get { return (short)this.Situacao; }
            set { this.Situacao = (StatusPreVendaTEF)value; }
        }

        public virtual ISet<ItemPreVendaTEF> Itens { get; set; }

        public virtual ISet<DetalhePagamentoCartao> PagamentosComCartao { get; set; }

        public virtual int NumeroPDVImpressao { get; set; }

        public virtual int NumeroDocImpresso { get; set; }

        public virtual bool OperacaoAdministrativa { get; set; }

        public virtual bool TransacaoTEFConfirmada { get; set; }

        public virtual string CPFCNPJCliente { get; set; }

        public virtual Funcionario Atendente { get; set; }

        public virtual bool ImpressaoViaPOS { get; set; }

        public virtual string TextoDocumentoFiscal { get; set; }

        /// <summary>
        /// Atribuído a true assim que a venda foi realizada na base de dados, 
        /// mesmo que outro erro tenha ocorrido durante a impressão ou depois do processo.
        /// </summary>
        public virtual bool Finalizado { get; set; }

        /// <summary>
        /// Rounds the running total to two decimals after each item rather than once at the end.
        /// Two items of 0.333 give 0.33 and then Math.Round(0.663, 2) = 0.66, while rounding the
        /// plain sum 0.666 would give 0.67. An empty set yields 0, and a null Itens throws.
        /// </summary>
        public virtual double ValorTotal
        {
            get
            {
                double total = 0;

                foreach (var item in this.Itens)
                    total = Math.Round(total + item.ValorTotal, 2);

                return total;
            }
        }

        /// <summary>
        /// True only for ErroNaImpressao and OutroErro, and every other status, including values
        /// set through SituacaoNumerica, reads as no error.
        /// </summary>
        public virtual bool ErroNaFinalizacao
        {
            get { return (this.Situacao == StatusPreVendaTEF.ErroNaImpressao || this.Situacao == StatusPreVendaTEF.OutroErro); }
        }

        public virtual string NIDTransacaoTEF { get; set; }

        public virtual bool RequerXmlDocumentoFiscal { get; set; }

        public virtual double ValorPago { get; set; }

        public virtual double ValorTroco { get; set; }

        public virtual string IdVendaSmart { get; set; }
        #endregion

        #region Construtores
        /// <summary>
        /// Creating both sets here keeps ValorTotal, and with it Equals and GetHashCode, from
        /// meeting a null Itens on a new instance.
        /// </summary>
        public PreVendaTEF()
        {
            this.Itens = new OrderedSet<ItemPreVendaTEF>();
            this.PagamentosComCartao = new OrderedSet<DetalhePagamentoCartao>();
        }
        #endregion

        #region Equalls e HashCode
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Included here are Id, the terminal and print numbers, DataHoraCPU, SituacaoNumerica,
            // the flags, the strings and the computed ValorTotal and ErroNaFinalizacao. Situacao
            // itself, the two sets and Atendente are left out.
            foreach (var property in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                object val1 = property.GetValue(this, null);
                object val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Each included property, sorted by name, fills one "{i}|" slot, so changing any of
            // them changes the hash, for example adding an item that alters ValorTotal. The
            // instance must therefore not be changed while it sits in a hashed collection.
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] parameters = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                formatString += "{" + i + "}|";
                parameters[i] = property.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(formatString, parameters).GetHashCode();

            return hashCode;
        }
        #endregion
        
    }
}
