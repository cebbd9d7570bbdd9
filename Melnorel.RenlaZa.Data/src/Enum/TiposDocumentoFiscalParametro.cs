/*
 * Fiscal-document setting values. CF_eSAT shares 5 with SAT, and NFCePreferencial shares 2 with
 * NFCe.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoFiscalParametro
    {
        CF_eSAT = SAT,
        CupomFiscal = 1,
        NFCe = 2,
        NFCEeNFE = 3,
        NFCePreferencial = NFCe,
        SAT = 5
    }
}
