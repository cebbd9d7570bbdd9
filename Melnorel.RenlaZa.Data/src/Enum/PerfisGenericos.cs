/*
 * Holds one profile id, SimLetraPequena = 1, and 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PerfisGenericos
    {
        SimLetraPequena = 1
    }
}
