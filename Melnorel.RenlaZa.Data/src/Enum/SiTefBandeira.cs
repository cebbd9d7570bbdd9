/*
 * Card brand codes returned by SiTef. Lasango (14), SoroCred (15) and Verocheque (33) are the
 * codes named in the card-table migration.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// The codes run 1 to 39 with no gaps and no member at 0, so a default or unset value names no
    /// brand.
    /// </summary>
    public enum SiTefBandeira
    {
        Amex = 1,
        AmexAlelo = 2,
        Aura = 3,
        Banescard = 4,
        BnbClub = 5,
        /// <summary>
        /// Debit variants have codes apart from their credit brand (Cabal 6 and CabalDebito 7, Elo
        /// 9 and EloDebito 10, Mastercard 17 and MasterDebito 18, Visa 37 and VisaDebito 38).
        /// </summary>
        Cabal = 6,
        CabalDebito = 7,
        Diners = 8,
        Elo = 9,
        EloDebito = 10,
        Fininvest = 11,
        GreenCard = 12,
        Hipercard = 13,
        Lasango = 14,
        SoroCred = 15,
        JCB = 16,
        Mastercard = 17,
        MasterDebito = 18,
        NutriCash = 19,
        Planvale = 20,
        PoliCard = 21,
        Sapore = 22,
        Sodexo = 23,
        SodexoExtal = 24,
        SodexoMs = 25,
        StdBanescard = 26,
        StdBanquet = 27,
        StdPoliCard = 28,
        StdTicketCar = 29,
        TicketCabal = 30,
        TicketCar = 31,
        TicketEloDebito = 32,
        Verocheque = 33,
        ValeAlimentacao = 34,
        ValeCard = 35,
        ValeRefeicao = 36,
        Visa = 37,
        VisaDebito = 38,
        VrAlelo = 39
    }
}
