/*
 * Starts the point-of-sale program and reports fatal errors. Main sets process-wide flags, checks
 * write access to the Windows folder, takes a single-instance lock and runs the WPF App with
 * explicit shutdown, so every exit path in Application_Startup has to call Shutdown itself.
 * Application_Startup installs a licence file, stops if an update is running, loads the
 * application information, runs the external updater when the configuration is missing, and shows
 * the login. After login it starts the replication, Wi-Fi terminal and fiscal document services
 * before opening the main menu. OnStartup registers class-wide handlers for focus, touch
 * keyboards, dates and grids, and both unhandled-exception hooks end in tratarErro, which logs,
 * shows a message and kills the process.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Replicador.Business;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Lógica interna para App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set in Main before Run, so it is non-null when the Startup event runs
        /// Application_Startup, which calls Shutdown through it.
        /// </summary>
        private static App app = null;

        #region Region: Overrides
        /// <summary>
        /// Registers handlers once for every TextBox, PasswordBox, DatePicker and DataGrid in the
        /// process. This happens before base.OnStartup raises Startup, so the windows created in
        /// Application_Startup already get them.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotKeyboardFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            EventManager.RegisterClassHandler(typeof(PasswordBox), UIElement.GotKeyboardFocusEvent, new RoutedEventHandler(PasswordBox_GotFocus));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.LostKeyboardFocusEvent, new RoutedEventHandler(TextBox_LostFocus));
            EventManager.RegisterClassHandler(typeof(PasswordBox), UIElement.LostKeyboardFocusEvent, new RoutedEventHandler(PasswordBox_LostFocus));

            // Lets plain F2 open or close the calendar of any DatePicker.
            EventManager.RegisterClassHandler(typeof(DatePicker), UIElement.KeyUpEvent, new KeyEventHandler(DatePicker_KeyUp));

            // Normalises typed date text while focus is still in the box, before it moves
            // elsewhere.
            EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.DatePickerTextBox), UIElement.PreviewLostKeyboardFocusEvent, new RoutedEventHandler(DatePickerTextBox_PreviewLostKeyboardFocus));

            // Stops double clicks on scroll bars, column headers and resize grips from reaching
            // grid double-click handlers.
            EventManager.RegisterClassHandler(typeof(DataGrid), Control.MouseDoubleClickEvent, new MouseButtonEventHandler(DataGrid_MouseDoubleClick));



            base.OnStartup(e);
        }
        #endregion

        void DataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IInputElement element = e.MouseDevice.DirectlyOver;
            // DirectlyOver is the innermost element under the mouse. RepeatButton and Thumb are
            // parts of scroll bars, and Thumb is also the column resize grip. Marking Handled
            // keeps later ordinary handlers on the route from reacting.
            if (element != null && (element is System.Windows.Controls.Primitives.RepeatButton || element is System.Windows.Controls.Primitives.DataGridColumnHeader || element is System.Windows.Controls.Primitives.Thumb))
                e.Handled = true;
        }

        /// <summary>
        /// Selecting all text on focus lets a typed value replace the old one. In touch mode, Tag
        /// "n" marks a numeric field that gets the keypad, and any other Tag, including null, gets
        /// the full keyboard. Tag must be null or a string for the cast to succeed.
        /// </summary>
        void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();

            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as TextBox).Tag == "n")
                    UI.PopupKeypad.ShowKeypad(sender);
                else
                    UI.PopupKeyboard.ShowKeyboard(sender);
            }
        }
        /// <summary>
        /// Same rule as TextBox_GotFocus, applied to password fields.
        /// </summary>
        void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as PasswordBox).SelectAll();


            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as PasswordBox).Tag == "n")
                    UI.PopupKeypad.ShowKeypad(sender);
                else
                    UI.PopupKeyboard.ShowKeyboard(sender);
            }
        }

        /// <summary>
        /// Hides whichever popup the matching GotFocus handler showed, chosen by the same Tag test.
        /// </summary>
        void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as TextBox).Tag == "n")
                    UI.PopupKeypad.HideKeypad(sender);
                else
                    UI.PopupKeyboard.HideKeyboard(sender);
            }
        }
        /// <summary>
        /// Mirrors TextBox_LostFocus for password fields.
        /// </summary>
        void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (Sistema.ModoTouchScreen)
            {
                if ((string)(sender as PasswordBox).Tag == "n")
                    UI.PopupKeypad.HideKeypad(sender);
                else
                    UI.PopupKeyboard.HideKeyboard(sender);
            }
        }

        private void DatePicker_KeyUp(object sender, KeyEventArgs e)
        {
            // Only F2 with no modifier toggles the drop-down. Handled keeps the key from reaching
            // other key handlers.
            if (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                (sender as System.Windows.Controls.DatePicker).IsDropDownOpen = !(sender as System.Windows.Controls.DatePicker).IsDropDownOpen;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The class handler is registered on DatePickerTextBox, so sender is normally that type.
        /// The null check only guards other senders.
        /// </summary>
        private void DatePickerTextBox_PreviewLostKeyboardFocus(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Primitives.DatePickerTextBox datePickerTextBox = sender as System.Windows.Controls.Primitives.DatePickerTextBox;
            if (datePickerTextBox == null)
                return;

            // Keeps only digits and slashes, then passes the result to Util.TryParseDate. Its
            // string result replaces the typed text.
            string data = Util.TryParseDate(Util.ObterApenasNumeros(datePickerTextBox.Text, new List<char>() { '/' }));
            datePickerTextBox.Text = data;
            // new DateTime() equals DateTime.MinValue, so a blank result becomes the minimum date
            // in dd/MM/yyyy form instead of an empty field.
            if (Util.IsNullOrTrimEmpty(datePickerTextBox.Text))
            {
                datePickerTextBox.Text = (new DateTime()).Date.ToString("dd/MM/yyyy");
            }
        }

        #region Region: Main Method
        /// <summary>
        /// WPF windows need a single-threaded apartment, so the custom entry point must carry
        /// STAThread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Registered first, so failures anywhere in startup, on any thread, reach tratarErro.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);

            // Called on the entry thread, which also becomes the WPF dispatcher thread because
            // app.Run is called from it.
            Sistema.RegistrarMainThreadId();
            Sistema.UsarControleSessaoThreadSafe = true;
            Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;

            // Marks this process as the PDV, not the PDA, before any UI or data code reads these
            // flags. PossuiExecutavelPDA only records whether PDADesktop.exe sits beside this
            // executable.
            CacheDados.ExecutandoAplicativoPDA = false;
            CacheDados.ExecutandoAplicativoPDV = true;
            Util.DefinirNomesModuloPDV();
            CacheDados.IniciouAplicativoPDV = true;
            CacheDados.PossuiExecutavelPDA = File.Exists(Path.Combine(Util.PastaExecutavel, "PDADesktop.exe"));

            // Testa se o aplicativo consegue gravar na pasta do Windows (permissão de administrador)
            bool possuiPermissao = true;
            // Writing and deleting a file in the Windows folder needs administrator rights. Any
            // exception here is therefore taken as missing permission: the message is shown and
            // Main ends without starting the app.
            try
            {
                string arquivoTeste = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\TesteCFWin.txt";
                File.WriteAllText(arquivoTeste, "Teste de permissão de acesso - CFWin");
                File.Delete(arquivoTeste);
            }
            catch (Exception)
            {
                MessageBox.Show("O " + Util.ApplicationName + " necessita de permissão de administrador do Windows.\r\nPor favor, execute o aplicativo como usuário Administrador.",
                    Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                possuiPermissao = false;
            }

            // The relative paths resolve against the launch directory. The switch to the
            // executable folder happens only later, in Application_Startup.
            Sistema.GerarLogsAdicionais = File.Exists("Log.cfg") || File.Exists("Log.cfg.txt");

            if (possuiPermissao)
            {
                // The lock is keyed by the assembly name plus the entry assembly's GuidAttribute.
                // Without that attribute, Guid.Empty is used.
                string nomeProcesso = Assembly.GetExecutingAssembly().GetName().Name;
                Guid guidAplicativo = Guid.Empty;
                object[] atributosGuid = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute), true);
                if (atributosGuid.Length != 0)
                    guidAplicativo = new Guid(((GuidAttribute)atributosGuid[0]).Value);

                // The using block spans app.Run, so the lock object lives until the app has shut
                // down.
                using (ProcessLock processLock = new ProcessLock(nomeProcesso, guidAplicativo))
                {
                    // A second instance shows a warning, brings the running process forward when
                    // it was found, and returns before any App is created.
                    if (processLock.AlreadyExists)
                    {
                        MessageBox.Show("Já existe um processo em execução!", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        if (processLock.Process != null)
                            UIFunctions.BringToFront(processLock.Process);
                        return;
                    }

                    app = new App();
                    app.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
                    app.InitializeComponent();
                    // OnExplicitShutdown keeps the app alive when the Login dialog closes before
                    // any main window exists. For that reason, every exit in Application_Startup
                    // calls Shutdown.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    // Blocks until Shutdown. The Startup event, and so Application_Startup, runs
                    // inside this call.
                    app.Run();
                    // Runs after Run returns and closes any progress window left open.
                    AguardarProgresso.Ocultar();
                }
            }
        }
        #endregion

        #region Unhandled exceptions
        /// <summary>
        /// Handles UI-thread exceptions. Handled is never set, because tratarErro kills the
        /// process.
        /// </summary>
        static void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            tratarErro(e.Exception);
        }

        /// <summary>
        /// Covers exceptions from any thread, including threads outside the dispatcher.
        /// </summary>
        static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            tratarErro((Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Hides the splash and status screens first, ignoring any error there, so the message box
        /// is not covered. It then logs full details, swaps database errors for a connection hint,
        /// shows the message with the version, and kills the process, so it never returns.
        /// </summary>
        private static void tratarErro(Exception e)
        {
            try
            {
                Melnorel.RenlaZa.SplashScreen.Ocultar();
                if (CacheDados.ComunicacaoUsuario != null)
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            catch { }

            string error = Util.GetExceptionDetails(e);
            // The full detail and stack trace go to the log. For database errors the user sees the
            // fixed text instead.
            Util.GerarLog(TiposLog.QUALQUER, "ERRO CAUSANDO A INTERRUPÇÃO DO SISTEMA: " + error + "\r\nStackTrace:\r\n" + (e.StackTrace != null ? e.StackTrace : "NULL"));

            if (Business.DAO.IsDatabaseError(e))
                error = "Não foi possível manter a conexão com o banco de dados. Verifique o serviço do Firebird e as configurações de acesso ao banco.";

            string versao = string.Empty;
            // The version suffix is added only when Sistema.Versao is set. The digit count comes
            // from CacheDados.NumeroDigitosVersaoApresentados; for example, 2 with version 4.1.7
            // gives " (versão 4.1)".
            if (Sistema.Versao != null)
                versao = " (versão " + Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados) + ")";

            System.Windows.MessageBox.Show("Ocorreu uma falha na execução do sistema, causando a sua interrupção.\r\nPor favor, entre em contato com o suporte técnico." +
                "\r\n\r\nDetalhes:\r\n" + error, "Posto Fácil - Falha" + versao, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

            // Kill ends the process at once, skipping finalizers, the ProcessLock dispose and any
            // other exception handlers.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        #endregion

        /// <summary>
        /// Runs inside app.Run. Every branch that does not open MenuPrincipal calls Shutdown, since
        /// with explicit shutdown the process would otherwise stay alive with no window.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Todos os executáveis do AutoRebote (CFWin, UpdateCFWin e Replicador) devem ser executados a partir da pasta de instalação/executável
            Directory.SetCurrentDirectory(Util.PastaExecutavel);

            // When the text file exists, its whole content is read with the system default ANSI
            // code page and written through Registro.GravarRegistroArquivo to the .pfw path.
            string srcRegPath = @"D:\Beltaro\certificado Posto Facil\00000 - POSTO EXEMPLO LTDA.txt";
            string dstRegPath = @"D:\Beltaro\certificado Posto Facil\00000 - POSTO EXEMPLO LTDA.pfw";
            if (File.Exists(srcRegPath))
            {
                Registro.GravarRegistroArquivo(new StreamReader(srcRegPath, Encoding.Default).ReadToEnd(), dstRegPath);
            }

            // CriarArquivoInformacoesAplicativo runs only when the remote parameter read by
            // verificarComunicacaoAdmRestrita is non-empty.
            if (verificarComunicacaoAdmRestrita())
            {
                Fiscal.CriarArquivoInformacoesAplicativo();
            }

            #region Verificar o Certificado do posto
            // When present, reads back the .pfw file written above and decrypts it with
            // Sistema.DescriptografarRegistro.
            string rPDVXML = @"D:\Beltaro\certificado Posto Facil\00000 - POSTO EXEMPLO LTDA.pfw";
            if (File.Exists(rPDVXML))
            {
                string confContent = File.ReadAllText(rPDVXML, Encoding.Default);
                string XMLDescr = Sistema.DescriptografarRegistro(confContent);
            }
            #endregion

            // Created before any message is shown, because every later step and tratarErro report
            // through CacheDados.ComunicacaoUsuario.
            CacheDados.ComunicacaoUsuario = new ComunicacaoUsuario();
            // An update already in progress ends the app before login.
            if (Sistema.VerificarAtualizacaoEmAndamento())
            {
                App.app.Shutdown();
            }
            else
            {
                #region Register
                Sistema.DataHoraGeracaoExecutavel = AssemblyExtraInfo.BuildDate;

                string mensagemErro = "Não foi possível encontrar o arquivo de informações do aplicativo." + Environment.NewLine + "Execute o utilitário de instalação/atualização (UpdateCFWin.exe) para corrigir este problema.";
                // A null result ends the app with an error that points to UpdateCFWin.exe.
                Melnorel.RenlaZa.Data.InformacoesAplicativo informacoesAplicativo = Melnorel.RenlaZa.Business.InformacoesAplicativo.FromFile();
                if (informacoesAplicativo == null)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, Melnorel.RenlaZa.Data.Enum.TiposMensagem.Erro);
                    App.app.Shutdown();
                    return;
                }
                else
                {
                    // Verifica se a versão da tabela do BD corresponde com a versão das informações do aplicativo
                    informacoesAplicativo = Melnorel.RenlaZa.Business.Fiscal.VerificarVersaoSistemaInformacoesAplicativo(informacoesAplicativo);
                    // A missing cfwin.ini in the config folder, or an InstalacaoNova.ini marker
                    // beside the executable, starts UpdateCFWin.exe and waits for it to exit.
                    if (!File.Exists(Path.Combine(Util.PastaConfig, "cfwin.ini")) || File.Exists(Path.Combine(Util.PastaExecutavel, "InstalacaoNova.ini")))
                    {
                        // Executa o UpdateCfwin para a instalação/atualização inicial...
                        Process.Start(Path.Combine(Util.PastaExecutavel, "UpdateCFWin.exe")).WaitForExit();
                        // The same test is repeated after the update. For example, if the updater
                        // creates cfwin.ini but leaves InstalacaoNova.ini, the test is still true
                        // and the app exits.
                        if (!File.Exists(Path.Combine(Util.PastaConfig, "cfwin.ini")) || File.Exists(Path.Combine(Util.PastaExecutavel, "InstalacaoNova.ini")))
                        {
                            // Se durante o update não criou o .ini, finaliza...
                            App.app.Shutdown();
                            return;
                        }
                    }

                    // External parameters are read before the Login window is built.
                    Melnorel.RenlaZa.Business.PDV.EfetuarLeituraParametrosExternos();

                    // The dialog is owned by the currently active window and shown in the taskbar,
                    // since no main window exists yet.
                    Login login = new Login(informacoesAplicativo);
                    login.Owner = UI.UIFunctions.ObterJanelaAtiva();
                    login.ShowInTaskbar = true;
                    // GetValueOrDefault treats a null dialog result as false, so a cancelled or
                    // closed login leads to Shutdown.
                    if (login.ShowDialog().GetValueOrDefault())
                    {
                        // When VerificarAtualizacaoAutomatica returns true, the app shuts down
                        // instead of opening the menu.
                        if (Sistema.VerificarAtualizacaoAutomatica(true, true))
                        {
                            App.app.Shutdown();
                        }
                        else
                        {
                            #region Serviço REPLICADOR
                            // Each service check shows a progress window owned by the login window
                            // and hides it before any warning appears.
                            AguardarProgresso.Exibir(login, "Verificando serviço Replicador");
                            string erroServico;
                            bool iniciouServico = Replicador.Business.Replicador.IniciarServico(true, out erroServico);
                            AguardarProgresso.Ocultar();

                            // A failure only warns, and startup continues to the menu. The service
                            // error text, when present, is appended after a blank line.
                            if (!iniciouServico)
                            {
                                string msgWarning = "ATENÇÃO: O serviço Replicador de Dados não conseguiu comunicação com o " + Util.RetaguardaNome + ""
                                    + ". Se o " + Util.RetaguardaNome + " estiver em outra máquina, verifique as condições da rede"
                                    + ", ou a replicação dos dados pode ser prejudicada."
                                    + (Util.IsNullOrEmpty(erroServico) ? string.Empty : ("\r\n\r\n" + erroServico));
                                Util.GerarLog(TiposLog.Arquivo, msgWarning);
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgWarning, TiposMensagem.Aviso);
                            }
                            #endregion

                            #region Serviço TEF - POS WiFi
                            // ToUpper makes the test case-insensitive, so "s" or "S" starts the
                            // PFPOSWifi service.
                            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TEF_POSWifi_Ativo).ToUpper() == "S")
                            {
                                erroServico = string.Empty;
                                AguardarProgresso.Exibir(login, "Verificando serviço TEF POS Wifi");
                                bool iniciouServicoPOSWifi = Util.IniciarServico("PFPOSWifi", true, out erroServico);
                                AguardarProgresso.Ocultar();

                                if (!iniciouServicoPOSWifi)
                                {
                                    string msgWarning = "ATENÇÃO: O serviço 'TEF POS Wifi' não está sendo executado. Não será possível realizar operações no terminal (maquineta) Wifi."
                                        + (Util.IsNullOrEmpty(erroServico) ? string.Empty : ("\r\n\r\n" + erroServico));
                                    Util.GerarLog(TiposLog.Arquivo, msgWarning);
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgWarning, TiposMensagem.Aviso);
                                }
                            }
                            #endregion

                            #region Serviço MID-e
                            // The && operators bind first. The service is needed when NFC-e is
                            // emitted with permanent virtual contingency, or when NFC-e and NF-e
                            // are emitted and CacheDados.EmitirNFCePeloMIDe is set.
                            if ((Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.TiposDocumentoFiscalEmissao)) == Util.GetId(Data.Enum.TiposDocumentoFiscalParametro.NFCe) &&
                                Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.NFCeDisponibilidadeEmiscaoContingencia)) == (Int32)Data.Enum.TiposNFCeDisponibilidadeEmissaoContingencia.SEFAZ_VIRTUAL_CONTINGENCIA_PERMANENTE) ||
                                (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.TiposDocumentoFiscalEmissao)) == Util.GetId(Data.Enum.TiposDocumentoFiscalParametro.NFCEeNFE)) && (CacheDados.EmitirNFCePeloMIDe))
                            {
                                erroServico = string.Empty;
                                UI.AguardarProgresso.Exibir(login, "Verificando serviço Beltaro Mid-e Client");
                                bool iniciouServicoMIDE = Util.IniciarServico("ClientService", true, out erroServico);
                                AguardarProgresso.Ocultar();

                                if (!iniciouServicoMIDE)
                                {
                                    // The warning says sales are blocked, yet startup still goes
                                    // on to the menu.
                                    string msgWarning = "ATENÇÃO: O serviço 'Beltaro Mid-e Client' não está sendo executado. Não será possível realizar vendas neste PDV."
                                        + (Util.IsNullOrEmpty(erroServico) ? string.Empty : ("\r\n\r\n" + erroServico));
                                    Util.GerarLog(TiposLog.Arquivo, msgWarning);
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgWarning, TiposMensagem.Aviso);
                                }
                            }
                            #endregion

                            // MenuPrincipal becomes MainWindow. Under explicit shutdown, closing
                            // it does not by itself end Run.
                            try
                            {
                                Window mw = new MenuPrincipal(login.EntrarDiretamentePDVouPDA);
                                App.app.MainWindow = mw;
                                mw.Show();
                            }
                            catch (Exception ex)
                            {
                                // A rethrown exception reaches
                                // Current_DispatcherUnhandledException, which ends the process.
                                throw;
                            }

                        }
                    }
                    else
                    {
                        // A cancelled login ends the app.
                        App.app.Shutdown();
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Returns true when the remote parameter ValorIdentificacaoObrigatoriaNFCE has any
        /// non-empty value. Only emptiness counts; the value itself is discarded.
        /// </summary>
        private bool verificarComunicacaoAdmRestrita()
        {
            string admRestritaPath = AdministracaoRemota.LerParametroRemoto("ValorIdentificacaoObrigatoriaNFCE");
            if (Util.IsNullOrEmpty(admRestritaPath))
                return false;
            else
                return true;
        }
    }
}
