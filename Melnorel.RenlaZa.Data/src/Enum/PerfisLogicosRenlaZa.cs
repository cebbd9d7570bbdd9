/*
 * Declares no members, so every value, the default 0 included, is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PerfisLogicosRenlaZa
    {
    }
}
