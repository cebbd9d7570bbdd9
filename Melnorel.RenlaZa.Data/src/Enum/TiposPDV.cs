/*
 * Terminal kind: PDA 0 (the default) or PDV 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPDV
    {
        PDA = 0,
        PDV = 1
    }
}
