/*
 * Hosts TelaOrdemPrateleira in a tab and maps keys onto it. F4 saves through a routed command,
 * Escape discards pending edits or else offers to close the tab, and F3 sorts the grid. The inner
 * control's PodeGravar, PodeCancelar and PodeFechar flags decide what each key may do, so they
 * must reflect the current edit state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for OrdemPrateleira.xaml
    /// </summary>
    public partial class OrdemPrateleira : UserControl
    {
        /// <summary>
        /// Bound to F4 in the constructor and gated on PodeGravar by CommandBinding_CanExecute.
        /// </summary>
        private RoutedCommand commandGravar;
        private RoutedCommand commandCancelar;
        private RoutedCommand commandFechar;
        
        public OrdemPrateleira()
        {
            InitializeComponent();
            this.commandGravar = new RoutedCommand();
            this.CommandBindings.Add(new CommandBinding(this.commandGravar, Gravar_Executed, CommandBinding_CanExecute));
            this.InputBindings.Add(new InputBinding(this.commandGravar, new KeyGesture(Key.F4)));
        }

        /// <summary>
        /// Disables a command when its matching flag is false, so F4 does nothing while PodeGravar
        /// is false; any other command is allowed.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if ((e.Command == commandFechar && !telaOrdemPrateleira.PodeFechar)
                || (e.Command == commandCancelar && !telaOrdemPrateleira.PodeCancelar)
                || (e.Command == commandGravar && !telaOrdemPrateleira.PodeGravar))
            {
                e.CanExecute = false;
            }
            else
                e.CanExecute = true;
        }

        /// <summary>
        /// The tab closes only when the user answers Yes.
        /// </summary>
        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (MessageBox.Show("Deseja fechar a ordem de exposição da prateleira e retornar ao menu principal?", "Ordem de Exposição da Prateleira", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
            {
                UIFunctions.CloseTabItem(this);
            }
        }

        private void telaOrdemPrateleira_FecharClick(object sender, RoutedEventArgs e)
        {
            Fechar_Executed(sender, null);
        }

        private void Gravar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.telaOrdemPrateleira.GravarOrdemPrateleira();
        }


        private void Cancelar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.telaOrdemPrateleira.CancelarAlteracoesOrdemPrateleira();
        }

        /// <summary>
        /// Escape prefers discarding edits to closing. With PodeCancelar true, the edits are
        /// discarded and the key is consumed. Otherwise, with PodeFechar true, the close
        /// confirmation is shown. F3 sorts only when pressed without modifiers.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (telaOrdemPrateleira.PodeCancelar)
                {
                    telaOrdemPrateleira.CancelarAlteracoesOrdemPrateleira();
                    e.Handled = true;
                }
                else if (telaOrdemPrateleira.PodeFechar)
                {
                    Fechar_Executed(sender, null);
                }
            }
            else if (e.Key == Key.F3 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                this.telaOrdemPrateleira.OrdenarGrid();
                e.Handled = true;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Hides the shared processing status indicator once the screen has loaded.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }
    }
}
