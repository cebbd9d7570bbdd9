/*
 * Pre-bill integrators numbered 1 to 7, with no zero member, so an unset value matches none;
 * Description gives display names where it is set.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum IntegradoresPreConta
    {
        Melnorel = 1,
        Inforlub = 2,
        BeltaroCar360 = 3,
        [Description("iFood (Mercado)")]
        IFoodMercado = 4,
        [Description("iFood")]
        IFood = 5,
        [Description("POSWIFI")]
        POSWIFI = 6,
        [Description("Autoatendimento")]
        Autoatendimento = 7,
        DominioCredito = 8,
        DominioMensalidade = 9,
        Car360 = BeltaroCar360,
        DELIVERY = IFood,
        GestaoPatio = 12,
        GestaoPatioDelivery = 13,
        ImeioDelivery = 14,
        IntegradorValeAlimentacao = 15,
        MeuAbastecimento = 16,
        Nenhum = 17,
        ON91Delivery = 18,
        SmartOIL = 19,
        itpcAutonomo = 20,
        GProtek = 21,
        WinThor = 22,
        POS_WiFi = POSWIFI,
        PORT8_Client = 23,
        SistemaRegrasPontuacao = 24
    }
}
