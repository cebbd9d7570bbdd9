/*
 * Holds one member, NENHUM, at 0, which is also the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum RegimeTributarioISSQN
    {
        NENHUM = 0
    }
}
