/*
 * Shows a pre-bill ticket panel with two modes: entering a ticket number, or showing the selected
 * ticket. In entry mode, Enter, Return, Tab or a magnetic card read looks up the typed number. The
 * found ticket goes to RecuperarFicha subscribers through a shared DadosFichaEncontrada object. F2
 * or the search button raises ConsultarFichasAbertas, but only when a profile setting allows it.
 * ModoSelecaoFicha resets the panel for a new entry, and ApresentarDescricaoFicha switches it to
 * display mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for PainelPreConta.xaml
    /// </summary>
    public partial class PainelPreConta : UserControl
    {
        /// <summary>
        /// Subscribers get the found ticket and may set RetornarSituacaoAnteriorFicha on the same
        /// object to have the ticket's earlier status restored after they return.
        /// </summary>
        public delegate void RecuperarFichaHandler(DadosFichaEncontrada dadosFicha);
        public event RecuperarFichaHandler RecuperarFicha;

        public delegate void ConsultasFichasAbertasHandler();
        public event ConsultasFichasAbertasHandler ConsultarFichasAbertas;


        public PainelPreConta()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets the panel to number-entry mode with an empty box and focus on it.
        /// </summary>
        internal void ModoSelecaoFicha()
        {
            textBoxNumeroFicha.Visibility = System.Windows.Visibility.Visible;
            buttonPesquisa.Visibility = System.Windows.Visibility.Visible;
            textBoxDescricaoFicha.Visibility = System.Windows.Visibility.Collapsed;
            textBlockApresentacaoNumeroFicha.Visibility = System.Windows.Visibility.Hidden;
            Visibility = System.Windows.Visibility.Visible;

            textBoxNumeroFicha.Clear();

            groupPrincipal.Visibility = System.Windows.Visibility.Visible;

            // A profile value of 0 hides and disables the search button, and any other value shows
            // it, overriding the visibility set above.
            int permiteConsultaFichasAbertas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModuloPreContaPermiteConsultarFichasAbertas));

            if (permiteConsultaFichasAbertas == 0)
            {
                buttonPesquisa.IsEnabled = false;
                buttonPesquisa.Visibility = Visibility.Hidden;
            }
            else
            {
                buttonPesquisa.IsEnabled = true;
                buttonPesquisa.Visibility = Visibility.Visible;
            }

            FocusHelper.Focus(textBoxNumeroFicha);
        }

        private void textBoxNumeroFicha_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 works only while the search button is visible and enabled, so it follows the same
            // profile rule as the button.
            if (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None && buttonPesquisa.Visibility == System.Windows.Visibility.Visible && buttonPesquisa.IsEnabled)
            {
                e.Handled = true;
                procurarFicha(pesquisa: true);
            }
            else if ((e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Marking Tab as handled keeps focus in the number box instead of moving it to the
                // next control.
                e.Handled = true;

                procurarFicha(false);
            }
        }

        /// <summary>
        /// With pesquisa true this only asks the host for the open-ticket search; otherwise it
        /// looks up the typed number.
        /// </summary>
        private void procurarFicha(bool pesquisa)
        {
            if (pesquisa)
                buttonPesquisa_Click(this, null);
            else
            {
                // Blank or whitespace input is ignored without any lookup.
                if (Util.IsNullOrTrimEmpty(textBoxNumeroFicha.Text))
                    return;

                SituacoesFichaPreConta situacaoFichaEncontrada;
                Data.FichaPreConta ficha = Business.FichaPreConta.RecuperarValidarFicha(textBoxNumeroFicha.Text, true, out situacaoFichaEncontrada);

                // A null result means the number was not accepted, so nothing is raised.
                if (ficha == null)
                    return;

                DadosFichaEncontrada dadosFicha = new DadosFichaEncontrada { Ficha = ficha, SituacaoFichaEncontrada = situacaoFichaEncontrada };

                RecuperarFicha(dadosFicha);

                // The subscriber decides this after handling the ticket, which is why it is
                // checked only after RecuperarFicha returns.
                if (dadosFicha.RetornarSituacaoAnteriorFicha)
                    Business.PreConta.RetornarSituacaoFicha(dadosFicha.Ficha, dadosFicha.SituacaoFichaEncontrada);
            }
        }

        private void buttonPesquisa_Click(object sender, RoutedEventArgs e)
        {
            ConsultarFichasAbertas();
        }

        /// <summary>
        /// Switches to display mode. The number box is hidden but not cleared, so its text still
        /// counts in PermitirSairSistema.
        /// </summary>
        public void ApresentarDescricaoFicha(Data.FichaPreConta ficha)
        {
            buttonPesquisa.Visibility = System.Windows.Visibility.Hidden;
            textBoxNumeroFicha.Visibility = System.Windows.Visibility.Hidden;

            textBlockApresentacaoNumeroFicha.Text = "Ficha " + ficha.Id.ToString();
            textBlockApresentacaoNumeroFicha.Visibility = System.Windows.Visibility.Visible;
            groupPrincipal.Visibility = System.Windows.Visibility.Hidden;
        }

        public bool PermitirSairSistema()
        {
            // True only when the panel itself is visible and the number box is empty. A hidden
            // panel never permits exit.
            return this.IsVisible && Util.IsNullOrEmpty(textBoxNumeroFicha.Text);
        }

        /// <summary>
        /// Card reads are taken only while the number box has focus. Returning false lets the
        /// caller pass the code elsewhere; otherwise the code replaces the typed text and is looked
        /// up as if Enter was pressed.
        /// </summary>
        public bool TratarLeituraCartaoMagnetico(string codigoCartao)
        {
            if (!textBoxNumeroFicha.IsFocused)
                return false;

            textBoxNumeroFicha.Text = codigoCartao;
            procurarFicha(pesquisa: false);

            return true;
        }
    }
}
