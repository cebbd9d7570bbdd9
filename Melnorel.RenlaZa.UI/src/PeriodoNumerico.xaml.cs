/*
 * Dialog that asks for a numeric start and end value through the embedded
 * TelaInformaPeriodoNumerico control. The constructor passes the title, instructions, field names
 * and digit limits to the control and subscribes to its OK and Cancel events. OK copies the
 * control's values into valoresDigitados and closes with a DialogResult of true, while Cancel and
 * Alt+F4 close with false. All other keys at window level, apart from swallowed menu keys, are
 * forwarded to the control.
 */
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for PeriodoNumerico.xaml
    /// </summary>
    public partial class PeriodoNumerico : BaseWindow
    {
        #region Propriedades

        /// <summary>
        /// Obtém os valores que foram digitados, do período
        /// </summary>
        public RetornoSelecaoPeriodo ValoresDigitados
        {
            // Holds a value only after OK was pressed, so callers should check the ShowDialog
            // result before reading it.
            get { return this.valoresDigitados; }
        }
        
        #endregion 'Propriedades

        #region Variaveis

        /// <summary>
        /// Written only by the OK handler. After Cancel or Alt+F4 it keeps its initial value.
        /// </summary>
        public RetornoSelecaoPeriodo valoresDigitados;

        #endregion

        #region Construtor

        /// <summary>
        /// Instancia um novo objeto desta forma
        /// </summary>
        /// <param name="titulo">Título do janela de seleção do período</param>
        /// <param name="instrucao">Instução para a seleção do período</param>
        /// <param name="nomeCampoDadoInicial">Nome do campo (utilizado para validar input)</param>
        /// <param name="nomeCampoDadoFinal">Nome do campo (utilizado para validar input)</param>
        /// <param name="qtdMaxDigitoTextInicial">Máxima quantidade de dígitos,
        /// que pode ser informado ou digitado no 1o text</param>
        /// <param name="qtdMaxDigitoTextFinal">Máxima quantidade de dígitos,
        /// que pode ser informado ou digitado no 2o text</param>
        /// <exemplo>PeriodoNumerico periodoCartoes = 
        /// new PeriodoNumerico("Débito Conta",
        /// "Informe o primeiro e o último número do cartão:");</exemplo>
        public PeriodoNumerico(string titulo, string instrucao, string nomeCampoDadoInicial, string nomeCampoDadoFinal, int qtdMaxDigitoTextInicial, int qtdMaxDigitoTextFinal)
        {
            // Must run first, because the named controls used below exist only after the XAML has
            // loaded.
            this.InitializeComponent();

            this.headerTitulo.Header = titulo;
            this.telaPeriodoNumerico.NumeroMaximoDigitosInicial = qtdMaxDigitoTextInicial;
            this.telaPeriodoNumerico.NumeroMaximoDigitosFinal = qtdMaxDigitoTextFinal;

            this.telaPeriodoNumerico.Instrucao = instrucao;
            this.telaPeriodoNumerico.NomeCampoDadoInicial = nomeCampoDadoInicial;
            this.telaPeriodoNumerico.NomeCampoDadoFinal = nomeCampoDadoFinal;

            // Eventos
            this.telaPeriodoNumerico.EventButtonCancelar_Click += 
                new RoutedEventHandler(telaPeriodoNumerico_EventButtonCancelar_Click);

            // Both handlers set DialogResult, which WPF allows only while the window is shown
            // through ShowDialog, and which closes it.
            this.telaPeriodoNumerico.EventButtonOK_Click +=
                new RoutedEventHandler(telaPeriodoNumerico_EventButtonOK_Click); 
        }

        /// <summary>
        /// Evento do botão OK do controle do Período
        /// </summary>
        private void telaPeriodoNumerico_EventButtonOK_Click(object sender,
            RoutedEventArgs e)
        {
            // Obtém os valores selecionados
            this.valoresDigitados = this.telaPeriodoNumerico.RetornoOpcaoValoresInformados;

            // Fecha o form
            this.DialogResult = true;
        }

        /// <summary>
        /// Evento do botão Cancelar do controle do Período
        /// </summary>
        private void telaPeriodoNumerico_EventButtonCancelar_Click(object sender,
            RoutedEventArgs e)
        {
            // Fecha o Form
            this.DialogResult = false;
        }

        #endregion

        #region Eventos   

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus goes to the embedded control on load, so typing starts in the range fields
            // without a click.
            this.telaPeriodoNumerico.Focus();
        }

        /// <summary>
        /// Tratamento de teclas de atalho do sistema no nível
        /// da janela
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt+F4 is treated like Cancel, so the dialog returns false instead of closing by
            // default. Null args are passed because the handler does not read them.
            if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                this.telaPeriodoNumerico_EventButtonCancelar_Click(this, null);
                return;
            }

            // F10 and Alt on their own reach WPF as system keys that activate the window menu.
            // They are marked handled here so focus stays in the range fields.
            if (e.SystemKey == Key.F10 && e.KeyboardDevice.Modifiers == ModifierKeys.None ||
                e.SystemKey == Key.LeftAlt && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                return;
            }
            // Every remaining key goes to the control, which does its own handling.
            this.telaPeriodoNumerico.TratarTeclaPressionada(e);
        }



        #endregion    
    }
}
