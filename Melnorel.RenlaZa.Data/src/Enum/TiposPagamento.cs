/*
 * Payment kind with only NotaPrazo at 1. The default 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPagamento
    {
        NotaPrazo = 1
    }
}
