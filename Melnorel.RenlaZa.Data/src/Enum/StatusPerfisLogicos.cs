/*
 * Two profile status values numbered 1 and 2; no member is 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StatusPerfisLogicos
    {
        Omitir_ItensVCBNotaPrazo = 1,
        Omitir_ItensVCNotaPrazo = 2
    }
}
