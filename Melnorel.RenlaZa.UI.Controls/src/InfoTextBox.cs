/*
 * A TextBox that keeps a read-only HasText flag in step with its text and carries a TextBoxInfo
 * string for its style to show. A changed-callback registered on Text by the static constructor
 * recomputes the flag on every text change. The assembly attribute tells WPF that default styles
 * come from this assembly's generic theme dictionary.
 */
using System;
using System.Windows;
using System.Windows.Controls;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Caixa de texto que apresenta um texto informativo (TextBoxInfo) enquanto está vazia; o estilo padrão
    /// (Themes/Generic.xaml) mostra o texto quando HasText é falso.
    /// </summary>
    public class InfoTextBox : TextBox
    {
        static InfoTextBox()
        {
            // Without this key override the control would take the plain TextBox style instead of
            // the one keyed to InfoTextBox.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoTextBox), new FrameworkPropertyMetadata(typeof(InfoTextBox)));
            TextProperty.OverrideMetadata(typeof(InfoTextBox), new FrameworkPropertyMetadata(new PropertyChangedCallback(TextPropertyChanged)));
        }

        public static readonly DependencyProperty TextBoxInfoProperty =
            DependencyProperty.Register("TextBoxInfo", typeof(String), typeof(InfoTextBox), new PropertyMetadata(string.Empty));

        private static readonly DependencyPropertyKey HasTextPropertyKey =
            DependencyProperty.RegisterReadOnly("HasText", typeof(Boolean), typeof(InfoTextBox), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty HasTextProperty = HasTextPropertyKey.DependencyProperty;

        public String TextBoxInfo
        {
            get { return (String)GetValue(TextBoxInfoProperty); }
            set { SetValue(TextBoxInfoProperty, value); }
        }

        public Boolean HasText
        {
            get { return (Boolean)GetValue(HasTextProperty); }
        }

        private static void TextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            InfoTextBox infoTextBox = (InfoTextBox)sender;
            // Null and "" both give false, while "a" gives true. Writing through the private key
            // is what keeps HasText read-only to outside code.
            infoTextBox.SetValue(HasTextPropertyKey, !String.IsNullOrEmpty(infoTextBox.Text));
        }
    }
}
