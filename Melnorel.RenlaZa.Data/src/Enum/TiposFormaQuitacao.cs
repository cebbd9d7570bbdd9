/*
 * Settlement form with the single member Caixa at 0, the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposFormaQuitacao
    {
        Caixa = 0
    }
}
