/*
 * Code-behind for a terminal lookup screen. Its three text boxes are exposed as settable
 * properties so the host can fill or replace them. It tells the host whether the close button can
 * be used, and it relays that button's clicks through the FecharClick event.
 */
using System.Windows;
using System.Windows.Controls;

using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaConsultaTerminalQRBeltaro : UserControl
    {
        public event RoutedEventHandler FecharClick;

        public TextBox TextBoxNumeroRG
        {
            get { return textBoxNumeroRG; }
            set { textBoxNumeroRG = value; }
        }

        public TextBox TextBoxIDPOS
        {
            get { return textBoxIDPOS; }
            set { textBoxIDPOS = value; }
        }

        public TextBox TextBoxDataAtivacao
        {
            get { return textBoxDataAtivacao; }
            set { textBoxDataAtivacao = value; }
        }

        public bool PodeFechar
        {
            // Closing is allowed only while the button is both enabled and visible, so a hidden
            // button blocks closing even if it is enabled.
            get { return this.buttonFechar.IsEnabled && this.buttonFechar.IsVisible; }
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber, the click is dropped silently.
            if (FecharClick != null)
                FecharClick(sender, e);
        }      

        public TelaConsultaTerminalQRBeltaro()
        {
            InitializeComponent();
        }
    }
}
