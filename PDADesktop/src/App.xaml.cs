/*
 * Boots the desktop module. Main checks that the Windows folder is writable, takes a
 * single-instance lock and runs the WPF application with explicit shutdown. OnStartup installs
 * class-wide input handlers before the Startup event reaches Application_Startup.
 * Application_Startup checks for a running update, the application info file and the
 * configuration, shows the login dialog, checks for automatic updates, starts the replication
 * service and opens MenuPrincipal as the main window. Each early exit path calls Shutdown itself.
 * Unhandled exceptions from the dispatcher or any thread end in tratarErro, which logs them, shows
 * a message and kills the process.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Replicador.Business;
using Melnorel.RenlaZa.UI;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows;
using System.ServiceProcess;
using System.Windows.Controls;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Input;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Build metadata kept as static fields; of these, only BuildDate is read here, and startup
    /// copies it into Sistema.DataHoraGeracaoExecutavel.
    /// </summary>
    public static class AssemblyExtraInfo
    {
        public static DateTime BuildDate = new DateTime(2026, 4, 14);
        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);
        public static bool MostrarNumeroBuildVersao = false;
    }

    public enum ModoExecucao { Normal, Configuracao }

    public partial class App : Application
    {
        /// <summary>
        /// Class handlers registered here apply to every TextBox, PasswordBox, DatePicker and
        /// DataGrid in every window of the process. They are added before base.OnStartup raises the
        /// Startup event, so they are already in place when Application_Startup opens the login
        /// dialog.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            //Especifica processos auto-executáveis
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            EventManager.RegisterClassHandler(typeof(PasswordBox), UIElement.GotKeyboardFocusEvent, new RoutedEventHandler(PasswordBox_GotFocus));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostKeyboardFocusEvent, new RoutedEventHandler(TextBox_LostFocus));
            EventManager.RegisterClassHandler(typeof(PasswordBox), UIElement.LostKeyboardFocusEvent, new RoutedEventHandler(PasswordBox_LostFocus));
            EventManager.RegisterClassHandler(typeof(DatePicker), UIElement.KeyUpEvent, new System.Windows.Input.KeyEventHandler(DatePicker_KeyUp));
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.DatePickerTextBox), UIElement.PreviewLostKeyboardFocusEvent, new RoutedEventHandler(DatePickerTextBox_PreviewLostKeyboardFocus));
            EventManager.RegisterClassHandler(typeof(DataGrid), Control.MouseDoubleClickEvent, new MouseButtonEventHandler(DataGrid_MouseDoubleClick));
            
            base.OnStartup(e);
        }

        /// <summary>
        /// Class handlers run before instance handlers on the same element. Marking the event
        /// handled here keeps double-click handlers that ignore handled events from firing when the
        /// second click lands on a scroll-bar repeat button, a column header or a thumb.
        /// Double-clicks on rows pass through untouched.
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var element = e.MouseDevice.DirectlyOver;

            if (element != null && (
                    element is System.Windows.Controls.Primitives.RepeatButton ||
                    element is System.Windows.Controls.Primitives.DataGridColumnHeader ||
                    element is System.Windows.Controls.Primitives.Thumb
               ))
            {
                e.Handled = true; // Ignora o evento se clicou nos botões da rolagem ou cabeçalho
            }
        }

        /// <summary>
        /// Selecting all text on focus lets the first keystroke replace the existing value. In
        /// touch-screen mode a Tag of exactly "n" picks the numeric keypad, and any other Tag,
        /// including null, picks the full keyboard.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();

            //Exibe keyborad na tela;
            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as TextBox).Tag == "n")
                    PopupKeypad.ShowKeypad(sender);
                else
                    PopupKeyboard.ShowKeyboard(sender);
            }
        }

        /// <summary>
        /// Mirrors TextBox_GotFocus for password boxes, with the same Tag "n" rule choosing keypad
        /// or keyboard.
        /// </summary>
        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as PasswordBox).SelectAll();

            //Exibe keyborad na tela;
            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as PasswordBox).Tag == "n")
                    PopupKeypad.ShowKeypad(sender);
                else
                    PopupKeyboard.ShowKeyboard(sender);
            }
        }

        /// <summary>
        /// Uses the same Tag test as TextBox_GotFocus, so the popup hidden is the kind that was
        /// shown; changing Tag while the box has focus would hide the other kind.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            //Oculta keyborad na tela;
            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as TextBox).Tag == "n")
                    PopupKeypad.HideKeypad(sender);
                else
                    PopupKeyboard.HideKeyboard(sender);
            }
        }

        /// <summary>
        /// Pairs with PasswordBox_GotFocus through the same Tag test, so show and hide always
        /// target the same popup kind.
        /// </summary>
        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            //Oculta keyborad na tela;
            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as PasswordBox).Tag == "n")
                    PopupKeypad.HideKeypad(sender);
                else
                    PopupKeyboard.HideKeyboard(sender);
            }
        }

        private void DatePicker_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F2 pressed alone toggles the calendar drop-down; with Ctrl, Shift or Alt held, the
            // key is left for other handlers.
            if (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                (sender as DatePicker).IsDropDownOpen = !(sender as DatePicker).IsDropDownOpen;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs in the preview phase of losing keyboard focus, so the text is rewritten before
        /// focus actually leaves the DatePicker's text box.
        /// </summary>
        private void DatePickerTextBox_PreviewLostKeyboardFocus(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.DatePickerTextBox textbox = sender as System.Windows.Controls.Primitives.DatePickerTextBox;
            if (textbox == null) return;
            // The text first goes through Util.ObterApenasNumeros, with '/' as the one extra
            // character in the list, and then through Util.TryParseDate; the result replaces what
            // the user typed.
            textbox.Text = Util.TryParseDate(Util.ObterApenasNumeros(textbox.Text, new List<char>() { '/' }));
            // When nothing usable remains, the box falls back to DateTime.MinValue written in
            // day/month/year form rather than staying empty.
            if (Util.IsNullOrTrimEmpty(textbox.Text))
                textbox.Text = DateTime.MinValue.Date.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Runs from the Startup event wired in App.xaml. Each failed check calls Shutdown and
        /// returns, because with OnExplicitShutdown the process would otherwise keep running with
        /// no window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            String arqRegistroAdquirente = @"D:\Ferramentas\Arquivos Úteis\708 - Melnorel Sistemas e Comércio de Informática S.A_NORMAL.txt";
            String arqRegistroSaida = @"D:\Ferramentas\Arquivos Úteis\708 - Melnorel Sistemas e Comércio de Informática S.A_NORMAL.pfw";
            if (File.Exists(arqRegistroAdquirente))
                Registro.GravarRegistroArquivo(new StreamReader(arqRegistroAdquirente, Encoding.Default).ReadToEnd(), arqRegistroSaida);

            //Teste do registro do aplicativo
            String arq = @"D:\Ferramentas\Arquivos Úteis\10983 - Comercial Modelo.pfw";
            if (File.Exists(arq))
            {
                String registroEncriptado = File.ReadAllText(arq, Encoding.Default);
                String registroDecriptado = Sistema.DescriptografarRegistro(registroEncriptado);
            }

            //Indica a comunicacao com usuarioDefine classe com método Exibe Mensagem
            CacheDados.ComunicacaoUsuario = new ComunicacaoUsuario();

            //Verifica se foi executada uma atualizacao em background
            if (Sistema.VerificarAtualizacaoEmAndamento())
            {
                // An update already in progress takes priority, so the module exits before reading
                // configuration or showing any window.
                Shutdown();
                return;
            }

            //Informa a data do executavel para o sistema
            Sistema.DataHoraGeracaoExecutavel = AssemblyExtraInfo.BuildDate;

            //Obtem informações básicas do aplicativo (baseado no arquivo novo)
            Data.InformacoesAplicativo infoAplicativo = Business.InformacoesAplicativo.FromFile();
            // A null result means the info file could not be read. The message relies on
            // CacheDados.ComunicacaoUsuario, which is assigned above.
            if (infoAplicativo == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível encontrar o arquivo de informações do aplicativo.\r\nExecute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.", Data.Enum.TiposMensagem.Informacao);
                Shutdown();
                return;
            }

            //Diante de alteração de versão nos aplicativos, será necessario atualizar os aplicativos (PDA, PDV, EAD)
            infoAplicativo = Fiscal.VerificarVersaoSistemaInformacoesAplicativo(infoAplicativo);

            //Verifica se o configurador é executado pela primeira vez.
            if (File.Exists("..\\Config\\cfwin.ini") == false || File.Exists("InstalacaoNova.ini"))
            {
                // Runs the installer/updater and blocks until it exits, then tests both conditions
                // again. Startup continues only if the config file now exists and the new-install
                // marker is gone. Both paths are resolved against the current working directory.
                Process.Start("UpdateCFWin.exe").WaitForExit();
                if (File.Exists("..\\Config\\cfwin.ini") == false || File.Exists("InstalacaoNova.ini"))
                {
                    Shutdown();
                    return;
                }
            }

            //Efetua leitura dos parametros externos
            Business.PDV.EfetuarLeituraParametrosExternos();

            // The login dialog receives infoAplicativo as returned by
            // Fiscal.VerificarVersaoSistemaInformacoesAplicativo.
            Login loginWindow = new Login(infoAplicativo);

            //Associa o pai da janela de login com a janela principal ativa
            loginWindow.Owner = UIFunctions.ObterJanelaAtiva();
            loginWindow.ShowInTaskbar = true;

            // ShowDialog returns true only when the dialog sets DialogResult to true; false, or
            // null when the dialog is simply closed, both lead to Shutdown.
            if (loginWindow.ShowDialog() == true)
            {
                // The automatic update check runs only after a successful login; when it returns
                // true, the module exits instead of opening the menu.
                if (Sistema.VerificarAtualizacaoAutomatica(true, true))
                {
                    Shutdown();
                    return;
                }

                // The progress window is owned by loginWindow and is hidden as soon as
                // IniciarServico returns, whatever the result.
                AguardarProgresso.Exibir(loginWindow, "Verificando serviço Replicador");
                string errMessage;
                bool servicoIniciado = Replicador.Business.Replicador.IniciarServico(true, out errMessage);
                AguardarProgresso.Ocultar();

                // A failed replication start is not fatal. The text, with errMessage appended
                // after a blank line when present, is logged as a system entry and shown as a
                // warning, and startup then continues to the main menu.
                if (!servicoIniciado)
                {
                    string txtErro = "ATENÇÃO: O serviço Replicador de Dados não conseguiu comunicação com o "+Util.RetaguardaNome+
                        ". Se o "+Util.RetaguardaNome+" estiver em outra máquina, verifique as condições da rede, " +
                        "ou a replicação dos dados pode ser prejudicada." +
                        (Util.IsNullOrEmpty(errMessage) ? string.Empty : "\r\n\r\n" + errMessage);
                    Util.GerarLog(TiposLog.Sistema, txtErro);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(txtErro, Data.Enum.TiposMensagem.Advertencia);
                }

                try
                {
                    // MenuPrincipal receives loginWindow.EntrarDiretamentePDVouPDA, read after the
                    // dialog has already closed.
                    MainWindow = new MenuPrincipal(loginWindow.EntrarDiretamentePDVouPDA);
                    MainWindow.Show();
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            else
                Shutdown();
        }

        /// <summary>
        /// Holds the single App instance created in Main.
        /// </summary>
        private static App app = null;

        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment, so this custom entry point
        /// carries STAThread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            //Registra callback UnhandledException
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);

            //Registra o ID da thread principal (utilizada em DAO)
            Sistema.RegistrarMainThreadId();

            //Configura aplicativo para evitar corrupcao de sessao
            Sistema.UsarControleSessaoThreadSafe = true;
            // These process-wide flags are set before any App or window exists, so all later
            // database access runs with them.
            Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;

            // Marks this process as the PDA module and not the PDV one before any later startup
            // step runs.
            CacheDados.ExecutandoAplicativoPDA = true;
            CacheDados.ExecutandoAplicativoPDV = false;

            Util.DefinirNomesModuloPDA();

            //Verifica se pode criar arquivos na pasta de aplicativo
            bool continuar = true;
            try
            {
                // Writing and then deleting a test file in the Windows folder checks for write
                // access there. Any exception, not only a permission error, shows the
                // administrator message and skips the rest of Main, so the process ends without
                // creating App.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\TesteCFWin.txt", "Teste de permissão de acesso - CFWin");
                File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\TesteCFWin.txt");
            }
            catch (Exception)
            {
                MessageBox.Show("O " + Util.ApplicationName + " necessita de permissão de administrador do Windows.\r\nPor favor, execute o aplicativo como usuário Administrador.", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                continuar = false;
            }
            // Extra logging is switched on when either file exists in the working directory; this
            // is checked before the instance test.
            Sistema.GerarLogsAdicionais = File.Exists("Log.cfg") || File.Exists("Log.cfg.txt");
            
            if (continuar)
            {
                //Monitora se o aplicativo já está sendo executado. Somente uma instancia é permitida.
                string mutexName = Assembly.GetExecutingAssembly().GetName().Name;
                // Stays Guid.Empty when the entry assembly has no GuidAttribute, and that empty
                // value is what ProcessLock then receives.
                Guid appGuid = Guid.Empty;
                object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true);
                if (attributes.Length > 0)
                {
                    appGuid = new Guid(((System.Runtime.InteropServices.GuidAttribute)attributes[0]).Value);
                }

                // The lock is disposed only after app.Run returns, so it stays held for the whole
                // life of the application.
                using (ProcessLock oneProcess = new ProcessLock(mutexName, appGuid))
                {
                    // A second instance shows a warning, brings the running process to the front
                    // when it is known, and returns without creating App.
                    if (oneProcess.AlreadyExists)
                    {
                        MessageBox.Show("Já existe um processo em execução!", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        if (oneProcess.Process != null) UIFunctions.BringToFront(oneProcess.Process);
                        return;
                    }

                    app = new App();
                    app.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
                    app.InitializeComponent();
                    // With OnExplicitShutdown, the login dialog can close before MenuPrincipal
                    // opens without ending the application; the app ends only when Shutdown is
                    // called.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    app.Run();

                    //Garante que a janela de aguarde não permaneça aberta caso um erro
                    //não tratado interrompa a execução do aplicativo e não a feche.
                    AguardarProgresso.Ocultar();
                }
            }
        }

        /// <summary>
        /// Dispatcher exceptions and those from other threads both go to tratarErro, which ends the
        /// process, so e.Handled is never set here.
        /// </summary>
        private static void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            tratarErro(e.Exception);
        }

        private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            tratarErro((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Hiding the splash is wrapped in an empty catch, so a failure there cannot stop the error
        /// from being logged and shown.
        /// </summary>
        private static void tratarErro(Exception e)
        {
            //Garante que a janela de splash seja fechada se not tratado ocorre antes do login
            try { SplashScreen.Ocultar(); }
            catch { }

            // The full exception details and stack trace are always logged. Only the text shown to
            // the user is replaced with a database message, and only when DAO.IsDatabaseError
            // recognises the exception.
            string errMesage = Util.GetExceptionDetails(e);
            Util.GerarLog(TiposLog.Erro, "ERRO CAUSANDO A INTERRUPÇÃO DO SISTEMA: " + errMesage + "\r\nStackTrace:\r\n" + (e.StackTrace != null ? e.StackTrace : "NULL"));

            //Detecta erro de manutenção / conexão com o banco de dados
            if (Business.DAO.IsDatabaseError(e))
                errMesage = "Não foi possível manter a conexão com o banco de dados. Verifique o serviço do Firebird e as configurações de acesso ao banco.";
            MessageBox.Show("Ocorreu uma falha na execução do sistema, causando a sua interrupção.\r\nPor favor, entre em contato com o suporte técnico.\r\n\r\nDetalhes:\r\n" + errMesage,
                "Posto Fácil - Falha",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            //Para garantir que a aplicação será finalizada e não ficará pendente mesmo com os eventos
            //de shutdown não finalizados.
            Process.GetCurrentProcess().Kill();
        }
    }
}
