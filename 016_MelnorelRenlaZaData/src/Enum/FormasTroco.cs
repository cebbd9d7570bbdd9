/*
 * Ways change is given, numbered 1 to 4; 0 matches none.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FormasTroco
    {
        Dinheiro = 1,
        ChequeProprio = 2,
        ChequeTerceiro = 3,
        HaverCliente = 4,
        CHEQUE_COMUM = 5,
        Cartao = 6,
        Cheque = 7,
        ChequeTroco = 8,
        Cheque_Emitido = 9,
        GeracaoHaverAdiantamento = 10,
        Haver = 11,
        ContaCorrentePDV = 12
    }
}
