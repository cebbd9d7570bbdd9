/*
 * Fiscal-memory reading: Completa 0 (the default) or Simplificada 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposLeituraMemoriaFiscal
    {
        Completa = 0,
        Simplificada = 1
    }
}
