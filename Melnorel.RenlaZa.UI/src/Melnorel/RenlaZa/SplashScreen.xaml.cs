/*
 * Shows a borderless startup window on a separate STA thread that runs its own dispatcher loop,
 * and closes it from the calling thread. Exibir starts that thread once. Ocultar sets the static
 * fechar flag, runs Close on the splash thread's dispatcher, shuts that dispatcher down and waits
 * until the window is no longer visible. The static fields splashScreen, thread and fechar are
 * shared by both threads. Window_Closing cancels any close made while fechar is false, so only
 * Ocultar can close the window. The file also holds static build information fields.
 */
using System;
using System.Threading;
using System.Windows;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Informações adicionais do aplicativo
    /// </summary>
    public static class AssemblyExtraInfo
    {
        /// <summary>
        /// Data de build, no formato AAAAMMDD
        /// </summary>
        public static DateTime BuildDate = new DateTime(2026, 4, 14);
        /// <summary>
        /// Data de expiração de versões especiais no formato AAAAMMDD
        /// <para>OBS: Deve ser mais distante que em relação a BuildDate</para>
        /// </summary>
        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);
        /// <summary>
        /// Indicação se deve apresentar o número da build, ao lado da versão do assembly
        /// </summary>
        public static bool MostrarNumeroBuildVersao = false;
    }

    /// <summary>
    /// Tela que exibe o nome do software enquanto o mesmo carrega. Sempre deve ser chamada em uma thread diferente da thread que carrega o software, para não congelar o programa. 
    /// Isso é feito no inicio do programa, e o método Ocultar deve ser chamado em seguida, para que ela feche após a tela principal do programa carregar.
    /// </summary>
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// Instância da SplashScreen
        /// </summary>
        private static SplashScreen splashScreen;

        /// <summary>
        /// Thread da SplashScreen
        /// </summary>
        private static System.Threading.Thread thread;

        /// <summary>
        /// Boleano indicando se a janela foi fechada. Utilizado na hora de abrir a janela (para exibir como modal) e na hora de fechar a janela (caso ela não tenha sido aberta ainda)
        /// </summary>
        private static bool fechar;

        /// <summary>
        /// Construtor da SplashScreen
        /// </summary>
        public SplashScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Exibe a SplashScreen sem indicar o owner.
        /// </summary>
        public static void Exibir()
        {
            Exibir(null);
        }

        /// <summary>
        /// Exibe a SplashScreen.
        /// </summary>
        /// <param name="windowOwner">Window owner da tela (Necessário caso vá exibir como modal)</param>
        public static void Exibir(Window windowOwner)
        {
            // Repeated calls do nothing while a thread exists; thread goes back to null only at
            // the end of Ocultar.
            if (thread == null)
            {
                // Cleared before the thread starts so that only a later Ocultar can allow the
                // window to close.
                fechar = false;

                thread = new Thread(() =>
                {
                    // The window is created on the new thread and belongs to its dispatcher, so
                    // other threads must reach it through splashScreen.Dispatcher, as Ocultar
                    // does.
                    splashScreen = new SplashScreen();

                    splashScreen.Owner = windowOwner;

                    splashScreen.Show();

                    // If Ocultar set fechar before this point, the window closes right after Show
                    // and no message loop is started; Window_Closing lets that close through
                    // because fechar is already true.
                    if (fechar)
                        splashScreen.Close();
                    else
                        System.Windows.Threading.Dispatcher.Run();   // Importante, pois sem isso, o programa não exibe como modal.
                });

                // As a background thread it does not keep the process alive if the window is never
                // closed.
                thread.IsBackground = true;

                // WPF windows can only be created on an STA thread, and this must be set before
                // Start.
                thread.SetApartmentState(ApartmentState.STA);

                thread.Start();
            }
        }

        /// <summary>
        /// Fecha caso ela esteja sendo exibida.
        /// </summary>
        public static void Ocultar()
        {
            // Does nothing if Exibir was never called or Ocultar already ran.
            if (thread != null)
            {
                // Must be set before Close, otherwise Window_Closing cancels it; it also tells a
                // thread that has not yet reached its check to close right after Show.
                fechar = true;

                // If the window is not created or not yet shown, the flag set above is what closes
                // it.
                if (splashScreen != null && splashScreen.IsVisible)
                {
                    // Permite apagar objeto da janela da memória
                    splashScreen.Closed += splashScreen_Closed;
                    splashScreen.Dispatcher.ShutdownFinished += Dispatcher_ShutdownFinished;

                    // Invoke blocks until Close has run on the splash thread.
                    splashScreen.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        splashScreen.Close();
                    }));
                    // Ends the Dispatcher.Run loop so the splash thread can exit; the
                    // ShutdownFinished handler added above only writes a log entry.
                    splashScreen.Dispatcher.InvokeShutdown();

                    // Polls every 5 ms until the splash thread has hidden the window.
                    while (splashScreen.IsVisible) // Garante que a Window vai terminar de fechar
                        System.Threading.Thread.Sleep(5);
                }

                // Lets a later Exibir start a new thread.
                thread = null;
            }
        }

        /// <summary>
        /// Evento de fechamento da SplashScreen
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private static void splashScreen_Closed(object sender, EventArgs e)
        {
            Util.GerarLog(TiposLog.Info, "splashScreen_Closed");
        }

        /// <summary>
        /// Evento de encerramento do despachador de eventos
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private static void Dispatcher_ShutdownFinished(object sender, EventArgs e)
        {
            Util.GerarLog(TiposLog.Info, "Dispatcher_ShutdownFinished");
        }

        /// <summary>
        /// Evento de carregamento da janela.
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Stores in shared Sistema state the screen limits computed from this window once it
            // is loaded.
            Sistema.LimitesTelaUtilizada = UI.UIFunctions.ObterLimitesTela(this);
        }

        /// <summary>
        /// Evento de fechamento da janela
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closes attempted while fechar is false, such as Alt+F4, are cancelled.
            e.Cancel = !fechar;
        }
    }
}
