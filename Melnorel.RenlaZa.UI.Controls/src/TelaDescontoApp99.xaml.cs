/*
 * Screen for entering a discount code. The OK button stays disabled until the code box holds text
 * and is re-evaluated on every text change. The two public bar handlers raise OKClick and
 * CancelarClick, passing the bar's own OK or Cancel button as sender so handlers see the same
 * source as a real click.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaDescontoApp99 : UserControl
    {
		public event RoutedEventHandler OKClick;

        public event RoutedEventHandler CancelarClick;

		public event TextChangedEventHandler ChangeTextCodigo;

        public TelaDescontoApp99()
        {
            InitializeComponent();
            FocusText();
            // The box starts empty, so OK starts disabled and only the TextChanged handler below
            // can enable it.
            barraBotoesOKCancelar.buttonOK.IsEnabled = false;
        }

        public TextBox TextCodigo
        {
            get { return textBoxCodigo as TextBox; }
        }

        public void FocusText()
        {
            FocusHelper.Focus(this.textBoxCodigo);
        }

        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }

        public void barraBotoesOKCancelar_eventoOKClick()
        {
            OKClick?.Invoke(this.barraBotoesOKCancelar.buttonOK, new RoutedEventArgs());
        }

        public void barraBotoesOKCancelar_eventoCancelarClick()
        {
            CancelarClick?.Invoke(this.barraBotoesOKCancelar.buttonCancelar, new RoutedEventArgs());
        }

        private void textCodigo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the box disables OK again, so a confirmation always carries a non-empty
            // code.
            this.barraBotoesOKCancelar.buttonOK.IsEnabled = !this.textBoxCodigo.Text.IsNullOrEmpty();
        }
    }
}
