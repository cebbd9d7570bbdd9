using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Teclado numérico de toque (VirtualKeypad) aberto num Popup abaixo da caixa que recebeu o foco, no modo
    /// touch screen (App, campos com Tag "n"). As teclas não tomam o foco: vão para a caixa.
    /// </summary>
    public static class PopupKeypad
    {
        private static Popup popup;

        public static void ShowKeypad(object sender)
        {
            popup = PopupTeclado.Exibir(popup, sender, () => new VirtualKeypad());
        }

        public static void HideKeypad(object sender)
        {
            PopupTeclado.Ocultar(popup, sender);
        }
    }

    /// <summary>
    /// Teclado alfanumérico de toque (VirtualKeyboard) aberto num Popup abaixo da caixa que recebeu o foco, no
    /// modo touch screen (App, demais campos).
    /// </summary>
    public static class PopupKeyboard
    {
        private static Popup popup;

        public static void ShowKeyboard(object sender)
        {
            popup = PopupTeclado.Exibir(popup, sender, () => new VirtualKeyboard());
        }

        public static void HideKeyboard(object sender)
        {
            PopupTeclado.Ocultar(popup, sender);
        }
    }

    internal static class PopupTeclado
    {
        /// <summary>
        /// Abre o popup (criado no primeiro uso) sob o elemento informado.
        /// </summary>
        internal static Popup Exibir(Popup popup, object sender, Func<TecladoVirtualBase> criarTeclado)
        {
            UIElement elemento = sender as UIElement;
            if (elemento == null)
                return popup;
            if (popup == null)
                popup = new Popup { Child = criarTeclado(), Placement = PlacementMode.Bottom, StaysOpen = true, Focusable = false };
            popup.PlacementTarget = elemento;
            popup.IsOpen = true;
            return popup;
        }

        /// <summary>
        /// Fecha o popup apenas se ele estiver aberto para o elemento informado (o foco pode já ter passado a outro).
        /// </summary>
        internal static void Ocultar(Popup popup, object sender)
        {
            if (popup != null && popup.PlacementTarget == sender)
                popup.IsOpen = false;
        }
    }
}
