/*
 * Holds one profile id, DIVISAO_HORA = 1, and 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PerfisEmpresa
    {
        DIVISAO_HORA = 1
    }
}
