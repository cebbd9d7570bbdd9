/*
 * Fiscal printer makers: Nenhum is 0, then Bematech at 1 through Elgin at 5; Console (6) is the
 * emulator that prints on the non-fiscal printer.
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
        Elgin,
        Console,
        Nao_Identificado = Nenhum,
        Quanta = 8,
        fabricanteECFNenhum = Nenhum,
        fabricanteECFBematech = Bematech,
        fabricanteECFDaruma = Daruma,
        fabricanteECFDasa = 12,
        fabricanteECFVeriFone = 13
    }
}
