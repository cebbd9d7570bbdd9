/*
 * Pairs a payment class with a FormaPagamento. It holds no logic and keeps reference equality.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class FormaPagamentoPadrao
    {
        public ClassesFormaPagamento Classe { get; set; }
        public FormaPagamento FormaPagamento { get; set; }

        public FormaPagamentoPadrao()
        {
        }
    }
}
