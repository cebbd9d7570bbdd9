/*
 * Guillotine cut of a non-fiscal printer. The configuration combo lists Nenhum, Parcial and Total
 * and its index is used as the value, so those three are 0, 1 and 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCorteGuilhotina
    {
        Nenhum = 0,
        Parcial = 1,
        Total = 2,
        CorteParcial = 3,
        CorteTotal = 4,
        NaoAcionar = 5,
        NaoPossui = 6,
        NaoUtilizar = 7,
        ParcialFim = 8,
        SemCorte = 9,
        TotalFim = 10
    }
}
