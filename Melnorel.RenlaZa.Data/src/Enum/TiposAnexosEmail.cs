/*
 * E-mail attachment kinds; Pdf and ArquivoPDF both hold 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposAnexosEmail
    {
        ArquivoPDF = 0,
        Pdf = ArquivoPDF
    }
}
