/*
 * Payment classes numbered 1 to 7 with no zero member, so an unset field matches none of them.
 * Dinheiro and Cheque carry no Description attribute while the others do, so any lookup of that
 * attribute finds nothing for these two.
 */
using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Códigos de referência de formas de Pagamento
    /// </summary>
    public enum ClassesFormaPagamento
    {
        Dinheiro = 0x01,
        Cheque = 0x02,
        [Description("TEF")]
        CartaoTEF = 0x03,
        [Description("POS")]
        CartaoPOS = 0x04,
        [Description("Nota a Prazo")]
        NotaPrazo = 0x05,
        [Description("Carta Frete")]
        CartaFrete = 0x06,
        [Description("Crediário")]
        Crediario = 0x07
    }
}
