namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposBandeiraCartao
    {
        American = 1,
        Hipercard = 2,
        Mastercard = 3,
        Visa = 4
    }
}
