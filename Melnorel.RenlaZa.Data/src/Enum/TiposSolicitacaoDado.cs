/*
 * Data request kind with only Texto at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSolicitacaoDado
    {
        Texto = 0
    }
}
