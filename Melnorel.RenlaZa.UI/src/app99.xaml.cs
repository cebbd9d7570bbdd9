/*
 * Modal dialog for a partner-app discount code. OK and Cancel on the inner TelaDescontoApp99 close
 * it with DialogResult true or false, and keyboard shortcuts are routed to those same buttons.
 */
using Melnorel.RenlaZa.Data;
using System.Windows;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class App99 : BaseWindow
    {
        public App99()
        {
            InitializeComponent();
            telaDesconto99.OKClick += telaDesconto99_OKClick;
            telaDesconto99.CancelarClick += telaDesconto99_CancelarClick;
            telaDesconto99.ChangeTextCodigo += telaDesconto99_ChangeTextCodigo;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Brings the window to the foreground on load so key presses reach
            // Window_PreviewKeyDown.
            this.Activate();
        }

        private void telaDesconto99_OKClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void telaDesconto99_CancelarClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void telaDesconto99_ChangeTextCodigo(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            TextBoxState();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt+F4 cancels. F4 or Enter submit only once a code has been typed, and they mark
            // the key handled. Escape cancels through the inner control.
            if (IsAltF4(e))
            {
                telaDesconto99_CancelarClick(this, new RoutedEventArgs());
            }
            else if (!string.IsNullOrEmpty(telaDesconto99.TextCodigo.Text) && (IsKeyCombinationPressed(e, Key.F4) || IsKeyCombinationPressed(e, Key.Return) || IsKeyCombinationPressed(e, Key.Return)))
            {
                e.Handled = true;
                telaDesconto99.barraBotoesOKCancelar_eventoOKClick();
            }
            else if (IsKeyCombinationPressed(e, Key.Escape))
            {
                e.Handled = true;
                telaDesconto99.barraBotoesOKCancelar_eventoCancelarClick();
            }
        }

        /// <summary>
        /// While Alt is held, WPF reports the key in SystemKey rather than Key, so Alt+F4 is
        /// detected there.
        /// </summary>
        private bool IsAltF4(KeyEventArgs e)
        {
            return e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt;
        }

        /// <summary>
        /// Requires no modifiers, so Ctrl+Enter or Shift+F4 are not treated as shortcuts.
        /// </summary>
        private bool IsKeyCombinationPressed(KeyEventArgs e, Key key)
        {
            return e.Key == key && e.KeyboardDevice.Modifiers == ModifierKeys.None;
        }

        private void TextBoxState()
        {
            bool okEnabled = !Util.IsNullOrEmpty(telaDesconto99.TextCodigo.Text);
        }
    }
}
