/*
 * Attached properties that turn a WPF TextBox into a numeric entry field. Setting Mask to a value
 * other than Any hooks the box's text-input, paste and focus-loss events. Each keystroke goes
 * through IsSymbolValid and UpdateText, which rebuild the whole text and caret themselves. Pasted
 * text and the text left on focus loss go through ValidateValue, which parses, clamps to
 * MinimumValue and MaximumValue, and formats to MaxDecimalDigits. Each property change callback
 * re-runs ValidateTextBox so the current text is re-normalized with the settings in force, and
 * separators and the negative sign come from the current culture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Classe responsável pela mascaramento dos campos de texto
    /// </summary>
    public class TextBoxMask
    {
        #region Propriedades de Dependência

        /// <summary>
        /// NaN, the default, means no lower bound: ValidateLimits skips the check and IsSymbolValid
        /// lets the negative sign through.
        /// </summary>
        public static readonly DependencyProperty MinimumValueProperty =
            DependencyProperty.RegisterAttached("MinimumValue", typeof(double), typeof(TextBoxMask),
            new FrameworkPropertyMetadata(double.NaN, MinimumValueChangedCallback));
        public static double GetMinimumValue(DependencyObject obj)
        {
            return (double)obj.GetValue(MinimumValueProperty);
        }
        public static void SetMinimumValue(DependencyObject obj, double value)
        {
            obj.SetValue(MinimumValueProperty, value);
        }

        /// <summary>
        /// Re-validating on change clamps text already in the box to the new minimum, as long as
        /// the box has a mask other than Any.
        /// </summary>
        private static void MinimumValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = d as TextBox;
            ValidateTextBox(tb);
        }

        /// <summary>
        /// NaN, the default, means no upper bound; while typing, a keystroke that would push the
        /// value above this limit is rejected outright rather than clamped.
        /// </summary>
        public static readonly DependencyProperty MaximumValueProperty =
            DependencyProperty.RegisterAttached("MaximumValue", typeof(double), typeof(TextBoxMask),
            new FrameworkPropertyMetadata(double.NaN, MaximumValueChangedCallback));
        public static double GetMaximumValue(DependencyObject obj)
        {
            return (double)obj.GetValue(MaximumValueProperty);
        }
        public static void SetMaximumValue(DependencyObject obj, double value)
        {
            obj.SetValue(MaximumValueProperty, value);
        }

        private static void MaximumValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = d as TextBox;
            ValidateTextBox(tb);
        }
        
        /// <summary>
        /// When true, Integer text is kept as its digits instead of being parsed and clamped, and
        /// UpdateText stops stripping leading zeros, so a value like 00123 survives.
        /// </summary>
        public static readonly DependencyProperty PropriedadeManterZeroEsquerda =
            DependencyProperty.RegisterAttached("ManterZeroEsquerda", typeof(bool), typeof(TextBoxMask),
            new FrameworkPropertyMetadata(false, ManterZeroEsquerdaChangedCallback));
        public static bool GetManterZeroEsquerda(DependencyObject obj)
        {
            return (bool)obj.GetValue(PropriedadeManterZeroEsquerda);
        }
        public static void SetManterZeroEsquerda(DependencyObject obj, bool value)
        {
            obj.SetValue(PropriedadeManterZeroEsquerda, value);
        }

        private static void ManterZeroEsquerdaChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = d as TextBox;
            ValidateTextBox(tb);
        }

        public static readonly DependencyProperty PropriedadeManterZerosInsignificantesCasasDecimais =
            DependencyProperty.RegisterAttached("ManterZerosInsignificantesCasasDecimais", typeof(bool), typeof(TextBoxMask),
            new FrameworkPropertyMetadata(false, ManterZerosInsignificantesCasasDecimaisChangedCallback));
        public static bool GetManterZerosInsignificantesCasasDecimais(DependencyObject obj)
        {
            return (bool)obj.GetValue(PropriedadeManterZerosInsignificantesCasasDecimais);
        }
        public static void SetManterZerosInsignificantesCasasDecimais(DependencyObject obj, bool value)
        {
            obj.SetValue(PropriedadeManterZerosInsignificantesCasasDecimais, value);
        }

        private static void ManterZerosInsignificantesCasasDecimaisChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = d as TextBox;
            ValidateTextBox(tb);
        }
        
        /// <summary>
        /// No default value is given, so a box starts with the enum's default; the callback
        /// attaches handlers only when the new value differs from Any.
        /// </summary>
        public static readonly DependencyProperty MaskProperty =
            DependencyProperty.RegisterAttached("Mask", typeof(MaskType), typeof(TextBoxMask),
            new FrameworkPropertyMetadata(MaskChangedCallback));

        /// <summary>
        /// Retorna o tipo da máscara aplicada a um campo de texto
        /// </summary>
        public static MaskType GetMask(DependencyObject obj)
        {
            return (MaskType)obj.GetValue(MaskProperty);
        }
        /// <summary>
        /// Define o tipo da máscara de um campo de texto
        /// </summary>
        public static void SetMask(DependencyObject obj, MaskType value)
        {
            obj.SetValue(MaskProperty, value);
        }

        /// <summary>
        /// One delegate is shared by every masked box; it stays null until a mask other than Any is
        /// first applied, which is why the removal in MaskChangedCallback checks for null.
        /// </summary>
        private static KeyboardFocusChangedEventHandler previewLostKeyboardFocusHandler = null;

        /// <summary>
        /// Handlers of the previous mask are removed from the box before the new mask is applied,
        /// so reassigning the mask does not add them again.
        /// </summary>
        private static void MaskChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // remove mask from previous value if any
            if (d is TextBox)
            {
                (d as TextBox).PreviewTextInput -= TextBox_PreviewTextInput;
                // The null check covers the time before any box has received a mask, when no
                // delegate exists yet.
                if (previewLostKeyboardFocusHandler != null)
                    (d as TextBox).PreviewLostKeyboardFocus -= previewLostKeyboardFocusHandler;
                DataObject.RemovePastingHandler(d, TextBoxPastingEventHandler);
            }

            TextBox tb = d as TextBox;
            if (tb == null) return;
    
            // apply mask
            if (((MaskType)e.NewValue) != MaskType.Any)
            {
                // Any leaves the box unhooked, so it accepts free text; every other mask hooks
                // typing, focus loss and paste.
                tb.PreviewTextInput += TextBox_PreviewTextInput;
                if (previewLostKeyboardFocusHandler == null)
                    previewLostKeyboardFocusHandler = TextBox_PreviewLostKeyboardFocus;
                tb.PreviewLostKeyboardFocus += previewLostKeyboardFocusHandler;
                DataObject.AddPastingHandler(tb, TextBoxPastingEventHandler);
            }

            // Re-formats whatever text the box already holds under the new mask.
            ValidateTextBox(tb);
        }

        /// <summary>
        /// A positive value fixes the number of decimal places: ValidateValue formats to exactly
        /// that many, and UpdateText and the paste handler cut off extra digits; zero means no
        /// fixed count.
        /// </summary>
        public static readonly DependencyProperty MaxDecimalDigitsProperty =
            DependencyProperty.RegisterAttached("MaxDecimalDigits", typeof(int), typeof(TextBoxMask), 
            new FrameworkPropertyMetadata(MaxDecimalDigitsChangedCallback));
        public static int GetMaxDecimalDigits(DependencyObject obj)
        {
            return (int)obj.GetValue(MaxDecimalDigitsProperty);
        }
        public static void SetMaxDecimalDigits(DependencyObject obj, int value)
        {
            obj.SetValue(MaxDecimalDigitsProperty, value);
        }

        private static void MaxDecimalDigitsChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // remove mask from previous value if any
            if (e.OldValue is TextBox)
            {
                (e.OldValue as TextBox).PreviewTextInput -= TextBox_PreviewTextInput;
                DataObject.RemovePastingHandler((DependencyObject)(e.OldValue as TextBox), TextBoxPastingEventHandler);
            }

            TextBox tb = d as TextBox;
            if (tb == null) return;

            // apply mask
            if (((int)e.NewValue) != 0)
            {
                // A non-zero count hooks typing and paste on its own, without going through the
                // Mask callback.
                tb.PreviewTextInput += TextBox_PreviewTextInput;
                DataObject.AddPastingHandler(tb, TextBoxPastingEventHandler);
            }

            ValidateTextBox(tb);
        }

        public static readonly DependencyProperty FormatValueProperty =
            DependencyProperty.RegisterAttached("FormatValue", typeof(bool), typeof(TextBoxMask), 
            new FrameworkPropertyMetadata(false, FormatValueChangedCallback));
        /// <summary>
        /// Retorna se o campo deve ser formatado automaticamente
        /// </summary>
        public static bool GetFormatValue(DependencyObject obj)
        {
            return (bool)obj.GetValue(FormatValueProperty);
        }
        /// <summary>
        /// Define se o campo deve ser formatado automaticamente
        /// </summary>
        public static void SetFormatValue(DependencyObject obj, bool value)
        {
            obj.SetValue(FormatValueProperty, value);
        }

        /// <summary>
        /// On focus loss only Decimal and Integer boxes that hold text are touched: the text is
        /// validated (parsed, clamped, formatted) and, for Decimal with a digit count, parsed again
        /// and written with exactly that many places, e.g. 2 digits turn 3.5 into 3.50 in a culture
        /// using a dot.
        /// </summary>
        private static void TextBox_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            bool formatarValor = GetFormatValue(tb);

            MaskType tipoMascara = GetMask(tb);
            if (!string.IsNullOrEmpty(tb.Text))
            {
                if (tipoMascara == MaskType.Decimal || tipoMascara == MaskType.Integer)
                {
                    // ValidateTextBox can leave the text empty when it does not parse, hence the
                    // second emptiness check before double.Parse.
                    ValidateTextBox(tb);

                    // formata
                    if (tipoMascara == MaskType.Decimal)
                    {
                        int maxCasasDecimais = GetMaxDecimalDigits(tb);
                        if (maxCasasDecimais > 0 && !string.IsNullOrEmpty(tb.Text))
                        {
                            double value = double.Parse(tb.Text);
                            // The dot in a custom format string stands for the culture's decimal
                            // separator, so the output uses the same separator UpdateText works
                            // with.
                            tb.Text = value.ToString("0." + new string('0', maxCasasDecimais));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only attaches or leaves the LostFocus handler; unlike the other callbacks it does not
        /// re-validate the text.
        /// </summary>
        private static void FormatValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // remove valor da máscara de valor anterior, se houver 
            if (e.OldValue is TextBox)
                (e.OldValue as TextBox).LostFocus -= TextBox_LostFocus;

            TextBox tb = d as TextBox;
            if (tb == null) return;

            if ((bool)e.NewValue)
                tb.LostFocus += TextBox_LostFocus;
        }
        #endregion

        #region Métodos Privados

        /// <summary>
        /// Skips boxes whose mask is Any, so plain boxes keep free text.
        /// </summary>
        private static void ValidateTextBox(TextBox _this)
        {
            if (GetMask(_this) != MaskType.Any)
            {
                _this.Text = ValidateValue(GetMask(_this), _this.Text, GetMinimumValue(_this), GetMaximumValue(_this), GetMaxDecimalDigits(_this), _this);
            }
        }

        /// <summary>
        /// Pasted text replaces the whole box content instead of being inserted at the caret: it is
        /// validated against the mask and limits, cut to MaxDecimalDigits for Decimal, and the
        /// default paste is always cancelled. Text that validates to empty, including clipboard
        /// data that is not a string, leaves the box unchanged.
        /// </summary>
        private static void TextBoxPastingEventHandler(object sender, DataObjectPastingEventArgs e)
        {
            TextBox tb = sender as TextBox;
            string text = e.DataObject.GetData(typeof(string)) as string;
            {
                text = ValidateValue(GetMask(tb), text, GetMinimumValue(tb), GetMaximumValue(tb), GetMaxDecimalDigits(tb), tb);
                if (!string.IsNullOrEmpty(text))
                {
                    int maxDigits = GetMaxDecimalDigits(tb);
                    // ok to paste
                    if (GetMask(tb) == MaskType.Decimal && maxDigits > 0)
                    {
                        // indexDecimalSign is the position just after the separator, e.g. 1.2345
                        // with 2 digits gives 2 and a length of 6, so the text is cut to 1.23.
                        int indexDecimalSign = text.IndexOf(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator) + 1;
                        if (indexDecimalSign != -1 && (text.Length - indexDecimalSign) > maxDigits)
                            text = text.Substring(0, indexDecimalSign + maxDigits);
                    }
                    tb.Text = text;
                }
            }

            // always cancel the command, but if text is null or empty, there is nothing to paste.
            e.CancelCommand();
            e.Handled = true;
        }

        /// <summary>
        /// UpdateText writes the new text itself and returns handled as true, so the TextBox never
        /// inserts the raw character; handled is also true for a rejected character.
        /// </summary>
        private static void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bool handled;
            UpdateText(sender as TextBox, e.Text, out handled);
            e.Handled = handled;
        }

        private static void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Faz a validação do texto de um campo de texto
        /// </summary>
        private static string ValidateValue(MaskType mask, string value, double min, double max, int decimalDigits, object sender)
        {
            // Null or empty input always comes back as an empty string; other masks get the
            // trimmed text back unchanged.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // verifica se o sender é um textbox e pegar a propriedade Zero a esquerda, geralmente
            // isto serve para campos de CPF/CNPJ onde anteriormente salvava 0000000 e as vezes esses campos
            // estão com essa informação salva incorretamente
            bool zeroEsquerda = false;
            // The sender is typed as object so callers can pass null, in which case the
            // leading-zero setting counts as off.
            if (sender != null && sender is TextBox)
            {
                TextBox tb = (TextBox)sender;
                zeroEsquerda = GetManterZeroEsquerda(tb);
            }

            value = value.Trim();

            switch (mask)
            {
                case MaskType.Integer:
                    {
                        int intVal;
                        // Parsing uses the current culture; with ManterZeroEsquerda set, this
                        // branch is skipped even for valid numbers, so leading zeros as in 000123
                        // are not lost to int formatting.
                        if (int.TryParse(value, out intVal) && !zeroEsquerda)
                        {
                            // The clamped double is cast back to int, e.g. with MaximumValue 99 an
                            // input of 150 becomes 99.
                            intVal = (int)ValidateLimits(min, max, intVal);
                            return intVal.ToString();
                        }
                        // Fallback for text int cannot parse, or for kept leading zeros: only
                        // numeric characters remain, so 12-3a becomes 123, the sign is dropped and
                        // no clamping happens; a number too large for int, such as 99999999999,
                        // also lands here and keeps all its digits.
                        string novoValor = ObterApenasNumeros(value, null);
                        if (!Util.IsNullOrEmpty(novoValor))
                            return novoValor;
                        return string.Empty;
                    }
                case MaskType.Decimal:
                    {
                        double dVal;
                        // double.TryParse accepts group separators as well as the culture's
                        // decimal separator, so 1,234.5 in an en-US culture parses to 1234.5; text
                        // that does not parse yields an empty string.
                        if (double.TryParse(value, out dVal))
                        {
                            dVal = ValidateLimits(min, max, dVal);
                            // A positive digit count gives fixed places with rounding, e.g. 2
                            // turns 3.14159 into 3.14 and 7 into 7.00; otherwise the default
                            // double formatting is used.
                            if (decimalDigits > 0)
                                return dVal.ToString("0." + new string('0', decimalDigits));
                            return dVal.ToString();
                        }
                        return string.Empty;
                    }
            }
            return value;
        }

        /// <summary>
        /// Keeps each character for which char.IsNumber is true, which includes non-ASCII numerals,
        /// plus any character found in caracteresPermitidos; a null list allows numerals only.
        /// </summary>
        public static string ObterApenasNumeros(string texto, List<char> caracteresPermitidos)
        {
            string retorno = string.Empty;
            foreach (char c in texto)
            {
                if (char.IsNumber(c) || (caracteresPermitidos != null && caracteresPermitidos.Contains(c)))
                    retorno += c.ToString();
            }
            return retorno;
        }

        /// <summary>
        /// Faz a validação dos valores máximos e mínimos aceitos
        /// </summary>
        private static double ValidateLimits(double min, double max, double value)
        {
            // Equals is used because NaN.Equals(NaN) is true while NaN == NaN is false, so a NaN
            // bound is recognized and ignored.
            if (!min.Equals(double.NaN))
            {
                // The minimum is checked first; if min exceeds max, a value below min comes back
                // as min without being compared to max.
                if (value < min)
                    return min;
            }
            if (!max.Equals(double.NaN))
            {
                if (value > max)
                    return max;
            }
            return value;
        }
        /// <summary>
        /// Atualiza o controle de texto quando algum texto é inserido
        /// </summary>
        private static void UpdateText(TextBox _this, string key, out bool handled)
        {
            // A rejected character only sets handled; a valid one is applied by building the new
            // text and caret by hand below.
            bool isValid = IsSymbolValid(_this, GetMask(_this), key);
            handled = !isValid;
            if (isValid)
            {
                int caret = _this.CaretIndex;
                string text = _this.Text;
                bool replaceAll = false, isPasting = false;
                int newCaretMove = 0;

                // A selection is deleted first and the caret moved to its start, so the typed key
                // replaces it.
                if (_this.SelectionLength > 0)
                {
                    text = text.Substring(0, _this.SelectionStart) + text.Substring(_this.SelectionStart + _this.SelectionLength);
                    caret = _this.SelectionStart;
                }

                // The group separator is treated as the decimal separator, so either key starts
                // the fractional part; only one separator is kept, so any existing one is removed
                // and the caret is shifted left if it sat after it.
                if (key == NumberFormatInfo.CurrentInfo.NumberDecimalSeparator || key == NumberFormatInfo.CurrentInfo.NumberGroupSeparator)
                {
                    key = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                    int indexDecimal;

                    while ((indexDecimal = text.IndexOf(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)) != -1)
                    {
                        text = text.Substring(0, indexDecimal) + text.Substring(indexDecimal + 1);
                        if (caret > indexDecimal)
                            caret--;
                    }

                    // A separator typed at the start gets a leading zero, e.g. typing it before 5
                    // yields 0.5; after a lone negative sign it gets -0 instead, so -5 becomes
                    // -0.5.
                    if (caret == 0)
                    {
                        text = "0" + text;
                        caret++;
                    }
                    else if (caret == 1 && (string.Empty + text[0]) == NumberFormatInfo.CurrentInfo.NegativeSign)
                    {
                        text = NumberFormatInfo.CurrentInfo.NegativeSign + "0" + text.Substring(1);
                        caret++;
                    }
                    // At the end of the text the separator is followed by a placeholder 0 that is
                    // left selected (newCaretMove 1), e.g. 12 becomes 12.0 with the 0 selected, so
                    // the next digit overwrites it.
                    if (caret == text.Length)
                    {
                        newCaretMove = 1;
                        replaceAll = true;
                        text = text + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + "0";
                        caret++;
                    }
                }
                else if (key == NumberFormatInfo.CurrentInfo.NegativeSign)
                {
                    // The sign key toggles: it removes every sign if the current text has one,
                    // otherwise it prefixes one, and it is never inserted at the caret.
                    replaceAll = true;
                    if (_this.Text.Contains(NumberFormatInfo.CurrentInfo.NegativeSign))
                    {
                        text = text.Replace(NumberFormatInfo.CurrentInfo.NegativeSign, string.Empty);
                        if (caret != 0) caret--;
                    }
                    else
                    {
                        text = NumberFormatInfo.CurrentInfo.NegativeSign + _this.Text;
                        caret++;
                    }
                }
                // All other keys, digits included, are inserted at the caret.
                if (!replaceAll)
                {
                    text = text.Substring(0, caret) + key + (caret < text.Length ? text.Substring(caret) : string.Empty);
                    caret++;
                }

                bool manterZerosEsquerda = GetManterZeroEsquerda(_this);

                // Text that Util.IsNullOrTrimEmpty reports as empty is replaced by 0.
                if (Util.IsNullOrTrimEmpty(text))
                    text = "0";
                else
                {
                    try
                    {
                        double txtDouble = System.Convert.ToDouble(text);
                        double valorVerificado = ValidateLimits(GetMinimumValue(_this), GetMaximumValue(_this), txtDouble);
                        // ValidateLimits returns a smaller value only when the maximum is
                        // exceeded, so only the upper bound rejects a keystroke; a value below
                        // MinimumValue is accepted while typing and clamped later by
                        // ValidateTextBox on focus loss.
                        if (txtDouble > valorVerificado)
                        {
                            handled = true;
                            return;
                        }
                        else
                        {
                            // A zero without a separator collapses to a single 0, so typing 0
                            // repeatedly keeps 0 unless leading zeros are kept.
                            if (txtDouble == 0)
                            {
                                if (!text.Contains(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator) && !manterZerosEsquerda)
                                    text = "0";
                            }
                        }
                    }
                    catch
                    {
                        text = "0";
                    }
                }

                // Normaliza os zeros do número colocando apenas um na esquerda
                if (!manterZerosEsquerda)
                {
                    // Strips leading zeros unless the next character is the separator, e.g. 007
                    // becomes 7 and 0.5 stays; the caret moves left with each removed character.
                    while (text.Length > 1 && text[0] == '0' && (string.Empty + text[1]) != NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)
                    {
                        text = text.Substring(1);
                        if (caret > 0) caret--;
                    }
                }

                // The same for negative numbers: -05 becomes -5 and -0.5 stays; this loop runs
                // even when leading zeros are kept.
                while (text.Length > 2 && (string.Empty + text[0]) == NumberFormatInfo.CurrentInfo.NegativeSign && text[1] == '0' &&
                    (string.Empty + text[2]) != NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)
                {
                    text = NumberFormatInfo.CurrentInfo.NegativeSign + text.Substring(2);
                    if (caret > 1) caret--;
                }

                // Verificar casas decimais
                int maxCasasDecimais = GetMaxDecimalDigits(_this);
                if (GetMask(_this) == MaskType.Decimal && maxCasasDecimais > 0)
                {
                    // Cuts extra decimals instead of rounding: with 2 digits, 1.234 has the
                    // separator at index 1, so indexDecimalSign is 2 with 3 digits after it, and
                    // the text becomes 1.23. Without a separator IndexOf gives -1, so
                    // indexDecimalSign is 0 and the cut is skipped.
                    int indexDecimalSign = text.IndexOf(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator) + 1;
                    if (indexDecimalSign != 0 && (text.Length - indexDecimalSign) > maxCasasDecimais)
                        text = text.Substring(0, indexDecimalSign + maxCasasDecimais);  
                }

                // Truncation can leave the caret past the end, so it is clamped.
                if (caret > text.Length)
                    caret = text.Length;

                // A result longer than MaxLength is rejected whole; otherwise text, caret and
                // selection (the placeholder zero when newCaretMove is 1) are written, and handled
                // stays true either way.
                if (_this.MaxLength > 0 && text.Length > _this.MaxLength)
                    handled = true;
                else
                {
                    _this.Text = text;
                    _this.CaretIndex = caret;
                    _this.SelectionStart = caret;
                    _this.SelectionLength = newCaretMove;
                    handled = true;
                }
            }
        }

        /// <summary>
        /// Verifica se o caracter digitado é válido para o tipo de máscara
        /// </summary>
        private static bool IsSymbolValid(TextBox _this, MaskType mask, string str)
        {
            // Any accepts everything; Integer accepts digits and, when MinimumValue is negative or
            // NaN, the negative sign; Decimal also accepts both separators. str can hold several
            // characters, and all of them must be digits.
            switch (mask)
            {
                case MaskType.Any:
                    return true;

                case MaskType.Integer:
                    if (str == NumberFormatInfo.CurrentInfo.NegativeSign)
                    {
                        double min = GetMinimumValue(_this);
                        return min < 0 || min.Equals(double.NaN);
                    }
                    break;

                case MaskType.Decimal:
                    if (str == NumberFormatInfo.CurrentInfo.NumberDecimalSeparator)
                        return true;
                    if (str == NumberFormatInfo.CurrentInfo.NumberGroupSeparator)
                        return true;
                    if (str == NumberFormatInfo.CurrentInfo.NegativeSign)
                    {
                        double min = GetMinimumValue(_this);
                        return min < 0 || min.Equals(double.NaN);
                    }
                    break;
            }
            if (mask.Equals(MaskType.Integer) || mask.Equals(MaskType.Decimal))
            {
                foreach (char c in str)
                {
                    if (!char.IsDigit(c))
                        return false;
                }
                return true;
            }
            // Mask values other than Any, Integer and Decimal reject every character.
            return false;
        }
        #endregion
    }
}
