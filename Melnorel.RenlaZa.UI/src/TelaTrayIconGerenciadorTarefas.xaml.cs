/*
 * Runs the queue manager's tray icon and its two-item menu, Configurar and Encerrar. Either item
 * must pass an authorization check before the host is told: Configurar raises
 * EventoSolicitarConfiguracao, and Encerrar goes through SolicitarEncerramento to
 * EventoSolicitacaoEncerramento. The check tries each configured queue database in order and asks
 * for a manager password against the first one that opens; if none opens, it falls back to the
 * daily password. The menu is disabled while a check runs. AbrirTelaConfigurador keeps the modal
 * configurator in a field so that tray clicks bring it forward. Repeated balloon texts are
 * throttled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
	public partial class TelaTrayIconGerenciadorTarefas : BaseWindow
	{
        public TelaTrayIconGerenciadorTarefas()
		{
			this.InitializeComponent();

            // Sets the shared CacheDados.ComunicacaoUsuario that every prompt and message in this
            // class goes through, before any menu click can reach the authorization check.
            CacheDados.ComunicacaoUsuario = new ComunicacaoUsuario();
            this.taskbarIconGerenciadorTarefas.ContextMenu = new ContextMenu();
            // Opened is hooked so that a menu disabled by a running authorization closes again as
            // soon as it opens.
            this.taskbarIconGerenciadorTarefas.ContextMenu.Opened += new System.Windows.RoutedEventHandler(ContextMenu_Opened);
            this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Gerenciador de Filas", "Iniciando...", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
            
            MenuItem opcaoMenuConfigurar = new MenuItem();
            opcaoMenuConfigurar.Header = new TextBlock() { Text = "Configurar", FontSize = 16 };
            opcaoMenuConfigurar.Click += new System.Windows.RoutedEventHandler(opcaoMenuConfigurar_Click);
            this.taskbarIconGerenciadorTarefas.ContextMenu.Items.Add(opcaoMenuConfigurar);

            MenuItem opcaoMenuSair = new MenuItem();
            opcaoMenuSair.Header = new TextBlock() { Text = "Encerrar", FontSize = 16 };
            opcaoMenuSair.Click += new System.Windows.RoutedEventHandler(opcaoMenuSair_Click);
            this.taskbarIconGerenciadorTarefas.ContextMenu.Items.Add(opcaoMenuSair);
        }

        /// <summary>
        /// Closing a disabled menu right away keeps a second Configurar or Encerrar from starting
        /// while an earlier prompt is pending.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (!this.taskbarIconGerenciadorTarefas.ContextMenu.IsEnabled)
                this.taskbarIconGerenciadorTarefas.ContextMenu.IsOpen = false;
        }

        /// <summary>
        /// Raised directly after an authorized Encerrar or any call to SolicitarEncerramento, so
        /// the host must subscribe before the menu is used.
        /// </summary>
        public delegate void DelegateEventoSolicitacaoEncerramento();
        public event DelegateEventoSolicitacaoEncerramento EventoSolicitacaoEncerramento;

        /// <summary>
        /// Raised after an authorized Configurar; on that path the menu is left disabled by this
        /// class.
        /// </summary>
        public delegate void DelegateEventoSolicitacaoConfiguracao();
        public event DelegateEventoSolicitacaoConfiguracao EventoSolicitarConfiguracao;

        /// <summary>
        /// Non-null only while AbrirTelaConfigurador's modal dialog is showing; the tray click
        /// handlers use it to find and focus that window.
        /// </summary>
        private AssistenteConfiguracaoGerenciadorTarefas configurador = null;
        /// <summary>
        /// The last balloon text and the time it was shown, kept separately for warnings and
        /// errors, let MostrarBalaoMensagemBandejaIcones drop repeats.
        /// </summary>
        private string ultimaMensagemAvisoBalao = null;
        private string ultimaMensagemErroBalao = null;
        private DateTime dataHoraUltimaMensagemAvisoBalao = DateTime.MinValue;
        private DateTime dataHoraUltimaMensagemErroBalao = DateTime.MinValue;

        private void opcaoMenuConfigurar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, "Foi acionada a opção 'Configurar' do menu");
            // Disabled before the prompt so the menu cannot be reopened during it; it is
            // re-enabled only if authorization is refused.
            this.taskbarIconGerenciadorTarefas.ContextMenu.IsEnabled = false;

            if (!verificarAutorizacaoParaExecucaoFuncao("Configuração do Gerenciador de Filas"))
            {
                Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, "NÃO foi autorizada a configuração do aplicativo");
                this.taskbarIconGerenciadorTarefas.ContextMenu.IsEnabled = true;
            }
            else
            {
                Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, "FOI autorizada a configuração do aplicativo");
                this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Gerenciador de Filas", "Suspendendo monitoramento para permitir a configuração do aplicativo", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                EventoSolicitarConfiguracao();
            }
        }

        private void opcaoMenuSair_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, "Foi acionada a opção 'Encerrar' do menu");
            // Same pattern as Configurar; on approval SolicitarEncerramento removes the menu
            // entirely.
            this.taskbarIconGerenciadorTarefas.ContextMenu.IsEnabled = false;

            if (!verificarAutorizacaoParaExecucaoFuncao("Encerramento do Gerenciador de Filas"))
            {
                Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, "NÃO foi autorizado o encerramento do aplicativo");
                this.taskbarIconGerenciadorTarefas.ContextMenu.IsEnabled = true;
            }
            else
            {
                Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, "FOI autorizado o encerramento do aplicativo");
                SolicitarEncerramento();
            }
        }

        /// <summary>
        /// Returns true only when the configurator closes with DialogResult true; a null result
        /// counts as false. Clearing the field afterwards stops tray clicks from being redirected.
        /// </summary>
        public bool AbrirTelaConfigurador()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Abrindo configurador");
            this.configurador = new AssistenteConfiguracaoGerenciadorTarefas();
            bool retorno = this.configurador.ShowDialog().GetValueOrDefault();
            this.configurador = null;

            return retorno;
        }

        /// <summary>
        /// Skips a balloon whose text matches the last one of its kind shown less than 30 seconds
        /// ago (errors) or 2 minutes ago (warnings). The stored time moves only when a balloon is
        /// shown, so an error repeated every 10 seconds appears at 0 s, 30 s, 60 s and so on. A
        /// different text is always shown.
        /// </summary>
        public void MostrarBalaoMensagemBandejaIcones(string msg, bool erro)
        {
            if (erro)
            {
                if (this.ultimaMensagemErroBalao == msg && DateTime.Now.Subtract(this.dataHoraUltimaMensagemErroBalao).TotalSeconds < 30.0)
                    return;

                this.ultimaMensagemErroBalao = msg;
                this.dataHoraUltimaMensagemErroBalao = DateTime.Now;

                System.Media.SystemSounds.Exclamation.Play();
                this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Atenção!", msg, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Error);
            }
            else
            {
                if (this.ultimaMensagemAvisoBalao == msg && DateTime.Now.Subtract(this.dataHoraUltimaMensagemAvisoBalao).TotalMinutes < 2.0)
                    return;

                this.ultimaMensagemAvisoBalao = msg;
                this.dataHoraUltimaMensagemAvisoBalao = DateTime.Now;

                System.Media.SystemSounds.Beep.Play();
                this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Atenção!", msg, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Warning);
            }
        }

        /// <summary>
        /// The menu is disabled, closed and detached before the event fires, so nothing more can be
        /// chosen while the host shuts down.
        /// </summary>
        public void SolicitarEncerramento()
        {
            this.taskbarIconGerenciadorTarefas.ContextMenu.IsEnabled = false;
            this.taskbarIconGerenciadorTarefas.ContextMenu.IsOpen = false;
            this.taskbarIconGerenciadorTarefas.ContextMenu = null;

            this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Gerenciador de Filas", "Encerrando...", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);

            EventoSolicitacaoEncerramento();
        }

        /// <summary>
        /// The TaskbarIcon is hidden, cleared and disposed before the window is closed.
        /// </summary>
        public void Fechar()
        {
            this.taskbarIconGerenciadorTarefas.Visibility = System.Windows.Visibility.Collapsed;
            this.taskbarIconGerenciadorTarefas.Icon = null;
            this.taskbarIconGerenciadorTarefas.Dispose();
            this.Close();
        }

        /// <summary>
        /// While the configurator is open, a click on the tray icon focuses that window and the
        /// event is marked handled.
        /// </summary>
        private void taskbarIconGerenciadorTarefas_TrayRightMouseDown(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.verificarTelaConfiguracaoJaAberta())
                e.Handled = true;
        }

        private void taskbarIconGerenciadorTarefas_TrayLeftMouseDown(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.verificarTelaConfiguracaoJaAberta())
                e.Handled = true;
        }

        /// <summary>
        /// Returns true only when the configurator exists and is visible, after bringing it to the
        /// front and focusing it.
        /// </summary>
        private bool verificarTelaConfiguracaoJaAberta()
        {
            if (configurador != null && configurador.Visibility == System.Windows.Visibility.Visible)
            {
                UIFunctions.BringToFront(configurador);
                configurador.Focus();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when a manager authorizes through the first reachable queue database. If no
        /// database opens, it returns true when the daily password is typed correctly within 3
        /// tries. Cancelling the daily-password prompt ends the check unauthorized.
        /// </summary>
        private bool verificarAutorizacaoParaExecucaoFuncao(string nomeFuncao)
        {
            this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Gerenciador de Filas", "Preparando execução do comando...", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);

            List<ConexaoBancoDados> listaConexoesFilas;
            List<RoteamentoFilaImpressao> listaRoteamentoFilasImpressao;
            RoteamentoFilaSAT roteamentoFilaSAT;

            // A null or empty connection list skips straight to the daily-password fallback.
            GerenciadorTarefas.LerConfiguracoes(out listaConexoesFilas, out listaRoteamentoFilasImpressao, out roteamentoFilaSAT);

            bool autorizado = false;

            ConexaoBancoDados bd = null;
            if (!Util.IsNullOrEmpty(listaConexoesFilas))
            {
                foreach (ConexaoBancoDados cnx in listaConexoesFilas)
                {
                    bool repetir = false;
                    int tentativa = 0;
                    // Each connection gets at most two attempts: the first failure waits one
                    // second and retries, and the second moves on to the next connection.
                    do
                    {
                        this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Gerenciador de Filas", "Preparando execução do comando...", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);

                        repetir = false;
                        tentativa++;
                        try
                        {
                            // The IP and port are probed before the connection is opened, using
                            // port 3050 when Porta is blank. A failed probe is thrown so it is
                            // logged and retried like a connection error.
                            if (!Util.TestarAcessoIPPorta(cnx.Servidor, Util.IsNullOrTrimEmpty(cnx.Porta) ? 3050 : Util.ToInt32(cnx.Porta)))
                                throw new System.Exception("Não foi possível acessar o IP e porta configurados");

                            this.taskbarIconGerenciadorTarefas.ShowBalloonTip("Gerenciador de Filas", "Preparando execução do comando...", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
                            Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, string.Format("Tentando acesso ao banco de dados '{0}' - tentativa {1}", cnx.Apelido ?? "** sem nome **", tentativa));
                            Business.Sistema.AbrirConexao(cnx);
                            bd = cnx;
                            Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, string.Format("Conseguiu acesso ao banco de dados '{0}'", cnx.Apelido ?? "** sem nome **"));
                            // Leaves the retry loop with bd set; the check after the loop then
                            // stops scanning further connections.
                            break;
                        }
                        catch (System.Exception ex)
                        {
                            Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, string.Format("ERRO de acesso ao banco de dados '{0}': {1}", cnx.Apelido ?? "** sem nome **", Util.GetExceptionDetails(ex)));
                            if (tentativa == 1)
                            {
                                System.Threading.Thread.Sleep(1000);
                                repetir = true;
                            }
                        }
                    } while (repetir);

                    if (bd != null)
                        break;
                }
            }

            if (bd != null)
            {
                // The prompt names the function and the database alias and requires the Gerente
                // role, checked against the opened session; a null user means refusal.
                Data.Usuario usr = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha(nomeFuncao + "\r\n(banco '" + bd.Apelido + "')", PapeisUsuario.Gerente, bd.Sessao);
                if(usr!=null)
                {
                    Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, string.Format("Autorização concedida pelo usuário '{0}'", usr.Login ?? "** sem nome **"));
                    autorizado = true;
                }

                // The connection is closed and disposed whether or not authorization was granted,
                // and DbConnection is left null on the connection entry.
                bd.DbConnection.Close();
                bd.DbConnection.Dispose();
                bd.DbConnection = null;
            }
            else
            {
                bool repetir = false;
                int tentativa = 0;
                do
                {
                    repetir = false;
                    tentativa++;
                    // Any result other than OK, such as cancelling, leaves repetir false and ends
                    // the loop unauthorized.
                    var ret = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha(Util.ModuloName, nomeFuncao + "\r\nInforme a senha do dia para liberação", false, 6);
                    if (ret.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                    {
                        // Null content is compared as an empty string.
                        if ((ret.Conteudo ?? string.Empty).ToString() == Business.Sistema.GerarSenhaDia())
                        {
                            Util.GerarLog(TiposLog.ChamadoMetodoEnvioImpressao, "Autorização concedida através da senha do dia");
                            autorizado = true;
                        }
                        else
                        {
                            // Tries 1 and 2 show "Senha inválida" and ask again; a third wrong try
                            // adds the limit notice and stops.
                            bool ultimaTentativa = tentativa >= 3;
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida" + (ultimaTentativa ? "\r\nO limite de 3 tentativas foi atingido" : string.Empty), TiposMensagem.Aviso, Util.ModuloName);
                            if (!ultimaTentativa)
                                repetir = true;
                        }
                    }
                } while (repetir);
            }

            return autorizado;
        }
	}
}
