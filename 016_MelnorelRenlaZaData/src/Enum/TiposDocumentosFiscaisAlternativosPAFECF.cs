namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentosFiscaisAlternativosPAFECF
    {
        CF = 0,
        NFCe = 1,
        NFe = 2,
        NotaFiscalManual = 3
    }
}
