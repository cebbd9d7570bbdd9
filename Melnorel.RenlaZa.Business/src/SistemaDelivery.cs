using System.ComponentModel;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Sistemas de delivery integrados pelo GerenciadorDelivery (mesma numeração de IntegradoresPreConta).
    /// </summary>
    public enum SistemaDelivery
    {
        [Description("iFood (Mercado)")]
        IFoodMercado = 4,
        [Description("iFood")]
        IFood = 5
    }
}
