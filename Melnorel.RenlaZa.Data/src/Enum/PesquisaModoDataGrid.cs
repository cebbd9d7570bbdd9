/*
 * Holds one member, ExportarHTML, at 0, so it equals the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PesquisaModoDataGrid
    {
        ExportarHTML = 0
    }
}
