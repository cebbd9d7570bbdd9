/*
 * Wraps a text box and a search button into one search field. Return or F2 in the box, or a click
 * on the button, raises Search, but only while the button is shown. When the text is edited after
 * a description was assigned, the linked description box is cleared before TextChanged is passed
 * on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public partial class SearchTextBox : UserControl
    {
        private TextBox textBoxDescricao;

        /// <summary>
        /// Handlers can tell the trigger apart by Source: it is the button for a click or F2, and
        /// null for Return.
        /// </summary>
        public event RoutedEventHandler Search;
        public event RoutedEventHandler TextChanged;

        public SearchTextBox() => InitializeComponent();

        public PerfilLogico Parametro { get; set; }

        /// <summary>
        /// AtribuirDescricao sets this, and the next text edit reads it to decide whether to clear
        /// the description.
        /// </summary>
        public bool PossuiObjetoSelecionado { get; set; }

        public string Text
        {
            get => textBox.Text;
            set => textBox.Text = value;
        }

        public TextBox TextBox => textBox;

        /// <summary>
        /// Hiding the button with Collapsed also stops the keys from raising Search, because both
        /// paths check this property.
        /// </summary>
        public bool IsSearchButtonEnabled
        {
            get => button.Visibility == Visibility.Visible;
            set => button.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            if (Search != null && IsSearchButtonEnabled)
                Search(this, new RoutedEventArgs() { RoutedEvent = PreviewKeyDownEvent, Source = button });
        }

        private void textBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Search != null) && (e.Key == Key.Return || e.Key == Key.Return || e.Key == Key.F2) && IsSearchButtonEnabled)
                Search(this, new RoutedEventArgs() { RoutedEvent = PreviewKeyDownEvent, Source = (e.Key == Key.F2 ? button : null) });
        }

        protected override void OnGotFocus(RoutedEventArgs e) => FocusHelper.Focus(textBox);

        private void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing invalidates the selected object. Passing an empty string resets the flag to
            // false, so only the first edit clears the description box.
            if (PossuiObjetoSelecionado)
                AtribuirDescricao(string.Empty);

            TextChanged?.Invoke(sender, e);
        }

        public void AtribuirTextBoxDescricao(TextBox tb) => textBoxDescricao = tb;

        public void AtribuirDescricao(string descricao)
        {
            // A null description is written to the box as an empty string. It also leaves the flag
            // false, as a blank one does.
            PossuiObjetoSelecionado = !Util.IsNullOrTrimEmpty(descricao);

            if (textBoxDescricao != null) textBoxDescricao.Text = descricao ?? string.Empty;
        }
    }
}
