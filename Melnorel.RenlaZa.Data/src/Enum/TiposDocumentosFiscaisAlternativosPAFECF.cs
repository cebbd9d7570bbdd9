/*
 * Alternative fiscal documents. CF shares 3 with NotaFiscalManual, so the two compare equal.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentosFiscaisAlternativosPAFECF
    {
        CF = NotaFiscalManual,
        NFCe = 1,
        NFe = 2,
        NotaFiscalManual = 3
    }
}
