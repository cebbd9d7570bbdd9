/*
 * Range kind for a fiscal-memory reading: Coo 0, Data 1, ReducaoZ 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposIntervaloLeituraMemoriaFiscal
    {
        Coo = 0,
        Data = 1,
        ReducaoZ = 2
    }
}
