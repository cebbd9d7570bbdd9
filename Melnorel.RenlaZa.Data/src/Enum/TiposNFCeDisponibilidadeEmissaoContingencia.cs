/*
 * NFC-e contingency availability, with one value at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposNFCeDisponibilidadeEmissaoContingencia
    {
        SEFAZ_VIRTUAL_CONTINGENCIA_PERMANENTE = 0
    }
}
