/*
 * Attached properties for WPF elements. Setting HandleKineticScrolling to true on a ScrollViewer
 * hooks its preview mouse events to a per-viewer InertiaHandler, so dragging changes the scroll
 * offsets by the pointer's movement. That handler is created lazily and stored in a second
 * attached property. The same namespace also copies a PasswordBox's info text into its tooltip and
 * holds named parameter identifiers as constants. A helper finds the element with keyboard focus
 * under a given root by walking up the focused element's visual ancestors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Rolagem por arraste (toque ou mouse) em um ScrollViewer: com HandleKineticScrolling ligado, arrastar o
    /// conteúdo o rola; o InertiaHandler de cada ScrollViewer rola até uma posição (setas "mais opções").
    /// </summary>
    public static class KineticBehaviour
    {
        public static readonly DependencyProperty HandleKineticScrollingProperty =
            DependencyProperty.RegisterAttached("HandleKineticScrolling", typeof(bool), typeof(KineticBehaviour),
                new PropertyMetadata(false, OnHandleKineticScrollingChanged));

        public static bool GetHandleKineticScrolling(DependencyObject obj) { return (bool)obj.GetValue(HandleKineticScrollingProperty); }
        public static void SetHandleKineticScrolling(DependencyObject obj, bool value) { obj.SetValue(HandleKineticScrollingProperty, value); }

        public static readonly DependencyProperty InertiaProcessorProperty =
            DependencyProperty.RegisterAttached("InertiaProcessor", typeof(InertiaHandler), typeof(KineticBehaviour), new PropertyMetadata(null));

        /// <summary>
        /// The handler is created lazily: the first call on a ScrollViewer creates it and stores
        /// it, so later calls, including the unsubscribe path, get the same instance. For other
        /// objects the method returns null and stores nothing.
        /// </summary>
        public static InertiaHandler GetInertiaProcessor(DependencyObject obj)
        {
            InertiaHandler handler = (InertiaHandler)obj.GetValue(InertiaProcessorProperty);
            if (handler == null && obj is ScrollViewer)
            {
                handler = new InertiaHandler((ScrollViewer)obj);
                obj.SetValue(InertiaProcessorProperty, handler);
            }
            return handler;
        }

        private static void OnHandleKineticScrollingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScrollViewer scrollViewer = d as ScrollViewer;
            if (scrollViewer == null) return;
            InertiaHandler handler = GetInertiaProcessor(scrollViewer);
            // The same handler instance is needed for both += and -=, because removing delegates
            // bound to a different instance would leave the old ones attached. GetInertiaProcessor
            // guarantees this.
            if ((bool)e.NewValue)
            {
                scrollViewer.PreviewMouseDown += handler.MouseDown;
                scrollViewer.PreviewMouseMove += handler.MouseMove;
                scrollViewer.PreviewMouseUp += handler.MouseUp;
            }
            else
            {
                scrollViewer.PreviewMouseDown -= handler.MouseDown;
                scrollViewer.PreviewMouseMove -= handler.MouseMove;
                scrollViewer.PreviewMouseUp -= handler.MouseUp;
            }
        }

        public class InertiaHandler
        {
            private readonly ScrollViewer scrollViewer;
            /// <summary>
            /// Pointer position at mouse down, or null when no drag is in progress. MouseUp resets
            /// it to null.
            /// </summary>
            private Point? pontoInicial;
            /// <summary>
            /// Scroll offsets at mouse down. Each move scrolls relative to these, not relative to
            /// the previous move.
            /// </summary>
            private Point deslocamentoInicial;

            public InertiaHandler(ScrollViewer scrollViewer) { this.scrollViewer = scrollViewer; }

            public void ScrollTo(double horizontalOffset, double verticalOffset)
            {
                scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                scrollViewer.ScrollToVerticalOffset(verticalOffset);
            }

            internal void MouseDown(object sender, MouseButtonEventArgs e)
            {
                pontoInicial = e.GetPosition(scrollViewer);
                deslocamentoInicial = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            }

            internal void MouseMove(object sender, MouseEventArgs e)
            {
                // A move with the left button released, or one that comes before any mouse down,
                // does nothing.
                if (pontoInicial == null || e.LeftButton != MouseButtonState.Pressed) return;
                // Delta is the start position minus the current one. A pointer dragged 30 units up
                // gives delta.Y = +30, so the vertical offset becomes the starting offset plus 30.
                Vector delta = pontoInicial.Value - e.GetPosition(scrollViewer);
                ScrollTo(deslocamentoInicial.X + delta.X, deslocamentoInicial.Y + delta.Y);
            }

            internal void MouseUp(object sender, MouseButtonEventArgs e) { pontoInicial = null; }
        }
    }

    /// <summary>
    /// Texto informativo de uma PasswordBox (o que o usuário deve digitar), guardado como propriedade anexada.
    /// </summary>
    public static class PasswordBoxMonitor
    {
        public static readonly DependencyProperty PasswordBoxInfoProperty =
            DependencyProperty.RegisterAttached("PasswordBoxInfo", typeof(string), typeof(PasswordBoxMonitor), new PropertyMetadata(string.Empty, OnPasswordBoxInfoChanged));

        public static string GetPasswordBoxInfo(DependencyObject obj) { return (string)obj.GetValue(PasswordBoxInfoProperty); }
        public static void SetPasswordBoxInfo(DependencyObject obj, string value) { obj.SetValue(PasswordBoxInfoProperty, value); }

        private static void OnPasswordBoxInfoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = d as PasswordBox;
            // Only PasswordBox targets react, taking the new text as their tooltip. On any other
            // element the value is stored but has no effect.
            if (passwordBox != null) passwordBox.ToolTip = e.NewValue;
        }
    }

    /// <summary>
    /// Identificadores dos parâmetros de pessoa (Pessoa.LerParametro) que as telas leem pelo nome.
    /// </summary>
    public static class Parametros
    {
        public const int ExigirHorimetroVendasCliente = 125;
        public const int ExigirHodometroVeiculoVendas = 126;
        public const int QUEBRA_MAXIMA_CARTA_DE_FRETE_PERC = 127;
        public const int TIPO_PESO_CALCULO_FRETE = 128;
    }
}

namespace BaseWPFHelpers
{
    /// <summary>
    /// Auxiliares da árvore visual do WPF.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Elemento com o foco de teclado dentro de <paramref name="raiz"/>, ou null.
        /// </summary>
        public static FrameworkElement FindFocusedElement(DependencyObject raiz)
        {
            // If no element has focus, the loop below does not run and the method returns null.
            DependencyObject focado = Keyboard.FocusedElement as DependencyObject;
            // The loop walks up from the focused element and returns that element when raiz is the
            // element itself or any of its visual ancestors. Focus outside raiz gives null.
            for (DependencyObject atual = focado; atual != null; atual = System.Windows.Media.VisualTreeHelper.GetParent(atual))
                if (atual == raiz) return focado as FrameworkElement;
            return null;
        }
    }
}
