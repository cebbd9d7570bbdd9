/*
 * Wraps the TelaTecladoNumerico control in a modal window. The constructor hands it the title,
 * digit limit, instruction and password mode and subscribes to its OK and Cancel events. OK copies
 * the control's NumeroDigitado into the public field and closes with true, while Cancel or Escape
 * sets the field to -1 and closes with false. Physical key presses light the matching on-screen
 * toggle button on key down and clear it on key up, except in password mode, and the window is
 * recentred when loaded or resized.
 */
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para TecladoNumerico.xaml
    /// </summary>
    public partial class TecladoNumerico : BaseWindow
    {
        System.Windows.Controls.Primitives.ToggleButton botaoPressionado;
        bool senha;

        /// <summary>
        /// Read by the caller after ShowDialog. It stays 0 until OK or Cancel runs and is -1 after
        /// a cancel.
        /// </summary>
        public long NumeroDigitado = 0;

        public TecladoNumerico(string titulo, int LimiteDigitos, bool senha, string fraseInstrucao)
        {
            InitializeComponent();

            headerTitulo.Header = titulo;
            telaTecladoNumerico.LimiteDigitos = LimiteDigitos;
            telaTecladoNumerico.FraseInstrucao = fraseInstrucao;
            telaTecladoNumerico.CancelarClick += new RoutedEventHandler(telaTecladoNumerico_CancelarClick);
            telaTecladoNumerico.OKClick += new RoutedEventHandler(telaTecladoNumerico_OKClick);
            this.senha = senha;
            telaTecladoNumerico.DigitacaoSenha = senha;
        }

        void telaTecladoNumerico_OKClick(object sender, RoutedEventArgs e)
        {
            NumeroDigitado = telaTecladoNumerico.NumeroDigitado;
            this.DialogResult = true;
            this.Close();
        }

        void telaTecladoNumerico_CancelarClick(object sender, RoutedEventArgs e)
        {
            NumeroDigitado = -1;
            this.DialogResult = false;
            this.Close();
        }

        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key up always clears the associated button, even in password mode where it was never
            // checked. Keys with no button return null and are ignored.
            botaoPressionado = telaTecladoNumerico.obterBotaoAssociado(e.Key);
            if (botaoPressionado == null) return;

            botaoPressionado.IsChecked = false;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                telaTecladoNumerico_CancelarClick(this, null);
                e.Handled = true;
            }
            else
            {
                // In password mode no button is lit, so the digits being pressed are not shown on
                // screen.
                if (!senha)
                {
                    botaoPressionado = telaTecladoNumerico.obterBotaoAssociado(e.Key);
                    if (botaoPressionado != null) botaoPressionado.IsChecked = true;
                }

                // Handled is set only when the control reports that it consumed the key, so other
                // keys keep their normal routing.
                if (telaTecladoNumerico.TratarTeclaPressionada(e.Key)) e.Handled = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UIFunctions.CentralizarJanela(this, viewBoxTecladoNumerico, Business.Sistema.LimitesTelaUtilizada); 
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UIFunctions.CentralizarJanela(this, viewBoxTecladoNumerico, Business.Sistema.LimitesTelaUtilizada);
        }
    }
}
