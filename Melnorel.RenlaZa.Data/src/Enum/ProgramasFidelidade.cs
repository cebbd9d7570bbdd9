/*
 * Numbers programmes 0 to 7, where ProgramaTimeCard aliases TimeCard (6) and 5 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ProgramasFidelidade
    {
        CRMBonus = 0,
        Dotz = 1,
        KMV = 2,
        Marka = 3,
        Premmia = 4,
        ProgramaTimeCard = TimeCard,
        TimeCard = 6,
        Unico = 7
    }
}
