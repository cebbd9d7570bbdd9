/*
 * Runs the main ribbon window of the till client. The constructor fills the status bar, hides
 * inactive functions, sets the duty-hours text, hooks Alt+F1 for every window, loads company and
 * last-till data and opens the RFID serial reader. Most ribbon buttons either show a control as a
 * closable tab, reselecting it while its field's instance is still in tabControlPrincipal, or run
 * a modal task and then call Util.CarregarTemaAntigo. Button state is set in layers that must keep
 * their order: tratarMenuInativo, aplicarPermissoes, acertarBotoesDeAcordoComPerfisEModoExecucao,
 * then acertarOpcoesMenuVisiveis. Saving permissions or profiles reruns that chain, re-exports the
 * parameters and reopens the RFID port.
 */
using Fluent;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Microsoft.Win32;
using SAPBusinessObjects.WPF.Viewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Melnorel.RenlaZa.Data.IpirangaJsonClasses;
using Melnorel.RenlaZa.Business.ServicosIpiranga.QrCode;
using Melnorel.RenlaZa.Business.PostosHub;
using DocumentoFiscal = Melnorel.RenlaZa.Data.DocumentoFiscal;
using PreConta = Melnorel.RenlaZa.Data.PreConta;
using Usuario = Melnorel.RenlaZa.Data.Usuario;
using QRBeltaro_Json_Classes = Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
	public partial class MenuPrincipal : RibbonWindow
    {
        #region [ TABS ]
        /// <summary>
        /// Each field holds the control last opened as a tab by its button. mostrarTab finds it by
        /// reference through TabItem.Tag. Closing a tab leaves the field set, so the next click no
        /// longer finds that instance and builds a fresh one.
        /// </summary>
        CadastroUsuarioGrupo cadastroGrupo = null;
		CadastroUsuarioGrupo cadastroUsuario = null;
		AtivacaoTerminalQRBeltaroViaIdentificacao ativacaoTerminalQRBeltaroViaIdentificacao = null;
		ConsultaTerminalQRBeltaro consultaTerminalQRBeltaro = null;
		DesativacaoQRBeltaroViaIdentificacao desativacaoTerminalQRBeltaroViaIdentificacao = null;		
		CadastroFichaPreConta cadastroFicha = null;
		CadastroGrupoFichas cadastroGrupoFichas = null;
		OrdemPrateleira ordemPrateleira = null;
		CadastroCondicoesPagamentoCheque cadastroCondicoesPagamentoCheque = null;
		ConfiguracaoPromocoes configuracaoPromocoes = null;
		ConfiguracaoPerfil configuracaoPerfil = null;
		RoteamentoFilaProducao roteamentoFilaProducao = null;
		PrecoCombustivel precoCombustivel = null;
		VisualizarTrilhaAuditoriaAPI trilhaAuditoriaAPI = null;
		#endregion

		/// <summary>
		/// Set by the constructor and read only in RibbonWindow_Loaded, which opens the till screen
		/// at once if the matching button is enabled.
		/// </summary>
		bool _entrarDiretamentePDV = false;

		/// <summary>
		/// Non-null only while buttonPDVePDA_Click shows its till dialog;
		/// Window_PreviewKeyDownEvent reads pdv == null as "no PDV screen open" before it answers
		/// Alt+F1.
		/// </summary>
		PDV pdv = null;
        PAA paa = null;

		/// <summary>
		/// Filled by tratarMenuInativo in the constructor. aplicarPermissoes loops over it without
		/// a null check, so it must be loaded before any permission pass runs.
		/// </summary>
		IList<PermissaoAcesso> funcoesInativas = null;

		/// <summary>
		/// Port of the RFID card reader, reopened by configurarLeituraCartaoRFID and closed in
		/// RibbonWindow_Closed. The handler is stored in a field so that desativarLeituraRFID
		/// removes the same delegate instance that ativarLeituraRFID added; removing a different
		/// instance would leave the subscription in place.
		/// </summary>
		SerialPort portaLeitorRFID = null;
        SerialDataReceivedEventHandler handlerEventoLeituraSerialRFID = null;
        /// <summary>
        /// The delegate lets portaLeitorRFID_DataReceived, which SerialPort raises on a worker
        /// thread, pass tratarLeituraCartaoMagnetico to the Dispatcher so the card is handled on
        /// the UI thread.
        /// </summary>
        public delegate void delegateLeituraCartaoMagnetico();
        public delegateLeituraCartaoMagnetico metodoTratamentoCartaoMagnetico = null;

		/// <summary>
		/// The interval is 3600000 ms, one hour. The constructor wires timerPlantao_Elapsed and
		/// also calls it once directly, so the duty-hours text is set before the window first
		/// shows.
		/// </summary>
		System.Timers.Timer timerPlantao = new System.Timers.Timer(3600000);

		/// <summary>
		/// Non-null while the fiscal menu dialog is open, so a second Alt+F1 brings that dialog
		/// forward instead of creating another.
		/// </summary>
		MenuFiscal menuFiscal = null;

		/// <summary>
		/// Control for the static QR code tab; it is reused through mostrarTab while its tab is
		/// still open.
		/// </summary>
		ImpressaoQRCodeQRBeltaro impressaoQRCodeQRBeltaro = null;

        /// <summary>
        /// Replaced on every successful Abastece Aí lookup, because that path opens a new tab each
        /// time without checking mostrarTab.
        /// </summary>
        ImpressaoQRCodeIpiranga impressaoQRCodeIpiranga = null;

        /// <summary>
        /// The order matters. InitializeComponent creates the named status items. tratarMenuInativo
        /// loads funcoesInativas before the permission passes that read it. The RFID delegate is
        /// assigned before the port opens. CacheDados.InstanciaMenuPrincipal is set only at the end
        /// of construction.
        /// </summary>
        public MenuPrincipal(bool entrarDiretamentePDV)
		{
			InitializeComponent();

			// Machine names longer than 20 characters are cut to their first 20 for the status
			// bar; a 24-character name loses its last 4 characters. The full name's IP goes in the
			// tooltip instead.
			string nomeTerminal = System.Environment.MachineName.Length <= 20 ?
				System.Environment.MachineName :
				System.Environment.MachineName.Substring(0, 20);

			this._entrarDiretamentePDV = entrarDiretamentePDV;

			this.statusMelnorel.Content = string.Format("{0} {1}", "Suporte Técnico", Sistema.InformacoesAplicativo.TelefoneSoftwareHouse_Melnorel);
			this.statusMelnorel.ToolTip = string.Format("{0} - Telefone: {1} - Visite nosso site: www.softwarehouse.example", Sistema.InformacoesAplicativo.RazaoSocialSoftwareHouse_Melnorel, Sistema.InformacoesAplicativo.TelefoneSoftwareHouse_Melnorel);

			this.statusBancoDados.Content = string.Format("Banco de Dados: {0} ({1})", Sistema.Conexao.Apelido, Sistema.Conexao.Servidor);
			this.statusUsuario.Content = string.Format("Usuário: {0}", Sistema.UsuarioAtual.Login);
			// The prefix follows the running application, PDA or PDV, and the number is the
			// configured terminal number.
			this.statusPDV.Content = string.Format("{0}: {1}", CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV", Sistema.NumeroTerminal);
			this.statusCobertura.Content = string.Format("Cobertura: {0}", Sistema.NumeroCobertura);
			this.statusTerminal.Content = string.Format("Terminal: {0}", nomeTerminal);
			this.statusTerminal.ToolTip = string.Format("IP: {0}", Sistema.GetIp());
			this.statusVersao.Content = string.Format("Versão: {0}", Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados));
			this.statusDadosCliente.Content = string.Format("Estab: {0} - {1}", Sistema.Registro.CodigoCRM, Sistema.Registro.RazaoSocialOuNomeFantasia);

			tratarMenuInativo();

			// A coverage number of 0 hides both the coverage item and the separator before it, so
			// no empty slot is left in the status bar.
			if (Sistema.NumeroCobertura == 0)
			{
				this.statusCobertura.Visibility = System.Windows.Visibility.Hidden;
				this.separatorCobertura.Visibility = System.Windows.Visibility.Hidden;
			}

			// The Alt+F1 hint shows only in the PDV application when the fiscal link is not in
			// console mode.
			if (!ComunicacaoECF.Console && !CacheDados.ExecutandoAplicativoPDA)
				this.statusMenuFiscal.Visibility = System.Windows.Visibility.Visible;

            // The direct call passes null event args, which the handler never reads.
            timerPlantao.Elapsed += new ElapsedEventHandler(timerPlantao_Elapsed);
            timerPlantao_Elapsed(timerPlantao, null);

            // The class handler fires for every Window in the process, so Alt+F1 is also caught
            // inside dialogs opened from this menu, not only in this window.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new RoutedEventHandler(Window_PreviewKeyDownEvent));

			// This first pass runs before the window loads. RibbonWindow_Loaded repeats it after
			// aplicarPermissoes, so the profile rules end up overriding the per-user enable
			// states.
			acertarBotoesDeAcordoComPerfisEModoExecucao();
			acertarOpcoesMenuVisiveis();
			Sistema.RegistrarJanelaPrincipal(this);

			// The progress window wraps the log cleanup, which runs synchronously on the UI thread
			// during construction.
			AguardarProgresso.Exibir(this, "Excluindo logs antigos");
			Sistema.ExcluirLogsAntigos();
			AguardarProgresso.Ocultar();

			Sistema.ObterDadosEmpresa((int) Sistema.Registro.IdEmpresa);

			// The PDA refreshes its last open till through PreConta. The PDV stores the last till
			// of this terminal in Sistema.UltimoCaixa, which the loyalty resend buttons later use
			// as their default period.
			if (CacheDados.ExecutandoAplicativoPDA)
				Business.PreConta.AtualizarDadosUltimoCaixaAberto();
			else
				Sistema.UltimoCaixa = Business.Caixa.RecuperarUltimoCaixa(Sistema.NumeroTerminal, false);

			// Assigned before configurarLeituraCartaoRFID opens the port, so data that arrives
			// right after Open already has a method to marshal.
			metodoTratamentoCartaoMagnetico = new delegateLeituraCartaoMagnetico(tratarLeituraCartaoMagnetico);
            configurarLeituraCartaoRFID();

			// The title hint is added only for the national-standard client version with the
			// PAF-ECF requirement active, and only in the PDV application.
			if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0204PAFECF && CacheDados.ExecutandoAplicativoPDV)
				base.Title += " (para acessar o Menu Fiscal pressione Alt+F1)";

			CacheDados.InstanciaMenuPrincipal = this;
		}

        /// <summary>
        /// Reads the reader profile values, turns the stored speed index into a baud rate and opens
        /// the COM port, or reuses it when nothing changed. Every failure path clears
        /// Sistema.UtilizaLeitorRFID, and the final block then closes any port still open. The flag
        /// therefore stays false whenever reading is not active. Called at construction and after
        /// each profile save.
        /// </summary>
        private void configurarLeituraCartaoRFID()
		{
            // Only the exact profile value "s" enables the reader; any other value, including an
            // empty one, leaves it off.
            Sistema.UtilizaLeitorRFID = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarLeitorCartaoRFID) == "s";

            if (Sistema.UtilizaLeitorRFID)
            {
                // A value that does not parse, or a port of 0, fails the > 0 check below and turns
                // the reader off with a message.
                int numeroPortaSerial = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaCartaoRFID));

                if (numeroPortaSerial > 0)
                {
                    // The profile holds an index, not a rate. Index 0 gives 1200, 1 gives 2400, 2
                    // gives 4800 and 4 gives 19200. Index 3, the fallback -1 and any other value
                    // reach the default of 9600.
                    int indiceVelocidadeTransmissao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VelocidadeTransmissaoCartaoRFID), -1);
                    switch (indiceVelocidadeTransmissao)
                    {
                        case 0: indiceVelocidadeTransmissao = 1200; break;
                        case 1: indiceVelocidadeTransmissao = 2400; break;
                        case 2: indiceVelocidadeTransmissao = 4800; break;
                        case 4: indiceVelocidadeTransmissao = 19200; break;
                        default: indiceVelocidadeTransmissao = 9600; break;
                    }
                    // Port 3 becomes "COM3", the Windows serial port naming that SerialPort
                    // expects.
                    string porta = "COM" + numeroPortaSerial.ToString();

                    // An open port with the same name and speed is kept as it is, with its current
                    // subscription. Otherwise the handler is detached before Close, so no event
                    // arrives for the port being replaced.
                    if (this.portaLeitorRFID != null && this.portaLeitorRFID.IsOpen)
                    {
                        if (this.portaLeitorRFID.BaudRate == indiceVelocidadeTransmissao && this.portaLeitorRFID.PortName == porta)
                            return;

                        desativarLeituraRFID();
                        this.portaLeitorRFID.Close();
                    }

                    try
                    {
                        // A new handler instance comes with each new port; ativarLeituraRFID
                        // clears the input buffer and then subscribes it.
                        this.handlerEventoLeituraSerialRFID = new SerialDataReceivedEventHandler(portaLeitorRFID_DataReceived);
                        this.portaLeitorRFID = new SerialPort(porta, indiceVelocidadeTransmissao, Parity.None, 8, StopBits.One);
                        this.portaLeitorRFID.Open();
                        ativarLeituraRFID();
                    }
                    catch
                    {
                        // Open throws when the port is missing or already in use. Clearing the
                        // flag makes the block below close any port left open and makes later
                        // checks treat the reader as off.
                        Sistema.UtilizaLeitorRFID = false;
                        System.Windows.MessageBox.Show("Não foi possível abrir a porta serial do leitor de cartões magnéticos RFID (" + porta + ").", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                else
                {
                    // A port number of 0 or less is treated the same as an open failure: the
                    // reader is turned off and the user is told.
                    Sistema.UtilizaLeitorRFID = false;
                    System.Windows.MessageBox.Show("Não foi possível obter o número da porta serial do leitor de cartões magnéticos RFID", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }

            // Reached when the profile disables the reader or setup failed; a port still open from
            // an earlier setting is closed here.
            if (!Sistema.UtilizaLeitorRFID)
            {
                if (this.portaLeitorRFID != null && this.portaLeitorRFID.IsOpen)
                    this.portaLeitorRFID.Close();
            }
        }


        /// <summary>
        /// Dispatcher.Invoke is synchronous, so this serial worker thread waits until
        /// tratarLeituraCartaoMagnetico has finished on the UI thread.
        /// </summary>
        public void portaLeitorRFID_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            base.Dispatcher.Invoke(this.metodoTratamentoCartaoMagnetico);
        }

        /// <summary>
        /// The "x" button sits inside the header DataTemplate, so its visual parents are walked up
        /// to the owning TabItem. If none is found, nothing is closed.
        /// </summary>
        private void tabItemClose_Click(object sender, RoutedEventArgs e)
        {
            DependencyObject tab = VisualTreeHelper.GetParent((DependencyObject)sender);

            while (!(tab is TabItem) && tab != null)
                tab = VisualTreeHelper.GetParent(tab);

            if (tab != null)
                fecharTab((TabItem)tab);
        }

        /// <summary>
        /// Starts the Tag search at the ribbon; tratarMenuInativo uses the result to hide a
        /// function's tab, group or button.
        /// </summary>
        public UIElement EncontrarElementoTela(string tag)
		{
			return EncontrarElementoTela(this.ribbonMenu, tag);
		}

        /// <summary>
        /// Recursive search keyed on Tag. A tab is searched only when its tag starts with the first
        /// character of the code. A group is searched only when the code starts with the whole
        /// group tag. A button must match the code exactly. For example, code "ABC" under group tag
        /// "AB" descends into that group and returns the button tagged "ABC". Any element on the
        /// path needs a Tag, since Tag is read without a null check.
        /// </summary>
        public UIElement EncontrarElementoTela(UIElement elemento, string tag)
		{
			UIElement retorno = null;

			if (elemento is Ribbon)
			{
				Ribbon ribbon = (Ribbon)elemento;

				for (int i = 0; i < ribbon.Tabs.Count; i++)
				{
					retorno = EncontrarElementoTela(ribbon.Tabs[i], tag);

					if (retorno != null)
						return retorno;
				}
			}
			else if (elemento is RibbonTabItem)
			{
				RibbonTabItem tab = (RibbonTabItem)elemento;

				// An exact tab match returns the tab itself, so an inactive tab-level code hides
				// the whole tab together with its groups.
				if (tab.Tag.Equals(tag))
				{
					return tab;
				}
				else if (tab.Tag.ToString().StartsWith(tag.Substring(0, 1)))
				{
					for (int i = 0; i < tab.Groups.Count; i++)
					{
						retorno = EncontrarElementoTela(tab.Groups[i], tag);

						if (retorno != null)
							return retorno;
					}
				}
				else
					return null;
			}
			else if (elemento is RibbonGroupBox)
			{
				RibbonGroupBox grupo = (RibbonGroupBox)elemento;

				// An exact group match returns the group, which hides every button in it at once.
				if (grupo.Tag.Equals(tag))
				{
					return grupo;
				}
				else if (tag.Substring(0, grupo.Tag.ToString().Length).Equals(grupo.Tag))
				{
					for (int i = 0; i < grupo.Items.Count; i++)
					{
						retorno = EncontrarElementoTela(grupo.Items[i] as UIElement, tag);

						if (retorno != null)
							return retorno;
					}
				}
				else
				{
					return null;
				}
			}
			else if (elemento is Fluent.Button)
			{
				// Buttons are leaves: only an exact Tag match counts, with no prefix descent.
				Fluent.Button botao = (Fluent.Button)elemento;

				if (botao.Tag.Equals(tag))
				{
					return botao;
				}
				else
				{
					return null;
				}
			}

			return null;
		}

		/// <summary>
		/// Each inactive function code is looked up in the ribbon, and the element found is both
		/// hidden and disabled. Codes with no element on screen are skipped.
		/// acertarOpcoesMenuVisiveis later hides any group or tab left with no visible button.
		/// </summary>
		private void tratarMenuInativo()
		{
			funcoesInativas = Seguranca.ObterPermissoesFuncoesInativas();

			foreach (PermissaoAcesso funcao in funcoesInativas)
			{
				UIElement elemento = EncontrarElementoTela(funcao.Codigo);

				if (elemento != null)
				{
					elemento.Visibility = System.Windows.Visibility.Hidden;
					elemento.IsEnabled = false;
				}
			}
		}

        /// <summary>
        /// Sets the duty-hours text in the bottom corner. On a non-working day, both the weekend
        /// and the holiday messages are shown when either one is filled, and an empty one leaves a
        /// blank line. On a working day, the text appears only with extended support and a message,
        /// and only inside the evening window. When no branch applies, the text keeps its previous
        /// visibility.
        /// </summary>
        private void timerPlantao_Elapsed(object sender, ElapsedEventArgs e)
        {
			if (!Sistema.VerificarSeDiaUtil(System.DateTime.Today))
			{
				if (!Util.IsNullOrTrimEmpty(Sistema.Registro.MensagemPlantaoSabado) ||
					!Util.IsNullOrTrimEmpty(Sistema.Registro.MensagemPlantaoDomingoFeriado))
				{
					// The text is rebuilt from the header each time, so repeated calls never pile
					// up duplicate lines.
					this.textPlantao.Text = "Horários de plantão:";
					this.textPlantao.Text = this.textPlantao.Text + "\r\n" + Sistema.Registro.MensagemPlantaoSabado;
					this.textPlantao.Text = this.textPlantao.Text + "\r\n" + Sistema.Registro.MensagemPlantaoDomingoFeriado;
					this.textPlantao.Visibility = System.Windows.Visibility.Visible;
				}
			}
			else
			{
				if (Sistema.Registro.PossuiSuporteEstendido)
				{
					if (!Util.IsNullOrTrimEmpty(Sistema.Registro.MensagemPlantaoSuporteAdicional))
					{
						this.textPlantao.Text = "Horários de plantão:";
						this.textPlantao.Text = this.textPlantao.Text + "\r\n" + Sistema.Registro.MensagemPlantaoSuporteAdicional;

						// The start and end are built from today's date, so the window is 17:00 to
						// 22:00 of the current day only.
						DateTime now = DateTime.Now;
						DateTime horarioInicioSuporte = new DateTime(now.Year, now.Month, now.Day, 17, 00, 00);
						DateTime horarioFimSuporte = new DateTime(now.Year, now.Month, now.Day, 22, 00, 00);

						System.Windows.Visibility visibilidadeMensagem = System.Windows.Visibility.Hidden;

						// CompareTo returns 1 only when now is strictly later, so the start is
						// exclusive and the end inclusive. At 17:00:00 the text stays hidden; at
						// 17:00:01 and at 22:00:00 it is shown.
						if (now.CompareTo(horarioInicioSuporte) == 1 && now.CompareTo(horarioFimSuporte) <= 0)
							visibilidadeMensagem = System.Windows.Visibility.Visible;

						this.textPlantao.Visibility = visibilidadeMensagem;
					}
				}
            }
        }
        
        /// <summary>
        /// Class-level PreviewKeyDown handler for every window. It opens the fiscal menu on Alt+F1
        /// in the PDV application when no PDV screen is open. SystemKey is checked as well as Key
        /// because WPF reports a key pressed with Alt in SystemKey. Any exception is only logged,
        /// so a failed menu open never stops the key handling of the window it happened in.
        /// </summary>
        private void Window_PreviewKeyDownEvent(object sender, RoutedEventArgs e)
        {
            try {
                if (pdv == null && e is System.Windows.Input.KeyEventArgs) {

                    if ((((System.Windows.Input.KeyEventArgs) e).SystemKey == Key.F1 || ((System.Windows.Input.KeyEventArgs) e).Key == Key.F1) &&
                        ((System.Windows.Input.KeyEventArgs) e).KeyboardDevice.Modifiers == ModifierKeys.Alt &&
                        CacheDados.ExecutandoAplicativoPDV) {
                        
                        if (Sistema.VersaoClientePadraoNacional) {
                            // An open fiscal menu is only brought to the front, which avoids a
                            // second modal instance.
                            if (menuFiscal != null) {
                                UIFunctions.BringToFront(menuFiscal);
                            }
                            else {
                                // Lazy loading is forced only while the modal menu is open and is
                                // turned off again once ShowDialog returns. The field is then
                                // cleared so the next Alt+F1 opens a new menu.
                                CacheDados.ForcarLazyLoad = true;
                                menuFiscal = new MenuFiscal();
                                menuFiscal.Owner = UIFunctions.ObterJanelaAtiva();
                                menuFiscal.Topmost = true;
                                menuFiscal.ShowDialog();

                                menuFiscal = null;
                                CacheDados.ForcarLazyLoad = false;

                                Util.CarregarTemaAntigo();
                            }

                            // The key is marked handled only for the national-standard client
                            // version; in other versions Alt+F1 keeps routing to other handlers.
                            e.Handled = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Util.GerarLog(TiposLog.Informacao, "ERRO ao acessar o menu fiscal no menu principal: " + Util.GetExceptionDetails(exc));
            }
        }

        /// <summary>
        /// Closing this window ends the process. The RFID port and the fiscal printer link are
        /// released before Application.Shutdown, so any path that calls Close here ends the whole
        /// system. That includes Sair, ApplicationCommands.Close and the restart required after a
        /// profile change.
        /// </summary>
        private void RibbonWindow_Closed(object sender, EventArgs e)
		{
			Util.GerarLog(TiposLog.Informacao, "Fechando tela do menu principal (encerrando sistema)");

			if (this.portaLeitorRFID != null && this.portaLeitorRFID.IsOpen)
                this.portaLeitorRFID.Close();

            ComunicacaoECF.Finalizar();
            System.Windows.Application.Current.Shutdown();
		}

		/// <summary>
		/// Procedimentos executados ao carregar a tela.
		/// </summary>
		private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// The window is hidden, moved in Normal state to the stored screen origin, then
			// maximised and shown again. WPF maximises a window on the monitor that holds its
			// position, so the window opens full-screen on the chosen monitor without showing the
			// move.
			Util.CarregarTemaAntigo();

			base.Visibility = System.Windows.Visibility.Hidden;
			base.WindowState = WindowState.Normal;
			base.Left = Sistema.LimitesTelaUtilizada.X;
			base.Top = Sistema.LimitesTelaUtilizada.Y;
			base.WindowState = System.Windows.WindowState.Maximized; 
			base.Visibility = System.Windows.Visibility.Visible;

			// aplicarPermissoes walks the visual tree, which exists only once the window has
			// loaded. The profile pass runs after it so profile rules win, and the visibility
			// cleanup runs last so it sees the final button states.
			aplicarPermissoes(this.ribbonMenu);
			acertarBotoesDeAcordoComPerfisEModoExecucao();
			acertarOpcoesMenuVisiveis();

			// Direct entry opens the till only when the button for the application that was
			// started is enabled. A user without that permission stays on the menu.
			if (_entrarDiretamentePDV && 
				((CacheDados.IniciouAplicativoPDV && this.buttonPDV.IsEnabled) ||
				(!CacheDados.IniciouAplicativoPDV && this.buttonPDA.IsEnabled)))
				buttonPDVePDA_Click(this, null);
		}

		/// <summary>
		/// Processa as permissões de todos os botões da tela de menu principal.
		/// </summary>
		private void ribbonMenu_SelectedTabChanged(object sender, EventArgs e)
		{
			// Selecting a tab un-minimises the ribbon and reapplies permissions, since the
			// visual-tree walk reaches a tab's buttons only once that tab has been realised.
			this.ribbonMenu.IsMinimized = false;
			aplicarPermissoes(this.ribbonMenu);
			acertarBotoesDeAcordoComPerfisEModoExecucao();
		}

		private void buttonSair_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			base.Close();
		}

		private void OnCloseApplication(object sender, ExecutedRoutedEventArgs e)
		{
			base.Close();
		}

		/// <summary>
		/// The screen that opens depends on the DefinicaoTipoPDV profile, not on which button was
		/// clicked, so Alt+V and Alt+A end up in the same branch. Int32.Parse throws if the profile
		/// is not numeric. The menu is disabled and hidden while the till dialog runs and comes
		/// back afterwards. Both fields are cleared at the end so the Alt+F1 hook again sees no PDV
		/// open.
		/// </summary>
		private void buttonPDVePDA_Click(object sender, RoutedEventArgs e)
		{
			// The current screen bounds are saved first; RibbonWindow_Loaded reuses them to place
			// this window when it reloads.
			Sistema.LimitesTelaUtilizada = UIFunctions.ObterLimitesTela(this);

			string tipoPDVEscolhido = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DefinicaoTipoPDV);

			if (Int32.Parse(tipoPDVEscolhido) == (int)TiposPDV.PDA)
			{
				paa = new PAA();
				paa.Owner = UIFunctions.ObterJanelaAtiva();
				IsEnabled = false;
				Visibility = System.Windows.Visibility.Hidden;
				paa.ShowInTaskbar = true;
			}
			else
			{
				pdv = new PDV();
				pdv.Owner = UIFunctions.ObterJanelaAtiva();
				IsEnabled = false;
				Visibility = System.Windows.Visibility.Hidden;
				pdv.ShowInTaskbar = true;
			}

			// The till window's constructor can set AbortarEntradaCaixa. In that case the dialog
			// is skipped and the menu is shown again straight away.
			if (!Sistema.AbortarEntradaCaixa)
			{
				if (Int32.Parse(tipoPDVEscolhido) == (int)TiposPDV.PDV)
				{
					// TelaPrincipalCarregada is true only for as long as the modal till screen is
					// open.
					CacheDados.TelaPrincipalCarregada = true;
					pdv.ShowDialog();
					CacheDados.TelaPrincipalCarregada = false;
				}
				else
				{
					CacheDados.TelaPrincipalCarregada = true;
					paa.ShowDialog();
					CacheDados.TelaPrincipalCarregada = false;
				}
			}

			Util.CarregarTemaAntigo();
			IsEnabled = true;
			Visibility = System.Windows.Visibility.Visible;

			pdv = null;
			paa = null;
		}

		private void buttonUsuarios_Click(object sender, RoutedEventArgs e)
		{
			// The permission-saved event reruns the whole permission chain, so the current user's
			// buttons change right after a save without a restart.
			if (!mostrarTab(cadastroUsuario))
			{
				cadastroUsuario = new CadastroUsuarioGrupo(CadastroUsuarioGrupo.Tipo.Usuario);
				cadastroUsuario.EventoGravacaoPermissoes += new CadastroUsuarioGrupo.DelegateGravacaoPermissoes(atualizarAplicacaoPermissoes);
				abrirTab(cadastroUsuario, "Cadastro de Usuários");
			}
		}

		private void buttonGrupos_Click(object sender, RoutedEventArgs e)
		{
			// The same control type is used in group mode, with the same refresh after a save.
			if (!mostrarTab(cadastroGrupo))
			{
				cadastroGrupo = new CadastroUsuarioGrupo(CadastroUsuarioGrupo.Tipo.Grupo);
				cadastroGrupo.EventoGravacaoPermissoes += new CadastroUsuarioGrupo.DelegateGravacaoPermissoes(atualizarAplicacaoPermissoes);
				abrirTab(cadastroGrupo, "Cadastro de Grupos");
			}
		}

		private void buttonPerfis_Click(object sender, RoutedEventArgs e)
		{
			if (!mostrarTab(configuracaoPerfil))
			{
				// The save event runs executarTratamentosAposGravacaoPerfis, which reports
				// rejected parameters and reapplies the profile-driven button and RFID settings.
				configuracaoPerfil = new ConfiguracaoPerfil();
				configuracaoPerfil.EventoGravacaoPerfis += new ConfiguracaoPerfil.DelegateGravacaoPerfis(executarTratamentosAposGravacaoPerfis);
				abrirTab(configuracaoPerfil, "Configuração de Perfil");
			}
		}

		/// <summary>
		/// Runs after profiles are saved. It reports parameters that Perfil rejected and closes the
		/// system when the PAF-ECF version changed. It then reapplies permissions, which also
		/// exports the parameters, and reconfigures the RFID reader with any new port or speed.
		/// </summary>
		private void executarTratamentosAposGravacaoPerfis()
		{
			bool exibiuMensagem = false;

			if (!Util.IsNullOrEmpty(Perfil.MensagensValidacaoParametros))
			{
				// The format fills the plural markers. With two messages the text reads
				// "Parâmetros inválidos ... Os parâmetros abaixo não foram alterados". With one it
				// reads "Parâmetro inválido ... O parâmetro abaixo não foi alterado". The messages
				// are separated by blank lines.
				bool plural = Perfil.MensagensValidacaoParametros.Count > 1;

				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
					string.Format("Parâmetro{1} inválido{1}.\r\nO{1} parâmetro{1} abaixo não fo{2} alterado{1}.\r\n\r\n{0}",
						string.Join($"{Environment.NewLine}{Environment.NewLine}", Perfil.MensagensValidacaoParametros), plural ? "s" : "", plural ? "ram" : "i"));

				// Cleared so the same messages are not shown again after the next save.
				Perfil.MensagensValidacaoParametros.Clear();
				exibiuMensagem = true;
			}

			if (CacheDados.UFAdotaPAFECF && CacheDados.ExecutandoAplicativoPDV)
			{
				// This is checked only in the PDV application of a state that adopts PAF-ECF. It
				// refreshes whether the configured fiscal document is a fiscal coupon before the
				// version check.
				CacheDados.EmissaoCupomFiscalConfiguradaNestePDV = Sistema.VerificarSeDocumentoFiscalConfiguradoEhCupomFiscal();

				// Compares the current PAF-ECF version with the one active at startup. Any
				// difference shows the restart notice and closes the window, which ends the
				// process through RibbonWindow_Closed.
				bool foiAlterado = CacheDados.VersaoPAFECF != CacheDados.PAFECFAtivoInicializacaoSistema;

				if (foiAlterado)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
						"As alterações realizadas nos parâmetros requerem a reinicialização do sistema.\r\nO sistema será encerrado agora. Por favor, inicie-o novamente para continuar trabalhando.", TiposMensagem.Negacao);
					Close();
				}
			}

			// The theme is restored only when a message box was shown.
			if (exibiuMensagem)
				Util.CarregarTemaAntigo();

			atualizarAplicacaoPermissoes();
            configurarLeituraCartaoRFID();
		}

		/// <summary>
		/// Reloads the current user's rights and runs the button passes in their required order. It
		/// then exports the whole configuration to an XML file and hands that file to the
		/// replicator for the back office, so every permission, profile or import change also sends
		/// the parameters on.
		/// </summary>
		private void atualizarAplicacaoPermissoes()
		{
			Seguranca.Inicializar(Sistema.UsuarioAtual.Id);
			aplicarPermissoes(this.ribbonMenu);
			acertarBotoesDeAcordoComPerfisEModoExecucao();
			acertarOpcoesMenuVisiveis();

			string arquivoXML;
			Sistema.ExportarConfiguracao(OpcoesExportacao.ExportacaoCompleta, true, out arquivoXML);
			Replicador.Business.Replicador.ExportarArquivoParametrizacaoParaRetaguarda(arquivoXML, OpcoesExportacao.ExportacaoCompleta);
		}

		private void buttonForcarReplicacao_Click(object sender, RoutedEventArgs e)
		{
			// This button is visible only in development mode. The progress window is hidden on
			// both the success and the exception paths, so an error never leaves it on screen.
			try
			{
				AguardarProgresso.Exibir(this, "Executando replicação de dados");
				Replicador.Business.Replicador.ForcarReplicacao();
				AguardarProgresso.Ocultar();

				base.Focus();
				System.Windows.MessageBox.Show("Replicação concluída", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception exc)
			{
				AguardarProgresso.Ocultar();
				System.Windows.MessageBox.Show("Não foi possível executar a replicação devido ao seguinte erro:\r\n\r\n" + Util.GetExceptionDetails(exc), Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Aciona as operações do PDV e PDA de acordo com o atalho Alt + A / V.
		/// </summary>
		private void RibbonWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Alt+V and Alt+A fire only when their button is both enabled and visible, so a button
			// that is hidden or blocked by permission also blocks its shortcut. Both call the same
			// handler, which chooses the screen from the profile.
			if ((e.SystemKey == System.Windows.Input.Key.V || e.Key == System.Windows.Input.Key.V) &&
				e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.Alt &&
				buttonPDV.IsEnabled &&
				buttonPDV.Visibility == System.Windows.Visibility.Visible)
			{
				e.Handled = true;
				buttonPDVePDA_Click(this, null);
			}
			else if ((e.SystemKey == System.Windows.Input.Key.A || e.Key == System.Windows.Input.Key.A) &&
				e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.Alt &&
				buttonPDA.IsEnabled &&
				buttonPDA.Visibility == System.Windows.Visibility.Visible)
			{
				e.Handled = true;
				buttonPDVePDA_Click(this, null);
			}
		}

		private void buttonCondicoesPagamentoCheque_Click(object sender, RoutedEventArgs e)
		{
			// The cheque payment terms tab follows the usual pattern: reselect the tab if it is
			// open, otherwise build and open it.
			if (!mostrarTab(cadastroCondicoesPagamentoCheque))
			{
				cadastroCondicoesPagamentoCheque = new CadastroCondicoesPagamentoCheque();
				abrirTab(cadastroCondicoesPagamentoCheque, "Condições de Pagamento com Cheque");
			}
		}

		/// <summary>
		/// Asks for confirmation, then sends the prices to the pumps with the progress window
		/// shown. On failure it shows the optional detail. On success it lists the per-nozzle
		/// results, with the profile's decimal places used for the price column.
		/// </summary>
		private void buttonPrecosBombas_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (System.Windows.MessageBox.Show("Deseja atualizar os preços nas bombas?", Util.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				return;

			AguardarProgresso.Exibir(this, "Atualizando preços nas bombas");
			ResultadoMetodo retorno = Abastecimento.AlterarPrecosNasBombas(false, false);
			AguardarProgresso.Ocultar();

			if (!retorno.Sucesso)
			{
				// The detail is appended after a blank line only when the returned message has
				// text, so an empty message gives just the first sentence.
				System.Windows.MessageBox.Show("Não foi possível atualizar os preços nas bombas." +
					(!Util.IsNullOrTrimEmpty(retorno.Mensagem) ? "\r\n\r\n" + retorno.Mensagem : string.Empty), Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			else
			{
				// The number of decimal places comes from the profile and becomes
				// NumeroCasasDecimais of the price column.
				int casas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CasasDecimaisPreco));
				IList<ColunaListagem> colunas = new List<ColunaListagem>();
				colunas.Add(new ColunaListagem() { Descricao = "Bico", Propriedade = "NumeroBico", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.CampoInteiro });
				colunas.Add(new ColunaListagem() { Descricao = "Combustível", Propriedade = "NomeCombustivel", LarguraMinima = 150, TipoCampo = TiposCampoPesquisa.Texto });
				colunas.Add(new ColunaListagem() { Descricao = "Preço (R$)", Propriedade = "NovoPreco", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.CampoDecimal2Formatado, NumeroCasasDecimais = casas });
				colunas.Add(new ColunaListagem() { Descricao = "Resultado", Propriedade = "Mensagem", LarguraMinima = 200 });

				Listagem listagemConteudo = new Listagem("Resultado da Atualização de Preços", true);
				// Resultado must be a List<RetornoAlteracaoPrecoBico>; for any other type the
				// as-cast yields null. The row style is the empty style from the window resources.
				listagemConteudo.Selecionar((retorno.Resultado as List<RetornoAlteracaoPrecoBico>), colunas, (Style)base.FindResource("dataGridRowStyleAtualizacaoPrecosBomba"));
				Util.CarregarTemaAntigo();
			}
		}

		/// <summary>
		/// Runs two App99 operations in order: RecuperarEnviarPrecos, then AtualizarPrecos. A
		/// failure in either one shows its message with only the ESC option and stops before the
		/// next step. The success message comes from the second operation.
		/// </summary>
		private void buttonEnviarPrecosApp99_Click(object sender, RoutedEventArgs e)
		{
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Enviando preços para a 99");
			ResultadoMetodo resultado = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.RecuperarEnviarPrecos);

			if (!resultado.Sucesso)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(resultado.Mensagem, TiposMensagem.Negacao);
				return;
			}

			resultado = Business.PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.AtualizarPrecos, false);
			if (!resultado.Sucesso)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(resultado.Mensagem, TiposMensagem.Negacao);
				return;
			}

			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Informacao);
			Util.CarregarTemaAntigo();
		}

		/// <summary>
		/// Runs on the UI thread. It unsubscribes first so that bytes still arriving for this frame
		/// do not queue more calls. It waits for 23 bytes, reads everything buffered and accepts
		/// only a 23-character ASCII frame wrapped in parentheses. The card number taken from it
		/// goes to the PDV screen. Every path subscribes again, and subscribing also clears
		/// leftover input.
		/// </summary>
		public void tratarLeituraCartaoMagnetico()
		{
			desativarLeituraRFID();

			// Ten tries of 10 ms give at most about 100 ms of waiting, ending early once 23 bytes
			// are buffered.
			int tentativasLimite = 10;
			for (int tentativa = 0; tentativa < tentativasLimite; tentativa++)
			{
				if (this.portaLeitorRFID.BytesToRead >= 23)
				{
					break;
				}

				System.Threading.Thread.Sleep(10);
			}

			// Everything buffered is read, so a frame followed by extra bytes has more than 23
			// characters and is rejected below.
			byte[] bytesLidos = new byte[this.portaLeitorRFID.BytesToRead];
			this.portaLeitorRFID.Read(bytesLidos, 0, portaLeitorRFID.BytesToRead);

			string leituraCartao = Encoding.ASCII.GetString(bytesLidos);

			// A short read such as 22 bytes, or a frame that does not start with "(" and end with
			// ")", is dropped and listening resumes.
			if (leituraCartao.Length != 23 || !leituraCartao.StartsWith("(") || !leituraCartao.EndsWith(")"))
			{
				ativarLeituraRFID();
				return;
			}

			// Substring(3, 16) takes indices 3 to 18. It skips the opening "(" and the two
			// characters after it, and ignores indices 19 to 21 and the closing ")".
			string numeroCartao = leituraCartao.Substring(3, 16);

			TelaPDV.DispararEventoInformarLeituraCartaoMagnetico(numeroCartao);

			ativarLeituraRFID();
		}

		/// <summary>
		/// Removing a handler that is not subscribed has no effect on a .NET event, so calling this
		/// twice is harmless.
		/// </summary>
		private void desativarLeituraRFID()
		{
			this.portaLeitorRFID.DataReceived -= handlerEventoLeituraSerialRFID;
		}

		private void ativarLeituraRFID()
		{
			// DiscardInBuffer drops anything received while unsubscribed, so a partial or extra
			// frame cannot merge with the next card read.
			this.portaLeitorRFID.DiscardInBuffer();
			this.portaLeitorRFID.DataReceived += handlerEventoLeituraSerialRFID;
		}

		/// <summary>
		/// Adiciona elemento como tab.
		/// </summary>
		private void abrirTab(UIElement elemento, string titulo)
		{
			// The control is kept in Tag as well as Content; mostrarTab compares Tag with Equals
			// to find the tab again.
			TabItem tab = new TabItem() { Tag = elemento, Content = elemento, Header = titulo };

			tabControlPrincipal.Items.Add(tab);
			tabControlPrincipal.SelectedItem = tab;
			tabControlPrincipal.Visibility = System.Windows.Visibility.Visible;
		}

		/// <summary>
		/// Remove o TabItem informado.
		/// </summary>
		private void fecharTab(TabItem tabItem)
		{
			// The control's field is left set. The TabControl hides when its last tab is removed,
			// which shows the logo behind it again.
			tabControlPrincipal.Items.Remove(tabItem);

			if (tabControlPrincipal.Items.Count == 0)
				tabControlPrincipal.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Seleciona o TabItem do elemento informado.
		/// </summary>
		private bool mostrarTab(UIElement elemento)
		{
			// A null control means the button was never used. Otherwise the control's tab is
			// searched by Tag. The result is false when that tab has been closed, and the caller
			// then builds a new instance.
			if (elemento != null)
			{
				foreach (TabItem tab in tabControlPrincipal.Items)
				{
					if (tab.Tag.Equals(elemento))
					{
						tabControlPrincipal.SelectedItem = tab;
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Depth-first walk of the visual tree. A button is returned to the call that reached it,
		/// and that call sets IsEnabled from Seguranca.TemPermissao for the button's tag. Buttons
		/// with no string Tag are left alone. So are codes listed in funcoesInativas, which
		/// tratarMenuInativo has already hidden and disabled. Every node that is not a button
		/// returns null.
		/// </summary>
		DependencyObject aplicarPermissoes(DependencyObject o)
		{
			if (o is Fluent.Button)
			{
				return o;
			}

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
			{
				DependencyObject child = VisualTreeHelper.GetChild(o, i);
				DependencyObject found = aplicarPermissoes(child);

				if (found is Fluent.Button)
				{
					string tag = ((found as Fluent.Button).Tag as string);
					bool acordoComPerfis = true;

					if (tag != null)
					{
						foreach (PermissaoAcesso funcao in funcoesInativas)
						{
							if (funcao.Codigo == tag)
							{
								acordoComPerfis = false;
								break;
							}
						}

						if (acordoComPerfis)
						{
							bool permissao = Seguranca.TemPermissao(tag);
							(found as Fluent.Button).IsEnabled = permissao;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Applies profile and run-mode rules on top of the permission pass. Some assignments here
		/// only disable, such as the shelf-order button and the button of the other application. A
		/// button turned off here stays off until the next permission pass enables it again.
		/// </summary>
		void acertarBotoesDeAcordoComPerfisEModoExecucao()
		{
			// Updating pump prices needs both the profile flag "s" and the user's permission for
			// the button's tag.
			bool perfilConfigurarPrecosNaBomba = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControlarPrecoCombustivelNasBombas) == "s";
			this.buttonPrecosBombas.IsEnabled = perfilConfigurarPrecosNaBomba && Seguranca.TemPermissao(this.buttonPrecosBombas.Tag as string);

			// This only ever enables the button. Without a licence it keeps its disabled default
			// from XAML, or whatever an earlier pass gave it.
			if (Business.PostosHub.App99.VerificarLicencaApp99())
				this.buttonEnviarPrecosApp99.IsEnabled = true;
			
			this.buttonForcarReplicacao.Visibility = Sistema.ModoDesenvolvimento ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			this.buttonForcarReplicacao.IsEnabled = Sistema.ModoDesenvolvimento;
						 
			// Manual invoice registration needs the PDV application and the special fiscal
			// feature. In development mode one fixed CNPJ also unlocks it. The company data is
			// loaded first when the CNPJ is still empty.
			bool autorizarRegistroManualNotasEmitidas = 
				!CacheDados.ExecutandoAplicativoPDA &&
				Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.DocumentosFiscaisEmitidosManualmente);

			if (CacheDados.ModoDesenvolvimento)
            {
                if (Util.IsNullOrTrimEmpty(Sistema.CNPJEmpresa))
                    Sistema.ObterDadosEmpresa(Sistema.IdEmpresa);

                if (Sistema.CNPJEmpresa == "11222333000181")
				{
					autorizarRegistroManualNotasEmitidas = true;
				}
			}

			this.buttonRegistroManualDocsEmitidos.Visibility = autorizarRegistroManualNotasEmitidas ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			this.buttonRegistroManualDocsEmitidos.IsEnabled = autorizarRegistroManualNotasEmitidas;

			// Agregação de insumos is shown and enabled only for the national-standard client
			// version; otherwise it is hidden and disabled.
			if (Sistema.VersaoClientePadraoNacional)
			{
				this.buttonEmissaoNFAgregacaoInsumos.Visibility = System.Windows.Visibility.Visible;
				this.buttonEmissaoNFAgregacaoInsumos.IsEnabled = true;
			}
			else
			{
				this.buttonEmissaoNFAgregacaoInsumos.Visibility = System.Windows.Visibility.Hidden;
				this.buttonEmissaoNFAgregacaoInsumos.IsEnabled = false;
			}

			// In the PDA with a pre-account service configured, the export buttons take the
			// integrator's name. A name "X" gives "Exportar Produtos p/ X" and a matching tooltip.
			if (CacheDados.ExecutandoAplicativoPDA && Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ServicoPreContas)) > 0)
			{
				string nomeIntegrador = Business.PreConta.ObterNomeServicoIntegradorExterno();
				buttonExportarProdutosIntegradorExternoPreContas.Text = "Exportar Produtos p/ " + nomeIntegrador;
				buttonExportarClientesIntegradorExternoPreContas.Text = "Exportar Clientes p/ " + nomeIntegrador;
				buttonExportarProdutosIntegradorExternoPreContas.ToolTip = "Exportar produtos para o sistema " + nomeIntegrador + ".";
				buttonExportarClientesIntegradorExternoPreContas.ToolTip = "Exportar clientes para o sistema " + nomeIntegrador + ".";
				buttonExportarProdutosIntegradorExternoPreContas.Visibility = System.Windows.Visibility.Visible;
				buttonExportarClientesIntegradorExternoPreContas.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				buttonExportarProdutosIntegradorExternoPreContas.Visibility = System.Windows.Visibility.Hidden;
				buttonExportarClientesIntegradorExternoPreContas.Visibility = System.Windows.Visibility.Hidden;
			}

			// The turnstile export is shown only when a turnstile integration service is
			// configured, meaning a value above 0.
			if(Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ServicoIntegracaoCatraca)) > 0)
				buttonExportarFichasCatraca.Visibility = System.Windows.Visibility.Visible;
			else
				buttonExportarFichasCatraca.Visibility = System.Windows.Visibility.Hidden;
						
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControlarOrdemProdutosNaPrateleira) != "s")
				buttonOrdemPrateleira.IsEnabled = false;

			// Only the button of the other application is disabled, so the PDA never opens the PDV
			// screen through this menu and the PDV never opens the PDA screen.
			if (CacheDados.ExecutandoAplicativoPDA)
				buttonPDV.IsEnabled = false;
			else
				buttonPDA.IsEnabled = false;

			// The loyalty resend buttons appear only in the PDV, and only when their program's
			// profile is "s".
			if(!CacheDados.ExecutandoAplicativoPDA && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ProgramaTimeCard) == "s")
				buttonEnviarPontuacaoPeriodoTimeCard.Visibility = System.Windows.Visibility.Visible;
			else
				buttonEnviarPontuacaoPeriodoTimeCard.Visibility = System.Windows.Visibility.Hidden;

            if (!CacheDados.ExecutandoAplicativoPDA && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ProgramaDotz) == "s")
                buttonEnviarPontuacaoPeriodoDotz.Visibility = System.Windows.Visibility.Visible;
            else
                buttonEnviarPontuacaoPeriodoDotz.Visibility = System.Windows.Visibility.Hidden;

            if (CacheDados.ExecutandoAplicativoPDA &&
				LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PDARoteamentoFilasProducao) == "s")
				buttonRoteamentoFilaProducaoPDA.Visibility = System.Windows.Visibility.Visible;
			else
				buttonRoteamentoFilaProducaoPDA.Visibility = System.Windows.Visibility.Hidden;

			// Atualizar SAT shows only in the PDV when the configured fiscal document model equals
			// the CF-e SAT id.
			if (CacheDados.ExecutandoAplicativoPDV && Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModeloDocumentoFiscal)) ==
					Util.GetId(TiposDocumentoFiscalParametro.CF_eSAT))
                buttonAtualizarSAT.Visibility = System.Windows.Visibility.Visible;
			else
                buttonAtualizarSAT.Visibility = System.Windows.Visibility.Hidden;
		}

		/// <summary>
		/// Hides every tab and group first. A group becomes visible again when any of its items is
		/// visible, and a tab when any of its groups is. Hidden and Collapsed both count as not
		/// visible. Items are cast to Fluent.Button, and the inner loop stops at the first visible
		/// one.
		/// </summary>
		void acertarOpcoesMenuVisiveis()
		{
			foreach (Fluent.RibbonTabItem tab in ribbonMenu.Tabs)
			{
				tab.Visibility = System.Windows.Visibility.Hidden;

				foreach (RibbonGroupBox grupo in tab.Groups)
				{
					grupo.Visibility = System.Windows.Visibility.Hidden;

					foreach (Fluent.Button botao in grupo.Items)
					{
						if (botao.Visibility == System.Windows.Visibility.Visible)
						{
							grupo.Visibility = System.Windows.Visibility.Visible;
							break;
						}
					}

					if (grupo.Visibility == System.Windows.Visibility.Visible)
						tab.Visibility = System.Windows.Visibility.Visible;
				}
			}
		}

		private void buttonAcessoRemoto_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Opens the remote access tool, then restores the theme the tool's screens may have
			// changed.
			Funcoes.AcionarOpcaoAcessoRemotoLogMeIn();
			Util.CarregarTemaAntigo();

		}

		private void buttonRelatorioCaixa_Click(object sender, RoutedEventArgs e)
		{
			// Produces the report of the latest tills; the theme is restored after its viewer
			// closes.
			Business.Caixa.GerarRelatorioUltimosCaixas();
			Util.CarregarTemaAntigo();
		}

		/// <summary>
		/// The default is to show failure messages and accept an ECF connection that already exists
		/// without testing it again.
		/// </summary>
		private bool validarECF()
		{
			return validarECF(true, false);
		}

		/// <summary>
		/// In console mode only the non-fiscal printer is checked, and it is started when not yet
		/// configured. Otherwise an existing ECF connection is accepted unless a retest is asked
		/// for. A new or retested link is initialised, its status is checked and the connected
		/// ECF's authorisation is validated. The progress window is hidden on every return path.
		/// </summary>
		private bool validarECF(bool mostrarMsgFalhaComunicacaoECF, bool retestarComunicacaoECFConectado)
		{
			if (ComunicacaoECF.Console)
			{
				if (ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
					return true;

				ResultadoMetodo retorno = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();
				if (mostrarMsgFalhaComunicacaoECF && !retorno.Sucesso && !Util.IsNullOrTrimEmpty(retorno.Mensagem))
					System.Windows.MessageBox.Show(retorno.Mensagem, Util.ModuloName, MessageBoxButton.OK, MessageBoxImage.Warning);

				return retorno.Sucesso;
			}

			if (ComunicacaoECF.DadosECFAtual != null && !retestarComunicacaoECFConectado)
				return true;

			AguardarProgresso.Exibir(this, "Verificando impressora fiscal");

			ResultadoMetodo resultado = ComunicacaoECF.InicializarECF();

			if (!resultado.Sucesso)
			{
				AguardarProgresso.Ocultar();
				return false;
			}

			// The VerificarStatusECF overload used depends on the flag: the first always reports a
			// problem to the user, the second passes the flag on, so problems can be checked
			// silently.
			if (mostrarMsgFalhaComunicacaoECF)
			{
				if (!ComunicacaoECF.VerificarStatusECF("A opção selecionada não pode ser executada, pois há um problema com a impressora fiscal."))
				{
					AguardarProgresso.Ocultar();
					return false;
				}
			}
			else
			{
				if (!ComunicacaoECF.VerificarStatusECF(mostrarMsgFalhaComunicacaoECF, "A opção selecionada não pode ser executada, pois há um problema com a impressora fiscal."))
				{
					AguardarProgresso.Ocultar();
					return false;
				}
			}

			string msg;
			// An unauthorised ECF also shows its reason and a pointer to technical support, even
			// on the quiet path.
			if (!Fiscal.ValidarAutorizacaoECFConectado(out msg))
			{
				AguardarProgresso.Ocultar();
				System.Windows.MessageBox.Show(msg + "\r\nEntre em contato com o suporte técnico.");
				return false;
			}

			AguardarProgresso.Ocultar();
			return true;
		}

		private void buttonRegistroManualDocsEmitidos_Click(object sender, RoutedEventArgs e)
		{
			// The ECF is retested without messages even when already connected. Manual invoices
			// are refused while the link is down.
			if (!validarECF(false, true))
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("As notas fiscais que foram emitidas manualmente só poderão ser registradas quando a comunicação com o ECF estiver reestabelecida.", TiposMensagem.Informacao);
				Util.CarregarTemaAntigo();
				return;
			}

			// A null user means the password release was cancelled or failed. Otherwise that
			// user's id is recorded in the audit trail before the manual-sale screen opens.
			Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Registro de Nota Fiscal emitida manualmente", PapeisUsuario.Operador);
			
			if (usuario == null)
			{
				Util.CarregarTemaAntigo();
				return;
			}
			
			Auditoria.Registrar("Autorizado o registro de NF emitida manualmente", OperacoesTrilhaAuditoria.RegistroManualNFEmitida, usuario.Id);

			LancamentoVendaManual lancamentoVendaManual = new LancamentoVendaManual();
			lancamentoVendaManual.ShowActivated = true;
			lancamentoVendaManual.Topmost = true;
			lancamentoVendaManual.Owner = this;
			lancamentoVendaManual.ShowDialog();
			Util.CarregarTemaAntigo();
		}

		private void buttonPromocoes_Click(object sender, RoutedEventArgs e)
		{
			if (!mostrarTab(configuracaoPromocoes))
			{
				// Promotions need at least one current fuel. When there is none, no tab is created
				// and the field stays null, so the next click checks again.
				List<Data.Combustivel> combustiveis = Business.Combustivel.RecuperarCombustiveisVigentes();

				if (Util.IsNullOrEmpty(combustiveis))
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("As promoções envolvem apenas venda de combustíveis.\r\nNão existe nenhum combustível ativo neste estabelecimento.", TiposMensagem.Informacao);
					Util.CarregarTemaAntigo();
				}
				else
				{
					configuracaoPromocoes = new ConfiguracaoPromocoes(combustiveis);
					abrirTab(configuracaoPromocoes, "Configuração de promoções");
				}
			}
		}

		private void buttonVendaProdutosDia_Click(object sender, RoutedEventArgs e)
		{
			// The filter window handles the daily product sales report modally; the theme is
			// restored once it closes.
			FiltroVendasProdutosDia filtro = new FiltroVendasProdutosDia();
			filtro.ShowDialog();
			Util.CarregarTemaAntigo();
		}

		private void buttonFichasPreConta_Click(object sender, RoutedEventArgs e)
		{
			if (!mostrarTab(cadastroFicha))
			{
				cadastroFicha = new CadastroFichaPreConta();
				abrirTab(cadastroFicha, "Cadastro de Fichas (Comanda Eletrônica)");
			}
		}

		private void buttonGrupoFichasPreConta_Click(object sender, RoutedEventArgs e)
		{
			if (!mostrarTab(cadastroGrupoFichas))
			{
				cadastroGrupoFichas = new CadastroGrupoFichas();
				abrirTab(cadastroGrupoFichas, "Cadastro de Grupo de Fichas (Comanda Eletrônica)");
			}
		}

		private void buttonExportarProdutosServicoPreContas_Click(object sender, RoutedEventArgs e)
		{
			Business.PreConta.ExportarProdutosParaServicoPreContas();

			Util.CarregarTemaAntigo();
		}

		private void buttonExportarClientesServicoPreContas_Click(object sender, RoutedEventArgs e)
		{
			Business.PreConta.ExportarClientesParaServicoPreContas();

			Util.CarregarTemaAntigo();
		}

		private void buttonOrdemPrateleira_Click(object sender, RoutedEventArgs e)
		{
			if (!mostrarTab(ordemPrateleira))
			{
				// The status message covers the construction of the shelf-order control, which
				// loads its product list.
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Carregando tela de ordem de exposição dos produtos na prateleira");
				ordemPrateleira = new OrdemPrateleira();
				abrirTab(ordemPrateleira, "Ordem dos Produtos na Prateleira");
			}
		}

        private void buttonEmissaoNFAgregacaoInsumos_Click(object sender, RoutedEventArgs e)
		{
			// Lazy loading is forced and the data-access session is cleared before the invoices
			// are emitted; the flag is turned off again after emission.
			CacheDados.ForcarLazyLoad = true;
			DAO.ForcarLimpezaSessaoAcessoBancoDados();

			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo NFs de agregação de insumos");
			Fiscal.EmitirNFAgregacaoInsumos();
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

			CacheDados.ForcarLazyLoad = false;
			Util.CarregarTemaAntigo();
		}

		private void buttonExportarFichasCatraca_Click(object sender, RoutedEventArgs e)
		{
			ComunicacaoCatraca.ExportarFichas();

			Util.CarregarTemaAntigo();
		}

		/// <summary>
		/// The period prompt defaults to the date and shift of the last till, or stays empty when
		/// there is none. After a period is confirmed, the loyalty programs are started and, if
		/// this program initialised, its points for the period are resent. The count in Resultado
		/// decides the message, and the final message is also logged.
		/// </summary>
		private void buttonEnviarPontuacaoPeriodoTimeCard_Click(object sender, RoutedEventArgs e)
		{
			DateTime? dataInicial = null;
			DateTime? dataFinal = null;
			int? turnoInicial = null;
			int? turnoFinal = null;

			if (Sistema.UltimoCaixa != null)
			{
				dataInicial = Sistema.UltimoCaixa.DataMovimento;
				dataFinal = Sistema.UltimoCaixa.DataMovimento;
				turnoInicial = (int)Sistema.UltimoCaixa.Turno;
				turnoFinal = (int)Sistema.UltimoCaixa.Turno;
			}

			RetornoComunicacaoUsuario retornoSelecionarPeriodo = CacheDados.ComunicacaoUsuario.SolicitarPeriodoDataTurno(
				Sistema.NomeFantasiaTimeCard, "Período para reenvio da pontuação", dataInicial, turnoInicial, dataFinal, turnoFinal);

			if (retornoSelecionarPeriodo.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
			{
				Util.GerarLog(TiposLog.Informacao, "Solicitado o reenvio da pontuação de um período para o programa Time Card");
				
				RetornoSelecaoPeriodo periodoSelecionado = retornoSelecionarPeriodo.Conteudo as RetornoSelecaoPeriodo;

				string mensagem = string.Empty;

				GerenciadorProgramasFidelidade.IniciarProgramasFidelidade();

				if(GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.TimeCard))
				{					
					ResultadoMetodo resultadoEnvioPontuacao = GerenciadorProgramasFidelidade.EnviarPontuacaoPeriodo(periodoSelecionado, 0, ProgramasFidelidade.TimeCard);
					
					if(resultadoEnvioPontuacao.Sucesso)
					{
						int quantidadePontuacaoEnviada = 0;

						// Resultado is boxed. Anything that is not an int counts as 0 sent and
						// leads to the "nothing to send" message.
						if(resultadoEnvioPontuacao.Resultado is int?)
							quantidadePontuacaoEnviada = (int)(resultadoEnvioPontuacao.Resultado as int?);

						if(quantidadePontuacaoEnviada > 0)
						{
							// One point set gives "Foi enviada 1 pontuação"; three give "Foram
							// enviadas 3 pontuações".
							bool plural = quantidadePontuacaoEnviada > 1;
							mensagem = string.Format("Envio concluído com sucesso.\r\n\r\nFo{1} enviada{2} {0} pontuaç{3} para o programa '{4}'.", 
								quantidadePontuacaoEnviada,
								plural ? "ram" : "i",
								plural ? "s" : string.Empty,
								plural ? "ões" : "ão",
								Sistema.NomeFantasiaTimeCard);
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Informacao);
						}
						else
						{
							mensagem = "Não existe nenhuma pontuação nesse período para ser enviada.";
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Informacao);
						}
					}
					else
					{
						mensagem = resultadoEnvioPontuacao.Mensagem;

						if(Util.IsNullOrTrimEmpty(mensagem))
							mensagem = "Não foi possível concluir o envio das pontuações do período.";

						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
					}					
				}
				else
				{
					mensagem = "O programa '" + Sistema.NomeFantasiaTimeCard + "' não foi inicializado corretamente.";
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Negacao);
				}

				Util.GerarLog(TiposLog.Informacao, "Resultado do envio das pontuações do período: " + mensagem);
			}

			Util.CarregarTemaAntigo();
		}

        /// <summary>
        /// Same flow as the other resend, with one extra rule: the selected period must not include
        /// a till that is still open. Lazy loading is forced around the send itself.
        /// </summary>
        private void buttonEnviarPontuacaoPeriodoDotz_Click(object sender, RoutedEventArgs e)
        {
            DateTime? dataInicial = null;
            DateTime? dataFinal = null;
            int? turnoInicial = null;
            int? turnoFinal = null;

            if (Sistema.UltimoCaixa != null)
            {
                dataInicial = Sistema.UltimoCaixa.DataMovimento;
                dataFinal = Sistema.UltimoCaixa.DataMovimento;

                turnoInicial = (int)Sistema.UltimoCaixa.Turno;
                turnoFinal = (int)Sistema.UltimoCaixa.Turno;
            }

            RetornoComunicacaoUsuario retornoSelecionarPeriodo = CacheDados.ComunicacaoUsuario.SolicitarPeriodoDataTurno(
				"Dotz", "Período para reenvio da pontuação", dataInicial, turnoInicial, dataFinal, turnoFinal);

            if (retornoSelecionarPeriodo.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
            {
				string mensagem = string.Empty;

				RetornoSelecaoPeriodo periodoSelecionado = retornoSelecionarPeriodo.Conteudo as RetornoSelecaoPeriodo;

				List<Data.Caixa> caixasAbertos = Business.Caixa.RecuperarCaixasAbertos();

				bool verificarCaixasAbertos = false;

				foreach(Data.Caixa caixa in caixasAbertos)
				{
					// A till is inside the period when its date and shift are at or after the
					// start and at or before the end. For day D shift 2 to day D+1 shift 1, an
					// open till on D shift 3 is inside and blocks the send. D shift 1 is before
					// the period and D+1 shift 2 is after it.
					bool tratarPeriodoSeguinte = caixa.DataMovimento > periodoSelecionado.DataInicial || 
						(caixa.DataMovimento == periodoSelecionado.DataInicial && caixa.Turno >= periodoSelecionado.TurnoInicial);

					bool foraPeriodoAnterior = caixa.DataMovimento < periodoSelecionado.DataFinal ||
						(caixa.DataMovimento == periodoSelecionado.DataFinal && caixa.Turno <= periodoSelecionado.TurnoFinal);

					if(tratarPeriodoSeguinte && foraPeriodoAnterior)
					{
						mensagem = string.Format("Data Mov: {0:dd/MM/yyyy} - Turno: {1} - PDV: {2}\r\n\r\nEsse turno está aberto. Através dessa funcionalidade é possível enviar as pontuações apenas de turnos que já foram fechados no caixa.",
							caixa.DataMovimento, caixa.Turno, caixa.NumeroPDV);
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Informacao);

						verificarCaixasAbertos = true;

						// The first open till found inside the period is reported and ends the
						// check.
						break;
					}
				}

				if(!verificarCaixasAbertos)
				{
					Util.GerarLog(TiposLog.Informacao, "Solicitado o reenvio da pontuação de um período para o programa Dotz");

					GerenciadorProgramasFidelidade.IniciarProgramasFidelidade();

					if(GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.Dotz))
					{
						// The data-access session is cleared before the send, and lazy loading is
						// on only while the send runs.
						CacheDados.ForcarLazyLoad = true;
						DAO.ForcarLimpezaSessaoAcessoBancoDados();

						ResultadoMetodo resultadoEnvioPontuacao = GerenciadorProgramasFidelidade.EnviarPontuacaoPeriodo(periodoSelecionado, 0, ProgramasFidelidade.Dotz);

						CacheDados.ForcarLazyLoad = false;

						if(resultadoEnvioPontuacao.Sucesso)
						{
							int quantidadePontuacaoEnviada = 0;

							if(resultadoEnvioPontuacao.Resultado is int?)
								quantidadePontuacaoEnviada = (int)(resultadoEnvioPontuacao.Resultado as int?);

							if(quantidadePontuacaoEnviada > 0)
							{
								bool plural = quantidadePontuacaoEnviada > 1;
								mensagem = string.Format("Envio concluído com sucesso.\r\n\r\nFo{1} enviada{2} {0} pontuaç{3} para o programa Dotz.",
									quantidadePontuacaoEnviada,
									plural ? "ram" : "i",
									plural ? "s" : string.Empty,
									plural ? "ões" : "ão");
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Informacao);
							}
							else
							{
								mensagem = "Não existe nenhuma pontuação nesse período para ser enviada.";
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Informacao);
							}
						}
						else
						{
							mensagem = resultadoEnvioPontuacao.Mensagem;

							if(Util.IsNullOrTrimEmpty(mensagem))
								mensagem = "Não foi possível concluir o envio das pontuações do período.";

							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
						}
					}
					else
					{
						mensagem = "O programa Dotz não foi inicializado corretamente.";
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Negacao);
					}
				}

				// The message is logged even when an open till blocked the send, so the log
				// records that reason as well.
				Util.GerarLog(TiposLog.Informacao, "Resultado do envio das pontuações do período: " + mensagem);
            }

            Util.CarregarTemaAntigo();
        }

		private void buttonRoteamentoFilaProducaoPDA_Click(object sender, RoutedEventArgs e)
		{
			if (!mostrarTab(roteamentoFilaProducao))
			{
				// Production-queue routing uses the usual tab pattern.
				roteamentoFilaProducao = new RoteamentoFilaProducao();
				abrirTab(roteamentoFilaProducao, "Roteamento Fila de Produção");
			}
		}

		private void buttonPrecoCombustivel_Click(object sender, RoutedEventArgs e)
		{
			if (!mostrarTab(precoCombustivel))
			{
				// The fuel price registry also opens as a reusable tab.
				precoCombustivel = new PrecoCombustivel();
				abrirTab(precoCombustivel, "Preço de Combustível");
			}
		}

		private void buttonExportarParametrizacao_Click(object sender, RoutedEventArgs e)
		{
			List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes>();

			foreach (OpcoesExportacao tipo in Enum.GetValues(typeof(OpcoesExportacao)))
			{
				opcoes.Add(new ItemListaOpcoes((int)tipo, Util.GetDescription(tipo), tipo == OpcoesExportacao.ExportacaoCompleta));
			}

			RetornoComunicacaoUsuario retornoFormaExportacao = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Exportação", opcoes, true, false);
			if(retornoFormaExportacao.Resultado == TiposRetornoComunicacaoUsuario.ReceberDados)
			{
				if (!Directory.Exists(Path.Combine(Util.PastaConfig, "Exportacao")))
					Directory.CreateDirectory(Path.Combine(Util.PastaConfig, "Exportacao"));

				System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

				folderBrowserDialog.Reset();
				folderBrowserDialog.ShowNewFolderButton = true;
				folderBrowserDialog.SelectedPath = Path.Combine(Util.PastaConfig, "Exportacao");
				folderBrowserDialog.Description = "Informe o diretório onde o arquivo de exportação será salvo:";
			
				if(folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					string arquivoXML;
					Sistema.ExportarConfiguracao((OpcoesExportacao)(retornoFormaExportacao.Conteudo as ItemListaOpcoes).Id, false, folderBrowserDialog.SelectedPath, out arquivoXML);
					Replicador.Business.Replicador.ExportarArquivoParametrizacaoParaRetaguarda(arquivoXML, (OpcoesExportacao)(retornoFormaExportacao.Conteudo as ItemListaOpcoes).Id);
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O arquivo foi salvo em {0}", folderBrowserDialog.SelectedPath), TiposMensagem.Informacao);
				}
			}

			Util.CarregarTemaAntigo();
		}

		private void buttonImportarParametrizacao_Click(object sender, RoutedEventArgs e)
		{
			// Option 1 pulls parameters from the back office through the replicator. Option 2
			// imports a local .cfwConfig file after an explicit confirmation, because the current
			// values are overwritten.
			List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes>() { new ItemListaOpcoes(1, "Importar do retaguarda"), new ItemListaOpcoes(2, "Importar do computador local") };

			RetornoComunicacaoUsuario retornoFormaExportacao = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Importação", opcoes, true, false);
			if (retornoFormaExportacao.Resultado == TiposRetornoComunicacaoUsuario.ReceberDados)
			{
				if ((retornoFormaExportacao.Conteudo as ItemListaOpcoes).Id == 1)
				{
					Replicador.Business.Replicador.ProcessarImportacaoParametrosDoPfwin();
				}
				else
				{
					Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
					dialog.Filter = "Arquivo de configuração CFWin (*.cfwConfig)|*.cfwConfig";
					dialog.InitialDirectory = Path.Combine(Util.PastaConfig, "Exportacao");

					if (dialog.ShowDialog() == true)
					{
						if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente prosseguir com a importação?\r\n\r\nOs valores atuais dos cadastros e parâmetros serão substituídos e essa operação não poderá ser revertida.\r\n\r\nÉ aconselhável realizar um backup do banco de dados antes de prosseguir com a importação.", TiposMensagem.Negacao))
						{
							bool sucesso = Perfil.ImportarParametrizacaoArquivo(dialog.FileName);
							// Permissions and button states are reapplied and re-exported whether
							// or not the import succeeded, since a failed import may already have
							// applied some of the values.
							atualizarAplicacaoPermissoes();

							if (sucesso)
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Importação concluída com sucesso.");
							else
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro durante o processo de importação. As configurações podem ter sido atualizadas parcialmente.");
						}
					}
				}
			}

			Util.CarregarTemaAntigo();
		}
		
		private void buttonAtualizarSAT_Click(object sender, RoutedEventArgs e)
		{
			// Runs the SAT update routine, then restores the theme.
			ComunicacaoSAT.TratarAtualizacaoSATSEFAZ(true);
			Util.CarregarTemaAntigo();
		}

		private void buttonAtivacaoTerminalQRBeltaro_click(object sender, RoutedEventArgs e)
		{
			// Needs the integration licence. An already active terminal only gets a message;
			// otherwise the activation tab is opened or reselected.
			if (validarLicencaQRBeltaro())
			{
				TerminalQRBeltaro terminalExistente = QrBeltaro.ObterTerminalQRBeltaro();

				if(terminalExistente != null)
				{
					AguardarProgresso.Ocultar();
					base.Focus();
					System.Windows.MessageBox.Show("Este terminal já está ativado para uso do QR Beltaro.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else
				{
					if (!mostrarTab(ativacaoTerminalQRBeltaroViaIdentificacao))
					{
						ativacaoTerminalQRBeltaroViaIdentificacao = new AtivacaoTerminalQRBeltaroViaIdentificacao();
						abrirTab(ativacaoTerminalQRBeltaroViaIdentificacao, "Ativação QR Beltaro Via RG");
					}
				}
			}
		}

		private void buttonConsultaTerminalQRBeltaro_click(object sender, RoutedEventArgs e)
		{
			// The query tab is built only when a terminal record exists. Its text boxes are filled
			// once from that record, so reselecting an open tab shows the data as they were when
			// it opened.
			if (validarLicencaQRBeltaro())
			{
				if (!mostrarTab(consultaTerminalQRBeltaro))
				{
					if (validarTerminalQRBeltaroExistente())
					{
						TerminalQRBeltaro terminal = QrBeltaro.ObterTerminalQRBeltaro();
						consultaTerminalQRBeltaro = new ConsultaTerminalQRBeltaro();
						consultaTerminalQRBeltaro.telaConsultaTerminalQRBeltaro.TextBoxNumeroRG.Text = terminal.DescricaoPOS;
						consultaTerminalQRBeltaro.telaConsultaTerminalQRBeltaro.TextBoxIDPOS.Text = terminal.IdPOS;
						consultaTerminalQRBeltaro.telaConsultaTerminalQRBeltaro.TextBoxDataAtivacao.Text = terminal.DataAtivacao.ToString();
						abrirTab(consultaTerminalQRBeltaro, "Consulta Dados Ativação QR Beltaro");
					}
				}
			}
		}

		/// <summary>
		/// Shows a processing status around the activation call and reports the returned message
		/// with an information icon, whatever the outcome.
		/// </summary>
		private void ativarTerminalQRBeltaro(string rg)
		{
			ResultadoMetodo resultado = new ResultadoMetodo(true);
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Realizando ativação QR Beltaro.");
			resultado = QrBeltaro.AtivarTerminalQRBeltaro(string.Empty);
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			AguardarProgresso.Ocultar();
			base.Focus();
			System.Windows.MessageBox.Show(resultado.Mensagem, Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private void buttonAtivacaoRapidaTerminalQRBeltaro_click(object sender, RoutedEventArgs e)
		{
			// Quick activation skips the identification tab and calls activation directly once the
			// licence is valid.
			if (validarLicencaQRBeltaro())
			{
				ativarTerminalQRBeltaro(string.Empty);
			}
		}

		private void buttonDesativacaoTerminalQRBeltaro_click(object sender, RoutedEventArgs e)
		{
			// Deactivation needs both the licence and an existing terminal record, and that record
			// is passed to the tab's constructor.
			if (validarLicencaQRBeltaro())
			{
				if (!mostrarTab(desativacaoTerminalQRBeltaroViaIdentificacao))
				{
					if (validarTerminalQRBeltaroExistente())
					{
						TerminalQRBeltaro terminal = QrBeltaro.ObterTerminalQRBeltaro();
						desativacaoTerminalQRBeltaroViaIdentificacao = new DesativacaoQRBeltaroViaIdentificacao(terminal);
						abrirTab(desativacaoTerminalQRBeltaroViaIdentificacao, "Desativação QR Beltaro Via RG");
					}
				}
			}
		}

		/// <summary>
		/// Each validator here shows its own message and returns false on failure, so callers
		/// simply stop.
		/// </summary>
		private bool ValidarQrCodeAbasteceAi()
        {
			if (!QrIpiranga.ValidarLicencaQrAbasteceAi())
			{
				base.Focus();
				System.Windows.MessageBox.Show("O sistema não possui licença de uso para integração ou não esta ativo.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}
			return true;
        }

		private bool validarLicencaQRBeltaro()
		{
			if (!QrBeltaro.ValidarLicencaQrBeltaro())
			{
				base.Focus();
				System.Windows.MessageBox.Show("O sistema não possui licença de uso para integração com QR Beltaro. Se deseja adquirir o serviço entre em contato com a Beltaro.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}
			return true;
		}

		/// <summary>
		/// The terminal record is read again here; callers that need it read it once more after
		/// this check passes.
		/// </summary>
		private bool validarTerminalQRBeltaroExistente()
		{
			TerminalQRBeltaro terminalExistente = QrBeltaro.ObterTerminalQRBeltaro();
			if (terminalExistente == null)
			{
				base.Focus();
				System.Windows.MessageBox.Show("Não há registros de ativação deste PDV.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
				return false;
			}

			return true;
		}

		private void ButtonImpressaoQrCodeAbasteceAi(object sender, RoutedEventArgs e)
		{
			// ProcessarQrCodeAbasteceAiAsync is async void, so this handler returns at its first
			// await while the lookup goes on; its exceptions are not caught here.
			ProcessarQrCodeAbasteceAiAsync(sender, e);
		}

        /// <summary>
        /// Loops until a QR code arrives or the user declines a retry. Each success opens a new tab
        /// with a new control, since this path does not call mostrarTab. The processing status is
        /// hidden at the end of every pass through the loop.
        /// </summary>
        private async void ProcessarQrCodeAbasteceAiAsync(object sender, System.Windows.RoutedEventArgs e)
        {
			if (ValidarQrCodeAbasteceAi())
			{
				bool tentarNovamente = true;

				while (tentarNovamente)
				{
					ResultadoMetodo resultado = new ResultadoMetodo(true);
					CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Buscando QR Code.");
					ConsultaQRCodeIpirangaResponse qrCodeResponse = await new ComunicaoQrCode().ObterQrCodeAsync();

					if (qrCodeResponse != null)
					{
						// The QR image is drawn locally from the returned text; only the text
						// comes from the service.
						impressaoQRCodeIpiranga = new ImpressaoQRCodeIpiranga(qrCodeResponse.QrCode);
						impressaoQRCodeIpiranga.TelaImpressaoQRCodeAbasteceAi.ImageQRCode.Source =
							Util.ImageToBitmapSource(Util.GerarQRCode(qrCodeResponse.QrCode));

						System.Windows.Media.Imaging.BitmapImage webImage = new System.Windows.Media.Imaging.BitmapImage();
						System.Windows.Controls.Image imageControl = new System.Windows.Controls.Image();
						System.Windows.Controls.Border borda = new System.Windows.Controls.Border()
						{
							BorderThickness = new System.Windows.Thickness(50),
							CornerRadius = new System.Windows.CornerRadius(50),
							Padding = new System.Windows.Thickness(5),
							BorderBrush = System.Windows.Media.Brushes.Red
						};

						imageControl.Source = webImage;
						imageControl.Margin = new System.Windows.Thickness(4);
						imageControl.Width = 150;
						imageControl.Height = 120;
						
						impressaoQRCodeIpiranga.TelaImpressaoQRCodeAbasteceAi.PainelLogoWallets.Children.Add(imageControl);

						abrirTab(impressaoQRCodeIpiranga, "Exibir QR Code");
						tentarNovamente = false;
					}
					else
					{
						base.Focus();
						tentarNovamente = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Ocorreu algum problema ao tentar gerar o QR Abastece Aí, deseja tentar novamente ? \r\n\r\n Caso escolha não a operação será cancelada.", TiposMensagem.Negacao, true);
					}

					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				}
			}
		}

		/// <summary>
		/// Works only with the static QR code. When dynamic generation is configured (profile value
		/// 1), printing is refused. With a licence, an active terminal and no open tab, the code is
		/// fetched and drawn locally. Each wallet's logo is then loaded from its LogoLink into the
		/// panel before the tab opens.
		/// </summary>
		private void buttonImpressaoQRCodeQRBeltaro(object sender, RoutedEventArgs e)
		{
			if (validarLicencaQRBeltaro())
			{
				if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConfigurarQRCodeGeracaoDinamica)) == 1)
				{
					base.Focus();
					System.Windows.MessageBox.Show("Este PDV está configurado para gerar o QR Code dinamicamente a cada pagamento e por isso não poderá ser impresso aqui.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
				}
				else
				{
					if (validarTerminalQRBeltaroExistente())
					{
						if (!mostrarTab(impressaoQRCodeQRBeltaro))
						{
							ResultadoMetodo resultado = new ResultadoMetodo(true);
							CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Buscando QR Code QR Beltaro.");
							resultado = QrBeltaro.ObterQRCodeBeltaro();
							CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
							if (resultado.Sucesso)
							{
								QRBeltaro_Json_Classes.ConsultaQRCodeQRBeltaroResponse resultadoResponse = Util.ConverterTipoObjeto<QRBeltaro_Json_Classes.ConsultaQRCodeQRBeltaroResponse>(resultado.Resultado);
								// The response is converted to the QR response type; the QR text
								// and the wallet trading names go to the control's constructor.
								impressaoQRCodeQRBeltaro = new ImpressaoQRCodeQRBeltaro(resultadoResponse.Dados.QRCode, resultadoResponse.Dados.Wallets.Select(x => x.TradingName).ToList());
								impressaoQRCodeQRBeltaro.TelaImpressaoQRCodeQRBeltaro.ImageQRCode.Source = Util.ImageToBitmapSource(Util.GerarQRCode(resultadoResponse.Dados.QRCode));


								foreach (QRBeltaro_Json_Classes.ConsultaQRCodeQRBeltaroResponse.Wallet wallet in resultadoResponse.Dados.Wallets)
								{
									// BitmapImage built from a URI loads the logo from that
									// address, so each wallet image appears once it has loaded.
									System.Windows.Media.Imaging.BitmapImage webImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(wallet.LogoLink));
									System.Windows.Controls.Image imageControl = new System.Windows.Controls.Image();
									System.Windows.Controls.Border borda = new System.Windows.Controls.Border()
									{
										BorderThickness = new System.Windows.Thickness(50),
										CornerRadius = new System.Windows.CornerRadius(50),
										Padding = new System.Windows.Thickness(5),
										BorderBrush = System.Windows.Media.Brushes.Red
									};
									imageControl.Source = webImage;
									imageControl.Margin = new System.Windows.Thickness(4);
									imageControl.Width = 150;
									imageControl.Height = 120;

									impressaoQRCodeQRBeltaro.TelaImpressaoQRCodeQRBeltaro.PainelLogoWallets.Children.Add(imageControl);

								}
								abrirTab(impressaoQRCodeQRBeltaro, "Exibir QR Code Padrão QR Beltaro");
							}
							else
							{
								AguardarProgresso.Ocultar();
								base.Focus();
								System.Windows.MessageBox.Show(resultado.Mensagem, Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
							}
						}
					}
				}
			}


		}

		private void buttonHabilitarCancelaSanvitron_click(object sender, RoutedEventArgs e)
		{

		}

		private void buttonNomeCancelaSanvitron_click(object sender, RoutedEventArgs e)
		{

		}

		private void buttonURLAberturaCancelaSanvitron_click(object sender, RoutedEventArgs e)
		{

		}

		private void buttonEnderecoIPCancelaSanvitron_click(object sender, RoutedEventArgs e)
		{

		}

		private void buttonIdentificadorEstacionamentoSanvitron_click(object sender, RoutedEventArgs e)
		{

		}

		private void buttonIdentificadorGaragemSanvitron_click(object sender, RoutedEventArgs e)
		{

		}

		private void buttonTimeoutComunicacaoCancelaSanvitron_click(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// With the SAT queue profile set to 1, the user is asked to confirm. The configured queue
		/// is then loaded; when missing or not monitored it is reported and the operation ends,
		/// otherwise it is assigned to ComunicacaoSAT with UsarFilaSAT turned on. If the user
		/// confirmed, an activation code of 8 to 32 characters is requested and the manufacturer is
		/// set from the profile. The device data is then read and the AC string binding runs.
		/// </summary>
		private void ButtonVincularStingSAT_Click(object sender, RoutedEventArgs e)
        {
			bool realizarAssinatura = false;
			bool SAT = false;

			if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarSATfilaSAT)) == 1) 
				SAT = true;

			if(SAT)
            {
				FilaSAT FilaSat = new FilaSAT();

				realizarAssinatura = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Associação do equipamento a String AC SAT",
					"A associação do equipamento a String AC SAT é necessária caso o equipamento seja novo ou não tenha sido associado a String AC SAT.\r\n\r\n" +
				"   - O processo de associação pode levar até 30 minutos.\r\n" +
				"   - Para realizar a associação é necessário que nenhum outro PDV esteja utilizando o equipamento.\r\n\r\n" +
				"Deseja realizar a associação do equipamento SAT agora?", TiposMensagem.Negacao, true);
				FilaSat = DAO.RecuperarUnico<FilaSAT>(Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FilaSAT)));

				if (FilaSat is null)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É necessário configurar uma fila SAT.", TiposMensagem.Negacao);
					Util.GerarLog(TiposLog.Informacao, "Não configurou fila SAT.");
					return;
				}
				else if (!FilaSat.MonitoramentoAtivo)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format(
						"Fila SAT configurada ({0} - {1}) não está sendo monitorada. É necessário configurar o monitoramento desta fila no Gerenciador de Filas.",
						FilaSat.Id, FilaSat.Descricao), TiposMensagem.Negacao);
					Util.GerarLog(TiposLog.Informacao, "Não configurou fila SAT.");
					return;
				}

				ComunicacaoSAT.FilaSAT = FilaSat;
				ComunicacaoSAT.UsarFilaSAT = true;
			}
			else
            {
				realizarAssinatura = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Associação do equipamento a String AC SAT",
				"A associação do equipamento SAT a String AC SAT é necessária caso o equipamento seja novo ou não tenha sido associado a String AC SAT.\r\n\r\n" +
				"O processo de associação pode levar até 30 minutos.\r\n\r\n" +
				"Deseja realizar a associação do equipamento SAT agora?", TiposMensagem.Negacao, true);
			}
			

            if (realizarAssinatura)
            {
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("SAT", "Informe o código de ativação do SAT", 8, 32, true, false, "");

                // Cancelling the code prompt ends the operation with no further message.
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelamento) 
					return;

                string codAtivacao = (retorno.Conteudo as string).ToString();
                FabricanteSAT fabricanteSAT = (FabricanteSAT)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FabricanteSAT));
                Melnorel.RenlaZa.SAT.SAT.DefinirFabricanteSAT(fabricanteSAT);

                bool dataLimiteAssinaturaACSAT;
                bool licencaSemCodigoVinculacaoACSAT;

                // Binding runs only after the device data was read. Its two out flags then choose
                // between the deadline notice, the missing-signature warning and the success
                // message.
                if (ObtemDadosEquipamentoSat(codAtivacao) && ComunicacaoSAT.BotaoDefinirCodigoVinculacaoACSAT(out dataLimiteAssinaturaACSAT, out licencaSemCodigoVinculacaoACSAT))
                {
					if (dataLimiteAssinaturaACSAT) 
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data limite para a troca de assinatura do SAT (String AC Beltaro) foi atingida.");
					else if (licencaSemCodigoVinculacaoACSAT) 
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO!! O certificado do sistema (licença de uso) não contém a assinatura para o SAT (String AC Beltaro).\r\n\r\n" +
							"O SAT vai parar de funcionar em breve!!\r\nEntre em contato com o suporte técnico e regularize a situação!");
					else 
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Assinatura do SAT (String AC Beltaro) realizada com sucesso.");

                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível realizar a assinatura da String AC SAT", TiposMensagem.Negacao);
                }
            }
        }

        /// <summary>
        /// Preconditions are checked in order: the XML backup folders must be configured and a tax
        /// regime must exist. Only then is the device queried with the activation code. Only return
        /// code 10000 counts as success; any other code shows the device's own description.
        /// </summary>
        private static bool ObtemDadosEquipamentoSat(string codAtivacao)
        {
            if (!Business.DocumentoFiscal.VerificarConfiguracaoDiretoriosBackupXML())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram configurados os diretórios para backup dos documentos eletrônicos (XMLs) referentes aos documentos fiscais das vendas.", TiposMensagem.Negacao);
                return false;
            }

            if (Sistema.ObtemRegimeTributarioAtualSat == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Regime tributário não cadastrado", TiposMensagem.Negacao);
                return false;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando SAT");
            Melnorel.RenlaZa.SAT.RetornoSAT retorno = ComunicacaoSAT.ObterDadosEquipamentoSAT(codAtivacao);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (Util.ToInt32(retorno.CodigoRetorno) == 10000)
                return true;

			CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível inicializar o SAT!\r\n\r\nDetalhes: " + retorno.DescricaoRetorno, TiposMensagem.Negacao);

			return false;
		}

		private void ButtonTrilhaAuditoriaAPI_Click(object sender, RoutedEventArgs e)
		{
			// The API audit trail viewer opens as a reusable tab, like the registries.
			if (!mostrarTab(trilhaAuditoriaAPI))
			{
				trilhaAuditoriaAPI = new VisualizarTrilhaAuditoriaAPI();
				abrirTab(trilhaAuditoriaAPI, "Trilha de auditoria APIs");
			}
		}
	}
}
