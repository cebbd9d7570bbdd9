/*
 * Fiscal file formats; SPED, 0, is the only one and also the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FormatoArquivoFiscal
    {
        SPED = 0,
        Default = SPED,
        Texto_ASCII_Iso_8859_1 = SPED
    }
}
