/*
 * Shows a form for a numeric range, checks the two numbers, and reports the outcome to the host
 * through two events. The host sets the caption, label and digit-limit properties before the
 * control loads, because UserControl_Loaded copies them into the controls only once. Pressing
 * Enter in the start field moves focus to the end field. Pressing Enter in the end field runs the
 * OK check. That check builds a new RetornoSelecaoPeriodo, and once both numbers pass it raises
 * EventButtonOK_Click so the host can read them through RetornoOpcaoValoresInformados.
 */
using Melnorel.RenlaZa.Data;

using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaPeriodoNumerico.xaml
    /// </summary>
    public partial class TelaInformaPeriodoNumerico : UserControl
    {
        //---------------------------------------------------------------------------------
        private RetornoSelecaoPeriodo ValoresInformados = null;
        
        //---------------------------------------------------------------------------------
        public event RoutedEventHandler EventButtonOK_Click;
        public event RoutedEventHandler EventButtonCancelar_Click;

        /// <summary>
        /// This is null until the first OK attempt. Each attempt replaces it with a new object, so
        /// after a failed check it holds an object whose numbers were never set.
        /// </summary>
        public RetornoSelecaoPeriodo RetornoOpcaoValoresInformados
        {
            get { return ValoresInformados; }
        }
        //---------------------------------------------------------------------------------
        public string Instrucao { get; set; }
        public string NomeCampoDadoInicial { get; set; }
        public string NomeCampoDadoFinal { get; set; }
        /// <summary>
        /// These limits are read only at load. A null, zero or negative value falls back to a limit
        /// of 20 characters.
        /// </summary>
        public int? NumeroMaximoDigitosInicial { get; set; }
        public int? NumeroMaximoDigitosFinal { get; set; }

        //---------------------------------------------------------------------------------
        public TelaInformaPeriodoNumerico()
        {
            InitializeComponent();
        }

        //---------------------------------------------------------------------------------
        private void buttonOK_Click()
        {
            // The result object is created before validation, which is why a rejected attempt
            // still leaves a fresh, empty result in place.
            ValoresInformados = new RetornoSelecaoPeriodo();

            // Empty text is rejected. So is any text that Util.ToInt32 turns into 0, which means
            // the range can never start at zero.
            if (Util.IsNullOrEmpty(textPeriodoInicial.Text) || Util.ToInt32(textPeriodoInicial.Text) == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Período inicial informado inválido.");
                FocusHelper.Focus(textPeriodoInicial);
            }
            else if (Util.IsNullOrEmpty(textPeriodoFinal.Text) || Util.ToInt32(textPeriodoFinal.Text) == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Período final informado inválido.");
                FocusHelper.Focus(textPeriodoFinal);
            }
            else if (Util.ToInt32(textPeriodoInicial.Text) > Util.ToInt32(textPeriodoFinal.Text))
            {
                // Only a start greater than the end is rejected. For example, 5 to 5 passes, while
                // 7 to 3 stops here with focus back on the start field.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O período inicial não pode ser maior que o período final.");
                FocusHelper.Focus(textPeriodoInicial);
            }
            else
            {
                // The text is converted again at this point. Both fields are stored only after all
                // three checks pass.
                ValoresInformados.NumeroInicial = Util.ToInt32(textPeriodoInicial.Text);
                ValoresInformados.NumeroFinal = Util.ToInt32(textPeriodoFinal.Text);

                // The control passes itself as the sender and null as the event data. Handlers
                // read the numbers from RetornoOpcaoValoresInformados, not from the event
                // arguments.
                EventButtonOK_Click(this, null);
            }
        }

        //---------------------------------------------------------------------------------
        private void buttonCancelar_Click()
        {
            // Cancel does not touch ValoresInformados, so whatever an earlier OK attempt stored is
            // still returned.
            EventButtonCancelar_Click(this, null);
        }

        //---------------------------------------------------------------------------------
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            textPeriodoInicial.Focus();

            textBlockInstrucao.Text = Instrucao;

            textBlockInicial.Text = NomeCampoDadoInicial;
            textBlockFinal.Text = NomeCampoDadoFinal;
            
            // Comparing a nullable value with 0 gives false when the value is null, so a null
            // limit takes the 20 branch. For example, 6 gives MaxLength 6, and null or 0 gives 20.
            textPeriodoInicial.MaxLength = NumeroMaximoDigitosInicial > 0 ? (int)NumeroMaximoDigitosInicial : 20;
            textPeriodoFinal.MaxLength = NumeroMaximoDigitosFinal > 0 ? (int)NumeroMaximoDigitosFinal : 20;
        }

        //---------------------------------------------------------------------------------
        private void textPeriodoInicial_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
                FocusHelper.Focus(textPeriodoFinal);
        }

        //---------------------------------------------------------------------------------
        private void textPeriodoFinal_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the end field runs the same check as OK, so keyboard users can finish the
            // form without reaching the button bar.
            if (e.Key == System.Windows.Input.Key.Return)
                this.buttonOK_Click();
        }

        /// <summary>
        /// Trata as teclas de atalho para os botões OK e cancelar.
        /// </summary>
        /// <param name="e"></param>
        public void TratarTeclaPressionada(System.Windows.Input.KeyEventArgs e)
        {
            // The host passes key presses here, and the OK/Cancel bar decides whether a key is one
            // of its shortcuts.
            barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }
    }
}
