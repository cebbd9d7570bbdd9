/*
 * Payment classes that a sale's change can come from, numbered 1 to 4. The numbers differ from
 * ClassesFormaPagamento, where 0x04 is CartaoPOS rather than Cartao, so values must not be cast
 * between the two.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Códigos de referência para as propriedades referentes a forma pagamento de origem do troco após encerrar todos os pagamento de uma venda
    /// </summary>
    public enum ClassesFormaPagamentoOrigemTroco
    {
        Dinheiro = 0x01,
        ChequeAVista = 0x02,
        ChequePre = 0x03,
        Cartao = 0x04
    }
}
