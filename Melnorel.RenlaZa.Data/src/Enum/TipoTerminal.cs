/*
 * Terminal kinds with a single member, PDV, at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoTerminal
    {
        PDV = 0
    }
}
