/*
 * Payment classes that change can come from, numbered 1 to 4.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ClassesFormaPagamentoOrigemTroco
    {
        Dinheiro = 1,
        ChequeAVista = 2,
        ChequePre = 3,
        Cartao = 4,
        Cheque = ChequeAVista
    }
}
