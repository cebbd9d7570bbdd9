/*
 * Declares shared enums for configuration-wizard screens and steps, discount or surcharge
 * calculation, payment objects, keyboard and keypad visibility and input masks, plus the MenuClick
 * handler signature; the file holds declarations only, with no logic.
 */
#nullable enable annotations

using System;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public enum TiposTelaAssistenteConfiguracaoGerenciadorTarefas
    {
        ConfiguracaoBancosDados,
        SelecaoFilasImpressao,
        RoteamentoFilaImpressao,
        ConfiguracaoFilaSAT
    }

    public enum TiposPassosAssistenteConfiguracao
    {
        Primeiro,
        Intermediario,
        Ultimo,
        /// <summary>
        /// IntermediarioUltimo is its own member, separate from Intermediario and Ultimo, so any
        /// switch over step types needs a case for it.
        /// </summary>
        IntermediarioUltimo
    }

    public enum TiposCalculoDescontoAcrescimo
    {
        Valor,
        Percentual
    }

    public enum TiposObjetoPagamento
    {
        FormaPagamento,
        CondicaoPagamento,
        SistemaPagamentoIntegrado
    }

    public enum KeyboardState
    {
        Normal,
        Hidden
    }

    public enum KeypadState
    {
        Normal,
        Hidden
    }

    public enum MaskType
    {
        Any,
        Integer,
        Decimal
    }

    public delegate void MenuClick(object? sender, MenuClickEventArgs e);
}
