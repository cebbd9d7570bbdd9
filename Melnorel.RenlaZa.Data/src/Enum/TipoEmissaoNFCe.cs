/*
 * NFC-e emission modes: OffLine is 0, the default, and OnLine is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoEmissaoNFCe
    {
        OffLine = 0,
        OnLine = 1
    }
}
