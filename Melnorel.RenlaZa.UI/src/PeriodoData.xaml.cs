/*
 * Shows a date-range prompt and hands its result back to the caller. The constructor sets the
 * header and instruction and subscribes to the embedded control's OK and Cancel events. The caller
 * may pre-fill the range with SetDatas before showing the window. OK copies the control's values
 * into valoresDigitados before setting DialogResult, so ValoresDigitados holds data only after a
 * confirmed dialog and stays null after Cancel. Keyboard input is previewed at window level and
 * passed to the control.
 */
namespace Melnorel.RenlaZa.UI
{
    #region Usings
    using System;
    using System.Windows;
    using System.Windows.Input;
    #endregion

    /// <summary>
    /// Window que solicita informações de Período (DATA).
    /// </summary>
    public partial class PeriodoData : BaseWindow
    {
	#region Attributes (1)

        /// <summary>
        /// Atributo que armazena os valores digitados.
        /// </summary>
        public Data.RetornoSelecaoPeriodo valoresDigitados;

	#endregion Attributes

	#region Properties (1)

        /// <summary>
        /// Valores digitados.
        /// </summary>
        public Data.RetornoSelecaoPeriodo ValoresDigitados { get { return valoresDigitados; } }

	#endregion Properties

	#region Constructors (1)

        /// <summary>
        /// Método construtor.
        /// </summary>
        public PeriodoData(String titulo, String instrucao)
        {
            InitializeComponent();
            headerTitulo.Header = titulo;
            telaPeriodoData.Instrucao = instrucao;
            // Both buttons only set DialogResult, which closes the modal window; the OK handler
            // reads the values first so they are stored before the window goes away.
            telaPeriodoData.EventButtonCancelar_Click += new RoutedEventHandler(telaPeriodoNumerico_EventButtonCancelar_Click);
            telaPeriodoData.EventButtonOK_Click += new RoutedEventHandler(telaPeriodoNumerico_EventButtonOK_Click);
        }

	#endregion Constructors

	#region Methods (5)

	// Public Methods (1) 

        public void SetDatas(DateTime DataInicial, DateTime DataFinal)
        {
            // Writes straight into the control, so calling this after construction and before
            // showing the window decides which dates the user sees first.
            telaPeriodoData.DataInicial = DataInicial;
            telaPeriodoData.DataFinal = DataFinal;
        }

	// Private Methods (4) 

        /// <summary>
        /// Evento OK.
        /// </summary>
        private void telaPeriodoNumerico_EventButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Pegar os valores digitados ....
            valoresDigitados = telaPeriodoData.RetornoOpcaoValoresInformados;

            // Estabelecer resultado da operação de diálogo
            this.DialogResult = true;
        }

        /// <summary>
        /// Evento Cancelar.
        /// </summary>
        private void telaPeriodoNumerico_EventButtonCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Estabelecer resultado da operação de diálogo
            this.DialogResult = false;
        }

        /// <summary>
        /// Evento de janela carregada.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fazer o tab funcionar
            telaPeriodoData.Focus();
        }

        /// <summary>
        /// Interceptação de teclas pressionadas (atalhos de teclado).
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key, tab and shortcut keys included, reaches the embedded control before
            // normal routing, so that control decides which shortcuts act.
            telaPeriodoData.TratarTeclaPressionada(e);
        }

	#endregion Methods
    }
}
