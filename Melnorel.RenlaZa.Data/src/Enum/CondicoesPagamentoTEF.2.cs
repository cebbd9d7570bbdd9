using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Enumeramor que define as opções de forma de pagamento possíveis em uma opereração com cartão de crédito
    /// </summary>
    public enum CondicoesPagamentoTEF
    {
        /// <summary>
        /// Pagamento à vista
        /// </summary>
        AVista = 0,
        /// <summary>
        /// Pedido será enviado para a data de referência com a respectiva quantidade de parcelas
        /// </summary>
        PreDatado = 1,
        /// <summary>
        /// Pedido será enviado para 1 datado e as demais com um intervalo a ser definido na configuração do Topaz, 
        /// que poderá ser 0, 15, 30 ou 60 dias
        /// O Intervalo do Parcelado Lojista estará disponivel nas configurações do Pow chamada de "Dias TEF Parcelado Estabelecimento".
        /// </summary>
        ParceladoEstabelecimento = 2,
        /// <summary>
        /// Pedido será enviado com todas as parcelas com intervalos de 30 dias e a primeira sendo na data de hoje
        /// </summary>
        ParceladoAdministradora = 3

    }
}
