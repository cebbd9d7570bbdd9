using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for EditorTextoParaImpressaoECF.xaml
    /// </summary>
    public partial class EditorTextoParaImpressaoECF : UserControl
    {
        public EditorTextoParaImpressaoECF()
        {
            InitializeComponent();

            // The base size is set in code so that new text starts at the size that serialization
            // treats as normal.
            richText.FontSize = normalFontSize;
        }

        /// <summary>
        /// Expanded text is recognised only by an exact size of 22; any other size, including 14,
        /// is written without expanded tags.
        /// </summary>
        double normalFontSize = 14;
        double expandedFontSize = 22;

        /// <summary>
        /// Character limit enforced in richText_KeyDown; with the default of 0, typing is blocked
        /// once the document text reaches 2 characters.
        /// </summary>
        public int Length { get; set; }        

        public string ObterTextoFormatadoInterpretado()
        {
            string result = string.Empty;

            // An empty document yields an empty string.
            if (richText.Document.Blocks != null && richText.Document.Blocks.Count > 0)
            {
                // Every block is cast to Paragraph, so any other block type in the document throws
                // InvalidCastException here.
                foreach (Paragraph paragraph in richText.Document.Blocks)
                {
                    // Paragraph boundaries become a line-break tag between paragraphs only, so
                    // there is no tag before the first paragraph or after the last.
                    if (result.Length > 0) result += Util.TagQuebraLinha;
                    result += obterTextoFormatoInterpretado(paragraph.Inlines);
                }
            }

            return result;
        }

        /// <summary>
        /// Serializes inlines recursively: Bold and Italic wrappers are descended into, and each
        /// Run writes its own tags. FontWeight and FontStyle are inherited properties, so a Run
        /// inside Bold still reads Bold. Example: a bold run "abc" at size 22 gives
        /// TagAtivarNegrito + TagAtivarExpandido + "abc" + TagDesativarNegrito +
        /// TagDesativarExpandido. Closing tags follow the same order as the opening ones. Inline
        /// types other than Run, Bold, Italic and LineBreak are dropped.
        /// </summary>
        private string obterTextoFormatoInterpretado(InlineCollection inlines)
        {
            string result = string.Empty;

            foreach (Inline inline in inlines)
            {
                if (inline is Run)
                {
                    Run run = inline as Run;
                    // Empty runs, such as the placeholders inserted at the caret by
                    // alterarFormatacaoTexto, add nothing to the output.
                    if (run.Text != null && run.Text.Length > 0)
                    {
                        string marcasInicio = string.Empty;
                        string marcasessa = string.Empty;

                        if (run.FontWeight == FontWeights.Bold)
                        {
                            marcasInicio += Util.TagAtivarFormatacaoNegrito;
                            marcasessa += Util.TagDesativarFormatacaoNegrito;
                        }
                        if (run.FontStyle == FontStyles.Italic)
                        {
                            marcasInicio += Util.TagAtivarFormatacaoItalico;
                            marcasessa += Util.TagDesativarFormatacaoItalico;
                        }
                        if (run.FontSize == expandedFontSize)
                        {
                            marcasInicio += Util.TagAtivarFormatacaoExpandido;
                            marcasessa += Util.TagDesativarFormatacaoExpandido;
                        }

                        result += marcasInicio + run.Text + marcasessa;
                    }
                }
                else if (inline is Bold)
                {
                    result += obterTextoFormatoInterpretado((inline as Bold).Inlines);
                }
                else if (inline is Italic)
                {
                    result += obterTextoFormatoInterpretado((inline as Italic).Inlines);
                }
                else if (inline is LineBreak)
                {
                    result += Util.TagQuebraLinha;
                }
            }

            return result;
        }

        /// <summary>
        /// Formatting state shared by the click handlers, the shortcuts, SelectionChanged and
        /// alterarFormatacaoTexto.
        /// </summary>
        bool negritoAtivo = false;
        bool italicoAtivo = false;
        bool expandidoAtivo = false;

        private void buttonNegrito_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) IsChecked counts as off.
            negritoAtivo = buttonNegrito.IsChecked.GetValueOrDefault();
            alterarFormatacaoTexto(richText);
        }

        private void buttonItalico_Click(object sender, RoutedEventArgs e)
        {
            italicoAtivo = buttonItalico.IsChecked.GetValueOrDefault();
            alterarFormatacaoTexto(richText);
        }

        /// <summary>
        /// Parses a tagged string into one paragraph. The text is split on null characters, and
        /// each piece is either a tag that switches a state, a line-break tag that adds a
        /// LineBreak, or literal text. Bold, italic and expanded state carry across pieces until
        /// the matching off tag. Null or empty input leaves the flow document with no blocks.
        /// </summary>
        public void AtribuirTextoFormatado(string texto)
        {
            flow.Blocks.Clear();

            if (texto != null && texto.Length > 0)
            {
                Paragraph paragraph = new Paragraph();
                paragraph.Margin = new Thickness(0);

                bool negritoAtivoParagrafo = false;
                bool italicoAtivoParagrafo = false;
                bool expandidoAtivoParagrafo = false;

                string[] palavrasComScrToken = texto.Split('\0');
                foreach (string novoTexto in palavrasComScrToken)
                {
                    // Adjacent null characters produce empty pieces, which are skipped.
                    if (novoTexto.Length == 0)
                    {
                        continue;
                    }

                    // Tag constants are compared with their null characters turned to spaces and
                    // trimmed, so a piece matches only the tag's inner text. Literal text with
                    // surrounding spaces never matches a tag.
                    if (novoTexto == Util.TagAtivarFormatacaoNegrito.Replace('\0', ' ').Trim())
                        negritoAtivoParagrafo = true;
                    else if (novoTexto == Util.TagDesativarFormatacaoNegrito.Replace('\0', ' ').Trim())
                        negritoAtivoParagrafo = false;
                    else if (novoTexto == Util.TagAtivarFormatacaoItalico.Replace('\0', ' ').Trim())
                        italicoAtivoParagrafo = true;
                    else if (novoTexto == Util.TagDesativarFormatacaoItalico.Replace('\0', ' ').Trim())
                        italicoAtivoParagrafo = false;
                    else if (novoTexto == Util.TagAtivarFormatacaoExpandido.Replace('\0', ' ').Trim())
                        expandidoAtivoParagrafo = true;
                    else if (novoTexto == Util.TagDesativarFormatacaoExpandido.Replace('\0', ' ').Trim())
                        expandidoAtivoParagrafo = false;
                    else if (novoTexto == Util.TagQuebraLinha.Replace('\0', ' ').Trim())
                        paragraph.Inlines.Add(new LineBreak());
                    else
                    {
                        // Size goes on the Run before wrapping. With bold and italic both active
                        // the result is Italic(Bold(Run)), which ObterTextoFormatadoInterpretado
                        // unwraps again.
                        Inline run = new Run(novoTexto);
                        if (expandidoAtivoParagrafo) run.FontSize = expandedFontSize;
                        else run.FontSize = normalFontSize;

                        if (negritoAtivoParagrafo) run = new Bold(run);
                        if (italicoAtivoParagrafo) run = new Italic(run);

                        paragraph.Inlines.Add(run);
                    }
                }

                flow.Blocks.Add(paragraph);
            }
        }

        /// <summary>
        /// Applies the three flags. With an empty selection outside any paragraph, it appends a
        /// paragraph holding an empty formatted run. With an empty selection inside a paragraph, it
        /// inserts an empty formatted inline at the caret so that typing picks up the format. With
        /// a non-empty selection, all three properties are set explicitly, so flags that are off
        /// reset the selection to normal.
        /// </summary>
        private void alterarFormatacaoTexto(RichTextBox target)
        {

            if (target == null)
                return;

            if (target.Selection != null)
            {
                if (target.Selection.IsEmpty)
                {
                    if (target.Selection.Start.Paragraph == null)
                    {
                        Paragraph paragraph = new Paragraph();
                        Inline run = new Run();
                        if (negritoAtivo) run = new Bold(run);
                        if (italicoAtivo) run = new Italic(run);
                        if (expandidoAtivo) run.FontSize = expandedFontSize;
                        else run.FontSize = normalFontSize;
                        paragraph.Inlines.Add(run);
                        target.Document.Blocks.Add(paragraph);
                    }
                    else
                    {
                        TextPointer curCaret = target.CaretPosition;
                        // Finds the block that strictly contains the caret; with the caret exactly
                        // at a block edge none is found and nothing is inserted.
                        Block curBlock = target.Document.Blocks.Where(x => x.ContentStart.CompareTo(curCaret) == -1 && x.ContentEnd.CompareTo(curCaret) == 1).FirstOrDefault();
                        if (curBlock != null)
                        {
                            Paragraph paragraph = curBlock as Paragraph;
                            // Only the outermost element gets the insertion position. With both
                            // bold and italic active, only the Italic constructor inserts,
                            // carrying Bold and the Run inside it.
                            Run inner = new Run(string.Empty, (negritoAtivo || italicoAtivo) ? null : curCaret);
                            Inline run = inner;
                            if (negritoAtivo) run = new Bold(run, italicoAtivo ? null : curCaret);
                            if (italicoAtivo) run = new Italic(run, curCaret);
                            if (expandidoAtivo) run.FontSize = expandedFontSize;
                            else run.FontSize = normalFontSize;
                            // The run is inserted at the caret, and the caret is then moved
                            // into it.
                            target.CaretPosition = inner.ContentStart;
                        }
                    }
                }
                else
                {
                    TextRange range = new TextRange(target.Selection.Start, target.Selection.End);

                    if (italicoAtivo) range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
                    else range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);

                    if (negritoAtivo) range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
                    else range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);

                    if (expandidoAtivo) range.ApplyPropertyValue(TextElement.FontSizeProperty, expandedFontSize);
                    else range.ApplyPropertyValue(TextElement.FontSizeProperty, normalFontSize);
                }
            }

            // Focus returns to the editor so that a toolbar click doesn't take the caret away.
            target.Focus();
        }

        private void buttonExpandido_Click(object sender, RoutedEventArgs e)
        {
            expandidoAtivo = buttonExpandido.IsChecked.GetValueOrDefault();
            alterarFormatacaoTexto(richText);
        }

        /// <summary>
        /// Mirrors the formatting under the selection into the flags and buttons. When the
        /// selection mixes values, GetPropertyValue returns DependencyProperty.UnsetValue, the type
        /// checks fail, and the previous flag and button states stay as they were.
        /// </summary>
        private void richText_SelectionChanged(object sender, RoutedEventArgs e)
        {
            TextRange range = new TextRange(richText.Selection.Start, richText.Selection.End);
            if(range == null)
                return;

            object fontStyle = range.GetPropertyValue(TextElement.FontStyleProperty);
            if (fontStyle != null && fontStyle is FontStyle)
            {
                italicoAtivo = (fontStyle as FontStyle?).GetValueOrDefault() == FontStyles.Italic;
                buttonItalico.IsChecked = italicoAtivo;
            }

            object fontWeight = range.GetPropertyValue(TextElement.FontWeightProperty);
            if (fontWeight != null && fontWeight is FontWeight)
            {
                negritoAtivo = (fontWeight as FontWeight?).GetValueOrDefault() == FontWeights.Bold;
                buttonNegrito.IsChecked = negritoAtivo;
            }

            object fontSize = range.GetPropertyValue(TextElement.FontSizeProperty);
            if (fontSize != null && fontSize is double)
            {
                // Only an exact size of 22 counts as expanded, matching the serializer.
                expandidoAtivo = (fontSize as double?).GetValueOrDefault() == expandedFontSize;
                buttonExpandido.IsChecked = expandidoAtivo;
            }
        }

        private void richText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return inserts a LineBreak instead of a new paragraph, so content stays in one
            // paragraph as AtribuirTextoFormatado builds it. The selection then collapses to the
            // position after the break.
            if (e.Key == Key.Return)
            {
                TextPointer tp = this.richText.Selection.Start.InsertLineBreak();
                this.richText.Selection.Select(tp, tp);
                e.Handled = true;
            }
            else if (e.Key == Key.N && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                // IsChecked is flipped first because the click handler reads the flag from
                // IsChecked; the handler ignores its arguments, so null is passed.
                buttonNegrito.IsChecked = !buttonNegrito.IsChecked.GetValueOrDefault();
                buttonNegrito_Click(this, null);
                e.Handled = true;
            }
            else if (e.Key == Key.I && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                buttonItalico.IsChecked = !buttonItalico.IsChecked.GetValueOrDefault();
                buttonItalico_Click(this, null);
                e.Handled = true;
            }
            else if (e.Key == Key.E && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                buttonExpandido.IsChecked = !buttonExpandido.IsChecked.GetValueOrDefault();
                buttonExpandido_Click(this, null);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Enforces the Length limit by counting the whole document text. The key is marked handled
        /// when the text already has at least Length + 2 characters, when the key is Space, or when
        /// it is Return.
        /// </summary>
        private void richText_KeyDown(object sender, KeyEventArgs e)
        {
            TextRange tr = new TextRange(richText.Document.ContentStart, richText.Document.ContentEnd);

            if (!(tr.Text.Length < Length + 2 && e.Key != Key.Space) || e.Key == Key.Return)
            {
                e.Handled = true;
            }
        }
    }
}
