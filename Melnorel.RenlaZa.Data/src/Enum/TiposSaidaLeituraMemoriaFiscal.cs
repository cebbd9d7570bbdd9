/*
 * Fiscal-memory reading output. Impressa equals Impressora (2), and Arquivo is 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSaidaLeituraMemoriaFiscal
    {
        Arquivo = 0,
        Impressa = Impressora,
        Impressora = 2
    }
}
