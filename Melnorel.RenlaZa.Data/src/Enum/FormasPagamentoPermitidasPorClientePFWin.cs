/*
 * Bits for the payment methods allowed per customer. Bit 1 is unused, so cash plus debit card is 2
 * | 4 = 6, and all five together make 62.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Valores devem ser usados como "bitmap", isto é, como enviados pelos webservices.
    /// </summary>
    [Flags]
    public enum FormasPagamentoPermitidasPorClientePFWin
    {
        Nenhuma = 0,
        Dinheiro = 2,
        CartaoDebito = 4,
        CartaoCredito = 8,
        ChequePre = 16,
        ChequeAVista = 32,
        // the cheque subtypes Cliente tests: at sight, and the other (pre-dated) kind
        Cheque = ChequeAVista,
        ChequeBoaVista = ChequePre
    }
}
