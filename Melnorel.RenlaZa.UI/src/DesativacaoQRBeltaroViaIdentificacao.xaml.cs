/*
 * Tab screen that deactivates the QR terminal passed to it, with the terminal's POS description
 * prefilled in the identification box. Closing and deactivating can be started from the inner
 * screen's buttons or from Escape and F6, which are bound here as routed commands. Both routes end
 * in the same Executed handlers, which ask for confirmation and close the tab through UIFunctions.
 * CommandBinding_CanExecute gates only the key gestures, using the inner screen's PodeFechar and
 * PodeDesativar flags; the button clicks call the handlers directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para DesativacaoQRBeltaroViaIdentificacao.xaml
    /// </summary>
    public partial class DesativacaoQRBeltaroViaIdentificacao : UserControl
    {
        RoutedCommand commandDesativar;
        RoutedCommand commandFechar;
        private TerminalQRBeltaro terminalQRBeltaro = null;

        /// <summary>
        /// terminalQRBeltaro must not be null, because its DescricaoPOS is read immediately.
        /// </summary>
        public DesativacaoQRBeltaroViaIdentificacao(TerminalQRBeltaro terminalQRBeltaro)
        {
            InitializeComponent();

            commandFechar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandFechar, Fechar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));


            commandDesativar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandDesativar, Desativar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandDesativar, new KeyGesture(Key.F6)));

            this.telaDesativacaoQRBeltaroViaIdentificacao.FecharClick += new RoutedEventHandler(telaDesativacaoQRBeltaroViaIdentificacao_FecharClick);
            this.telaDesativacaoQRBeltaroViaIdentificacao.DesativarClick += new RoutedEventHandler(telaDesativacaoQRBeltaroViaIdentificacao_DesativarClick);

            this.terminalQRBeltaro = terminalQRBeltaro;
            this.telaDesativacaoQRBeltaroViaIdentificacao.TextBoxNumeroRG.Text = terminalQRBeltaro.DescricaoPOS;
        }

        /// <summary>
        /// The button path passes null event args, and the Executed handlers never read them.
        /// </summary>
        private void telaDesativacaoQRBeltaroViaIdentificacao_FecharClick(object sender, RoutedEventArgs e)
        {
            this.Fechar_Executed(sender, null);
        }

        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Answering No keeps the tab open; Yes closes it with no further action.
            if (MessageBox.Show("Deseja realmente cancelar a operação?", (string)this.headerTitulo.Header,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.No) return;

            UIFunctions.CloseTabItem(this);
        }

        private void telaDesativacaoQRBeltaroViaIdentificacao_DesativarClick(object sender, RoutedEventArgs e)
        {
            this.Desativar_Executed(sender, null);
        }

        private void Desativar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // A blank identification box makes the command do nothing, with no message.
            if (!this.telaDesativacaoQRBeltaroViaIdentificacao.TextBoxNumeroRG.Text.IsNullOrTrimEmpty())
            {
                ResultadoMetodo resultadoMetodo = new ResultadoMetodo(true);
                if (MessageBox.Show("Deseja realmente desativar este terminal QR Beltaro?", (string)this.headerTitulo.Header,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Realizando desativação QR Beltaro.");

                    // The result message is shown whatever the outcome, always with the
                    // Information icon. The tab then closes, so a failed deactivation also ends
                    // the screen after its message.
                    resultadoMetodo = Business.QrBeltaro.DesativarTerminalQRBeltaro(this.terminalQRBeltaro);

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    AguardarProgresso.Ocultar();
                    this.Focus();
                    MessageBox.Show(resultadoMetodo.Mensagem, Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);

                    UIFunctions.CloseTabItem(this);
                }
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.telaDesativacaoQRBeltaroViaIdentificacao.TextBoxNumeroRG.Focus();
        }

        /// <summary>
        /// Each command is blocked only by its own flag on the inner screen; any other command
        /// routed here is allowed.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (e.Command == commandDesativar && !this.telaDesativacaoQRBeltaroViaIdentificacao.PodeDesativar ||
                e.Command == commandFechar && !this.telaDesativacaoQRBeltaroViaIdentificacao.PodeFechar)
            {
                e.CanExecute = false;
            }
            else
                e.CanExecute = true;
        }
    }
}
