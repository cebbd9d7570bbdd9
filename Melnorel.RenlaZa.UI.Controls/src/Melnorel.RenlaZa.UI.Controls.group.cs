/*
 * Three WPF user controls for a self-service screen flow, each showing the company's legal or
 * trade name in its header. The receipt screen and the numeric keypad are built with
 * caller-supplied callbacks, and the caller then blocks in Aguardar. Aguardar polls a field every
 * 20 ms until a button click, the countdown timer or outside code releases it. The keypad never
 * judges the entry itself: it hands the text and its digit limits to the validation callback, and
 * its wait ends once ValorDigitado is set. The menu screen only adjusts its look from the kiosk
 * configuration when it loads.
 */
namespace Melnorel.RenlaZa.UI {
    public partial class TelaAutoatendimentoImprimirComprovantes : System.Windows.Controls.UserControl {
        /// <summary>
        /// Gate for the polling loop in Aguardar. It is cleared by either button path or by the
        /// timer's final tick, and nothing sets it back to true after construction.
        /// </summary>
        private bool manterTravado;
        private string extratoSat;
        private System.Timers.Timer timerSegundosTela;
        private int segundosTela;
        public event TelaAutoatendimentoImprimirComprovantes.EventoImprimir Imprimir;
        public TelaAutoatendimentoImprimirComprovantes(TelaAutoatendimentoImprimirComprovantes.EventoImprimir imprimir, string extratoSatAutoatendimento) {
            this.InitializeComponent();
            this.tbRazaoSocial.Text = Melnorel.RenlaZa.Business.Sistema.Empresa.RazaoSocialOuNomeFantasia;
            // The text that the print callback receives when the print button is pressed.
            this.extratoSat = extratoSatAutoatendimento;
            this.Imprimir = imprimir;
            this.manterTravado = true;
            this.timerSegundosTela = new System.Timers.Timer();
            this.timerSegundosTela.Elapsed += new System.Timers.ElapsedEventHandler(this.TimerSegundosTela_Elapsed);
            this.timerSegundosTela.Interval = (double)1000;
            // The countdown starts at 10 and the first tick shows 9, so the label runs from 9 down
            // to 0. One more tick releases the screen, about 11 seconds after construction.
            this.segundosTela = 10;
            this.timerSegundosTela.Start();
        }
        /// <summary>
        /// Runs on a timer thread, which is why the label update goes through the Dispatcher.
        /// Worked example: at 1 the tick lowers it to 0 and shows "(0)". The next tick finds 0,
        /// stops the timer and clears manterTravado, which ends Aguardar.
        /// </summary>
        private void TimerSegundosTela_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            if ((this.segundosTela > 0)) {
                this.segundosTela = (this.segundosTela - 1);
                this.Dispatcher.Invoke(new System.Action(() => {
                    this.btnConcluirLabel.Text = string.Format("✓   Concluir ({0})", this.segundosTela);
                }));
            } else {
                this.timerSegundosTela.Stop();
                this.manterTravado = false;
            }
        }
        public void Aguardar() {
            // Re-enables keyboard and mouse before the wait, so the customer can press the buttons
            // while the loop runs.
            Melnorel.RenlaZa.Business.Sistema.TravarTecladoMouse(false);
            // Busy-waits on the UI thread. Each pass sleeps 20 ms and calls Util.DoEvents, so the
            // click handlers and Dispatcher.Invoke calls can still run and clear the flag.
            while (this.manterTravado) {
                System.Threading.Thread.Sleep(20);
                Util.DoEvents();
            }
        }
        private void BtnImprimir_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                // Input is locked while the print callback runs. The finally block unlocks it even
                // if the callback throws.
                Melnorel.RenlaZa.Business.Sistema.TravarTecladoMouse(true);
                // A false result leaves the countdown running and the screen open. The customer
                // can then try again, press Concluir, or let the timer expire.
                if (this.Imprimir(this.extratoSat)) {
                    this.timerSegundosTela.Stop();
                    this.manterTravado = false;
                    // This 25 ms pause is just over one 20 ms pass of the polling loop in
                    // Aguardar.
                    System.Threading.Thread.Sleep(25);
                }
            }
            finally {
                Melnorel.RenlaZa.Business.Sistema.TravarTecladoMouse(false);
            }
        }
        private void BtnConcluir_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Stopping the timer first keeps a later tick from updating the label of a screen that
            // has already been released.
            this.timerSegundosTela.Stop();
            this.manterTravado = false;
        }

        /// <summary>
        /// The bool result is read as "printing succeeded": only true releases the screen.
        /// </summary>
        public delegate bool EventoImprimir(string textoExtrato);
    }

    public partial class TelaAutoatendimentoEntradaDadoNumerico : System.Windows.Controls.UserControl {
        /// <summary>
        /// The loop in Aguardar overwrites this value on every pass from ValorDigitado, so setting
        /// it from outside does not end the wait.
        /// </summary>
        public bool ContinuarAguardando {
            get;
            set;
        }
        /// <summary>
        /// Set by outside code, typically the validation handler, to finish Aguardar. Any non-empty
        /// string ends the wait.
        /// </summary>
        public string ValorDigitado {
            get;
            set;
        }
        public event TelaAutoatendimentoEntradaDadoNumerico.EventoValidaCPFCNPJ ValidaCPFCNPJ;
        public event TelaAutoatendimentoEntradaDadoNumerico.EventoCancelaOperacao CancelaOperacao;
        /// <summary>
        /// Only passed on to the validation callback. The keypad itself enforces the maximum alone.
        /// </summary>
        private int numeroMinimoDigitos = 0;
        private int numeroMaximoDigitos = 20;
        public TelaAutoatendimentoEntradaDadoNumerico() {
            this.InitializeComponent();
        }
        /// <summary>
        /// Always hides the cancel button's border and adds a 40 px bottom margin to Continuar. The
        /// cancel button itself stays visible. A null or empty document leaves the field blank.
        /// </summary>
        public TelaAutoatendimentoEntradaDadoNumerico(TelaAutoatendimentoEntradaDadoNumerico.EventoValidaCPFCNPJ validaCPFCNPJ, TelaAutoatendimentoEntradaDadoNumerico.EventoCancelaOperacao cancelaOperacao, string numeroDocumento, int numeroMaximoDigitos = 14, bool carregarDocumento = true) : 
                this() {
            this.tbRazaoSocial.Text = Melnorel.RenlaZa.Business.Sistema.Empresa.RazaoSocialOuNomeFantasia;
            this.ValidaCPFCNPJ = validaCPFCNPJ;
            this.btnCancelarBorda.Visibility = System.Windows.Visibility.Collapsed;
            this.btnContinuar.Margin = new System.Windows.Thickness(0, 0, 0, 40);
            this.CancelaOperacao = cancelaOperacao;
            this.numeroMaximoDigitos = numeroMaximoDigitos;
            if (carregarDocumento) {
                this.inserirDocumento(numeroDocumento);
            }
        }
        public TelaAutoatendimentoEntradaDadoNumerico(TelaAutoatendimentoEntradaDadoNumerico.EventoValidaCPFCNPJ validaCPFCNPJ, TelaAutoatendimentoEntradaDadoNumerico.EventoCancelaOperacao cancelaOperacao, string numeroDocumento, string instrucao, string textoBotaoOk, string textoBotaoCancelar, bool ocultarBotaoCancelar, int? numeroMinimoDigitos, int? numeroMaximoDigitos) : 
                this(validaCPFCNPJ, cancelaOperacao, numeroDocumento, numeroMaximoDigitos.GetValueOrDefault(20), true) {
            this.lbTitulo.Text = instrucao;
            if ((textoBotaoOk != null)) {
                this.btnContinuarText.Text = textoBotaoOk;
            }
            // Hiding cancel also centers Continuar, since it is then the only button.
            if (ocultarBotaoCancelar) {
                this.btnCancelarBorda.Visibility = System.Windows.Visibility.Collapsed;
                this.btnCancelar.Visibility = System.Windows.Visibility.Collapsed;
                this.btnContinuar.Margin = new System.Windows.Thickness(0, 0, 0, 40);
                this.btnContinuar.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            }
            else {
                if ((textoBotaoCancelar != null)) {
                    this.btnCancelar.Content = textoBotaoCancelar;
                }
            }
            // A null minimum means 0, so any length up to the maximum is passed to the validation
            // callback.
            this.numeroMinimoDigitos = (numeroMinimoDigitos == null) ? 0 : numeroMinimoDigitos.GetValueOrDefault();
        }
        private void inserirDocumento(string doc) {
            if ((!Util.IsNullOrEmpty(doc))) {
                this.txtNumero.Text = doc;
                this.btnExcluirDocumento.Visibility = System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// A press is ignored once the text reaches the maximum. With the default of 14, a
        /// 14-character field accepts no more digits.
        /// </summary>
        private void BtnNumero_Click(object sender, System.Windows.RoutedEventArgs e) {
            if ((this.txtNumero.Text.Length >= this.numeroMaximoDigitos)) {
                return;
            }
            System.Windows.Controls.Button btn = (sender as System.Windows.Controls.Button);
            // A digit is inserted at the caret only when the caret is past position 0. With the
            // caret at 0, the digit is appended to the end rather than put in front.
            if ((this.txtNumero.SelectionStart > 0)) {
                this.txtNumero.Text = this.txtNumero.Text.Insert(this.txtNumero.SelectionStart, btn.Content.ToString());
            }
            else {
                this.txtNumero.Text = (this.txtNumero.Text + btn.Content.ToString());
            }
            this.btnExcluirDocumento.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// With a caret past position 0, the character before it is removed and the caret moves
        /// back one. For example, "1234" with the caret at 2 becomes "134" with the caret at 1.
        /// Otherwise the last character is dropped, and an empty field stays empty.
        /// </summary>
        private void BtnApagar_Click(object sender, System.Windows.RoutedEventArgs e) {
            if ((this.txtNumero.SelectionStart > 0)) {
                int pos = this.txtNumero.SelectionStart;
                this.txtNumero.Text = this.txtNumero.Text.Remove((pos - 1), 1);
                this.txtNumero.SelectionStart = (pos - 1);
            }
            else {
                if ((!Util.IsNullOrEmpty(this.txtNumero.Text))) {
                    this.txtNumero.Text = this.txtNumero.Text.Substring(0, (this.txtNumero.Text.Length - 1));
                }
            }
            // The clear-all button is shown only while there is text to clear.
            if ((Util.IsNullOrEmpty(this.txtNumero.Text))) {
                this.btnExcluirDocumento.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        private void BtnCancelar_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.CancelaOperacao();
        }
        private void BtnContinuar_Click(object sender, System.Windows.RoutedEventArgs e) {
            // Continuar does no checking of its own. The handler gets the raw text plus both
            // limits and decides whether to accept it, for example by setting ValorDigitado.
            this.ValidaCPFCNPJ(this.txtNumero.Text, this.numeroMinimoDigitos, this.numeroMaximoDigitos);
        }
        public Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario Aguardar() {
            this.ContinuarAguardando = true;
            do {
                // Because the flag is recomputed from ValorDigitado first, the loop runs until
                // some handler sets a non-empty value. Cancel alone does not end it unless its
                // handler does the same.
                this.ContinuarAguardando = Util.IsNullOrEmpty(this.ValorDigitado);
                System.Threading.Thread.Sleep(20);
                Util.DoEvents();
            }
            while (this.ContinuarAguardando);
            // Resultado is DadoInformado whenever the value read here is non-empty, and Nenhum
            // only if it is empty at this point.
            return new Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario {
                Conteudo = this.ValorDigitado,
                Resultado = (Util.IsNullOrEmpty(this.ValorDigitado) ? Melnorel.RenlaZa.Data.Interfaces.TiposRetornoComunicacaoUsuario.Nenhum : Melnorel.RenlaZa.Data.Interfaces.TiposRetornoComunicacaoUsuario.DadoInformado)
            };
        }
        private void BtnExcluirDocumento_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.txtNumero.Clear();
            this.btnExcluirDocumento.Visibility = System.Windows.Visibility.Collapsed;
        }

        public delegate void EventoCancelaOperacao();

        public delegate void EventoValidaCPFCNPJ(string valor, int numeroMinimoDigitos, int numeroMaximoDigitos);
    }

    public partial class TelaAutoAtendimentoMenuPrincipal : System.Windows.Controls.UserControl {
        private readonly Melnorel.RenlaZa.Data.ConfiguracaoAutoatendimento configuracaoAutoatendimento;
        public event TelaAutoAtendimentoMenuPrincipal.EventoIniciarPagamento IniciarPagamento;
        public event TelaAutoAtendimentoMenuPrincipal.EventoLeituraStatusColetora LeituraStatusColetora;
        public TelaAutoAtendimentoMenuPrincipal(Melnorel.RenlaZa.Data.ConfiguracaoAutoatendimento configuracaoAutoatendimento) {
            this.InitializeComponent();
            this.tbRazaoSocial.Text = Melnorel.RenlaZa.Business.Sistema.Empresa.RazaoSocialOuNomeFantasia;
            this.configuracaoAutoatendimento = configuracaoAutoatendimento;
            if ((Melnorel.RenlaZa.Data.CacheDados.ModoDesenvolvimento == true)) {
                this.tbMensagemUsuario.Text = "Pressione a tecla \'ESC\' no teclado para encerrar o sistema.";
                this.tbMensagemUsuario.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            this.AjustaComponentesTela();
        }
        /// <summary>
        /// A null configuration leaves the layout from the markup unchanged.
        /// </summary>
        private void AjustaComponentesTela() {
            if ((this.configuracaoAutoatendimento == null)) {
                return;
            }
            // A configured start image replaces the name and logo. It is drawn with Uniform
            // stretch, so it keeps its proportions inside the background area.
            if ((Util.IsNullOrEmpty(this.configuracaoAutoatendimento.ImagemTelaInicial) == false)) {
                this.tbRazaoSocial.Visibility = System.Windows.Visibility.Collapsed;
                this.imagemLogoPostoFacil.Visibility = System.Windows.Visibility.Collapsed;
                this.imagemBackground.Stretch = System.Windows.Media.Stretch.Uniform;
                this.imagemBackground.Source = this.configuracaoAutoatendimento.RetornaImagemTelaInicial();
                this.imagemBackground.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public delegate void EventoIniciarPagamento();

        public delegate void EventoLeituraStatusColetora();
    }
}
