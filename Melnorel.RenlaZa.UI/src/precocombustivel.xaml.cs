/*
 * Hosts TelaPrecoCombustivel in a tab. When the inner control raises FecharTela, the tab closes
 * directly. When its close button is clicked, the user is asked to confirm first. Every previewed
 * key is forwarded to the inner control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class PrecoCombustivel : UserControl
	{
		public PrecoCombustivel()
		{
			this.InitializeComponent();
            // FecharTela closes the tab without the confirmation that FecharClick shows.
            this.telaPrecoCombustivel.FecharTela+= new RoutedEventHandler(telaPrecoCombustivel_FecharTela);
		}

        private void telaPrecoCombustivel_FecharTela(object sender, RoutedEventArgs e)
        {
            UIFunctions.CloseTabItem(this);
        }

		private void telaPrecoCombustivel_FecharClick(object sender, RoutedEventArgs e)
		{
			Fechar_Executed(sender, null);
		}

		private void Fechar_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
            // Answering No leaves the tab open.
            if (MessageBox.Show("Deseja realmente fechar?", "Cadastro de Preço de Combustível", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;

            UIFunctions.CloseTabItem(this);
		}

		private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			this.telaPrecoCombustivel.TratarTeclaPressionada(e);
		}

		private void TelaPrecoCombustivel_Loaded(object sender, RoutedEventArgs e)
		{

		}
	}
}
