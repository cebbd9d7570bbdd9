/*
 * Ways to compute a card deposit date, numbered 0 to 5 in declaration order.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCalculoDataDepositoCartao
    {
        ComPrazo = 0,
        DataDeFinalizarPgtoCartao = 1,
        DataEmissaoCupom = 2,
        DataRecebimento = 3,
        PorPrazo = 4,
        TaxaPorOperação = 5
    }
}
