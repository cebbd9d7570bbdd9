/*
 * Fleet-card brands with display texts. Values are explicit and do not follow declaration order,
 * so the first listed member is 88 while Outros is 99.
 * No fleet card is Nenhum, also written NaoUtilizado (the value left out of the card menu) and
 * NAO_FROTA.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CartaoFrota
    {
        Nenhum = 0,

        [Description("Ticket Car")]
        TicketCar = 88,

        [Description("Ticket Log")]
        TicketLog = 1,

        [Description("Vale Card")]
        ValeCard = 2,

        [Description("Mais Aceito")]
        MaisAceito = 3,

        [Description("Fitcard")]
        Fitcard = 4,

        [Description("Policard")]
        Policard = 5,

        [Description("Gax (3ia)")]
        Gax = 6,

        [Description("e-Frota")]
        EFROTA = 7,

        [Description("Frota 2000")]
        FROTA2000 = 8,

        [Description("FrotaCard")]
        FROTACARD = 9,

        [Description("Frota Paloma")]
        FROTAPALOMA = 10,

        [Description("Loreal")]
        LOREAL = 11,

        [Description("Veloe")]
        VELOE = 12,

        [Description("Outros")]
        Outros = 99,
        AbastecaAi = 100,
        Avanti = 101,
        CFP_Desconto = 102,
        CabalCash = 103,
        FrotaCCI = 104,
        FrotaCentralAF = 105,
        FrotaGNV = 106,
        FrotaGPL = 107,
        FrotaGoodCard = 108,
        FrotaRodo = 109,
        FrotaVeloe = 110,
        GetCard = 111,
        NAO_FROTA = Nenhum,
        NaoUtilizado = Nenhum,
        Pitlens = 114,
        Shell = 115,
        Ticket = 116
    }
}
