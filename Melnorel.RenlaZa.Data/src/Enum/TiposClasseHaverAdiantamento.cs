/*
 * Two classes: Debito is 0, the default, and Haver is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposClasseHaverAdiantamento
    {
        Debito = 0,
        Haver = 1
    }
}
