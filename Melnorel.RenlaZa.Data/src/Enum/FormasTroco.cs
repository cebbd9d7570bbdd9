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
        /// <summary>
        /// CHEQUE_COMUM equals HaverCliente, 4, not a cheque. Cheque, ChequeTroco and
        /// Cheque_Emitido all equal ChequeProprio, 2.
        /// </summary>
        CHEQUE_COMUM = HaverCliente,
        /// <summary>
        /// Cartao is 6 and ContaCorrentePDV is 12.
        /// </summary>
        Cartao = 6,
        Cheque = ChequeProprio,
        ChequeTroco = ChequeProprio,
        Cheque_Emitido = ChequeProprio,
        GeracaoHaverAdiantamento = HaverCliente,
        Haver = HaverCliente,
        ContaCorrentePDV = 12
    }
}
