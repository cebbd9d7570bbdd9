/*
 * Special card kinds numbered 1 to 6; a default value of 0 names none of them.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CartaoEspecial
    {
        EFROTA = 1,
        FROTA2000 = 2,
        FROTACARD = 3,
        FROTAPALOMA = 4,
        LOREAL = 5,
        VELOE = 6
    }
}
