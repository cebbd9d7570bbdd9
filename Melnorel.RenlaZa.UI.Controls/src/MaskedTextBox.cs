/*
 * A TextBox that, once it has a mask, sends every change to Text through a coercion callback. The
 * callback rebuilds a MaskedTextProvider from the letters and digits of the new value and stores
 * the provider's display string instead. Typed characters and Backspace/Delete are intercepted in
 * the preview handlers, applied to the provider at edit positions, and written back through the
 * same coercion. With an empty mask the provider is null, and every path falls through to normal
 * TextBox behaviour.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Caixa de texto com máscara (formato do MaskedTextProvider: 0/9 dígitos, ',' e '.' separadores da cultura atual).
    /// Sem máscara comporta-se como uma TextBox comum.
    /// </summary>
    public class MaskedTextBox : TextBox
    {
        static MaskedTextBox()
        {
            TextProperty.OverrideMetadata(typeof(MaskedTextBox), new FrameworkPropertyMetadata(null, new CoerceValueCallback(ForceText)));
        }

        private string mask = string.Empty;

        public MaskedTextProvider MaskProvider { get; private set; }

        public string Mask
        {
            get { return mask; }
            set
            {
                mask = value ?? string.Empty;
                // The text is read before MaskProvider is replaced, so it comes out through the
                // old mask's ToString, without prompt characters.
                string textoAtual = TextValue;
                MaskProvider = mask.Length == 0 ? null : new MaskedTextProvider(mask, CultureInfo.CurrentCulture);
                // Assigning Text runs ForceText, which reformats the filtered text under the new
                // mask.
                Text = MaskProvider == null ? textoAtual : ObterApenasCaracteresValidos(textoAtual);
            }
        }

        /// <summary>
        /// Texto formatado pela máscara (sem os caracteres de preenchimento); sem máscara, o próprio texto.
        /// </summary>
        public string TextValue
        {
            get { return MaskProvider == null ? Text : MaskProvider.ToString(); }
        }

        public static object ForceText(DependencyObject sender, object value)
        {
            MaskedTextBox textBox = (MaskedTextBox)sender;
            if (textBox.MaskProvider == null) return value;

            textBox.MaskProvider.Clear();
            string texto = value as string ?? string.Empty;
            // Only letters and digits are set, so literals already in the value are dropped. For
            // example "12,34" is set as "1234", and the provider puts the digits into its edit
            // positions while skipping its own literals.
            if (texto.Length > 0) textBox.MaskProvider.Set(textBox.ObterApenasCaracteresValidos(texto));
            return textBox.MaskProvider.ToDisplayString();
        }

        private string ObterApenasCaracteresValidos(string texto)
        {
            if (texto == null) return string.Empty;
            var caracteres = new System.Text.StringBuilder();
            foreach (char c in texto)
                if (char.IsLetterOrDigit(c)) caracteres.Append(c);
            return caracteres.ToString();
        }

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            if (MaskProvider == null) { base.OnPreviewTextInput(e); return; }

            e.Handled = true;
            int posicao = SelectionStart;
            // Any selection is removed first, so typed text replaces it. RemoveAt takes inclusive
            // start and end positions.
            if (SelectionLength > 0) MaskProvider.RemoveAt(posicao, posicao + SelectionLength - 1);
            foreach (char c in e.Text)
            {
                // Literal positions are skipped, and each character goes to the first edit
                // position at or after posicao. A result of -1 (mask full) or a character the mask
                // refuses at that position stops the loop.
                posicao = MaskProvider.FindEditPositionFrom(posicao, true);
                if (posicao < 0 || !MaskProvider.Replace(c, posicao)) break;
                posicao++;
            }
            atualizarTexto(Math.Max(0, Math.Min(posicao, MaskProvider.Length)));
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (MaskProvider != null && (e.Key == Key.Back || e.Key == Key.Delete))
            {
                e.Handled = true;
                int inicio = SelectionStart, fim = SelectionStart + SelectionLength - 1;
                if (SelectionLength == 0)
                {
                    // With no selection, Backspace clears the first edit position before the caret
                    // and Delete clears the first one at or after it. If no such position is
                    // found, nothing is removed and the key stays handled.
                    int posicao = e.Key == Key.Back ? MaskProvider.FindEditPositionFrom(inicio - 1, false) : MaskProvider.FindEditPositionFrom(inicio, true);
                    if (posicao < 0) return;
                    inicio = fim = posicao;
                }
                MaskProvider.RemoveAt(inicio, fim);
                atualizarTexto(inicio);
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        private void atualizarTexto(int posicaoCursor)
        {
            string texto = MaskProvider.ToDisplayString();
            // SetCurrentValue keeps any binding on Text in place and still passes the value
            // through ForceText.
            SetCurrentValue(TextProperty, texto);
            CaretIndex = Math.Min(posicaoCursor, texto.Length);
        }
    }
}
