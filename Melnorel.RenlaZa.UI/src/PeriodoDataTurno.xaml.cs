/*
 * Dialog that asks for a date and shift range through the embedded TelaPeriodoDataTurno control.
 * The caller builds it, optionally pre-fills the fields with SugerirDados, and opens it with
 * ShowDialog. OK copies the control's four values into PeriodoInformado and sets DialogResult to
 * true. Cancel sets it to false and does not assign PeriodoInformado.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Windows;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para PeriodoDataTurno.xaml
    /// </summary>
    public partial class PeriodoDataTurno : BaseWindow
    {
        #region PROPRIEDADES

        /// <summary>
        /// Período informado
        /// </summary>
        public RetornoSelecaoPeriodo PeriodoInformado { get; set; }

        #endregion

        #region CONSTRUTORES

        /// <summary>
        /// Construtor da classe <see cref="PeriodoDataTurno"/>.
        /// </summary>
        public PeriodoDataTurno()
        {
            InitializeComponent();

            // The handlers are attached after InitializeComponent because the named control exists
            // only from then on.
            telaPeriodoDataTurno.EventButtonOK_Click += new RoutedEventHandler(telaPeriodoDataTurno_EventButtonOK_Click);
            telaPeriodoDataTurno.EventButtonCancelar_Click += new RoutedEventHandler(telaPeriodoDataTurno_EventButtonCancelar_Click);
        }

        /// <summary>
        /// Construtor da classe <see cref="PeriodoDataTurno"/>.
        /// </summary>
        public PeriodoDataTurno(string titulo, string instrucao) : this()
        {
            headerTitulo.Header = titulo;
            telaPeriodoDataTurno.TextoInstrucao = instrucao;
        }

        #endregion

        #region MÉTODOS

        private void telaPeriodoDataTurno_EventButtonCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void telaPeriodoDataTurno_EventButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // A new object is built on every OK, so a value read earlier by the caller is not
            // changed later.
            PeriodoInformado = new RetornoSelecaoPeriodo();
            PeriodoInformado.DataInicial = telaPeriodoDataTurno.DataInicial;
            PeriodoInformado.DataFinal = telaPeriodoDataTurno.DataFinal;
            PeriodoInformado.TurnoInicial = telaPeriodoDataTurno.TurnoInicial;
            PeriodoInformado.TurnoFinal = telaPeriodoDataTurno.TurnoFinal;
            // Setting DialogResult closes a window shown with ShowDialog and becomes its return
            // value.
            DialogResult = true;
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            telaPeriodoDataTurno.TratarTeclaPressionada(e);
        }

        /// <summary>
        /// Informa os valores iniciais dos campos da tela
        /// </summary>
        public void SugerirDados(DateTime? dataInicial, int? turnoInicial, DateTime? dataFinal, int? turnoFinal)
        {
            telaPeriodoDataTurno.SugerirDados(dataInicial, turnoInicial, dataFinal, turnoFinal);
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Moves focus to the first focusable element, so typing starts in the control without
            // a click.
            MoveFocus(new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        }

        #endregion
    }
}
