/*
 * Guillotine cut of a non-fiscal printer. The configuration combo lists Nenhum, Parcial and Total
 * and its index is used as the value, so those three are 0, 1 and 2; the other spellings the code
 * compares the stored value with name the same three cuts.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCorteGuilhotina
    {
        Nenhum = 0,
        Parcial = 1,
        Total = 2,
        CorteParcial = Parcial,
        CorteTotal = Total,
        NaoAcionar = Nenhum,
        NaoPossui = Nenhum,
        NaoUtilizar = Nenhum,
        ParcialFim = Parcial,
        SemCorte = Nenhum,
        TotalFim = Total
    }
}
