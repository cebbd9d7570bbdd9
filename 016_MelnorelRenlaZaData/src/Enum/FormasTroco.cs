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
        HaverCliente = 4
    }
}
