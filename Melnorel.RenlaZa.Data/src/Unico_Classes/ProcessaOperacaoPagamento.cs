/*
 * Describes one payment of a loyalty sale operation, with its amount, card prefix, due date and
 * voucher id, plus the shared status block.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ProcessaOperacaoPagamento
    {
        public int NumeroPagamento { get; set; }
        public string Codigo { get; set; }
        public byte Tipo { get; set; }
        public string BinCartao { get; set; }
        /// <summary>
        /// An unset Vencimento reads as DateTime.MinValue, and an unset IdVoucher reads as 0.
        /// </summary>
        public DateTime Vencimento { get; set; }
        public double Valor { get; set; }
        public int IdVoucher { get; set; }
        public bool Result { get; set; }
        public string Message { get; set; }
        public bool Offline { get; set; }
        public Dictionary<int, string> MessagesValidation { get; set; }
    }
}
