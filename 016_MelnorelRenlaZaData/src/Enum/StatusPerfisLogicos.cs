namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StatusPerfisLogicos
    {
        Omitir_ItensVCBNotaPrazo = 0,
        Omitir_ItensVCNotaPrazo = 1
    }
}
