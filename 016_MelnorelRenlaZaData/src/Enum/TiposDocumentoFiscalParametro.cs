namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoFiscalParametro
    {
        CF_eSAT = 0,
        CupomFiscal = 1,
        NFCe = 2,
        NFCEeNFE = 3,
        NFCePreferencial = 4,
        SAT = 5
    }
}
