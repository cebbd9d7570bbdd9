/*
 * Contingency kind of a fiscal document: FS_DA at 0, NFC_e_OFF_LINE at 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoFiscalContingencia
    {
        FS_DA = 0,
        NFC_e_OFF_LINE = 1
    }
}
