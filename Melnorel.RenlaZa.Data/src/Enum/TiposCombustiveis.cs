/*
 * Fuel kinds with a single member, Outros, at 4; 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCombustiveis
    {
        Outros = 4
    }
}
