/*
 * Coupon kinds with a single member, Venda, at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCupom
    {
        Venda = 0
    }
}
