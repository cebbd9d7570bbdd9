/*
 * Shows a "please wait" window on a dedicated STA thread that runs its own dispatcher loop, so the
 * window keeps repainting while the calling thread is busy. Exibir either raises the self-service
 * event or records shared static state and starts mostrarMsg on a new thread. A repeat Exibir
 * while a window exists only updates its text. AlterarMensagem, AlterarTitulo and AlterarProgresso
 * marshal their changes onto that window's dispatcher. Ocultar sets fechar so Closing stops
 * cancelling, closes the window, shuts its dispatcher down and clears the static instance, so the
 * next Exibir builds a new window.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using Melnorel.RenlaZa;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System.Windows.Media.Effects;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
	/// Interaction logic for AguardarProgresso.xaml
	/// </summary>
	public partial class AguardarProgresso : Window
    {
        /// <summary>
        /// Set by Exibir and cleared by Ocultar; while it is false, Ocultar returns early, so a
        /// second Ocultar, or one with no Exibir before it, only detaches the owner handler.
        /// </summary>
        private static bool apresentandoTela = false;
        /// <summary>
        /// Replaced on every non-PAA Exibir; it decides both whether Esc is handled and whether the
        /// Esc hint is appended to messages.
        /// </summary>
        private static bool permitirCancelamento = false;
        /// <summary>
        /// Holds the message as last set, before the Esc hint is added, so the Esc handler can
        /// append the cancelling suffix to it without repeating the hint.
        /// </summary>
        private static string mensagemAtual = string.Empty;
        /// <summary>
        /// Appended only when the message does not already contain it, so repeated updates never
        /// duplicate it.
        /// </summary>
        private static string mensagemComplementarTeclaCancelamento = " (pressione ESC para cancelar)";
        private static string mensagemComplementarCancelando = " (cancelando operação)";
        /// <summary>
        /// Worker thread that owns the window; trazerParaFrente only dispatches when it is
        /// non-null.
        /// </summary>
        static Thread thread;
        /// <summary>
        /// Single shared window instance, created on the worker thread in mostrarMsg; null means no
        /// window exists yet or it has been hidden.
        /// </summary>
        static AguardarProgresso aguardarProgresso;
        /// <summary>
        /// Kept so that Ocultar can later remove the Activated handler from the same owner it was
        /// added to.
        /// </summary>
        static Window ownerWindow;
        static EventHandler ownerActivated = new EventHandler(ownerActivatedWrapper);
        /// <summary>
        /// Read by the Closing handler: while false, every close attempt on the window, including
        /// one made by the user, is cancelled.
        /// </summary>
        static bool fechar;
        /// <summary>
        /// Serialises Exibir so that two callers cannot both see a null instance and each start a
        /// window thread.
        /// </summary>
        static object lockObject = new object();
        static object lockObject2 = new object(); // utilizado para travar a propriedade "aguardarProgresso"

        /// <summary>
        /// Construtor da classe
        /// </summary>
        public AguardarProgresso()
        {
            this.InitializeComponent();
            // Ocultar removes this handler with -=; two delegates for the same static method
            // compare equal, so the removal matches even after this field is reassigned.
            ownerActivated = new EventHandler(ownerActivatedWrapper);
        }

        /// <summary>
        /// Construtor da classe
        /// </summary>
        /// <param name="titulo">Título da tela</param>
        /// <param name="mensagem">Mensagem da tela</param>
        public AguardarProgresso(string titulo, string mensagem)
            : this()
        {
            this.textTitulo.Text = titulo;
            this.textMenssagem.Text = mensagem;
            // An empty message collapses the line, e.g. Exibir(owner) passes string.Empty, so only
            // the "Aguarde..." title is shown.
            this.textMenssagem.Visibility = string.IsNullOrEmpty(mensagem) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Acionado ao ser executado o aguardePadrão.Exibir() em modo PAA
        /// </summary>
        public static event EventoTelaAutoatendimentoAguardeProgressoExibir AutoatendimentoAguardeProgressoExibir;
        /// <summary>
        /// Acionado ao ser executado o aguardePadrão.Ocultar() em modo PAA
        /// </summary>
        public static event EventoTelaAutoatendimentoAguardeProgressoOcultar AutoatendimentoAguardeProgressoOcultar;

        /// <summary>
        /// Handlers receive the same title and message that would otherwise have been shown in the
        /// window.
        /// </summary>
        public delegate void EventoTelaAutoatendimentoAguardeProgressoExibir(string titulo, string mensagem);
        public delegate void EventoTelaAutoatendimentoAguardeProgressoOcultar();


        /// <summary>
        /// Cria uma janela de espera com a mensagem padrão.
        /// </summary>
        /// <param name="owner"></param>
        public static void Exibir(Window owner)
        {
            // Default title "Aguarde...", no message and no Esc cancel.
            Exibir(owner, "Aguarde...", string.Empty, false);
        }

        /// <summary>
        /// Cria uma janela de espera com a mensagem padrão e a mensagem passada por parâmetro.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="mensagem">Mensagem a ser exibida.</param>
        public static void Exibir(Window owner, string mensagem)
        {
            AguardarProgresso.Exibir(owner, "Aguarde...", mensagem, false);
        }


        /// <summary>
        /// Cria uma janela de espera com a mensagem padrão e a mensagem passada por parâmetro.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="mensagem">Mensagem a ser exibida.</param>
        public static void Exibir(Window owner, string mensagem, bool _permitirCancelamento)
        {
            AguardarProgresso.Exibir(owner, "Aguarde...", mensagem, _permitirCancelamento);
        }


        /// <summary>
        /// Cria uma janela de espera com o título e a mensagem passada por parãmetro.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="titulo">Título da Janela.</param>
        /// <param name="mensagem">Mensagem a ser exibida.</param>
        public static void Exibir(Window owner, string titulo, string mensagem)
        {
            Exibir(owner, titulo, mensagem, false);
        }


        /// <summary>
        /// Cria uma janela de espera com o título e a mensagem passada por parãmetro.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="titulo">Título da Janela.</param>
        /// <param name="mensagem">Mensagem a ser exibida.</param>
        public static void Exibir(Window owner, string titulo, string mensagem, bool _permitirCancelamento)
        {
            lock (lockObject)
            {
                // In PAA mode with a subscriber, no window is created and no static state changes;
                // Ocultar checks the same condition to raise the matching hide event.
                if (CacheDados.ExecutandoAplicativoPAA && (AutoatendimentoAguardeProgressoExibir != null))
                {
                    AutoatendimentoAguardeProgressoExibir(titulo, mensagem);
                }
                else
                {
                    // Clears any cancel made during a previous wait, so an earlier Esc does not
                    // carry over into the new operation.
                    CacheDados.TelaStatusProcessamentoCancelada = false;
                    permitirCancelamento = _permitirCancelamento;

                    fechar = false;
                    apresentandoTela = true;
                    // Only the first call creates a window; later calls fall through to the else
                    // branch and reuse it.
                    if (AguardarProgresso.aguardarProgresso == null)
                    {
                        if (owner != null)
                        {
                            // The owner is recorded only when a new window is created, so a later
                            // call with a different owner keeps the first one.
                            AguardarProgresso.ownerWindow = owner;
                            AguardarProgresso.ownerWindow.Activated += ownerActivated;
                        }

                        thread = new Thread(mostrarMsg);
                        thread.IsBackground = true;
                        // WPF windows need an STA thread; IsBackground stops this thread from
                        // keeping the process alive on exit.
                        thread.SetApartmentState(ApartmentState.STA);
                        // Title at index 0 and message at index 1, the order mostrarMsg unpacks
                        // them.
                        thread.Start(new string[] { titulo, mensagem });

                        // Gives the new thread a short head start to create the instance; Ocultar
                        // additionally polls for up to 100 ms in case it is still null.
                        Thread.Sleep(100);
                    }
                    else
                    {
                        // Blank values are skipped so they do not wipe the current text, e.g.
                        // Exibir(owner, "Aguarde...", "") leaves the shown message unchanged.
                        if (!Util.IsNullOrTrimEmpty(titulo)) AlterarTitulo(titulo);
                        if (!Util.IsNullOrTrimEmpty(mensagem)) AlterarMensagem(mensagem);
                    }
                }
            }
        }

        /// <summary>
        /// Método que realmente exibe a tela de aguarde
        /// </summary>
        /// <param name="msg1"></param>
        public static void mostrarMsg(Object msg1)
        {
            // The parameter is object because it arrives through Thread.Start; the array comes
            // from Exibir.
            string[] param = (string[])msg1;
            string msg = param[1];
            string titulo = param[0];
            bool iniciadaExecucao = false;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interno, "AguardarProgresso: Apresentando tela - início (MSG: " + msg + ")");

            // Re-checks for null under its own lock, so a thread that finds an instance already
            // present exits without showing anything.
            lock (lockObject2)
            {
                if (AguardarProgresso.aguardarProgresso == null)
                {
                    mensagemAtual = msg;
                    // Example: with cancelling allowed, "Imprimindo" is shown as "Imprimindo
                    // (pressione ESC para cancelar)", while mensagemAtual keeps "Imprimindo".
                    if (permitirCancelamento && !CacheDados.TelaStatusProcessamentoCancelada && !msg.Contains(mensagemComplementarTeclaCancelamento)) msg += mensagemComplementarTeclaCancelamento;

                    AguardarProgresso.aguardarProgresso = new AguardarProgresso(titulo, msg);
                    iniciadaExecucao = true;

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Interno, "AguardarProgresso: (MSG: " + msg + ") - Criou instância janela");
                }
            }

            if (iniciadaExecucao)
            {
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Interno, "AguardarProgresso: (MSG: " + msg + ") - CP 1");

                // Topmost keeps the wait window above the application's other windows.
                AguardarProgresso.aguardarProgresso.Topmost = true;
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Interno, "AguardarProgresso: (MSG: " + msg + ") - CP 2");

                AguardarProgresso.aguardarProgresso.Show();
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Interno, "AguardarProgresso: (MSG: " + msg + ") - CP 3");
                // Blocks this thread while it processes the window's messages; it returns only
                // when Ocultar calls InvokeShutdown, and only then do the closing log lines run.
                Dispatcher.Run();

                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Interno, "AguardarProgresso: (MSG: " + msg + ") - CP 4");
            }
            else
            {
                // Another thread already owns a window, so this thread simply ends.
                if (Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Interno, "AguardarProgresso: tela já existente (MSG: " + msg + ")");
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interno, "AguardarProgresso: Apresentando tela - fim (MSG: " + msg + ")");
        }

        /// <summary>
        /// Fecha a janela de espera.
        /// </summary>
        public static void Ocultar()
        {
            // Mirrors the PAA branch of Exibir, so a hide pairs with the event that replaced the
            // show.
            if (CacheDados.ExecutandoAplicativoPAA && (AutoatendimentoAguardeProgressoOcultar != null))
            {
                AutoatendimentoAguardeProgressoOcultar();
            }
            else
            {
                // Detached before the apresentandoTela check, so it runs even when nothing is
                // showing.
                if (AguardarProgresso.ownerWindow != null) AguardarProgresso.ownerWindow.Activated -= ownerActivated;

                if (!apresentandoTela) return;
                apresentandoTela = false;

                fechar = true;

                int contador = 0;
                // Covers Ocultar being called right after Exibir, before the worker thread has
                // assigned the instance: up to 20 tries of 5 ms each, about 100 ms in total.
                while (aguardarProgresso == null && contador < 20)
                {
                    contador++;
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Interno, "AguardarProgresso: Encontrou NULL no método Ocultar() - Tentativa " + contador.ToString());
                    Thread.Sleep(5);
                }

                if (aguardarProgresso != null)
                {
                    // Invoke blocks the caller until the close has run on the window thread;
                    // ApplicationIdle priority lets queued text and progress updates run first.
                    // fechar is set again here so the Closing handler lets the window close.
                    AguardarProgresso.aguardarProgresso.Dispatcher.Invoke(new Action(() =>
                                {
                                    try
                                    {
                                        AguardarProgresso.aguardarProgresso.Visibility = Visibility.Hidden;
                                        fechar = true;
                                        AguardarProgresso.aguardarProgresso.Close();
                                    }
                                    catch (Exception e)
                                    {
                                        if (Sistema.GerarLogsAdicionais)
                                            Util.GerarLog(TiposLog.Interno, "AguardarProgresso: Exception no método Ocultar(): " + Util.GetExceptionDetails(e));
                                    }
                                }
                            ), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                    if ((AguardarProgresso.aguardarProgresso != null) && (AguardarProgresso.aguardarProgresso.Dispatcher != null))
                    {
                        // Ends Dispatcher.Run in mostrarMsg so the worker thread can finish; the
                        // loop waits until the window reports it is no longer visible.
                        AguardarProgresso.aguardarProgresso.Dispatcher.InvokeShutdown();
                        while (aguardarProgresso.IsVisible)
                            Thread.Sleep(5);
                    }
                }
                else
                {
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Interno, "AguardarProgresso: Encontrou NULL no método Ocultar() - Tentativa final");
                }

                // Cleared on both paths, so the next Exibir always creates a fresh window and
                // thread.
                AguardarProgresso.aguardarProgresso = null;
            }
        }

        /// <summary>
        /// Altera a mensagem da janela de espera.
        /// </summary>
        /// <param name="mensagem"></param>
        public static void AlterarMensagem(string mensagem)
        {
            // Null is ignored, but an empty string is applied and blanks the message line.
            if (mensagem == null) return;

            if (AguardarProgresso.aguardarProgresso != null)
            {
                // The update runs on the window's own thread, and the caller waits until it has
                // been applied.
                AguardarProgresso.aguardarProgresso.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new Action(
                            delegate ()
                            {
                                mensagemAtual = mensagem;
                                // Same hint rule as mostrarMsg, applied after mensagemAtual is
                                // stored without the hint.
                                if (permitirCancelamento && !CacheDados.TelaStatusProcessamentoCancelada && !mensagem.Contains(mensagemComplementarTeclaCancelamento)) mensagem += mensagemComplementarTeclaCancelamento;

                                AguardarProgresso.aguardarProgresso.textMenssagem.Text = mensagem;
                                AguardarProgresso.aguardarProgresso.textMenssagem.Visibility = string.IsNullOrEmpty(mensagem) ? Visibility.Collapsed : Visibility.Visible;
                                // Each text change also activates the window, bringing it back to
                                // the front.
                                AguardarProgresso.aguardarProgresso.Activate();
                            }));
            }
        }

        /// <summary>
        /// Altera o título da janela de espera.
        /// </summary>
        /// <param name="titulo"></param>
        public static void AlterarTitulo(string titulo)
        {
            if (titulo == null) return;

            if (AguardarProgresso.aguardarProgresso != null)
            {
                AguardarProgresso.aguardarProgresso.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                     new Action(
                            delegate ()
                            {
                                AguardarProgresso.aguardarProgresso.textTitulo.Text = titulo;
                                AguardarProgresso.aguardarProgresso.Activate();
                            }));
            }
        }

        /// <summary>
        /// Altera o status de progresso da janela de aguarde de acordo com o número informado
        /// </summary>
        /// <param name="progresso">Valor que será apresentado na barra de progresso, "-1" caso deseje ocultar a barra de progresso</param>
        public static void AlterarProgresso(int progresso)
        {
            // Does nothing when no window exists, which includes PAA mode, where no window is
            // created.
            if (AguardarProgresso.aguardarProgresso != null)
            {
                AguardarProgresso.aguardarProgresso.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(
                            delegate ()
                            {
                                // Trace: 40 makes a collapsed bar visible and sets Value to 40; -1
                                // collapses the bar and leaves Value as it was.
                                if ((progresso != -1) && (AguardarProgresso.aguardarProgresso.progressAguarde.Visibility == Visibility.Collapsed))
                                    AguardarProgresso.aguardarProgresso.progressAguarde.Visibility = Visibility.Visible;
                                else if (progresso == -1)
                                    AguardarProgresso.aguardarProgresso.progressAguarde.Visibility = Visibility.Collapsed;
                                if (progresso != -1)
                                    AguardarProgresso.aguardarProgresso.progressAguarde.Value = progresso;
                            }));
            }
        }


        /// <summary>
        /// Traz para frente a janela de espera.
        /// </summary>
        private static void trazerParaFrente()
        {
            // Any failure while activating, for example on a dispatcher that has already shut
            // down, is ignored.
            try
            {
                if (thread != null)
                {
                    AguardarProgresso.aguardarProgresso.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(
                            delegate ()
                            {
                                AguardarProgresso.aguardarProgresso.Activate();
                            }));
                }
            }
            catch
            {
            }
        }


        private void AguardarProgressoWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only Ocultar sets fechar, so closing the window by other means is cancelled while a
            // wait is in progress.
            e.Cancel = !fechar;
        }

        private void AguardarProgressoWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Re-centres whenever the size changes, for example when a longer message makes the
            // window grow.
            UIFunctions.CentralizarJanela(AguardarProgresso.aguardarProgresso, Sistema.LimitesTelaUtilizada);
        }

        private static void ownerActivatedWrapper(object sender, EventArgs e)
        {
            // The owner can be activated after Ocultar has already cleared the instance; in that
            // case there is nothing to centre or activate.
            if (AguardarProgresso.aguardarProgresso == null) return;
            UIFunctions.CentralizarJanela(AguardarProgresso.aguardarProgresso, Sistema.LimitesTelaUtilizada);
            
            // Reactivating the owner would otherwise bring it in front of the wait window.
            trazerParaFrente();
            
        }

        private void AguardarProgressoWindow_Closed(object sender, EventArgs e)
        {
            thread = null;
        }

        private void AguardarProgressoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the window once when it first loads; later size changes and owner
            // activations centre it again.
            UIFunctions.CentralizarJanela(AguardarProgresso.aguardarProgresso, Sistema.LimitesTelaUtilizada);
        }

        private void AguardarProgressoWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handled only once per wait: after the first Esc the flag is true, so further key
            // presses are ignored.
            if (permitirCancelamento && !CacheDados.TelaStatusProcessamentoCancelada)
            {
                if (e.Key == System.Windows.Input.Key.Escape && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
                {
                    // The window stays open after Esc; this only sets the shared flag, and closing
                    // is still left to Ocultar.
                    CacheDados.TelaStatusProcessamentoCancelada = true;

                    // Since the flag is now true, AlterarMensagem adds no Esc hint, e.g.
                    // "Imprimindo" becomes "Imprimindo (cancelando operação)".
                    AlterarMensagem(mensagemAtual + mensagemComplementarCancelando);
                }
            }
        }
    }
}
