/*
 * Fiscal printer makers: Nenhum is 0, then Bematech at 1 through Elgin at 5.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FabricantesECF
    {
        Nenhum = 0,
        Bematech,
        Daruma,
        Epson,
        Sweda,
        Elgin
    }
}
