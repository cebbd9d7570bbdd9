/*
 * Freight letter kinds: Adiantamento is 0, the default, and Saldo is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCartaFrete
    {
        Adiantamento = 0,
        Saldo = 1
    }
}
