using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Indica os tipos de botões deve constar em uma caixa de mensagem
    /// </summary>
    public enum BotoesMensagem
    {
        /// <summary>
        /// Exibe apenas o botão OK
        /// </summary>
        ApenasOK = 0,

        /// <summary>
        /// Exibe os botões SIM e NÃO
        /// </summary>
        SimNao = 1,
        
        /// <summary>
        /// Exibe os botões OK e CANCELAR
        /// </summary>
        OKCancelar = 2,
        
        /// <summary>
        /// Exibe apenas o botão OK, selecionável pela tecla ESC
        /// </summary>
        OKApenasESC = 3,

        /// <summary>
        /// Exibe 3 botões com as opções SIM, NÃO e CANCELAR
        /// </summary>
        TresBotoesSimNao = 4,

        /// <summary>
        /// Exibe 3 opções com as seguintes opções, OK , OUTRAS OPÇÕES E CANCELAR
        /// </summary>
        TresBotoesOkCancelar = 5
    }
}
