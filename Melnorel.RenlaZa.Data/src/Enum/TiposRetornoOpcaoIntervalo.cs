/*
 * Range chosen for a fiscal-memory reading. The screen offers list items with Ids 1 (dates) and 2
 * (reductions) and casts the chosen Id straight to this enum, so Data is 1 and Reducao is 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRetornoOpcaoIntervalo
    {
        Data = 1,
        Reducao = 2,
        Cupom = 3
    }
}
