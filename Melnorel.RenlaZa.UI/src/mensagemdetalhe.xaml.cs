/*
 * Shows a message dialog whose constructor sets the text, picks the icon and hides the details box
 * when there are no details. The field tecladoMouseTravados links Window_Loaded and Window_Closed,
 * so the dialog only relocks input that it unlocked itself.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class MensagemDetalhe : BaseWindow
    {
        public MensagemDetalhe(string Mensagem, string Detalhes, TiposMensagem tipoMensagem)
        {
            InitializeComponent();
            this.textBlockMensagem.Text = Mensagem;

            // Adds a final period unless the text is blank or already ends with one, so "Erro ao
            // imprimir" becomes "Erro ao imprimir.".
            if (!string.IsNullOrWhiteSpace(this.textBlockMensagem.Text) && !this.textBlockMensagem.Text.EndsWith("."))
                this.textBlockMensagem.Text = this.textBlockMensagem.Text + ".";

            this.textBoxDetalhes.Text = Detalhes;
            string imagename;
            // Any type other than AVISO gets the error icon.
            if (tipoMensagem == TiposMensagem.Aviso)
                imagename = "PrinterAlert.png";
            else
                imagename = "PrinterError.png";

            string applicationPath = "pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/{0}";
            string resourcePath = string.Format(applicationPath, imagename);

            // If the icon fails to load, the error is swallowed and the dialog opens without an
            // image.
            try
            {
                this.image1.Source = new BitmapImage(new Uri(resourcePath));
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(Detalhes))
            {
                this.expanderDetalhes.Visibility = Visibility.Hidden;
                // NaN makes the width Auto, replacing the fixed 500 set in XAML so the grid sizes
                // to the message.
                this.gridPrincipal.Width = double.NaN;
            }

            FocusHelper.Focus(this.buttonOK);
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void textBoxDetalhes_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down and PageDown jump straight to the end, and Up and PageUp jump to the start.
            if (e.Key == Key.Down || e.Key == Key.Next)
                this.textBoxDetalhes.ScrollToEnd();
            else if (e.Key == Key.Up || e.Key == Key.Prior)
                this.textBoxDetalhes.ScrollToHome();
        }

        private bool tecladoMouseTravados = false;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Sistema.TecladoMouseTravados)
            {
                tecladoMouseTravados = true;
                Sistema.TravarTecladoMouse(false);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (tecladoMouseTravados)
                Sistema.TravarTecladoMouse(true);
        }
    }
}
