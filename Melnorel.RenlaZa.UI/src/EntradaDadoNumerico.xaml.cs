/*
 * Collects a number from the operator, or accepts a magnetic/RFID card read instead. The caller
 * sets the properties before showing the window; Window_Loaded copies them into the control,
 * except ValorSugerido, which is forwarded to the control as soon as it is set. The constructor
 * adds a second Loaded handler that subscribes to TelaPDV's static card-read event only when both
 * PermitirLeituraRFID and Sistema.UtilizaLeitorRFID are true, and Unloaded removes that
 * subscription. A card read returns "RFID:" plus the card text with DialogResult true, so callers
 * must check that prefix to tell a card from typed digits. Key presses and releases are both
 * forwarded to the control.
 */
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for EntradaDadoNumerico.xaml
    /// </summary>
    public partial class EntradaDadoNumerico : BaseWindow
    {
        /// <summary>
        /// Holds either the typed value or a card value with the "RFID:" prefix; it stays null
        /// after a cancel.
        /// </summary>
        private string dadoDigitado;

        #region "Propriedades"
        public string Instrucao { get; set; }

        public string DadoDigitado { get { return dadoDigitado; } }

        public string Titulo { get; set; }

        public int NumeroCasasDecimais { get; set; }

        public bool ValorMonetario { get; set; }

        public int? NumeroMaximoDigitos { get; set; }

        public double? ValorMinimo { get; set; }

        public double? ValorMaximo { get; set; }

        /// <summary>
        /// Write-only and forwarded at once; the control exists from InitializeComponent, so this
        /// works even before Loaded.
        /// </summary>
        public object ValorSugerido { set { telaEntradaDado.ValorSugerido = value; } }

        public bool ManterZeroEsquerda { get; set; }

        public bool DigitacaoSenha { get; set; }

        public bool PermitirLeituraRFID { get; set; }

        #endregion

        /// <summary>
        /// Flag que controla a ocorrencia da assinatura do evento de leitura de cartão magnético. 
        /// Para evitar que se a tela permanecer 'viva' quando for fechada a releitura de cartão façia com que o evento fosse acionado e, por consequencia,
        /// causar trabalho indevido no sistema.
        /// </summary>
        private bool tratandoEventoLeituraRFID = false;

        /// <summary>
        /// Construtor
        /// </summary>
        public EntradaDadoNumerico()
        {
            InitializeComponent();

            // The XAML Loaded handler is attached inside InitializeComponent, so Window_Loaded
            // runs before this handler.
            this.Loaded += new RoutedEventHandler(EntradaDadoNumerico_Loaded);
            this.Unloaded += new RoutedEventHandler(EntradaDadoNumerico_Unloaded);

            telaEntradaDado.EventButtonOK_Click += new RoutedEventHandler(telaEntradaDado_EventButtonOK_Click);
            telaEntradaDado.EventButtonCancelar_Click += new RoutedEventHandler(telaEntradaDado_EventButtonCancelar_Click);

            this.SizeChanged += new System.Windows.SizeChangedEventHandler(EntradaDadoNumerico_SizeChanged);
        }

        private void EntradaDadoNumerico_Loaded(object sender, RoutedEventArgs e)
        {
            //se o cartão magnetico (RFID) foi lido, fecha a tela retornando o dado lido
            if (PermitirLeituraRFID && Business.Sistema.UtilizaLeitorRFID)
            {
                TelaPDV.EventoInformarLeituraCartaoMagnetico += new TelaPDV.DelegateEventoInformarLeituraCartaoMagnetico(TelaPDV_EventoInformarLeituraCartaoMagnetico);
                // Records the subscription so that Unloaded removes only a handler that was
                // actually added.
                tratandoEventoLeituraRFID = true;
            }
        }

        /// <summary>
        /// Evento disparado quando a tela é fechada
        /// </summary>
        private void EntradaDadoNumerico_Unloaded(object sender, RoutedEventArgs e)
        {
            // A new delegate instance is enough for removal, because delegates compare equal by
            // target and method.
            if (tratandoEventoLeituraRFID)
                TelaPDV.EventoInformarLeituraCartaoMagnetico -= new TelaPDV.DelegateEventoInformarLeituraCartaoMagnetico(TelaPDV_EventoInformarLeituraCartaoMagnetico);
        }

        /// <summary>
        /// Evento de leitura de cartão magnético
        /// </summary>
        private void TelaPDV_EventoInformarLeituraCartaoMagnetico(string cartao)
        {
            // For example, a card read as 12345 yields "RFID:12345".
            dadoDigitado = "RFID:" + cartao;
            // Closes the dialog; the Unloaded handler then drops the static event subscription
            // that still references this window.
            this.DialogResult = true;
        }

        private void EntradaDadoNumerico_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void telaEntradaDado_EventButtonCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void telaEntradaDado_EventButtonOK_Click(object sender, RoutedEventArgs e)
        {
            dadoDigitado = telaEntradaDado.DadoDigitado;
            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            headerTitulo.Header = Titulo;
            telaEntradaDado.Instrucao = Instrucao;
            // The nullable limits are passed through unchanged, including null.
            telaEntradaDado.NumeroMaximoDigitos = NumeroMaximoDigitos;
            telaEntradaDado.NumeroCasasDecimais = NumeroCasasDecimais;
            telaEntradaDado.ValorMonetario = ValorMonetario;
            telaEntradaDado.ValorMinimo = ValorMinimo;
            telaEntradaDado.ValorMaximo = ValorMaximo;
            telaEntradaDado.ManterZerosEsquerda = ManterZeroEsquerda;
            telaEntradaDado.DigitacaoSenha = DigitacaoSenha;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //fechar janela com Alt+F4, igual o F12
            if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                // Same cancel path as the button, with null event arguments.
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

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Every key release is forwarded, including releases of keys whose press was handled
            // above.
            telaEntradaDado.LiberarTeclaTeclado(e);
        }
    }
}
