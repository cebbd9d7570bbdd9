/*
 * Fiscal file kinds numbered 1 to 4; Binario takes MFD's value, 3.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoArquivoFiscal
    {
        Binario = MFD,
        MF = 1,
        MFAdicional = 2,
        MFD = 3,
        TDM = 4
    }
}
