/*
 * Carries the chosen payment form and installment count to IniciarPagamento handlers. IsParcelado
 * is true only when the count is above 1, so both the default of 0 and an explicit 1 mean a single
 * payment.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.UI
{
    public class PagamentoAutoatendimentoEventArgs : EventArgs
    {
        public FormaDePagamentoPAA FormaDePagamento { get; set; }
        public int QuantidadeParcelas { get; set; }
        public bool IsParcelado
        {
            get
            {
                return QuantidadeParcelas > 1;
            }
        }
        public PagamentoAutoatendimentoEventArgs()
        {
        }
        /// <summary>
        /// Leaves QuantidadeParcelas at 0.
        /// </summary>
        public PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA formaDePagamento)
        {
            this.FormaDePagamento = formaDePagamento;
        }
        public PagamentoAutoatendimentoEventArgs(FormaDePagamentoPAA formaDePagamento, int quantidadeParcelas) : this(formaDePagamento)
        {
            this.QuantidadeParcelas = quantidadeParcelas;
        }
    }
}
