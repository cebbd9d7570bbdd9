/*
 * Fiscal file formats; SPED, 0, is the only one and also the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FormatoArquivoFiscal
    {
        SPED = 0
    }
}
