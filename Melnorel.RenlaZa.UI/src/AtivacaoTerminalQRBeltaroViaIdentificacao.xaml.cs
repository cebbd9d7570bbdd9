/*
 * Routes the Escape and F6 keys and the inner screen's close and activate buttons to the same two
 * handlers, so keyboard and mouse share one path. Activation sends the typed identification to
 * QrBeltaro.AtivarTerminalQRBeltaro while a processing status is shown, then displays the returned
 * message. Closing asks for confirmation before UIFunctions.CloseTabItem removes this control.
 * Whether a key command may run is read from the inner screen's PodeAtivar and PodeFechar each
 * time WPF queries it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for AtivacaoTerminalQRBeltaroViaIdentificacao.xaml
    /// </summary>
    public partial class AtivacaoTerminalQRBeltaroViaIdentificacao : UserControl
    {
        /// <summary>
        /// Kept as fields so CommandBinding_CanExecute can tell the two commands apart by
        /// reference.
        /// </summary>
        private RoutedCommand commandAtivar;
        private RoutedCommand commandFechar;

        public AtivacaoTerminalQRBeltaroViaIdentificacao()
        {
            InitializeComponent();

            commandFechar = new RoutedCommand();
            // The bindings sit on this control, so Escape and F6 are routed here only while
            // keyboard focus is inside it.
            this.CommandBindings.Add(new CommandBinding(commandFechar, Fechar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));

            commandAtivar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandAtivar, Ativar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandAtivar, new KeyGesture(Key.F6)));

            // Button clicks call the Executed handlers directly with null arguments, which neither
            // handler reads.
            telaAtivacaoQRBeltaroViaIdentificacao.FecharClick += new RoutedEventHandler(telaAtivacaoQRBeltaroViaIdentificacao_FecharClick);
            telaAtivacaoQRBeltaroViaIdentificacao.AtivarClick += new RoutedEventHandler(telaAtivacaoQRBeltaroViaIdentificacao_AtivarClick);
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A command is disabled only when its own flag on the inner screen is false; any other
            // command is allowed.
            if ((e.Command == commandAtivar && !telaAtivacaoQRBeltaroViaIdentificacao.PodeAtivar)
                || (e.Command == commandFechar && !telaAtivacaoQRBeltaroViaIdentificacao.PodeFechar)) 
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
        }

        void telaAtivacaoQRBeltaroViaIdentificacao_FecharClick(object sender, RoutedEventArgs e)
        {
            Fechar_Executed(sender, null);
        }

        void telaAtivacaoQRBeltaroViaIdentificacao_AtivarClick(object sender, RoutedEventArgs e)
        {
            Ativar_Executed(sender, null);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the caret in the identification box as soon as the control appears.
            telaAtivacaoQRBeltaroViaIdentificacao.TextBoxNumeroRG.Focus();
        }

        private void Ativar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
           // Text that Util.IsNullOrTrimEmpty reports as empty never reaches the service and gets
           // the warning below instead.
           if (!Util.IsNullOrTrimEmpty(telaAtivacaoQRBeltaroViaIdentificacao.TextBoxNumeroRG.Text))
                {
                // This initial result is replaced by the service's return value on the next
                // statement.
                Melnorel.RenlaZa.Data.ResultadoMetodo retornoMetodo = new ResultadoMetodo(true);
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Realizando ativação QR Beltaro.");
                retornoMetodo = Melnorel.RenlaZa.Business.QrBeltaro.AtivarTerminalQRBeltaro
                  (telaAtivacaoQRBeltaroViaIdentificacao.TextBoxNumeroRG.Text);

                // Both progress indicators are hidden before the message box, so the service's
                // message is not shown under a busy status.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                AguardarProgresso.Ocultar();
                this.Focus();

                MessageBox.Show(
                retornoMetodo.Mensagem,
                Util.ApplicationName,
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
                    
                }

            
            else if (Util.IsNullOrTrimEmpty(telaAtivacaoQRBeltaroViaIdentificacao.TextBoxNumeroRG.Text))
            {
                // The caption comes from the header, so changing the header text changes this
                // dialog's title too.
                MessageBox.Show("Informe a identificação do PDV.", (string)headerTitulo.Header
                    , MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
           
            // Answering No returns without closing. Only Yes reaches CloseTabItem.
            if (MessageBox.Show("Deseja realmente cancelar a operação?", (string)headerTitulo.Header
                , MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            UIFunctions.CloseTabItem(this);
        }
    }
}
