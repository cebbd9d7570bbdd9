/*
 * Card brands numbered 1 to 9 in alphabetical order; 0 has no named member.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum BandeirasCartao
    {
        AmericanExpress = 1,
        Banescard = 2,
        Cabal = 3,
        Discover = 4,
        Elo = 5,
        Hipercard = 6,
        Mastercard = 7,
        StarCard = 8,
        Visa = 9
    }
}
