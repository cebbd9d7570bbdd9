/*
 * Screen for deactivating a QR via an identity document, which exposes the RG text box to the
 * host. Clicks on the Desativar and Fechar buttons are forwarded as DesativarClick and FecharClick
 * with the original sender and arguments. PodeDesativar and PodeFechar report whether each button
 * is both enabled and visible, so a caller can check before triggering that action itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaDesativacaoQRBeltaroViaIdentificacao.xaml
    /// </summary>
    public partial class TelaDesativacaoQRBeltaroViaIdentificacao : UserControl
    {
        //Events
        public event RoutedEventHandler DesativarClick;
        public event RoutedEventHandler FecharClick;

        public bool PodeDesativar
        {
            get { return buttonDesativar.IsEnabled && buttonDesativar.IsVisible; }
        }

        public bool PodeFechar
        {
            get { return buttonFechar.IsEnabled && buttonFechar.IsVisible; }
        }

        public TextBox TextBoxNumeroRG
        {
            get { return textBoxNumeroRG; }
            set { textBoxNumeroRG = value; }
        }

        public TelaDesativacaoQRBeltaroViaIdentificacao()
        {
            InitializeComponent();
            
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber, the click does nothing.
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        private void buttonDesativar_Click(object sender, RoutedEventArgs e)
        {
            if (DesativarClick != null)
                DesativarClick(sender, e);
        }
    }
}
