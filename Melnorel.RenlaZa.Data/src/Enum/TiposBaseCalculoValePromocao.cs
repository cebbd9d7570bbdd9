/*
 * Bases for calculating a promotion voucher, numbered 0 to 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposBaseCalculoValePromocao
    {
        Litros = 0,
        Valor = 1,
        ValorCombustivelVendido = 2
    }
}
