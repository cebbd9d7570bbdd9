/*
 * Holds a single member, EXTRATO, at 0, so it is also the default value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ItensReplicaveisForaDoEscopoPadrao
    {
        EXTRATO = 0
    }
}
