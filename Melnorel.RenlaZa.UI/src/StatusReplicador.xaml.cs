/*
 * Runs a monitor window for the data replication service. On load it reads the configured database
 * connections, builds one tab with a status presenter for each, and starts a timer that repeatedly
 * calls atualizarDadosReplicacao. Each refresh reads the Windows service state to set the status
 * text, its colour and the start/restart buttons. It then configures each connection's session and
 * loads that database's latest replication status and unresolved failures into the matching
 * presenter. The service buttons and the tray icon stop the timer before acting and start it again
 * afterwards. Closing the window stops the timer and closes every connection's session and
 * database connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Text;
using Melnorel.RenlaZa;
using Melnorel.RenlaZa.Business;
using System.ServiceProcess;
using System.Windows.Media;
using Melnorel.RenlaZa.Data;
using System.IO;
using Melnorel.RenlaZa.Replicador.Business;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for StatusReplicador.xaml
    /// </summary>
    public partial class StatusReplicador : BaseWindow
    {
        /// <summary>
        /// Filled in Window_Loaded and shared by the refresh and by Window_Closed. It stays null
        /// when the executable check fails, which is why Window_Closed tests it.
        /// </summary>
        private System.Collections.Generic.List<ConexaoBancoDados> conexoes;
        /// <summary>
        /// Maps each connection's Apelido to its tab's presenter. Dictionary.Add throws if two
        /// connections share an Apelido.
        /// </summary>
        private Dictionary<string, ApresentacaoSituacaoReplicacao> controlesApresentacaoSituacaoReplicacao;
        /// <summary>
        /// Created in the constructor, but its interval is set only in Window_Loaded from the
        /// configured period.
        /// </summary>
        private System.Timers.Timer timerMonitor = null;

        public StatusReplicador()
        {
            InitializeComponent();
            timerMonitor = new System.Timers.Timer();
            timerMonitor.Elapsed += new System.Timers.ElapsedEventHandler(timerMonitor_Elapsed);

        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. The refresh touches WPF
        /// controls, so it is marshalled to the UI thread with Dispatcher.Invoke. Ticks while the
        /// window is hidden do nothing.
        /// </summary>
        void timerMonitor_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.IsVisible)
            {
                this.Dispatcher.Invoke((Action)(() =>
                {
                    atualizarDadosReplicacao();
                }));
            }
        }


        /// <summary>
        /// Toggles the window. Hiding stops the timer first so no refresh runs while hidden.
        /// Showing refreshes at once, so stale data is never displayed, and then restarts the
        /// timer.
        /// </summary>
        private void taskbarIconReplicador_TrayLeftMouseUp(object sender, RoutedEventArgs e)
        {
            if (this.IsVisible) { pararMonitoramento(); Hide(); }
            else
            {
                Show();
                Activate();
                // Called on the UI thread here, so Invoke runs the refresh synchronously before
                // the timer restarts.
                this.Dispatcher.Invoke((Action)(() =>
                {
                    atualizarDadosReplicacao();
                }));
                iniciarMonitoramento();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The path is relative, so it is looked up in the process's current working directory.
            if (!System.IO.File.Exists("ReplicadorCF.exe"))
            {
                MessageBox.Show("O serviço de Replicação de Dados não está instalado nesta máquina.", "Monitor de Replicação", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
            else
            {
                bool gravarLogs;
                int periodicidadeMonitoramento, tamanhoLog, maxLogs, MinSegundosEntreRequisicoes;
                // Only conexoes and the monitoring period are used here; the other settings are
                // read and discarded.
                Configuracao.ObterConfiguracoesBasicasReplicador(out conexoes, out periodicidadeMonitoramento, out gravarLogs, out tamanhoLog, out maxLogs, out MinSegundosEntreRequisicoes);

                controlesApresentacaoSituacaoReplicacao = new Dictionary<string, ApresentacaoSituacaoReplicacao>();

                foreach (var item in conexoes)
                {
                    ApresentacaoSituacaoReplicacao apresentador = new ApresentacaoSituacaoReplicacao();
                    apresentador.Tag = item.Apelido;
                    apresentador.MaxHeight = 1000;

                    TabItem tabItem = new TabItem();
                    tabItem.Header = item.Apelido;
                    tabItem.Content = apresentador;

                    tabControlConexoes.Items.Add(tabItem);
                    controlesApresentacaoSituacaoReplicacao.Add(item.Apelido, apresentador);
                }
                // A period of zero or less falls back to 10 seconds. For example, a configured 30
                // becomes an interval of 30000 ms, and -5 becomes 10000 ms.
                if (periodicidadeMonitoramento <= 0) periodicidadeMonitoramento = 10;
                timerMonitor.Interval = periodicidadeMonitoramento * 1000;
                textBlockIntervaloAtualizacao.Text = "(atualizado a cada " + periodicidadeMonitoramento.ToString() + " segundos)";
                // One refresh runs before the timer starts, so the tabs show data without waiting
                // a full interval.
                atualizarDadosReplicacao();
                iniciarMonitoramento();

                if (tabControlConexoes.Items.Count > 0)
                    (tabControlConexoes.Items[0] as TabItem).IsSelected = true;
            }
        }

        /// <summary>
        /// Stops the timer before closing sessions so no tick can query a connection that is being
        /// closed.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            AguardarProgresso.Exibir(this, "Fechando conexões");

            this.Dispatcher.InvokeShutdown();
            pararMonitoramento();

            if (conexoes != null)
            {
                foreach (var apelido in conexoes)
                {
                    // Only open sessions and connections that are not closed are closed, so
                    // connections that were never opened are skipped.
                    if (apelido.Sessao != null && apelido.Sessao.IsOpen) apelido.Sessao.Close();
                    if (apelido.DbConnection != null && apelido.DbConnection.State != System.Data.ConnectionState.Closed) apelido.DbConnection.Close();
                }
            }

            // Disposing the tray icon removes it from the notification area once the window is
            // gone.
            taskbarIconReplicador.Dispose();
            taskbarIconReplicador = null;

            AguardarProgresso.Ocultar();
        }

        private void botaoAtualizar_Click(object sender, RoutedEventArgs e)
        {
            atualizarDadosReplicacao();
        }

        private void iniciarMonitoramento()
        {
            timerMonitor.Start();
        }

        private void pararMonitoramento()
        {
            timerMonitor.Stop();
        }

        private void obterStatusCompleto()
        {
        }

        private void obterStatus(string comando)
        {
        }

        private void solicitarAcao(string comando)
        {
        }

        private void obterConfiguracoesPortaAcesso(out string enderecoIP, out string porta, out string intervalo)
        {
            enderecoIP = "";
            porta = "";
            intervalo = "";
        }

        private void gravarConfiguracoesPortaAcesso(string enderecoIP, string porta, string intervalo)
        {
        }

        private bool configuracoesCorretas()
        {
            string enderecoIP, porta, intervalo;
            obterConfiguracoesPortaAcesso(out enderecoIP, out porta, out intervalo);

            return !(enderecoIP.IsNullOrTrimEmpty() || porta.IsNullOrTrimEmpty() || intervalo.IsNullOrTrimEmpty());
        }

        private void OnSend(IAsyncResult ar)
        {
        }

        private void OnReceive(IAsyncResult ar)
        {
        }

        /// <summary>
        /// Reads the layout written by getBytes. The first 4 bytes are taken as an Int32 length via
        /// BitConverter, and that many bytes from offset 4 are decoded with Encoding.Default.
        /// </summary>
        private string getString(byte[] bytes)
        {
            byte[] strLength = new byte[4];
            Array.Copy(bytes, strLength, 4);
            return System.Text.Encoding.Default.GetString(bytes, 4, BitConverter.ToInt32(strLength, 0));
        }

        /// <summary>
        /// Writes a 4-byte BitConverter prefix holding s.Length, followed by the string's
        /// Encoding.Default bytes.
        /// </summary>
        private byte[] getBytes(string s)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(s.Length));
            bytes.AddRange(System.Text.Encoding.Default.GetBytes(s));
            return bytes.ToArray();
        }

        private void exibirResultado(XmlDocument xml)
        {
            XmlNodeList configuracoesNode = xml.SelectNodes("monitor/configuracoes");
        }

        /// <summary>
        /// The window is disabled and the timer stopped so neither a click nor a tick runs during
        /// the service call. The refresh inside iniciarServico restarts the timer itself; the
        /// following Start call only keeps it running.
        /// </summary>
        private void buttonIniciarServico_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            pararMonitoramento();
            iniciarServico(true);
            iniciarMonitoramento();
            this.IsEnabled = true;
        }

        private void buttonPararServico_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            pararMonitoramento();
            pararServico(true);
            iniciarMonitoramento();
            this.IsEnabled = true;
        }

        /// <summary>
        /// Stops without refreshing, then starts only if the stop succeeded. A failed stop
        /// therefore skips the start, and its error has already been shown by pararServico.
        /// </summary>
        private void buttonReiniciarServico_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            pararMonitoramento();
            if(pararServico(false)) iniciarServico(true);
            iniciarMonitoramento();
            this.IsEnabled = true;
        }

        /// <summary>
        /// Returns true when the service started. On success the progress box stays up through the
        /// optional refresh. On failure it is hidden before the message, and a generic text is
        /// shown when the error string is blank.
        /// </summary>
        private bool iniciarServico(bool atualizarDados)
        {
            AguardarProgresso.Exibir(this, "Iniciando serviço");

            string strErro;
            bool ret = Replicador.Business.Replicador.IniciarServico(false, out strErro);
            if (ret)
            {
                if (atualizarDados) atualizarDadosReplicacao();
                AguardarProgresso.Ocultar();
            }
            else
            {
                AguardarProgresso.Ocultar();
                if (!strErro.IsNullOrTrimEmpty()) MessageBox.Show("Houve um erro na inicialização do serviço:\r\n\r\n" + strErro);
                else MessageBox.Show("Não foi possível iniciar o serviço.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as iniciarServico. A failure with a blank error string shows no message and
        /// just returns false.
        /// </summary>
        private bool pararServico(bool atualizarDados)
        {
            AguardarProgresso.Exibir(this, "Parando serviço");

            string strErro;
            bool ret = Replicador.Business.Replicador.PararServico(false, out strErro);
            if (ret)
            {
                if (atualizarDados) atualizarDadosReplicacao();
                AguardarProgresso.Ocultar();
            }
            else
            {
                AguardarProgresso.Ocultar();
                if (!strErro.IsNullOrTrimEmpty()) MessageBox.Show("Houve um erro na interrupção do serviço:\r\n\r\n" + strErro);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops the timer for the whole refresh and restarts it at the end, so ticks cannot
        /// overlap a slow query. The focused element is captured first because disabling the window
        /// takes focus away.
        /// </summary>
        private void atualizarDadosReplicacao()
        {
            pararMonitoramento();
            var elemento = Melnorel.RenlaZa.UI.UIFunctions.GetFocusedElement(this);
            this.IsEnabled = false;
            Exception erro = null;
            AguardarProgresso.Exibir(this, "Consultando situação do serviço Replicador de Dados");
            try
            {
                ServiceControllerStatus serviceStatus = Replicador.Business.Replicador.ConsultarStatusServico();

                string situacao = "em situação desconhecida";
                System.Windows.Media.Brush background = Brushes.Black;
                // ContinuePending and PausePending match no case, so they keep the unknown text
                // and black colour and leave both buttons as they were. The two pending states
                // also stay black, and both buttons are hidden.
                switch (serviceStatus)
                {
                    case ServiceControllerStatus.Running:
                        situacao = "em execução"; background = Brushes.Blue; buttonIniciarServico.Visibility = Visibility.Hidden; buttonReiniciarServico.Visibility = Visibility.Visible;
                        break;
                    case ServiceControllerStatus.Stopped:
                        situacao = "parado"; background = Brushes.Red; buttonIniciarServico.Visibility = Visibility.Visible; buttonReiniciarServico.Visibility = Visibility.Hidden; 
                        break;
                    case ServiceControllerStatus.Paused:
                        situacao = "pausado"; background = Brushes.Red; buttonIniciarServico.Visibility = Visibility.Visible; buttonReiniciarServico.Visibility = Visibility.Hidden;
                        break;
                    case ServiceControllerStatus.StopPending:
                        situacao = "sendo parado neste momento"; buttonIniciarServico.Visibility = Visibility.Hidden; buttonReiniciarServico.Visibility = Visibility.Hidden;
                        break;
                    case ServiceControllerStatus.StartPending:
                        situacao = "sendo iniciado neste momento"; buttonIniciarServico.Visibility = Visibility.Hidden; buttonReiniciarServico.Visibility = Visibility.Hidden;
                        break;
                }

                textBlockStatusReplicacao.Foreground = background;
                textBlockStatusReplicacao.Text = situacao;

                // ConsultarSituacaoAtual takes no connection, so it is called right after
                // ConfigurarSessao has run for the current apelido.
                foreach (var apelido in conexoes)
                {
                    Sistema.ConfigurarSessao(apelido);
                    gravarCNPJClienteArquivoAuxiliar(apelido);
                    ReplicacaoStatus replicacaoStatus = Replicacao.ConsultarSituacaoAtual();
                    List<Data.ReplicacaoFalha> replicacaoFalhaGrid = Business.ReplicacaoFalha.RecuperarTodasFalhasNaoResolvidas(apelido.Sessao, 50);
                    int QtTotalFalhas = replicacaoFalhaGrid.Count;
                    // The list is capped at 50 rows. Exactly 50 means more may exist, so a
                    // separate count query supplies the real total. For example, 12 rows gives 12,
                    // while 50 rows triggers the count, which might return 73.
                    if (QtTotalFalhas == 50) QtTotalFalhas = Business.ReplicacaoFalha.ObterQuantidadeTotalFalhasNaoResolvidas(apelido.Sessao);
                    if (replicacaoStatus != null)
                    {
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].MensagemErro = replicacaoStatus.MensagemErro.IsNullOrTrimEmpty() ? string.Empty : "ERRO: " + replicacaoStatus.MensagemErro;
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].FalhasReplicacaoGrid = replicacaoFalhaGrid;
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].QuantidadeTotalFalhas = QtTotalFalhas;
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].DataHoraConclusaoUltimaReplicacao = replicacaoStatus.DataHoraConclusaoUltimaReplicacao;
                    }
                    else
                    {
                        // A null status is shown as an empty database. The total of -1 and
                        // DateTime.MinValue mark that there is nothing to report.
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].MensagemErro = "O banco de dados está vazio.\r\nA carga inicial será realizada na primeira inicialização do Caixa Fácil.";
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].FalhasReplicacaoGrid = null;
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].QuantidadeTotalFalhas = -1;
                        controlesApresentacaoSituacaoReplicacao[apelido.Apelido].DataHoraConclusaoUltimaReplicacao = DateTime.MinValue;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is kept and reported only after the finally block has re-enabled
                // the window and hidden the progress box.
                erro = ex;
            }
            finally
            {
                this.IsEnabled = true;
                AguardarProgresso.Ocultar();
                this.BringIntoView();
            }
            try
            {
                // A failure to restore focus is ignored so it cannot stop the error report or the
                // timer restart.
                if (elemento != null) FocusHelper.Focus(elemento);
            }
            catch { }
            if (erro != null) MessageBox.Show("Houve um erro na consulta da situação do serviço Replicador de Dados:\r\n\r\n" + erro.GetExceptionDetails());
            // The timestamp and the timer restart happen even when the refresh failed.
            textUltimaAtualizacao.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            iniciarMonitoramento();
        }

        /// <summary>
        /// The CNPJ comes from the connection's session. A failed write is logged to a file in
        /// Util.PastaLogs named by the current time to the second, and a null error message is
        /// written as NULO.
        /// </summary>
        private void gravarCNPJClienteArquivoAuxiliar(ConexaoBancoDados conexaoBD)
        {
            string cnpjEmpresa = Sistema.ObterCNPJEmpresaCertificado(conexaoBD.Sessao);
            string mensagemErro;
            if (!Util.GravarCNPJClienteArquivoAuxiliar(cnpjEmpresa, out mensagemErro))
                File.WriteAllText(Path.Combine(Util.PastaLogs, string.Format("ErroMonitorReplicacao_{0:ddMMyyyyHHmmss}.log", DateTime.Now)), "ERRO ao tentar atualizar o arquivo RegCliente.sys: " + (mensagemErro ?? "NULO"));
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
    }
}
