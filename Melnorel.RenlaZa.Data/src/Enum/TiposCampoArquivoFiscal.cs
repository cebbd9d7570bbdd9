/*
 * Fiscal file field kinds: Alfanumerico, Data, Hora and Numerico, numbered 0 to 3.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCampoArquivoFiscal
    {
        Alfanumerico = 0,
        Data = 1,
        Hora = 2,
        Numerico = 3
    }
}
