/*
 * Collects a line of text from the operator through the hosted input control. The caller sets the
 * public properties after construction and before showing the window; Window_Loaded copies them
 * into the control once, so later changes are ignored. OK copies the control's text into
 * DadoDigitado and sets DialogResult true; Cancel, or Alt+F4, sets it false and leaves
 * DadoDigitado null. Every other key goes to the control, except F10 and Alt, which are swallowed.
 */
using System.Windows;
using Melnorel.RenlaZa.Data;
using System.Windows.Input;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for EntradaDadoAlfaNumerico.xaml
    /// </summary>
    public partial class EntradaDadoAlfaNumerico : BaseWindow
    {

        /// <summary>
        /// Set only by the OK handler, so it is null after a cancel.
        /// </summary>
        private string dadoDigitado;


        #region "Propriedades"

        public string Titulo { get; set; }

        public string Instrucao { get; set; }

        public string DadoDigitado { get { return dadoDigitado; } }

        public int NumeroMaximoLinhas { get; set; }

        public int QtdMinimaDigitos { get; set; }

        public int QtdMaximaDigitos { get; set; }

        public bool DigitacaoSenha { get; set; }

        public string ConteudoSugerido { get; set; }

        public bool IsCodigoBarrasPagamentoConta { get; set; }

        public string Aviso { get; set; }

        public bool MostrarTextoInstrucaoDentroTextBox { get; set; }

        public bool PermitirApenasLetrasMinusculas { get; set; }

        public TipoLetra TipoLetra { get; set; }

        #endregion


        public EntradaDadoAlfaNumerico() 
        {
            InitializeComponent();
            telaEntradaDado.EventButtonOK_Click += new RoutedEventHandler(telaEntradaDado_EventButtonOK_Click);
            telaEntradaDado.EventButtonCancelar_Click += new RoutedEventHandler(telaEntradaDado_EventButtonCancelar_Click);

        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Done here and not in the constructor because the caller assigns these properties
            // only after construction.
            headerTitulo.Header = Titulo;
            telaEntradaDado.Instrucao = Instrucao;
            telaEntradaDado.AcertarParametrosFuncionamentoTela(this.NumeroMaximoLinhas, QtdMinimaDigitos, QtdMaximaDigitos, DigitacaoSenha, ConteudoSugerido, IsCodigoBarrasPagamentoConta, Aviso, MostrarTextoInstrucaoDentroTextBox, PermitirApenasLetrasMinusculas, TipoLetra);
        }


        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //fechar janela com Alt+F4, igual o F12
            if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                // The event arguments are passed as null; the cancel handler does not read them.
                this.telaEntradaDado_EventButtonCancelar_Click(this, null);
            }
            //impedir que o menu nativo de windows seja ativado quando pressione-se F10
            else if (e.SystemKey == Key.F10 && e.KeyboardDevice.Modifiers == ModifierKeys.None || e.SystemKey == Key.LeftAlt && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
            }
            else
                telaEntradaDado.TratarTeclaPressionada(e);
        }


        private void telaEntradaDado_EventButtonCancelar_Click(object sender, RoutedEventArgs e)
        {
           // Setting DialogResult closes a window shown with ShowDialog.
           this.DialogResult = false;
        }

        private void telaEntradaDado_EventButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // The text is copied before DialogResult is set, because setting it closes the window.
            dadoDigitado = telaEntradaDado.DadoDigitado;
            this.DialogResult = true;
        }
    }
}
