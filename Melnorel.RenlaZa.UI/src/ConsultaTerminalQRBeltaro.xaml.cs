/*
 * Tab page for looking up QR payment terminals: it focuses the screen's RG field on load and
 * closes the tab after a yes/no confirmation, reached by Escape or by the screen's close button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class ConsultaTerminalQRBeltaro : UserControl
    {
        /// <summary>
        /// Kept as a field so CommandBinding_CanExecute can tell the Escape command apart from any
        /// other command.
        /// </summary>
        private RoutedCommand commandFechar;

        #region Construtores
        public ConsultaTerminalQRBeltaro()
        {
            InitializeComponent();

            commandFechar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(commandFechar, Fechar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(commandFechar, new KeyGesture(Key.Escape)));

            telaConsultaTerminalQRBeltaro.FecharClick += telaConsultaAtivacaoQRBeltaroComDados_FecharClick;
        }
        #endregion

        #region Métodos auxiliares
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // While the screen reports PodeFechar as false, Escape does nothing; the close button
            // path calls Fechar_Executed directly and does not pass through this check.
            if (e.Command == commandFechar && !telaConsultaTerminalQRBeltaro.PodeFechar)
            {
                e.CanExecute = false;
                return;
            }

            e.CanExecute = true;
        }

        private void telaConsultaAtivacaoQRBeltaroComDados_FecharClick(object sender, RoutedEventArgs e)
        {
            Fechar_Executed(sender, null);
        }
        #endregion

        #region Eventos anexados na janela
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            telaConsultaTerminalQRBeltaro.TextBoxNumeroRG.Focus();
        }
        #endregion

        #region Eventos para comandos de teclado
        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The box title reuses the header text, which the cast requires to be a string.
            if (System.Windows.MessageBox.Show("Deseja realmente cancelar a operação?", (string)headerTitulo.Header, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;

            UIFunctions.CloseTabItem(this);
        }
        #endregion
    }
}
