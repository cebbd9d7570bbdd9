/*
 * Builds a setup window whose tabs depend on which executables exist in the current directory.
 * cfwin.exe or PDADesktop.exe turn on the till tab, replicadorcf.exe turns on the replicator tab,
 * either of these turns on the back-office tab, and PFPOSWiFi.exe shows all five payment-terminal
 * tabs. The constructor reads each active section's saved values through Configuracao into the
 * controls, with its own try/catch per section. Each test button rebuilds a ConexaoBancoDados from
 * the visible fields and opens a TesteConexoes dialog. The OK handler collects all errors and
 * confirmation questions first, writes every enabled section only when none blocks, and then drops
 * a Config.ok marker file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.ServiceProcess;
using Melnorel.RenlaZa.Business;
using AMS.Profile;
using TipoRegistroEvento = Melnorel.RenlaZa.DAO.TipoRegistroEvento;

namespace Melnorel.RenlaZa.UI
{
    public partial class ConfiguracaoBasica : BaseWindow
    {
        /// <summary>
        /// Last interval accepted for the replicator, in seconds. textIntervalo_GotFocus refreshes
        /// it when editing starts, and atualizarSliderIntervalo writes it back into the box when
        /// the typed text does not parse. It starts at 0, so a box that never held a number falls
        /// back to "0".
        /// </summary>
        private int ultimoIntervalo = 0;
        /// <summary>
        /// Till database connection as loaded from the settings; it can stay null when nothing was
        /// saved. montarConexaoRenlaZa creates it on first use and later overwrites only
        /// DadosConexao and Senha, so an Apelido that came from the saved settings survives. The OK
        /// handler passes this object to GravarConfiguracoesBasicasRenlaZa.
        /// </summary>
        private ConexaoBancoDados conexaoRenlaZa = null;
        /// <summary>
        /// Set once in the constructor from the executable checks and not changed afterwards. The
        /// constructor uses these flags to decide which tabs to enable and load, and the OK handler
        /// then keys off the tabs' IsEnabled.
        /// </summary>
        private bool configurandoModuloCaixa = false;
        private bool configurandoReplicador = false;
        /// <summary>
        /// One flag covers all five terminal tabs (Pay&amp;Go, SiTef, Auttar, D-TEF and Smart POS),
        /// because they all depend on the single PFPOSWiFi.exe check.
        /// </summary>
        private bool configurandoPOSWiFi = false;
        /// <summary>
        /// True whenever the till or the replicator is configured. No separate check exists for
        /// this module.
        /// </summary>
        private bool configurandoModuloRetaguarda = false;
        /// <summary>
        /// Kept apart from configurandoModuloCaixa because the OK handler requires a PDV number
        /// only when cfwin.exe exists and a PDA number only when PDADesktop.exe exists.
        /// </summary>
        private bool possuiExecutavelPDV = false;
        private bool possuiExecutavelPDA = false;
        /// <summary>
        /// The constructor binds this same instance to dataGridConexoesReplicador. Rows the user
        /// adds or edits in the grid therefore change this list in place, and the replicator test
        /// button reads it directly. The OK handler replaces it with a filtered copy before saving.
        /// </summary>
        private List<ConexaoBancoDados> listaConexoesReplicador = null;
        /// <summary>
        /// Created at construction, unlike the other connections. The back-office group binds to it
        /// as DataContext, the radio and proxy handlers write into it, and the OK handler passes it
        /// to GravarConfiguracoesBasicasPostoFacil only while the back-office tab is enabled.
        /// </summary>
        private ConexaoBancoDados conexaoPostoFacil = new ConexaoBancoDados();

        /// <summary>
        /// Detects the installed modules first, then fills each enabled section. A read failure in
        /// one section logs the exception, shows a warning and leaves that tab with its XAML
        /// defaults, while the later sections still load.
        /// </summary>
        public ConfiguracaoBasica()
        {
            InitializeComponent();
            
            // These are relative paths, so the checks resolve against the process's current
            // directory. The Config.ok marker and cfwin.ini are located through
            // Util.PastaExecutavel instead.
            possuiExecutavelPDV = System.IO.File.Exists("cfwin.exe");
            possuiExecutavelPDA = System.IO.File.Exists("PDADesktop.exe");
            configurandoModuloCaixa = possuiExecutavelPDV || possuiExecutavelPDA;
            configurandoReplicador = System.IO.File.Exists("replicadorcf.exe");
            configurandoModuloRetaguarda = configurandoModuloCaixa || configurandoReplicador; // Se for caixa configura a retaguarda do servidor também.
            configurandoPOSWiFi = System.IO.File.Exists("PFPOSWiFi.exe");
            // Every tab starts disabled. The blocks below enable only the modules that were
            // detected, and the OK handler validates and saves by tab state, so an undetected
            // module is never written.
            tabRenlaZa.IsEnabled = false;
            tabReplicador.IsEnabled = false;
            tabPostoFacil.IsEnabled = false;
            tabPayGoWiFi.IsEnabled = false;
            tabSiTefWiFi.IsEnabled = false;
            tabPOSAuttar.IsEnabled = false;
            tabPOSDTEF.IsEnabled = false;
            tabSmartPOS.IsEnabled = false;
            // The terminal tabs are also collapsed. The till, replicator and back-office tabs stay
            // visible, only greyed out.
            tabPayGoWiFi.Visibility = System.Windows.Visibility.Collapsed;
            tabSiTefWiFi.Visibility = System.Windows.Visibility.Collapsed;
            tabPOSAuttar.Visibility = System.Windows.Visibility.Collapsed;
            tabPOSDTEF.Visibility = System.Windows.Visibility.Collapsed;
            tabSmartPOS.Visibility = System.Windows.Visibility.Collapsed;

            // The back-office flag follows from the till and replicator flags, so this branch is
            // reached only when none of the four executables was found. The constructor then
            // returns before loading any settings.
            if (!configurandoModuloCaixa && !configurandoReplicador && !configurandoModuloRetaguarda && !configurandoPOSWiFi)
            {
                Sistema.RegistrarEvento("Não foi possível localizar o aplicativo a ser configurado (cfwin.exe / replicadorcf.exe / pdadesktop.exe / pfposwifi.exe)");
                MessageBox.Show("ATENÇÃO!!! Não foi possível localizar o aplicativo a ser configurado.", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Disabling the whole window blocks editing and the OK button, so nothing can be
                // saved from this state.
                this.IsEnabled = false;
                return;
            }

            // The header text and the visibility of the PDV/PDA number fields follow which of the
            // two executables exists. After the branch, the tab is enabled and loaded in the same
            // way for all three cases.
            if (configurandoModuloCaixa)
            {
                if (possuiExecutavelPDV && possuiExecutavelPDA)
                {
                    // Configurar os dois módulos
                    tabRenlaZa.Header = "Módulos PDV e PDA";
                    textBlockNumeroPDV.Visibility = System.Windows.Visibility.Visible;
                    textBlockNumeroPDA.Visibility = System.Windows.Visibility.Visible;
                    textCFNumeroPDV.Visibility = System.Windows.Visibility.Visible;
                    textCFNumeroPDA.Visibility = System.Windows.Visibility.Visible;
                }
                else if (possuiExecutavelPDV)
                {
                    // Configurar módulo somente PDV
                    tabRenlaZa.Header = "Módulo PDV";
                    textBlockNumeroPDV.Visibility = System.Windows.Visibility.Visible;
                    textBlockNumeroPDA.Visibility = System.Windows.Visibility.Collapsed;
                    textCFNumeroPDV.Visibility = System.Windows.Visibility.Visible;
                    textCFNumeroPDA.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (possuiExecutavelPDA)
                {
                    // Configurar módulo somente PDA
                    tabRenlaZa.Header = "Módulo PDA";
                    textBlockNumeroPDV.Visibility = System.Windows.Visibility.Collapsed;
                    textBlockNumeroPDA.Visibility = System.Windows.Visibility.Visible;
                    textCFNumeroPDV.Visibility = System.Windows.Visibility.Collapsed;
                    textCFNumeroPDA.Visibility = System.Windows.Visibility.Visible;
                }

                // The tab is enabled before the try block, so a read failure still leaves the till
                // fields editable, with their defaults.
                tabRenlaZa.IsEnabled = true;

                try
                {
                    // CONFIGURAÇÕES CAIXA FÁCIL
                    short numeroPDV;
                    short numeroPDA;
                    int tempoMaximo;
                    bool mostrarAviso;
                    bool mostrarErro;
                    bool mostrarInformacao;
                    bool touchscreen;
                    // The out order puts the PDA number before the PDV number. The save call keeps
                    // the same order, so a swap here would exchange the two values.
                    Configuracao.ObterConfiguracoesBasicasRenlaZa(out numeroPDA, out numeroPDV, out tempoMaximo, out conexaoRenlaZa, out mostrarAviso, out mostrarErro, out mostrarInformacao, out touchscreen);

                    // Zero is shown as an empty box, so a till that was never numbered looks blank
                    // and the OK handler then reports it. For example, 0 shows as "" and 3 shows
                    // as "3".
                    textCFNumeroPDV.Text = numeroPDV == 0 ? string.Empty : numeroPDV.ToString();
                    textCFNumeroPDA.Text = numeroPDA == 0 ? string.Empty : numeroPDA.ToString();

                    // DadosConexao is laid out as server[:port];database;user, the same layout
                    // montarConexaoRenlaZa builds. For example, "srv:3051;dados.fdb;admin"
                    // splits on ';' into three parts, and its first part splits on ':' into "srv"
                    // and "3051".
                    string dadosConexao = string.Empty;
                    if (conexaoRenlaZa != null)
                        dadosConexao = conexaoRenlaZa.DadosConexao;
                    
                    // With no saved connection, the empty string splits into a single empty
                    // element. conexao[0] and configuracao[0] therefore always exist, and the
                    // server box is simply left blank.
                    string[] conexao = dadosConexao.Split(';');
                    string configuracaoServidor = string.Empty;
                    if (!Util.IsNullOrEmpty(conexao))
                        configuracaoServidor = conexao[0];
                    string[] configuracao = configuracaoServidor.Split(':');

                    textBoxServidor.Text = configuracao[0];

                    // A server segment with no ':' gets 3050 in the port box. The back-office
                    // server below uses the same default.
                    if (configuracao.Count() > 1)
                        textBoxPortaServidor.Text = configuracao[1];
                    else
                        textBoxPortaServidor.Text = "3050";

                    // The database and user boxes are filled only when those segments exist.
                    // Otherwise they keep their empty XAML text, which the OK handler reports as
                    // missing.
                    if (conexao.Length > 1)
                        textBoxBanco.Text = conexao[1];
                    if (conexao.Length > 2)
                        textBoxUsuarioServidor.Text = conexao[2];
                    if (conexaoRenlaZa != null)
                        textBoxSenhaServidor.Password = conexaoRenlaZa.Senha;
                    // The log and touch-screen checkboxes take the stored booleans directly, and
                    // the OK handler saves them the same way with GetValueOrDefault.
                    checkAviso.IsChecked = mostrarAviso;
                    checkErro.IsChecked = mostrarErro;
                    checkInformacao.IsChecked = mostrarInformacao;
                    checkTouchScreen.IsChecked = touchscreen;
                }
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes do módulo PDV: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações do " + Util.ModuloName + " (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (configurandoReplicador)
            {
                tabReplicador.IsEnabled = true;

                // When the till tab is disabled, the replicator tab is selected instead, so the
                // window does not open on a greyed-out tab.
                if (!tabRenlaZa.IsEnabled) {
                    tabControlConfiguracao.SelectedItem = tabReplicador;
                }

                try
                {
                    int intervalo;
                    bool limparTabelaReplicacao = false;
                    int parametroNaoUtilizado;
                    int qtdRegistrosReplicadosPorVez;
                    int qtdTentativasLiberacaoReplicador;
                    // The out order is list, interval, clear flag, parametroNaoUtilizado, batch
                    // size, retry count. The save call takes only five values and drops
                    // parametroNaoUtilizado's position.
                    Configuracao.ObterConfiguracoesBasicasReplicador(out listaConexoesReplicador, out intervalo, out limparTabelaReplicacao, out parametroNaoUtilizado, out qtdRegistrosReplicadosPorVez,  out qtdTentativasLiberacaoReplicador);

                    // The numbers are shown as plain text. atualizarSliderIntervalo then parses
                    // the interval back to position the slider.
                    textIntervalo.Text = intervalo.ToString();
                    txtQtdRegistrosReplicadosPorVez.Text = qtdRegistrosReplicadosPorVez.ToString();
                    txtQtdTentativasLiberacaoReplicador.Text = qtdTentativasLiberacaoReplicador.ToString();
                    checkLimparTabelaReplicacao.IsChecked = limparTabelaReplicacao;
                    // Clamps the loaded interval into the slider's 1 to 60 range and rewrites the
                    // box. For example, a stored 90 shows as 60, and the OK handler saves 60
                    // unless the user changes it.
                    atualizarSliderIntervalo();

                    // The grid is bound to the list object itself, not a copy. Edits and new rows
                    // therefore reach listaConexoesReplicador without any explicit copy-back.
                    dataGridConexoesReplicador.ItemsSource = listaConexoesReplicador;
                }
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes do replicador: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações do Replicador (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Runs for till and replicator installs alike. The server string may carry a port
            // after ':', and 3050 is used when it does not.
            if (configurandoModuloRetaguarda)
            {
                tabPostoFacil.IsEnabled = true;

                try
                {
                    string servidorLocalConexao;
                    string caminhoBancoLocalConexao;
                    string enderecoConexao;
                    string usuarioUrl;
                    string senhaUrl;
                    bool utilizaProxy;
                    string servidorProxy;
                    string portaProxy;
                    string dominioProxy;
                    string usuarioProxy;
                    string senhaProxy;
                    ModoComunicacaoPostoFacil modoComunicacao;

                    Configuracao.ObterConfiguracoesBasicasPostoFacil(out servidorLocalConexao, out caminhoBancoLocalConexao, out enderecoConexao, out usuarioUrl, out senhaUrl, out utilizaProxy, out servidorProxy, out portaProxy, out dominioProxy, out usuarioProxy, out senhaProxy, out modoComunicacao);

                    // The mode is stored before the radio buttons are set. Their Checked handler
                    // recomputes it from the radios, so both paths agree.
                    this.conexaoPostoFacil.ModoComunicacao = modoComunicacao;

                    // For example, "srv:3052" gives Servidor "srv" and Porta "3052", while a plain
                    // "srv" gives Porta "3050". The string is split on ':' once for each use.
                    this.conexaoPostoFacil.Servidor = servidorLocalConexao.Split(':')[0];
                    if (servidorLocalConexao.Split(':').Count() > 1)
                        this.conexaoPostoFacil.Porta = servidorLocalConexao.Split(':')[1];
                    else
                        this.conexaoPostoFacil.Porta = "3050";
                    this.conexaoPostoFacil.Banco = caminhoBancoLocalConexao;
                    // The direct-connection user and password are taken from
                    // Replicador.Business.Replicador, not from the loaded settings. The
                    // back-office tab has no fields for them.
                    this.conexaoPostoFacil.Usuario = Replicador.Business.Replicador.Usuario;
                    this.conexaoPostoFacil.Senha = Replicador.Business.Replicador.Senha;
                    this.conexaoPostoFacil.Url = enderecoConexao;
                    this.conexaoPostoFacil.UsuarioUrl = usuarioUrl;
                    this.conexaoPostoFacil.SenhaUrl = senhaUrl;
                    this.conexaoPostoFacil.UtilizaProxy = utilizaProxy;
                    this.conexaoPostoFacil.ServidorProxy = servidorProxy;
                    this.conexaoPostoFacil.PortaProxy = portaProxy;
                    this.conexaoPostoFacil.DominioProxy = dominioProxy;
                    this.conexaoPostoFacil.UsuarioProxy = usuarioProxy;
                    this.conexaoPostoFacil.SenhaProxy = senhaProxy;

                    // Setting a radio to true raises comunicacaoPostoFacil_Checked, which enables
                    // the matching container. A mode equal to neither value leaves both radios
                    // unchecked and both containers enabled, as they are in the XAML.
                    radioConexaoDireta.IsChecked = modoComunicacao == ModoComunicacaoPostoFacil.ConexaoDireta;
                    radioInternet.IsChecked = modoComunicacao == ModoComunicacaoPostoFacil.URL;
                    checkUtilizarProxy.IsChecked = utilizaProxy;
                    // The proxy group is set directly because assigning false to an already
                    // unchecked box raises no event, so checkUtilizarProxy_Checked would not run
                    // to disable it.
                    groupProxy.IsEnabled = checkUtilizarProxy.IsChecked.GetValueOrDefault();

                    // From here on, the TextBox bindings (Servidor, Porta, Banco, Url and the
                    // proxy fields) write into conexaoPostoFacil when each box loses focus.
                    // passwordSenhaProxy has no binding, so SenhaProxy keeps the loaded value.
                    groupPostoFacil.DataContext = conexaoPostoFacil;
                    // When the replicator block did not run, textIntervalo is still empty. The
                    // parse fails and the box receives ultimoIntervalo, which is "0".
                    atualizarSliderIntervalo();
                }
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes do replicador: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações do Replicador (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // All five terminal regions follow the same pattern. Each shows and enables its tab,
            // loads its values, and then greys out its fields according to its own enable
            // checkbox. A failure in one region does not stop the next.
            if (configurandoPOSWiFi)
            {
                #region Pay&Go WiFi
                tabPayGoWiFi.IsEnabled = true;
                tabPayGoWiFi.Visibility = System.Windows.Visibility.Visible;
                try
                {
                    bool habilitarPagamentoPGWiFi;
                    string servidorBDPayGoWiFi;
                    int portaBDPayGoWiFi;
                    string nomeBDPayGoWiFi;
                    string usuarioBDPayGoWiFi;
                    string senhaBDPayGoWiFi;
                    int numeroPDVPayGoWiFi;
                    int numeroTerminaisPayGoWiFi;
                    int portaPrimeiroTerminalPayGoWiFi;
                    int segundosEsperaTerminalPayGoWiFi;
                    int segundosEsperaImpressaoPayGoWiFi;
                    bool solicitarCPFPayGoWiFi;
                    bool solicitarAtendentePayGoWiFi;
                    bool permitirOperacoesAdmPayGoWiFi;
                    // The fourteen out values map one to one onto the controls below. Numbers go
                    // through ToString, so a stored 0 appears as "0" rather than blank, unlike the
                    // till numbers.
                    Configuracao.ObterConfiguracoesBasicasPayGoWiFi(out habilitarPagamentoPGWiFi,
                                                                    out servidorBDPayGoWiFi,
                                                                    out portaBDPayGoWiFi,
                                                                    out nomeBDPayGoWiFi,
                                                                    out usuarioBDPayGoWiFi,
                                                                    out senhaBDPayGoWiFi,
                                                                    out numeroPDVPayGoWiFi,
                                                                    out numeroTerminaisPayGoWiFi,
                                                                    out portaPrimeiroTerminalPayGoWiFi,
                                                                    out segundosEsperaTerminalPayGoWiFi,
                                                                    out segundosEsperaImpressaoPayGoWiFi,
                                                                    out solicitarCPFPayGoWiFi,
                                                                    out solicitarAtendentePayGoWiFi,
                                                                    out permitirOperacoesAdmPayGoWiFi);
                    this.checkBoxHabilitarPG.IsChecked = habilitarPagamentoPGWiFi;
                    this.textBoxServidorBDPG.Text = servidorBDPayGoWiFi;
                    this.textBoxPortaServidorBDPG.Text = portaBDPayGoWiFi.ToString();
                    this.textBoxBancoBDPG.Text = nomeBDPayGoWiFi;
                    this.textBoxUsuarioServidorBDPG.Text = usuarioBDPayGoWiFi;
                    this.textBoxSenhaServidorBDPG.Password = senhaBDPayGoWiFi;
                    this.textNumeroPDVPG.Text = numeroPDVPayGoWiFi.ToString();
                    this.textNumeroTerminaisPG.Text = numeroTerminaisPayGoWiFi.ToString();
                    this.textPortaPrimeiroTerminalPG.Text = portaPrimeiroTerminalPayGoWiFi.ToString();
                    this.textSegundosEsperaTerminalPG.Text = segundosEsperaTerminalPayGoWiFi.ToString();
                    this.textSegundosEsperaImpressaoPG.Text = segundosEsperaImpressaoPayGoWiFi.ToString();
                    this.checkBoxSolicitarCPFPG.IsChecked = solicitarCPFPayGoWiFi;
                    this.checkBoxSolicitarAtendentePG.IsChecked = solicitarAtendentePayGoWiFi;
                    this.checkBoxPermitirOperacoesAdmPG.IsChecked = permitirOperacoesAdmPayGoWiFi;
                    // Setting IsChecked to true already raises the Checked handler. Calling this
                    // explicitly also covers a false value, where no Unchecked event fires on an
                    // already unchecked box.
                    habilitarDesabilitarConfiguracaoPayGoWiFi(this.checkBoxHabilitarPG.IsChecked.GetValueOrDefault());
                }
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes dos terminais Pay&Go WiFi: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações dos terminais Pay&Go WiFi (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                #endregion
                #region SiTef WiFi
                tabSiTefWiFi.IsEnabled = true;
                tabSiTefWiFi.Visibility = System.Windows.Visibility.Visible;
                try
                {
                    bool habilitarPagamentoSiTefWiFi;
                    string servidorBDSiTefWiFi;
                    int portaBDSiTefWiFi;
                    string nomeBDSiTefWiFi;
                    string usuarioBDSiTefWiFi;
                    string senhaBDSiTefWiFi;
                    int numeroPDVSiTefWiFi;
                    int portaComunicaçãoPOSWebServerSiTefWiFi;
                    int segundosEsperaTerminalSiTefWiFi;
                    int segundosEsperaImpressaoSiTefWiFi;
                    bool solicitarCPFSiTefWiFi;
                    bool solicitarAtendenteSiTefWiFi;
                    bool parametroNaoUtilizadoSiTefWiFi;
                    bool imprimirDocFiscalPOSSiTefWiFi;
                    // The out order must match the signature exactly;
                    // parametroNaoUtilizadoSiTefWiFi has no control, and the save call puts a
                    // literal in its position.
                    Configuracao.ObterConfiguracoesBasicasSiTefWiFi(out habilitarPagamentoSiTefWiFi,
                                                                    out servidorBDSiTefWiFi,
                                                                    out portaBDSiTefWiFi,
                                                                    out nomeBDSiTefWiFi,
                                                                    out usuarioBDSiTefWiFi,
                                                                    out senhaBDSiTefWiFi,
                                                                    out numeroPDVSiTefWiFi,
                                                                    out portaComunicaçãoPOSWebServerSiTefWiFi,
                                                                    out segundosEsperaTerminalSiTefWiFi,
                                                                    out segundosEsperaImpressaoSiTefWiFi,
                                                                    out solicitarCPFSiTefWiFi,
                                                                    out solicitarAtendenteSiTefWiFi,
                                                                    out parametroNaoUtilizadoSiTefWiFi,
                                                                    out imprimirDocFiscalPOSSiTefWiFi);
                    this.checkBoxHabilitarSiTefWiFi.IsChecked = habilitarPagamentoSiTefWiFi;
                    this.textBoxServidorBDSiTefWiFi.Text = servidorBDSiTefWiFi;
                    this.textBoxPortaServidorBDSiTefWiFi.Text = portaBDSiTefWiFi.ToString();
                    this.textBoxBancoBDSiTefWiFi.Text = nomeBDSiTefWiFi;
                    this.textBoxUsuarioServidorBDSiTefWiFi.Text = usuarioBDSiTefWiFi;
                    this.textBoxSenhaServidorBDSiTefWiFi.Password = senhaBDSiTefWiFi;
                    this.textNumeroPDVSiTefWiFi.Text = numeroPDVSiTefWiFi.ToString();
                    this.textPortaComunicacaoPOSWebServerSiTefWiFi.Text = portaComunicaçãoPOSWebServerSiTefWiFi.ToString();
                    this.textSegundosEsperaTerminalSiTefWiFi.Text = segundosEsperaTerminalSiTefWiFi.ToString();
                    this.textSegundosEsperaImpressaoSiTefWiFi.Text = segundosEsperaImpressaoSiTefWiFi.ToString();
                    this.checkBoxSolicitarCPFSiTefWiFi.IsChecked = solicitarCPFSiTefWiFi;
                    this.checkBoxSolicitarAtendenteSiTefWiFi.IsChecked = solicitarAtendenteSiTefWiFi;
                    this.checkBoxImprimirDocFiscalPOSSiTefWiFi.IsChecked = imprimirDocFiscalPOSSiTefWiFi;
                    // Same reason as for Pay&Go: this covers the unchecked state, which raises no
                    // event when the stored flag is false.
                    habilitarDesabilitarConfiguracaoSiTefWiFi(this.checkBoxHabilitarSiTefWiFi.IsChecked.GetValueOrDefault());
                }
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes dos terminais SiTef WiFi: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações dos terminais SiTef WiFi (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                #endregion
                #region POS Auttar
                tabPOSAuttar.IsEnabled = true;
                tabPOSAuttar.Visibility = System.Windows.Visibility.Visible;
                try
                {
                    bool habilitarPOSAuttar;
                    string servidorBDPOSAuttar;
                    int portaBDPOSAuttar;
                    string nomeBDPOSAuttar;
                    string usuarioBDPOSAuttar;
                    string senhaBDPOSAuttar;
                    int numeroPDVPOSAuttar;
                    int portaComunicacaoAC;
                    int portaComunicacaoCTFClient;
                    int tempoEsperaImpressaoPOSAuttar;
                    bool parametroNaoUtilizadoPOSAuttar;
                    string codigoEmpresaPOSAuttar;
                    string codigoLojaPOSAuttar;
                    string codigoPDVAuttar;
                    // The company, store and PDV codes arrive as strings and are shown unchanged.
                    // The PDV code box uppercases typed text, and the save call also trims and
                    // uppercases it.
                    Configuracao.ObterConfiguracoesBasicasPOSAuttar(out habilitarPOSAuttar
                                                                    , out servidorBDPOSAuttar
                                                                    , out portaBDPOSAuttar
                                                                    , out nomeBDPOSAuttar
                                                                    , out usuarioBDPOSAuttar
                                                                    , out senhaBDPOSAuttar
                                                                    , out numeroPDVPOSAuttar
                                                                    , out portaComunicacaoAC
                                                                    , out portaComunicacaoCTFClient
                                                                    , out tempoEsperaImpressaoPOSAuttar
                                                                    , out parametroNaoUtilizadoPOSAuttar
                                                                    , out codigoEmpresaPOSAuttar
                                                                    , out codigoLojaPOSAuttar
                                                                    , out codigoPDVAuttar);
                    this.checkBoxHabilitarPOSAuttar.IsChecked = habilitarPOSAuttar;
                    this.textBoxServidorBDPOSAuttar.Text = servidorBDPOSAuttar;
                    this.textBoxPortaServidorBDPOSAuttar.Text = portaBDPOSAuttar.ToString();
                    this.textBoxBancoBDPOSAuttar.Text = nomeBDPOSAuttar;
                    this.textBoxUsuarioServidorBDPOSAuttar.Text = usuarioBDPOSAuttar;
                    this.textBoxSenhaServidorBDPOSAuttar.Password = senhaBDPOSAuttar;
                    this.textNumeroPDVPOSAuttar.Text = numeroPDVPOSAuttar.ToString();
                    this.textPortaComunicacaoAC.Text = portaComunicacaoAC.ToString();
                    this.textPortaComunicacaoCTFClient.Text = portaComunicacaoCTFClient.ToString();
                    this.textSegundosEsperaImpressaoPOSAuttar.Text = tempoEsperaImpressaoPOSAuttar.ToString();
                    this.textCodigoEmpresaPOSAuttar.Text = codigoEmpresaPOSAuttar;
                    this.textCodigoLojaPOSAuttar.Text = codigoLojaPOSAuttar;
                    this.textCodigoPDVPOSAuttar.Text = codigoPDVAuttar;
                    // Applies the loaded enable flag to the Auttar grid and database group,
                    // including the case where no event fired.
                    habilitarDesabilitarConfiguracaoPOSAuttar(this.checkBoxHabilitarPOSAuttar.IsChecked.GetValueOrDefault());
                }
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes dos terminais POS Auttar: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações dos terminais POS Auttar (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                #endregion
                #region POS D-TEF
                tabPOSDTEF.IsEnabled = true;
                tabPOSDTEF.Visibility = System.Windows.Visibility.Visible;
                try
                {
                    bool habilitarPOSDTEF;
                    string servidorBDPOSDTEF;
                    int portaBDPOSDTEF;
                    string nomeBDPOSDTEF;
                    string usuarioBDPOSDTEF;
                    string senhaBDPOSDTEF;
                    int numeroPDVPOSDTEF;
                    int tempoEsperaImpressaoPOSDTEF;
                    bool parametroNaoUtilizadoPOSDTEF;
                    bool solicitarAtendentePOSDTEF;
                    bool habilitarPagamentoDinheiroPOSDTEF;
                    bool habilitarPagamentoVoucherPOSDTEF;
                    int serieNFCEPOSDTEF;
                    int numeroProximaNFCEGeradaPOSDTEF;
                    bool emitirDocumentoFiscalModoSincronoPOSDTEF;
                    // The series and the next NFC-e number are read here through Configuracao. The
                    // OK handler, however, compares the typed series with the value stored in
                    // cfwin.ini.
                    Configuracao.ObterConfiguracoesBasicasPOSDTEF(out habilitarPOSDTEF
                                                                    , out servidorBDPOSDTEF
                                                                    , out portaBDPOSDTEF
                                                                    , out nomeBDPOSDTEF
                                                                    , out usuarioBDPOSDTEF
                                                                    , out senhaBDPOSDTEF
                                                                    , out numeroPDVPOSDTEF
                                                                    , out tempoEsperaImpressaoPOSDTEF
                                                                    , out parametroNaoUtilizadoPOSDTEF
                                                                    , out solicitarAtendentePOSDTEF
                                                                    , out habilitarPagamentoDinheiroPOSDTEF
                                                                    , out habilitarPagamentoVoucherPOSDTEF
                                                                    , out serieNFCEPOSDTEF
                                                                    , out numeroProximaNFCEGeradaPOSDTEF
                                                                    , out emitirDocumentoFiscalModoSincronoPOSDTEF);
                    this.checkBoxHabilitarPOSDTEF.IsChecked = habilitarPOSDTEF;
                    this.textBoxServidorBDPOSDTEF.Text = servidorBDPOSDTEF;
                    this.textBoxPortaServidorBDPOSDTEF.Text = portaBDPOSDTEF.ToString();
                    this.textBoxBancoBDPOSDTEF.Text = nomeBDPOSDTEF;
                    this.textBoxUsuarioServidorBDPOSDTEF.Text = usuarioBDPOSDTEF;
                    this.textBoxSenhaServidorBDPOSDTEF.Password = senhaBDPOSDTEF;
                    this.textNumeroPDVPOSDTEF.Text = numeroPDVPOSDTEF.ToString();
                    this.textSegundosEsperaImpressaoPOSDTEF.Text = tempoEsperaImpressaoPOSDTEF.ToString();
                    this.checkBoxSolicitarAtendentePOSDTEF.IsChecked = solicitarAtendentePOSDTEF;
                    this.checkBoxHabilitarPagamentoDinheiroPOSDTEF.IsChecked = habilitarPagamentoDinheiroPOSDTEF;
                    this.checkBoxHabilitarPagamentoVoucherPOSDTEF.IsChecked = habilitarPagamentoVoucherPOSDTEF;
                    textBoxSerieNFCEPOSDTEF.Text = serieNFCEPOSDTEF.ToString();
                    textBoxNumeroProximaNFCEGeradaPOSPOSDTEF.Text = numeroProximaNFCEGeradaPOSDTEF.ToString();
                    this.checkBoxEmitirDocumentoFiscalModoSincronoPOSDTEF.IsChecked = emitirDocumentoFiscalModoSincronoPOSDTEF;
                    // habilitarDesabilitarConfiguracaoPOSDTEF switches only gridDiversosPOSDTEF.
                    // The database group and its test button keep whatever state the XAML gave
                    // them.
                    habilitarDesabilitarConfiguracaoPOSDTEF(this.checkBoxHabilitarPOSDTEF.IsChecked.GetValueOrDefault());
                }
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes dos terminais POS D-TEF: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações dos terminais POS D-TEF (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                #endregion
                #region SMART POS
                tabSmartPOS.IsEnabled = true;
                tabSmartPOS.Visibility = System.Windows.Visibility.Visible;
                try
                {
                    bool habilitarSMARTPOS;
                    string servidorBDSMARTPOS;
                    int portaBDSMARTPOS;
                    string nomeBDSMARTPOS;
                    string usuarioBDSMARTPOS;
                    string senhaBDSMARTPOS;
                    int numeroPDVSMARTPOS;
                    int tempoEsperaImpressaoSMARTPOS;
                    int serieNFCESMARTPOS;
                    int numeroProximaNFCEGeradaSMARTPOS;
                    bool exigirLoginUsuarioSMARTPOS;
                    bool identificarAtendenteVendaSMARTPOS;
                    bool habilitarVendaProdutosSMARTPOS;
                    bool habilitarVendaAbastecimentosSMARTPOS;
                    bool habilitarHabilitarVendaCustoMenorSMARTPOS;
                    bool habilitarPagamentoDinheiroSMARTPOS;
                    bool habilitarPagamentoVoucherSMARTPOS;
                    bool habilitarPagamentoAPrazoSMARTPOS;
                    bool habilitarPagamentoQRBeltaroSMARTPOS;
                    int portaComunicacaoSMARTPOS;
                    string codigoAtivacaoSmartPOSStone;

                    // Order the out values and the save arguments by this signature, not by the
                    // layout. Attendant identification precedes the payment flags here, and login
                    // comes after the sales flags.
                    Configuracao.ObterConfiguracoesBasicasSmartPOS(out habilitarSMARTPOS
                                                                   , out servidorBDSMARTPOS
                                                                   , out portaBDSMARTPOS
                                                                   , out nomeBDSMARTPOS
                                                                   , out usuarioBDSMARTPOS
                                                                   , out senhaBDSMARTPOS
                                                                   , out numeroPDVSMARTPOS
                                                                   , out tempoEsperaImpressaoSMARTPOS
                                                                   , out identificarAtendenteVendaSMARTPOS
                                                                   , out habilitarPagamentoDinheiroSMARTPOS
                                                                   , out habilitarPagamentoVoucherSMARTPOS
                                                                   , out habilitarPagamentoAPrazoSMARTPOS
                                                                   , out habilitarPagamentoQRBeltaroSMARTPOS
                                                                   , out habilitarVendaProdutosSMARTPOS
                                                                   , out habilitarVendaAbastecimentosSMARTPOS
                                                                   , out habilitarHabilitarVendaCustoMenorSMARTPOS
                                                                   , out exigirLoginUsuarioSMARTPOS
                                                                   , out serieNFCESMARTPOS
                                                                   , out numeroProximaNFCEGeradaSMARTPOS
                                                                   , out portaComunicacaoSMARTPOS
                                                                   , out codigoAtivacaoSmartPOSStone);
					// The fields are filled before the enable switch below, so disabling the grid
					// does not affect the values it holds.
					this.checkBoxHabilitarSMARTPOS.IsChecked = habilitarSMARTPOS;
                    this.textBoxServidorBDSMARTPOS.Text = servidorBDSMARTPOS;
                    this.textBoxPortaServidorBDSMARTPOS.Text = portaBDSMARTPOS.ToString();
                    this.textBoxBancoBDSMARTPOS.Text = nomeBDSMARTPOS;
                    this.textBoxUsuarioServidorBDSMARTPOS.Text = usuarioBDSMARTPOS;
                    this.textBoxSenhaServidorBDSMARTPOS.Password = senhaBDSMARTPOS;
                    this.textNumeroPDVSMARTPOS.Text = numeroPDVSMARTPOS.ToString();
                    this.textSegundosEsperaImpressaoSMARTPOS.Text = tempoEsperaImpressaoSMARTPOS.ToString();
                    this.textBoxSerieNFCESMARTPOS.Text = serieNFCESMARTPOS.ToString();
                    this.textBoxNumeroProximaNFCEGeradaSMARTPOS.Text = numeroProximaNFCEGeradaSMARTPOS.ToString();
                    this.checkBoxExigirLoginUsuarioSMARTPOS.IsChecked = exigirLoginUsuarioSMARTPOS;
                    this.checkBoxIdentificarAtendenteVendaSMARTPOS.IsChecked = identificarAtendenteVendaSMARTPOS;
                    this.checkBoxHabilitarVendaProdutosSMARTPOS.IsChecked = habilitarVendaProdutosSMARTPOS;
                    this.checkBoxHabilitarVendaAbastecimentosSMARTPOS.IsChecked = habilitarVendaAbastecimentosSMARTPOS;
                    this.checkBoxHabilitarHabilitarVendaCustoMenorSMARTPOS.IsChecked = habilitarHabilitarVendaCustoMenorSMARTPOS;
                    this.checkBoxHabilitarPagamentoDinheiroSMARTPOS.IsChecked = habilitarPagamentoDinheiroSMARTPOS;
                    this.checkBoxHabilitarPagamentoVoucherSMARTPOS.IsChecked = habilitarPagamentoVoucherSMARTPOS;
                    this.checkBoxHabilitarPagamentoAPrazoSMARTPOS.IsChecked = habilitarPagamentoAPrazoSMARTPOS;
                    this.checkBoxHabilitarPagamentoQRBeltaroSMARTPOS.IsChecked = habilitarPagamentoQRBeltaroSMARTPOS;

                    this.textPortaComunicacaoSMARTPOS.Text = portaComunicacaoSMARTPOS.ToString();
                    this.textBoxCodigoAtivacaoSmartPOSStone.Text = codigoAtivacaoSmartPOSStone.ToString();

					// Like D-TEF, only gridDiversosSMARTPOS follows the checkbox.
					// groupBoxBancoDadosSMARTPOS is not switched.
					habilitarDesabilitarConfiguracaoSMARTPOS(this.checkBoxHabilitarSMARTPOS.IsChecked.GetValueOrDefault());
				}
                catch (Exception ex)
                {
                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao obter configuracoes dos terminais Smart POS: " + Util.GetExceptionDetails(ex, false));
                    MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao obter as configurações dos terminais Smart POS (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                #endregion
            }
        }

        /// <summary>
        /// Copies slider moves into the text box as whole numbers, because IsSnapToTickEnabled with
        /// tick frequency 1 keeps Value integral. The null checks keep the handler harmless if it
        /// runs while InitializeComponent is still creating the controls.
        /// </summary>
        private void sliderIntervalo_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (textIntervalo != null && sliderIntervalo != null)
                textIntervalo.Text = sliderIntervalo.Value.ToString();
        }

        /// <summary>
        /// Remembers the value at the start of editing, so atualizarSliderIntervalo can put it back
        /// if the user leaves non-numeric text. TryParse sets intervalo to 0 when it fails, so text
        /// such as "abc" stores 0, not 1.
        /// </summary>
        private void textIntervalo_GotFocus(object sender, RoutedEventArgs e)
        {
            int intervalo = 1;
            int.TryParse(textIntervalo.Text, out intervalo);
            ultimoIntervalo = intervalo;
        }

        /// <summary>
        /// The typed interval is parsed and clamped only when focus leaves the box, not on each
        /// keystroke.
        /// </summary>
        private void textIntervalo_LostFocus(object sender, RoutedEventArgs e)
        {
            atualizarSliderIntervalo();
        }

        /// <summary>
        /// Checks server, database, user and password in that order and shows only the first
        /// missing one. On success it writes the layout the constructor parses into
        /// conexaoRenlaZa. Both the test button and the OK handler use the result.
        /// </summary>
        private bool montarConexaoRenlaZa()
        {
            string msgErro = null;
            if (Util.IsNullOrEmpty(textBoxServidor.Text))
                msgErro = "(CF) O nome do servidor deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxBanco.Text))
                msgErro = "(CF) O banco de dados deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxUsuarioServidor.Text))
                msgErro = "(CF) O usuário deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxSenhaServidor.Password))
                msgErro = "(CF) A senha deve ser preenchida.";
            // Returning false tells the caller that a message was already shown, so the caller
            // only returns.
            if (msgErro != null)
            {
                MessageBox.Show(msgErro);
                return false;
            }
            else
            {
                // The port is optional. Server "srv", empty port, database "cf" and user "u" give
                // "srv;cf;u", while port 3051 gives "srv:3051;cf;u".
                string dadosConexao = textBoxServidor.Text;
                if (!Util.IsNullOrEmpty(textBoxPortaServidor.Text))
                    dadosConexao += ":" + textBoxPortaServidor.Text;
                dadosConexao += ";" + textBoxBanco.Text + ";" + textBoxUsuarioServidor.Text;
                // A newly created connection takes the database text as its Apelido. An existing
                // one keeps its Apelido and gets only new connection data and password.
                if (conexaoRenlaZa == null)
                {
                    conexaoRenlaZa = new ConexaoBancoDados();
                    conexaoRenlaZa.Apelido = textBoxBanco.Text;
                }
                conexaoRenlaZa.DadosConexao = dadosConexao;
                conexaoRenlaZa.Senha = textBoxSenhaServidor.Password;
                return true;
            }
        }

        /// <summary>
        /// Uses the same checks and string layout as the till builder, but returns a fresh object
        /// each time, with no Apelido, or null after showing the first error. Only the test button
        /// uses it. The OK handler validates and saves the raw fields itself.
        /// </summary>
        private ConexaoBancoDados montarConexaoPayGoWiFi()
        {
            string msgErro = null;
            if (Util.IsNullOrEmpty(textBoxServidorBDPG.Text))
                msgErro = "(PG) O nome do servidor deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxBancoBDPG.Text))
                msgErro = "(PG) O banco de dados deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxUsuarioServidorBDPG.Text))
                msgErro = "(PG) O usuário deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxSenhaServidorBDPG.Password))
                msgErro = "(PG) A senha deve ser preenchida.";
            if (msgErro != null)
            {
                MessageBox.Show(msgErro);
                return null;
            }
            else
            {
                // The port is appended only when present. For example, server "pg", port 5432,
                // database "pay" and user "u" produce "pg:5432;pay;u".
                string dadosConexao = textBoxServidorBDPG.Text;
                if (!Util.IsNullOrEmpty(textBoxPortaServidorBDPG.Text))
                    dadosConexao += ":" + textBoxPortaServidorBDPG.Text;
                dadosConexao += ";" + textBoxBancoBDPG.Text + ";" + textBoxUsuarioServidorBDPG.Text;
                ConexaoBancoDados conexaoPayGoWiFi = new ConexaoBancoDados();
                conexaoPayGoWiFi.DadosConexao = dadosConexao;
                conexaoPayGoWiFi.Senha = textBoxSenhaServidorBDPG.Password;
                return conexaoPayGoWiFi;
            }
        }

        /// <summary>
        /// Builds the SiTef test connection the same way. A null return means a message box has
        /// already told the user which field is missing.
        /// </summary>
        private ConexaoBancoDados montarConexaoSiTefWiFi()
        {
            string msgErro = null;
            if (Util.IsNullOrEmpty(textBoxServidorBDSiTefWiFi.Text))
                msgErro = "(ST) O nome do servidor deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxBancoBDSiTefWiFi.Text))
                msgErro = "(ST) O banco de dados deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxUsuarioServidorBDSiTefWiFi.Text))
                msgErro = "(ST) O usuário deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxSenhaServidorBDSiTefWiFi.Password))
                msgErro = "(ST) A senha deve ser preenchida.";
            if (msgErro != null)
            {
                MessageBox.Show(msgErro);
                return null;
            }
            else
            {
                // Gives the same server[:port];database;user layout as the other builders, so
                // TesteConexoes can read every connection alike.
                string dadosConexao = textBoxServidorBDSiTefWiFi.Text;
                if (!Util.IsNullOrEmpty(textBoxPortaServidorBDSiTefWiFi.Text))
                    dadosConexao += ":" + textBoxPortaServidorBDSiTefWiFi.Text;
                dadosConexao += ";" + textBoxBancoBDSiTefWiFi.Text + ";" + textBoxUsuarioServidorBDSiTefWiFi.Text;
                ConexaoBancoDados conexaoPayGoWiFi = new ConexaoBancoDados();
                conexaoPayGoWiFi.DadosConexao = dadosConexao;
                conexaoPayGoWiFi.Senha = textBoxSenhaServidorBDSiTefWiFi.Password;
                return conexaoPayGoWiFi;
            }
        }

        /// <summary>
        /// Builds the Auttar test connection. The first empty field, in the order server, database,
        /// user, password, stops it with a message and a null result.
        /// </summary>
        private ConexaoBancoDados montarConexaoPOSAuttar()
        {
            string msgErro = null;
            if (Util.IsNullOrEmpty(textBoxServidorBDPOSAuttar.Text))
                msgErro = "(A) O nome do servidor deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxBancoBDPOSAuttar.Text))
                msgErro = "(A) O banco de dados deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxUsuarioServidorBDPOSAuttar.Text))
                msgErro = "(A) O usuário deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxSenhaServidorBDPOSAuttar.Password))
                msgErro = "(A) A senha deve ser preenchida.";
            if (msgErro != null)
            {
                MessageBox.Show(msgErro);
                return null;
            }
            else
            {
                // An empty port box yields "server;database;user" with no colon, for example
                // "srv;auttar;u".
                string dadosConexao = textBoxServidorBDPOSAuttar.Text;
                if (!Util.IsNullOrEmpty(textBoxPortaServidorBDPOSAuttar.Text))
                    dadosConexao += ":" + textBoxPortaServidorBDPOSAuttar.Text;
                dadosConexao += ";" + textBoxBancoBDPOSAuttar.Text + ";" + textBoxUsuarioServidorBDPOSAuttar.Text;
                ConexaoBancoDados conexaoPOSAuttar = new ConexaoBancoDados();
                conexaoPOSAuttar.DadosConexao = dadosConexao;
                conexaoPOSAuttar.Senha = textBoxSenhaServidorBDPOSAuttar.Password;
                return conexaoPOSAuttar;
            }
        }

        /// <summary>
        /// Builds the D-TEF test connection from its own four boxes. The OK handler does not use
        /// this object.
        /// </summary>
        private ConexaoBancoDados montarConexaoPOSDTEF()
        {
            string msgErro = null;
            if (Util.IsNullOrEmpty(textBoxServidorBDPOSDTEF.Text))
                msgErro = "(A) O nome do servidor deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxBancoBDPOSDTEF.Text))
                msgErro = "(A) O banco de dados deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxUsuarioServidorBDPOSDTEF.Text))
                msgErro = "(A) O usuário deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxSenhaServidorBDPOSDTEF.Password))
                msgErro = "(A) A senha deve ser preenchida.";
            if (msgErro != null)
            {
                MessageBox.Show(msgErro);
                return null;
            }
            else
            {
                // Same layout as the other builders. The password travels in Senha, outside
                // DadosConexao.
                string dadosConexao = textBoxServidorBDPOSDTEF.Text;
                if (!Util.IsNullOrEmpty(textBoxPortaServidorBDPOSDTEF.Text))
                    dadosConexao += ":" + textBoxPortaServidorBDPOSDTEF.Text;
                dadosConexao += ";" + textBoxBancoBDPOSDTEF.Text + ";" + textBoxUsuarioServidorBDPOSDTEF.Text;
                ConexaoBancoDados conexaoPayGoWiFi = new ConexaoBancoDados();
                conexaoPayGoWiFi.DadosConexao = dadosConexao;
                conexaoPayGoWiFi.Senha = textBoxSenhaServidorBDPOSDTEF.Password;
                return conexaoPayGoWiFi;
            }
        }

        /// <summary>
        /// Builds the Smart POS test connection. It returns null after a message if the server,
        /// database, user or password is empty.
        /// </summary>
        private ConexaoBancoDados montarConexaoSmartPOS()
        {
            string msgErro = null;
            if (Util.IsNullOrEmpty(textBoxServidorBDSMARTPOS.Text))
                msgErro = "(A) O nome do servidor deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxBancoBDSMARTPOS.Text))
                msgErro = "(A) O banco de dados deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxUsuarioServidorBDSMARTPOS.Text))
                msgErro = "(A) O usuário deve ser preenchido.";
            else if (Util.IsNullOrEmpty(textBoxSenhaServidorBDSMARTPOS.Password))
                msgErro = "(A) A senha deve ser preenchida.";
            if (msgErro != null)
            {
                MessageBox.Show(msgErro);
                return null;
            }
            else
            {
                // For example, server "sp", port 3050, database "smart" and user "u" produce
                // "sp:3050;smart;u".
                string dadosConexao = textBoxServidorBDSMARTPOS.Text;
                if (!Util.IsNullOrEmpty(textBoxPortaServidorBDSMARTPOS.Text))
                    dadosConexao += ":" + textBoxPortaServidorBDSMARTPOS.Text;
                dadosConexao += ";" + textBoxBancoBDSMARTPOS.Text + ";" + textBoxUsuarioServidorBDSMARTPOS.Text;
                ConexaoBancoDados conexaoSmartPOS = new ConexaoBancoDados();
                conexaoSmartPOS.DadosConexao = dadosConexao;
                conexaoSmartPOS.Senha = textBoxSenhaServidorBDSMARTPOS.Password;
                return conexaoSmartPOS;
            }
        }

        /// <summary>
        /// Both radio buttons share this handler, and only Checked is wired. That is enough because
        /// checking one radio in the group is what unchecks the other. The stored mode is what both
        /// the back-office test button and the OK handler read.
        /// </summary>
        private void comunicacaoPostoFacil_Checked(object sender, RoutedEventArgs e)
        {
            // Only the container of the selected mode stays editable. The other keeps its values,
            // which are still saved with conexaoPostoFacil.
            containerConexaoDireta.IsEnabled = radioConexaoDireta.IsChecked.GetValueOrDefault();
            groupInternet.IsEnabled = radioInternet.IsChecked.GetValueOrDefault();
            conexaoPostoFacil.ModoComunicacao = radioConexaoDireta.IsChecked.GetValueOrDefault() ? ModoComunicacaoPostoFacil.ConexaoDireta : ModoComunicacaoPostoFacil.URL;
        }

        /// <summary>
        /// Tests only what is typed now. montarConexaoRenlaZa also updates conexaoRenlaZa, so
        /// a successful test leaves the same data ready for saving.
        /// </summary>
        private void buttonTestarRenlaZa_Click(object sender, RoutedEventArgs e)
        {
            // Montar conexão de acordo com as informações preenchidas
            if (!montarConexaoRenlaZa())
                return;

            // TesteConexoes takes a list of database connections and a back-office connection;
            // here only the list is given. The active window becomes Owner so the modal dialog
            // stays in front of it.
            TesteConexoes wind = new TesteConexoes(new List<ConexaoBancoDados> { conexaoRenlaZa }, null);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        /// <summary>
        /// Tests every bound row at once. Rows are not checked for completeness here, only for a
        /// source with rows and for distinct aliases.
        /// </summary>
        private void buttonTestarReplicador_Click(object sender, RoutedEventArgs e)
        {
            // Stops with a warning when Util.IsNullOrEmpty judges the grid's source empty, for
            // example when no rows were ever entered.
            if (Util.IsNullOrEmpty(dataGridConexoesReplicador.ItemsSource))
            {
                MessageBox.Show("Preencha os dados da(s) conexão(ões)", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // validarApelidosConexoesReplicador shows its own warning, so a false result just ends
            // the click.
            if (!validarApelidosConexoesReplicador())
                return;
            
            // Passes listaConexoesReplicador, the same instance bound to the grid, so rows just
            // edited are included.
            TesteConexoes wind = new TesteConexoes(listaConexoesReplicador, null);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        /// <summary>
        /// Reads conexaoPostoFacil, which holds what the bound boxes pushed on losing focus, rather
        /// than reading the text boxes.
        /// </summary>
        private void buttonTestarRetaguarda_Click(object sender, RoutedEventArgs e)
        {
            // Only the field of the active mode is required: Servidor for a direct connection, Url
            // for the internet mode.
            if ((conexaoPostoFacil.ModoComunicacao == ModoComunicacaoPostoFacil.ConexaoDireta &&
                Util.IsNullOrTrimEmpty(conexaoPostoFacil.Servidor)) ||
                ((conexaoPostoFacil.ModoComunicacao == ModoComunicacaoPostoFacil.URL) && Util.IsNullOrTrimEmpty(conexaoPostoFacil.Url)))
            {
                MessageBox.Show("Preencha os dados da conexão", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Gives no database list, only the back-office connection, so the dialog tests that
            // single target.
            TesteConexoes wind = new TesteConexoes(null, conexaoPostoFacil);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        private void buttonTestarBancoDadosPayGoWiFi_Click(object sender, RoutedEventArgs e)
        {
            // Montar conexão de acordo com as informações preenchidas
            ConexaoBancoDados conexaoPayGoWiFi = montarConexaoPayGoWiFi();
            // A null result means montarConexaoPayGoWiFi already showed the first missing field,
            // so no dialog opens.
            if (conexaoPayGoWiFi == null)
                return;

            TesteConexoes wind = new TesteConexoes(new List<ConexaoBancoDados> { conexaoPayGoWiFi }, null);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        private void buttonTestarBancoDadosSiTefWiFi_Click(object sender, RoutedEventArgs e)
        {
            // Montar conexão de acordo com as informações preenchidas
            ConexaoBancoDados conexaoSiTefWiFi = montarConexaoSiTefWiFi();
            // Same as for Pay&Go: a null result means the message was already shown.
            if (conexaoSiTefWiFi == null)
                return;

            TesteConexoes wind = new TesteConexoes(new List<ConexaoBancoDados> { conexaoSiTefWiFi }, null);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        private void buttonTestarBancoDadosPOSAuttar_Click(object sender, RoutedEventArgs e)
        {
            // Montar conexão de acordo com as informações preenchidas
            ConexaoBancoDados conexaoPOSAuttar = montarConexaoPOSAuttar();
            // No dialog opens unless all four required Auttar fields are filled.
            if (conexaoPOSAuttar == null)
                return;

            TesteConexoes wind = new TesteConexoes(new List<ConexaoBancoDados> { conexaoPOSAuttar }, null);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        private void buttonTestarBancoDadosPOSDTEF_Click(object sender, RoutedEventArgs e)
        {
            // Montar conexão de acordo com as informações preenchidas
            ConexaoBancoDados conexaoPOSDTEF = montarConexaoPOSDTEF();
            // A null result from the builder ends the click after its message.
            if (conexaoPOSDTEF == null)
                return;

            TesteConexoes wind = new TesteConexoes(new List<ConexaoBancoDados> { conexaoPOSDTEF }, null);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        private void buttonTestarBancoDadosSMARTPOS_Click(object sender, RoutedEventArgs e)
        {
            // Montar conexão de acordo com as informações preenchidas
            ConexaoBancoDados conexaoSmartPOS = montarConexaoSmartPOS();
            // A null result from the builder ends the click after its message.
            if (conexaoSmartPOS == null)
                return;

            TesteConexoes wind = new TesteConexoes(new List<ConexaoBancoDados> { conexaoSmartPOS }, null);
            wind.Owner = UIFunctions.ObterJanelaAtiva();
            wind.ShowDialog();
        }

        /// <summary>
        /// Parses textIntervalo and clamps it to the slider's Minimum and Maximum (1 and 60 in the
        /// XAML). It then stores the value, moves the slider and rewrites the box. For example, "0"
        /// becomes 1, "75" becomes 60, and "x" falls back to ultimoIntervalo unchanged.
        /// </summary>
        private void atualizarSliderIntervalo()
        {
            int intervalo = ultimoIntervalo;
            // TryParse overwrites intervalo whether or not it succeeds, so the fallback has to
            // come from ultimoIntervalo in the else branch.
            if (int.TryParse(textIntervalo.Text, out intervalo))
            {
                // The casts are exact because the slider limits are whole numbers.
                if (intervalo < sliderIntervalo.Minimum)
                    intervalo = (int)sliderIntervalo.Minimum;
                else if (intervalo > sliderIntervalo.Maximum)
                    intervalo = (int)sliderIntervalo.Maximum;
                ultimoIntervalo = intervalo;
                // Moving the slider raises sliderIntervalo_ValueChanged when the value changes,
                // and that writes the same number into the box. The next line rewrites it anyway
                // for the case where the slider did not move.
                sliderIntervalo.Value = intervalo;
                textIntervalo.Text = ultimoIntervalo.ToString();
            }
            else
            {
                // Unparsable text is replaced without clamping, so a stored 0 shows as "0".
                textIntervalo.Text = ultimoIntervalo.ToString();
            }
        }

        /// <summary>
        /// Wired to both Checked and Unchecked. It keeps groupProxy editable only while the box is
        /// ticked and copies the flag into conexaoPostoFacil, because UtilizaProxy has no binding.
        /// </summary>
        private void checkUtilizarProxy_Checked(object sender, RoutedEventArgs e)
        {
            groupProxy.IsEnabled = checkUtilizarProxy.IsChecked.GetValueOrDefault();
            conexaoPostoFacil.UtilizaProxy = checkUtilizarProxy.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Walks the grid's bound rows and rejects the first alias that repeats after lower-casing
        /// and trimming. For example, "PDV 1" and " pdv 1 " collide, but "PDV1" and "PDV 1" do not,
        /// because Trim removes only outer spaces. It shows its own warning and returns false.
        /// </summary>
        private bool validarApelidosConexoesReplicador()
        {
            #region Validar se algum apelido está se repetindo (ignorando case e espaços)
            List<string> apelidos = new List<string>();
            // Iterates the grid's ItemsSource, which is the list assigned in the constructor,
            // including rows the user added.
            foreach (ConexaoBancoDados conexao in dataGridConexoesReplicador.ItemsSource)
            {
                // Rows without an alias are skipped here. The OK handler reports incomplete rows
                // separately.
                if (conexao == null || conexao.Apelido == null)
                {
                    continue;
                }
                // The normalized form is what gets compared and stored. The original alias text is
                // never changed.
                if (apelidos.Contains(conexao.Apelido.ToLower().Trim()))
                {
                    MessageBox.Show("Os apelidos dos bancos de dados configurados na aba 'Replicador' não podem se repetir.\r\nUtilize apelidos diferentes, por exemplo 'Cobertura 1' ou 'PDV 2'.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                apelidos.Add(conexao.Apelido.ToLower().Trim());
            }
            #endregion
            return true;
        }

        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            // Answering No leaves the window open with every edit intact.
            if (MessageBox.Show("Deseja realmente cancelar as alterações?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                this.Close();
        }

        /// <summary>
        /// Runs in three stages. It collects errors and questions for each enabled section, asks
        /// the questions, and only when nothing blocks writes every section in one try block. All
        /// errors appear together in one dialog. The exception is the replicator alias check, which
        /// warns and ends the handler immediately.
        /// </summary>
        private void barraBotoesOKCancelar_eventoOKClick()
        {
            barraBotoesOKCancelar.ButtonOKSetFocus(); // Isto irá forçar a atualização dos campos editados, e portanto, as propriedades do objeto também serão atualizadas neste momento
            UIFunctions.ForcarAtualizacaoTela(this);  // Apenas por desencargo de consciência.

            // listaErros holds problems that block saving. listaPerguntas holds yes/no
            // confirmations, and only a change of the D-TEF series adds one.
            List<string> listaErros = new List<string>();
            List<string> listaPerguntas = new List<string>();

            // Checks tab state instead of the configurando flags. They agree because the
            // constructor enabled the tabs from those flags.
            if (tabRenlaZa.IsEnabled)
            {
                if (possuiExecutavelPDV)
                {
                    // An empty box is reported before parsing, and non-numeric text and zero are
                    // reported too. For example, "0" adds the message and "2" passes.
                    int numeroPDV;
                    if (Util.IsNullOrTrimEmpty(textCFNumeroPDV.Text) || !int.TryParse(textCFNumeroPDV.Text, out numeroPDV) || numeroPDV == 0)
                        listaErros.Add("(CF) Número do PDV deve ser maior que 0 (zero).");
                }
                if (possuiExecutavelPDA)
                {
                    int numeroPDA;
                    if (Util.IsNullOrTrimEmpty(textCFNumeroPDA.Text) || !int.TryParse(textCFNumeroPDA.Text, out numeroPDA) || numeroPDA == 0)
                        listaErros.Add("(CF) Número do PDA deve ser maior que 0 (zero).");
                }

                // The order of checks matches montarConexaoRenlaZa, but errors go into the
                // list. The builder is called only on the branch where every field is filled, so
                // it shows no message box of its own.
                if (Util.IsNullOrEmpty(textBoxServidor.Text))
                    listaErros.Add("(CF) O nome do servidor deve ser preenchido.");
                else if (Util.IsNullOrEmpty(textBoxBanco.Text))
                    listaErros.Add("(CF) O banco de dados deve ser preenchido.");
                else if (Util.IsNullOrEmpty(textBoxUsuarioServidor.Text))
                    listaErros.Add("(CF) O usuário deve ser preenchido.");
                else if (Util.IsNullOrEmpty(textBoxSenhaServidor.Password))
                    listaErros.Add("(CF) A senha deve ser preenchida.");
                else
                {
                    // Refreshes conexaoRenlaZa from the boxes, so the save call below writes
                    // what is on screen.
                    montarConexaoRenlaZa();
                }
            }
            if (tabReplicador.IsEnabled)
            {
                // Drops rows the user left blank before validating. A row stays if it has an
                // alias, connection data or a password. For example, a row with all three empty is
                // removed, while a row with only a password stays and then fails the completeness
                // check.
                listaConexoesReplicador = (listaConexoesReplicador ?? new List<ConexaoBancoDados>()).Where(c => !(Util.IsNullOrTrimEmpty(c.Apelido) && Util.IsNullOrTrimEmpty(c.DadosConexao)) || !Util.IsNullOrTrimEmpty(c.Senha)).ToList();
                dataGridConexoesReplicador.ItemsSource = listaConexoesReplicador;
                // Any remaining row that lacks an alias, connection data or a password adds one
                // error for the whole grid.
                if (listaConexoesReplicador.Exists(c => (Util.IsNullOrTrimEmpty(c.Apelido) || Util.IsNullOrTrimEmpty(c.DadosConexao) || Util.IsNullOrTrimEmpty(c.Senha))))
                    listaErros.Add("(R) Conexões com o Banco de Dados de Origem devem ser preenchidas por completo.");
                // A duplicate alias ends the whole OK handler after its own warning, before any
                // other collected error is shown.
                if (!validarApelidosConexoesReplicador())
                    return;
            }

            #region Validação campos POSWiFi
            // The terminal checks depend only on each section's enable checkbox. A checkbox whose
            // tab was never loaded keeps its unticked XAML default, so its fields are skipped.
            if (this.checkBoxHabilitarPG.IsChecked.GetValueOrDefault())
            {
                if (Util.IsNullOrTrimEmpty(this.textBoxServidorBDPG.Text))
                {
                    listaErros.Add("(PG) Servidor de Banco de Dados do Pay&Go WiFi não pode estar em branco.");
                }
                // The port must not be blank here, but its value is not range-checked. The save
                // call converts it with Util.ToInt32.
                if (Util.IsNullOrTrimEmpty(this.textBoxPortaServidorBDPG.Text))
                {
                    listaErros.Add("(PG) Porta do servidor de Banco de Dados do Pay&Go WiFi não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxBancoBDPG.Text))
                {
                    listaErros.Add("(PG) Banco de Dados do Pay&Go WiFi não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxUsuarioServidorBDPG.Text))
                {
                    listaErros.Add("(PG) Usuário do Banco de Dados do Pay&Go WiFi não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxSenhaServidorBDPG.Password))
                {
                    listaErros.Add("(PG) Senha do usuário do Banco de Dados do Pay&Go WiFi não pode estar em branco.");
                }
                // The Pay&Go limits are PDV 1 to 19, 1 to 50 terminals, first port 1 to 999999,
                // terminal wait 1 to 300 s and print wait 1 to 999 s. For example, PDV 20 adds an
                // error and 19 passes.
                if (Util.ToInt32(this.textNumeroPDVPG.Text) <= 0 || Util.ToInt32(this.textNumeroPDVPG.Text) > 19)
                {
                    listaErros.Add("(PG) Número do PDV do Pay&Go WiFi informado é inválido.");
                }
                if (Util.ToInt32(this.textNumeroTerminaisPG.Text) <= 0 || Util.ToInt32(this.textNumeroTerminaisPG.Text) > 50)
                {
                    listaErros.Add("(PG) Número de terminais Pay&Go WiFi informado é inválido.");
                }
                if (Util.ToInt32(this.textPortaPrimeiroTerminalPG.Text) <= 0 || Util.ToInt32(this.textPortaPrimeiroTerminalPG.Text) > 999999)
                {
                    listaErros.Add("(PG) Porta do primeiro terminal Pay&Go WiFi informada é inválida.");
                }
                if (Util.ToInt32(this.textSegundosEsperaTerminalPG.Text) <= 0 || Util.ToInt32(this.textSegundosEsperaTerminalPG.Text) > 300)
                {
                    listaErros.Add("(PG) Tempo de espera dos terminais Pay&Go WiFi informado é inválido.");
                }
                if (Util.ToInt32(this.textSegundosEsperaImpressaoPG.Text) <= 0 || Util.ToInt32(this.textSegundosEsperaImpressaoPG.Text) > 999)
                {
                    listaErros.Add("(PG) Tempo de espera pela impressão dos cupons referentes às vendas realizadas nos terminais Pay&Go WiFi informado é inválido.");
                }
            }
            if (this.checkBoxHabilitarSiTefWiFi.IsChecked.GetValueOrDefault())
            {
                if (Util.IsNullOrTrimEmpty(this.textBoxServidorBDSiTefWiFi.Text))
                {
                    listaErros.Add("(ST) Servidor de Banco de Dados do SiTef WiFi não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxPortaServidorBDSiTefWiFi.Text))
                {
                    listaErros.Add("(ST) Porta do servidor de Banco de Dados do SiTef WiFi não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxBancoBDSiTefWiFi.Text))
                {
                    listaErros.Add("(ST) Banco de Dados do SiTef WiFi não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxUsuarioServidorBDSiTefWiFi.Text))
                {
                    listaErros.Add("(ST) Usuário do Banco de Dados do SiTef WiFi não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxSenhaServidorBDSiTefWiFi.Password))
                {
                    listaErros.Add("(ST) Senha do usuário do Banco de Dados do SiTef WiFi não pode estar em branco.");
                }
                // The SiTef limits are PDV 1 to 19, POS Web Server port 1 to 999999, terminal wait
                // 1 to 300 s and print wait 1 to 999 s.
                if (Util.ToInt32(this.textNumeroPDVSiTefWiFi.Text) <= 0 || Util.ToInt32(this.textNumeroPDVSiTefWiFi.Text) > 19)
                {
                    listaErros.Add("(ST) Número do PDV do SiTef WiFi informado é inválido.");
                }
                if (Util.ToInt32(this.textPortaComunicacaoPOSWebServerSiTefWiFi.Text) <= 0 || Util.ToInt32(this.textPortaComunicacaoPOSWebServerSiTefWiFi.Text) > 999999)
                {
                    listaErros.Add("(ST) Porta do primeiro terminal SiTef WiFi informada é inválida.");
                }
                if (Util.ToInt32(this.textSegundosEsperaTerminalSiTefWiFi.Text) <= 0 || Util.ToInt32(this.textSegundosEsperaTerminalSiTefWiFi.Text) > 300)
                {
                    listaErros.Add("(ST) Tempo de espera dos terminais SiTef WiFi informado é inválido.");
                }
                if (Util.ToInt32(this.textSegundosEsperaImpressaoSiTefWiFi.Text) <= 0 || Util.ToInt32(this.textSegundosEsperaImpressaoSiTefWiFi.Text) > 999)
                {
                    listaErros.Add("(ST) Tempo de espera pela impressão dos cupons referentes às vendas realizadas nos terminais SiTef WiFi informado é inválido.");
                }
            }
            if (this.checkBoxHabilitarPOSAuttar.IsChecked.GetValueOrDefault())
            {
                if (Util.IsNullOrTrimEmpty(this.textBoxServidorBDPOSAuttar.Text))
                {
                    listaErros.Add("(A) Servidor de Banco de Dados do POS Auttar não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxPortaServidorBDPOSAuttar.Text))
                {
                    listaErros.Add("(A) Porta do servidor de Banco de Dados do POS Auttar não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxBancoBDPOSAuttar.Text))
                {
                    listaErros.Add("(A) Banco de Dados do POS Auttar não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxUsuarioServidorBDPOSAuttar.Text))
                {
                    listaErros.Add("(A) Usuário do Banco de Dados do POS Auttar não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxSenhaServidorBDPOSAuttar.Password))
                {
                    listaErros.Add("(A) Senha do usuário do Banco de Dados do POS Auttar não pode estar em branco.");
                }
                // Auttar requires a PDV of 1 to 19, three non-blank codes, AC and CTF Client ports
                // of 1 to 999999, and a print wait of 1 to 999 s.
                if (Util.ToInt32(this.textNumeroPDVPOSAuttar.Text) <= 0 || Util.ToInt32(this.textNumeroPDVPOSAuttar.Text) > 19)
                {
                    listaErros.Add("(A) Número do PDV para finalização da pré-conta do POS Auttar informado é inválido.");
                }
                if (Util.IsNullOrTrimEmpty(this.textCodigoEmpresaPOSAuttar.Text))
                {
                    listaErros.Add("(A) Código empresa POS Auttar informado é inválido.");
                }
                if (Util.IsNullOrTrimEmpty(this.textCodigoLojaPOSAuttar.Text))
                {
                    listaErros.Add("(A) Código loja POS Auttar informado é inválido.");
                }
                if (Util.IsNullOrTrimEmpty(this.textCodigoPDVPOSAuttar.Text))
                {
                    listaErros.Add("(A) Código PDV Auttar informado é inválido.");
                }
                if (Util.ToInt32(this.textPortaComunicacaoAC.Text) <= 0 || Util.ToInt32(this.textPortaComunicacaoAC.Text) > 999999)
                {
                    listaErros.Add("(A) Porta de comunicação AC informada é inválida.");
                }
                if (Util.ToInt32(this.textPortaComunicacaoCTFClient.Text) <= 0 || Util.ToInt32(this.textPortaComunicacaoCTFClient.Text) > 999999)
                {
                    listaErros.Add("(A) Porta de comunicação CTF Client informada é inválida.");
                }
                if (Util.ToInt32(this.textSegundosEsperaImpressaoPOSAuttar.Text) <= 0 || Util.ToInt32(this.textSegundosEsperaImpressaoPOSAuttar.Text) > 999)
                {
                    listaErros.Add("(A) Tempo de espera pela impressão dos cupons referentes às vendas realizadas nos terminais POS Auttar informado é inválido.");
                }
            }
            if (this.checkBoxHabilitarPOSDTEF.IsChecked.GetValueOrDefault())
            {
                #region POS D-TEF
                if (Util.IsNullOrTrimEmpty(this.textBoxServidorBDPOSDTEF.Text))
                {
                    listaErros.Add("(D) Servidor de Banco de Dados do POS D-TEF não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxPortaServidorBDPOSDTEF.Text))
                {
                    listaErros.Add("(D) Porta do servidor de Banco de Dados do POS D-TEF não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxBancoBDPOSDTEF.Text))
                {
                    listaErros.Add("(D) Banco de Dados do POS D-TEF não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxUsuarioServidorBDPOSDTEF.Text))
                {
                    listaErros.Add("(D) Usuário do Banco de Dados do POS D-TEF não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxSenhaServidorBDPOSDTEF.Password))
                {
                    listaErros.Add("(D) Senha do usuário do Banco de Dados do POS D-TEF não pode estar em branco.");
                }
                // D-TEF allows a PDV of 1 to 19 and a print wait of 1 to 999 s. The series and
                // next-number boxes have no range check.
                if (Util.ToInt32(this.textNumeroPDVPOSDTEF.Text) <= 0 || Util.ToInt32(this.textNumeroPDVPOSDTEF.Text) > 19)
                {
                    listaErros.Add("(D) Número do PDV do POS D-TEF informado é inválido.");
                }
                if (Util.ToInt32(this.textSegundosEsperaImpressaoPOSDTEF.Text) <= 0 || Util.ToInt32(this.textSegundosEsperaImpressaoPOSDTEF.Text) > 999)
                {
                    listaErros.Add("(D) Tempo de espera pela impressão dos cupons referentes às vendas realizadas nos terminais POS D-TEF informado é inválido.");
                }
                // Reads the saved NFC-e series from cfwin.ini in a Config folder beside the
                // executable's folder, bypassing Configuracao. A differing series does not block
                // saving but adds a confirmation question. For example, an ini series of 1 and a
                // typed 2 produce the question about changing from 1 to 2.
                AMS.Profile.Ini confIni = new AMS.Profile.Ini(System.IO.Path.Combine(Util.PastaExecutavel, @"..\Config\" + "cfwin.ini"));
                int serieNFCEIni = Util.ToInt32(confIni.GetValue("POSDTEF", "SerieNFCE", ""));
                int serieNFCEForm = Util.ToInt32(this.textBoxSerieNFCEPOSDTEF.Text);
                if (serieNFCEIni != serieNFCEForm)
                {
                    listaPerguntas.Add(string.Format("Série da NFC-e será alterada de {0} para {1}.\n\nCertifique-se que o número da próxima NFC-e está correto.\n\nConfirmar alteração?", serieNFCEIni, serieNFCEForm));
                }
                #endregion
            }
            #endregion
            if (this.checkBoxHabilitarSMARTPOS.IsChecked.GetValueOrDefault())
            {
                #region SMART POS
                // The Smart POS connection fields are checked one by one, so several blanks give
                // several messages.
                if (Util.IsNullOrTrimEmpty(this.textBoxServidorBDSMARTPOS.Text))
                {
                    listaErros.Add("(SP) Servidor de Banco de Dados do SMART POS não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxPortaServidorBDSMARTPOS.Text))
                {
                    listaErros.Add("(SP) Porta do servidor de Banco de Dados do SMART POS não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxBancoBDSMARTPOS.Text))
                {
                    listaErros.Add("(SP) Banco de Dados do SMART POS não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxUsuarioServidorBDSMARTPOS.Text))
                {
                    listaErros.Add("(SP) Usuário do Banco de Dados do SMART POS não pode estar em branco.");
                }
                if (Util.IsNullOrTrimEmpty(this.textBoxSenhaServidorBDSMARTPOS.Password))
                {
                    listaErros.Add("(SP) Senha do usuário do Banco de Dados do SMART POS não pode estar em branco.");
                }
                // These bounds use >=, so the PDV accepts 1 to 18 and the print wait 1 to 998 s.
                // For example, a PDV of 19 is rejected here.
                if (Util.ToInt32(this.textNumeroPDVSMARTPOS.Text) <= 0 || Util.ToInt32(this.textNumeroPDVSMARTPOS.Text) >= 19)
                {
                    listaErros.Add("(SP) Número do PDV do SMART POS informado é inválido.");
                }
                if (Util.ToInt32(this.textSegundosEsperaImpressaoSMARTPOS.Text) <= 0 || Util.ToInt32(this.textSegundosEsperaImpressaoSMARTPOS.Text) >= 999)
                {
                    listaErros.Add("(SP) O tempo de espera pela impressão dos cupons referente às vendas realizadas nos terminais SMART POS informado é inválido.");
                }
                if (Util.ToInt32(this.textPortaComunicacaoSMARTPOS.Text) <= 0 || Util.ToInt32(this.textPortaComunicacaoSMARTPOS.Text) > 999999)
                {
                    listaErros.Add("(SP) Porta de comunicação AC informada é inválida.");
                }
                #endregion
            }
            // Only the fields of the selected mode are checked, read from conexaoPostoFacil rather
            // than from the boxes.
            if (radioConexaoDireta.IsChecked.GetValueOrDefault())
            {
                if (Util.IsNullOrTrimEmpty(conexaoPostoFacil.Servidor))
                    listaErros.Add("(PF) Servidor de Banco de Dados do " + Util.RetaguardaNome + " não pode estar em branco.");
                if (Util.IsNullOrTrimEmpty(conexaoPostoFacil.Banco))
                    listaErros.Add("(PF) Nome do Banco de Dados do " + Util.RetaguardaNome + " não pode estar em branco.");
            }

            // save turns false if any confirmation is answered No. Every question is still asked
            // after a No.
            bool save = true;

            // The Url comes from the bound conexaoPostoFacil, like the direct-connection fields.
            if (radioInternet.IsChecked.GetValueOrDefault())
            {
                if (Util.IsNullOrTrimEmpty(conexaoPostoFacil.Url))
                    listaErros.Add("(PF) URL não pode ser em branco");
            }

            // The questions are asked even when errors were already collected, before the errors
            // dialog appears.
            if (listaPerguntas.Count > 0)
            {
                foreach (string pergunta in listaPerguntas)
                {
                    if (MessageBox.Show(pergunta, Util.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        save = false;
                    }
                }
            }

            // A declined question on its own ends the handler without any message, leaving the
            // window open.
            if (listaErros.Count > 0 || !save)
            {
                if (listaErros.Count > 0)
                    MessageBox.Show("ATENÇÃO!!! Não foi possível gravar as configurações pelo[s] seguinte[s] motivo[s]:\r\n\r\n" + string.Join("\r\n", listaErros.ToArray()), this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The sections are written one after another inside one try block. If a later write
            // throws, the earlier writes stay done, the error is shown, and the window stays open
            // without Config.ok.
            try
            {
                // Written first, when the back-office tab is enabled.
                if (tabPostoFacil.IsEnabled)
                    Configuracao.GravarConfiguracoesBasicasPostoFacil(conexaoPostoFacil);

                // textIntervalo holds the clamped number left by atualizarSliderIntervalo or the
                // slider. The batch size goes as text and the retry count through int.Parse.
                if (tabReplicador.IsEnabled)
                    Configuracao.GravarConfiguracoesBasicasReplicador(listaConexoesReplicador
                                                                        , int.Parse(textIntervalo.Text)
                                                                        , checkLimparTabelaReplicacao.IsChecked.GetValueOrDefault()
                                                                        , txtQtdRegistrosReplicadosPorVez.Text
                                                                        , int.Parse(txtQtdTentativasLiberacaoReplicador.Text));
                // The PDA number precedes the PDV number, matching the read call, and both are
                // passed as text.
                if (tabRenlaZa.IsEnabled)
                    Configuracao.GravarConfiguracoesBasicasRenlaZa(textCFNumeroPDA.Text
                                                                    , textCFNumeroPDV.Text
                                                                    , conexaoRenlaZa
                                                                    , checkAviso.IsChecked.GetValueOrDefault()
                                                                    , checkErro.IsChecked.GetValueOrDefault()
                                                                    , checkInformacao.IsChecked.GetValueOrDefault()
                                                                    , checkTouchScreen.IsChecked.GetValueOrDefault());
                // A terminal tab is saved whenever it is enabled, whether or not its checkbox is
                // ticked. A switched-off terminal therefore keeps its current field values in the
                // settings.
                if (this.tabPayGoWiFi.IsEnabled)
                {
                    Configuracao.GravarConfiguracoesBasicasPayGoWiFi(this.checkBoxHabilitarPG.IsChecked.GetValueOrDefault(),
                                                                     this.textBoxServidorBDPG.Text,
                                                                     Util.ToInt32(this.textBoxPortaServidorBDPG.Text),
                                                                     this.textBoxBancoBDPG.Text,
                                                                     this.textBoxUsuarioServidorBDPG.Text,
                                                                     this.textBoxSenhaServidorBDPG.Password,
                                                                     Util.ToInt32(this.textNumeroPDVPG.Text),
                                                                     Util.ToInt32(this.textNumeroTerminaisPG.Text),
                                                                     Util.ToInt32(this.textPortaPrimeiroTerminalPG.Text),
                                                                     Util.ToInt32(this.textSegundosEsperaTerminalPG.Text),
                                                                     Util.ToInt32(this.textSegundosEsperaImpressaoPG.Text),
                                                                     this.checkBoxSolicitarCPFPG.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxSolicitarAtendentePG.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxPermitirOperacoesAdmPG.IsChecked.GetValueOrDefault());
                }
                if (this.tabSiTefWiFi.IsEnabled)
                {
                    // The literal false fills the position that the read call returns as
                    // parametroNaoUtilizadoSiTefWiFi.
                    Configuracao.GravarConfiguracoesBasicasSiTefWiFi(this.checkBoxHabilitarSiTefWiFi.IsChecked.GetValueOrDefault(),
                                                                     this.textBoxServidorBDSiTefWiFi.Text,
                                                                     Util.ToInt32(this.textBoxPortaServidorBDSiTefWiFi.Text),
                                                                     this.textBoxBancoBDSiTefWiFi.Text,
                                                                     this.textBoxUsuarioServidorBDSiTefWiFi.Text,
                                                                     this.textBoxSenhaServidorBDSiTefWiFi.Password,
                                                                     Util.ToInt32(this.textNumeroPDVSiTefWiFi.Text),
                                                                     Util.ToInt32(this.textPortaComunicacaoPOSWebServerSiTefWiFi.Text),
                                                                     Util.ToInt32(this.textSegundosEsperaTerminalSiTefWiFi.Text),
                                                                     Util.ToInt32(this.textSegundosEsperaImpressaoSiTefWiFi.Text),
                                                                     this.checkBoxSolicitarCPFSiTefWiFi.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxSolicitarAtendenteSiTefWiFi.IsChecked.GetValueOrDefault(),
                                                                     false,
                                                                     this.checkBoxImprimirDocFiscalPOSSiTefWiFi.IsChecked.GetValueOrDefault());
                }
                if (this.tabPOSAuttar.IsEnabled)
                {
                    // The codes are trimmed, and the PDV code is also uppercased, before saving.
                    // true fills the position read as parametroNaoUtilizadoPOSAuttar.
                    Configuracao.GravarConfiguracoesBasicasPOSAuttar(this.checkBoxHabilitarPOSAuttar.IsChecked.GetValueOrDefault(),
                                                                     this.textBoxServidorBDPOSAuttar.Text,
                                                                     Util.ToInt32(this.textBoxPortaServidorBDPOSAuttar.Text),
                                                                     this.textBoxBancoBDPOSAuttar.Text,
                                                                     this.textBoxUsuarioServidorBDPOSAuttar.Text,
                                                                     this.textBoxSenhaServidorBDPOSAuttar.Password,
                                                                     Util.ToInt32(this.textNumeroPDVPOSAuttar.Text),
                                                                     Util.ToInt32(this.textPortaComunicacaoAC.Text),
                                                                     Util.ToInt32(this.textPortaComunicacaoCTFClient.Text),
                                                                     Util.ToInt32(this.textSegundosEsperaImpressaoPOSAuttar.Text),
                                                                     true,
                                                                     this.textCodigoEmpresaPOSAuttar.Text.Trim(),
                                                                     this.textCodigoLojaPOSAuttar.Text.Trim(),
                                                                     this.textCodigoPDVPOSAuttar.Text.Trim().ToUpper());
                }
                if (this.tabPOSDTEF.IsEnabled)
                {
                    // true fills the position read as parametroNaoUtilizadoPOSDTEF. The series is
                    // saved even if its confirmation was given for a different ini value.
                    Configuracao.GravarConfiguracoesBasicasPOSDTEF(this.checkBoxHabilitarPOSDTEF.IsChecked.GetValueOrDefault(),
                                                                     this.textBoxServidorBDPOSDTEF.Text,
                                                                     Util.ToInt32(this.textBoxPortaServidorBDPOSDTEF.Text),
                                                                     this.textBoxBancoBDPOSDTEF.Text,
                                                                     this.textBoxUsuarioServidorBDPOSDTEF.Text,
                                                                     this.textBoxSenhaServidorBDPOSDTEF.Password,
                                                                     Util.ToInt32(this.textNumeroPDVPOSDTEF.Text),
                                                                     Util.ToInt32(this.textSegundosEsperaImpressaoPOSDTEF.Text),
                                                                     true,
                                                                     this.checkBoxSolicitarAtendentePOSDTEF.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarPagamentoDinheiroPOSDTEF.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarPagamentoVoucherPOSDTEF.IsChecked.GetValueOrDefault(),
                                                                     Util.ToInt32(this.textBoxSerieNFCEPOSDTEF.Text),
                                                                     Util.ToInt32(this.textBoxNumeroProximaNFCEGeradaPOSPOSDTEF.Text),
                                                                     this.checkBoxEmitirDocumentoFiscalModoSincronoPOSDTEF.IsChecked.GetValueOrDefault());
                }
                if (this.tabSmartPOS.IsEnabled)
                {
                    // The argument order mirrors ObterConfiguracoesBasicasSmartPOS, so both calls
                    // change together when a setting is added.
                    Configuracao.GravarConfiguracoesBasicasSmartPOS(this.checkBoxHabilitarSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.textBoxServidorBDSMARTPOS.Text,
                                                                     Util.ToInt32(this.textBoxPortaServidorBDSMARTPOS.Text),
                                                                     this.textBoxBancoBDSMARTPOS.Text,
                                                                     this.textBoxUsuarioServidorBDSMARTPOS.Text,
                                                                     this.textBoxSenhaServidorBDSMARTPOS.Password,
                                                                     Util.ToInt32(this.textNumeroPDVSMARTPOS.Text),
                                                                     Util.ToInt32(this.textSegundosEsperaImpressaoSMARTPOS.Text),
                                                                     this.checkBoxIdentificarAtendenteVendaSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarPagamentoDinheiroSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarPagamentoVoucherSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarPagamentoAPrazoSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarPagamentoQRBeltaroSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarVendaProdutosSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarVendaAbastecimentosSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxHabilitarHabilitarVendaCustoMenorSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     this.checkBoxExigirLoginUsuarioSMARTPOS.IsChecked.GetValueOrDefault(),
                                                                     Util.ToInt32(this.textBoxSerieNFCESMARTPOS.Text),
                                                                     Util.ToInt32(this.textBoxNumeroProximaNFCEGeradaSMARTPOS.Text),
                                                                     Util.ToInt32(this.textPortaComunicacaoSMARTPOS.Text),
                                                                     this.textBoxCodigoAtivacaoSmartPOSStone.Text);
                }
                Sistema.RegistrarEvento("Configuracoes basicas alteradas.");

                MessageBox.Show("Configurações gravadas com sucesso.\r\n\r\nPara que as alterações realizadas surtam efeito, é necessário reiniciar os respectivos aplicativos ou serviços (caso já estejam sendo executados).", this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                // The marker is written to Util.PastaExecutavel only after every enabled section
                // was saved and the success message was acknowledged.
                System.IO.File.WriteAllText(System.IO.Path.Combine(Util.PastaExecutavel, "Config.ok"), "Configuração realizada com sucesso!");
                this.Close();
            }
            catch (Exception ex)
            {
                // A failure here leaves the window open, so the user can correct the input and
                // press OK again.
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, "Erro ao gravar configuracoes basicas: " + Util.GetExceptionDetails(ex, false));
                MessageBox.Show("ATENÇÃO!!! Ocorreu um erro ao gravar as configurações (" + Util.GetExceptionDetails(ex) + ").", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Hands every key press to barraBotoesOKCancelar.TratarTeclaAtalho during the preview
            // (tunnelling) phase, before the focused control receives it.
            this.barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        #region SiTef WiFi
        /// <summary>
        /// Checked and Unchecked both go through habilitarDesabilitarConfiguracaoSiTefWiFi, the
        /// same switch the constructor calls after loading.
        /// </summary>
        private void checkBoxHabilitarSiTefWifi_Checked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoSiTefWiFi(true);
        }

        private void checkBoxHabilitarSiTefWifi_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoSiTefWiFi(false);
        }

        /// <summary>
        /// Switches the SiTef settings grid and the database group together. The enable checkbox
        /// sits outside the grid, so it stays clickable while the rest is greyed out.
        /// </summary>
        private void habilitarDesabilitarConfiguracaoSiTefWiFi(bool habilitar)
        {
            if (habilitar)
            {
                this.gridDiversosSiTefWiFi.IsEnabled = true;
                this.groupBoxBancoDadosSiTefWiFi.IsEnabled = true;
            }
            else
            {
                this.gridDiversosSiTefWiFi.IsEnabled = false;
                this.groupBoxBancoDadosSiTefWiFi.IsEnabled = false;
            }
        }
        #endregion
        #region Pay&Go WiFi
        private void checkBoxHabilitarPG_Checked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoPayGoWiFi(true);
        }

        private void checkBoxHabilitarPG_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoPayGoWiFi(false);
        }

        /// <summary>
        /// Switches the Pay&amp;Go grid and the database group together. The OK handler validates
        /// these fields only while the checkbox is ticked.
        /// </summary>
        private void habilitarDesabilitarConfiguracaoPayGoWiFi(bool habilitar)
        {
            if (habilitar)
            {
                this.gridDiversosPayGoWiFi.IsEnabled = true;
                this.groupBoxBancoDadosPayGoWiFi.IsEnabled = true;
            }
            else
            {
                this.gridDiversosPayGoWiFi.IsEnabled = false;
                this.groupBoxBancoDadosPayGoWiFi.IsEnabled = false;
            }
        }
        #endregion

        #region POS Auttar
        private void checkBoxHabilitarPOSAuttar_Checked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoPOSAuttar(true);
        }

        private void checkBoxHabilitarPOSAuttar_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoPOSAuttar(false);
        }

        /// <summary>
        /// Switches the Auttar grid and the database group together, and with them the database
        /// test button.
        /// </summary>
        private void habilitarDesabilitarConfiguracaoPOSAuttar(bool habilitar)
        {
            if (habilitar)
            {
                this.gridDiversosPOSAuttar.IsEnabled = true;
                this.groupBoxBancoDadosPOSAuttar.IsEnabled = true;
            }
            else
            {
                this.gridDiversosPOSAuttar.IsEnabled = false;
                this.groupBoxBancoDadosPOSAuttar.IsEnabled = false;
            }
        }
        #endregion

        #region POS D-TEF
        private void checkBoxHabilitarPOSDTEF_Checked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoPOSDTEF(true);
        }

        private void checkBoxHabilitarPOSDTEF_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoPOSDTEF(false);
        }

        /// <summary>
        /// Only gridDiversosPOSDTEF follows the flag here. groupBoxBancoDadosPOSDTEF and its test
        /// button keep their current state.
        /// </summary>
        private void habilitarDesabilitarConfiguracaoPOSDTEF(bool habilitar)
        {
            if (habilitar)
            {
                this.gridDiversosPOSDTEF.IsEnabled = true;
                this.gridDiversosPOSDTEF.IsEnabled = true;
            }
            else
            {
                this.gridDiversosPOSDTEF.IsEnabled = false;
                this.gridDiversosPOSDTEF.IsEnabled = false;
            }
        }
        #endregion

        #region SMART POS
        /// <summary>
        /// Only gridDiversosSMARTPOS follows the flag. The Smart POS database group keeps its
        /// current state.
        /// </summary>
        private void habilitarDesabilitarConfiguracaoSMARTPOS(bool habilitar)
        {
            if (habilitar)
            {
                this.gridDiversosSMARTPOS.IsEnabled = true;
                this.gridDiversosSMARTPOS.IsEnabled = true;
            }
            else
            {
                this.gridDiversosSMARTPOS.IsEnabled = false;
                this.gridDiversosSMARTPOS.IsEnabled = false;
            }
        }

        /// <summary>
        /// The Smart POS checkbox events route through the same switch the constructor calls after
        /// loading.
        /// </summary>
        private void checkBoxHabilitarSMARTPOS_Checked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoSMARTPOS(true);
        }

        private void checkBoxHabilitarSMARTPOS_Unchecked(object sender, RoutedEventArgs e)
        {
            habilitarDesabilitarConfiguracaoSMARTPOS(false);
        }
        #endregion
    }
}
