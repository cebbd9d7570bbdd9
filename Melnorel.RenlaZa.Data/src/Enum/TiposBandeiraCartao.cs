/*
 * Card brand codes of a card payment, converted to the SEFAZ codes of the NFC-e. The fiscal converter
 * reads the same codes as BandeirasCartao, so each brand has its number there.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposBandeiraCartao
    {
        American = (int)BandeirasCartao.AmericanExpress,
        Hipercard = (int)BandeirasCartao.Hipercard,
        Mastercard = (int)BandeirasCartao.Mastercard,
        Visa = (int)BandeirasCartao.Visa
    }
}
