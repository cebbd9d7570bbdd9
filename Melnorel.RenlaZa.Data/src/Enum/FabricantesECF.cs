/*
 * Fiscal printer makers: Nenhum is 0, then Bematech at 1 through Elgin at 5. Console, the
 * emulator that prints on the non-fiscal printer, is the till without a fiscal printer (Nenhum:
 * what Fiscal.ObterFabricanteECFConfigurado gives an NFC-e, SAT or PDA till).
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
        Console = Nenhum,
        Nao_Identificado = Nenhum,
        Quanta = 8,
        fabricanteECFNenhum = Nenhum,
        fabricanteECFBematech = Bematech,
        fabricanteECFDaruma = Daruma,
        fabricanteECFDasa = 12,
        fabricanteECFVeriFone = 13
    }
}
