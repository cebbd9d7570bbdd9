/*
 * Numeric entry control that pairs an on-screen keypad with a TextBox, or a PasswordBox when
 * DigitacaoSenha is true. TextBoxMask attached settings shape the TextBox input: integer or
 * decimal mask, minimum, maximum, decimal digits and leading zeros. TratarTeclaTecladoNumerico
 * handles F2 for search, marks the matching keypad button and replays each physical key on the
 * active box; LiberarBotaoTecladoNumerico releases the button. EventoAlterouValor fires only when
 * the parsed number differs from valorAnterior, and it stays silent while SugerirValor or the
 * LostFocus reformat are writing. The search image (click or touch), buttonPesquisa and F2 all
 * raise EventoPesquisaAcionada.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI {

    /// <summary>
    /// Interação lógica para UserControl Teclado Numérico
    /// </summary>
    public partial class TecladoNumericoComCaixaTexto : UserControl {
        /// <summary>
        /// Backs NumeroCasasDecimais; while the value is not positive, LostFocus leaves the text
        /// unformatted.
        /// </summary>
        private int numeroCasasDecimais = 0;
        private bool desativarEventoAlteracaoValor = false;
        /// <summary>
        /// Backs PermitirPesquisa; also read by TratarTeclaTecladoNumerico for F2 and by
        /// MostrarSimboloMoeda when it hides the currency symbol.
        /// </summary>
        private bool permitirPesquisa=false;
        private string senhaDigitada = string.Empty;
        private bool manterZeroEsquerda=false;
        /// <summary>
        /// Records that the ManterZeroEsquerda setter ran, so Loaded can default the field to true
        /// without overriding an explicit false.
        /// </summary>
        private bool manterZeroEsquerdaDefinido=false;
        /// <summary>
        /// These three write-only properties pass straight through to the keypad.
        /// </summary>
        public bool HideBackspaceButton { set { tecladoNumerico.HideBackspaceButton = value; } }
        public bool HideEnterButton { set { tecladoNumerico.HideEnterButton = value; } }
        public bool HideEscButton { set { tecladoNumerico.HideEscButton = value; } }
        public bool DigitacaoSenha { get; set; }

        public string ValorInformado {
            get {
                if (DigitacaoSenha)
                    return passwordBox.Password;
                else
                    return textBoxNumero.Text;
            }
        }

        /// <summary>
        /// Only the search image changes visibility; F2 handling reads the field directly.
        /// </summary>
        public bool PermitirPesquisa {
            get { return permitirPesquisa; }
            set {
                permitirPesquisa = value;
                if (permitirPesquisa)
                    imagemPesquisa.Visibility = Visibility.Visible;
                else
                    imagemPesquisa.Visibility = Visibility.Collapsed; 
            }
        }

        /// <summary>
        /// A null value is passed on to TextBoxMask as double.NaN; ValorMaximo below does the same.
        /// </summary>
        public double? ValorMinimo {
            set {
                double valor = double.NaN;
                if(value.HasValue)
                    valor = value.Value;

                TextBoxMask.SetMinimumValue(textBoxNumero, valor);
            }
        }

        public double? ValorMaximo {
            set {
                double valor = double.NaN;
                if (value.HasValue)
                    valor = value.Value;
                TextBoxMask.SetMaximumValue(textBoxNumero, valor);
            }
        }

        /// <summary>
        /// A null value is treated as 0, which WPF reads as no limit, and negative values are
        /// ignored. Getter and setter both choose their box from the current DigitacaoSenha.
        /// </summary>
        public int? NumeroMaximoDigitos {
            set {
                int valorCalcular = value ?? 0;
                if (valorCalcular < 0)
                    return;

                if (DigitacaoSenha)
                    passwordBox.MaxLength = valorCalcular;
                else
                    textBoxNumero.MaxLength = valorCalcular;
            }
            get {
                if (DigitacaoSenha)
                    return passwordBox.MaxLength;
                else
                    return textBoxNumero.MaxLength;
            }
        }

        /// <summary>
        /// A positive value selects the decimal mask with that many digits and shows the comma key.
        /// Zero or negative selects the integer mask with 0 digits and hides the comma key. The
        /// value is stored as given, so -1 reads back as -1.
        /// </summary>
        public int NumeroCasasDecimais {
            set {
                numeroCasasDecimais = value;
                if (value > 0) {
                    TextBoxMask.SetMask(textBoxNumero, MaskType.Decimal);
                    TextBoxMask.SetMaxDecimalDigits(textBoxNumero, value);
                    tecladoNumerico.HideCommaButton = false;
                }
                else {
                    TextBoxMask.SetMask(textBoxNumero, MaskType.Integer);
                    TextBoxMask.SetMaxDecimalDigits(textBoxNumero, 0);
                    tecladoNumerico.HideCommaButton = true;
                }
            }
            get {
                return numeroCasasDecimais;
            }
        }

        /// <summary>
        /// Indica se o valor informado mantem o zero a esquerda 
        /// Caso false o valor digitado será zerado a esquerda, caso contrario (true) não será.
        /// Exemplo: digitando da esquerda para direira 001234,
        /// Quando false será tratado como 1234
        /// quando true será 0001234
        /// </summary>
        /// <remarks>
        /// Quando representa valor de hora, deve ser TRUE, caso contrario 00:05 será 05:00.
        /// </remarks>
        public bool ManterZeroEsquerda {
            set {
                manterZeroEsquerda = value;
                manterZeroEsquerdaDefinido = true;
                // The value also goes to TextBoxMask, which applies it to the TextBox input.
                TextBoxMask.SetManterZeroEsquerda(textBoxNumero, value);
            }
            get {
                return manterZeroEsquerda;
            }
        }

        /// <summary>
        /// Write-only. Showing the currency symbol always hides the search image, and hiding the
        /// symbol restores the image from PermitirPesquisa. Setting PermitirPesquisa to true
        /// afterwards shows the image again, so the order of assignment matters.
        /// </summary>
        public bool MostrarSimboloMoeda {
            set {
                if (value) {
                    imagemPesquisa.Visibility = Visibility.Collapsed;
                    textBlockMoeda.Visibility = System.Windows.Visibility.Visible;
                }
                else {
                    if (permitirPesquisa)
                        imagemPesquisa.Visibility = Visibility.Visible;
                    else
                        imagemPesquisa.Visibility = Visibility.Collapsed;
                    textBlockMoeda.Visibility =  System.Windows.Visibility.Collapsed;
                }
            }
        }

        public TecladoNumericoComCaixaTexto() {
            InitializeComponent();
            tecladoNumerico.EventoButtonClicked += new VirtualKeypad.DelegateEventoButtonClicked(tecladoNumerico_EventoButtonClicked);
        }

        /// <summary>
        /// After focus goes back to the box, every keypad button is released, so no button stays
        /// pressed after a click.
        /// </summary>
        private void tecladoNumerico_EventoButtonClicked() {
            if (DigitacaoSenha) {
                if (!passwordBox.IsFocused) {
                    passwordBox.SelectAll();
                    FocusHelper.Focus(passwordBox);
                }
            }
            else {
                if (!textBoxNumero.IsFocused) {
                    textBoxNumero.SelectAll();
                    textBoxNumero.Focus();
                }
            }
            
            tecladoNumerico.LiberarBotoes();
        }

        /// <summary>
        /// Returns true when the key was consumed. Modifiers and Enter return false. F2 with search
        /// allowed raises EventoPesquisaAcionada and is consumed even when no one subscribes;
        /// without search, F2 goes down the general path. In text mode, a key with no keypad button
        /// is neither replayed nor consumed.
        /// </summary>
        public bool TratarTeclaTecladoNumerico(Key key, ModifierKeys modificador, PresentationSource source) {
            if (modificador != ModifierKeys.None)
                return false;
            else if (key == Key.Return)
                return false;
            else if (key == Key.F2 && permitirPesquisa) {
                if (this.EventoPesquisaAcionada != null)
                    this.EventoPesquisaAcionada();
                return true;
            }  
            else {
                ToggleButton button = null;
                if (!DigitacaoSenha) {
                    bool exigeShift=false;
                    button = this.tecladoNumerico.ObterBotaoAssociado(key, ref exigeShift);
                    if (button != null) {
                        button.IsChecked = true;
                        // When the keypad reports that the button needs shift, the replayed key
                        // becomes OemComma instead of the original key.
                        if (exigeShift) 
                            key = Key.OemComma;
                    }
                }

                bool retorno = false;
                // In password mode there is no button lookup, so every remaining key is replayed
                // on the PasswordBox, but retorno stays false and the caller also sees the key as
                // unhandled.
                if (DigitacaoSenha) {
                    if (!passwordBox.IsFocused)
                        passwordBox.Focus();

                    KeyEventArgs keyEvent = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key);
                    keyEvent.RoutedEvent = KeyDownEvent;
                    passwordBox.RaiseEvent(keyEvent);
                    keyEvent.RoutedEvent = KeyUpEvent;
                    passwordBox.RaiseEvent(keyEvent);
                }
                else if (button != null) {
                    // HabilitarDigitacao(false) focuses the box without selecting all, so the
                    // replayed key lands at the caret or replaces the existing selection rather
                    // than the whole text.
                    if (!textBoxNumero.IsKeyboardFocused)
                        HabilitarDigitacao(false);

                    // One args object is raised as KeyDown and then as KeyUp, giving a single
                    // complete keystroke.
                    KeyEventArgs keyEvent = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key);
                    keyEvent.RoutedEvent = KeyDownEvent;
                    textBoxNumero.RaiseEvent(keyEvent);
                    keyEvent.RoutedEvent = KeyUpEvent;
                    textBoxNumero.RaiseEvent(keyEvent);

                    retorno = true;
                }

                return retorno;
            }
        }

        /// <summary>
        /// Only acts when the number box has keyboard focus; focus then moves to the next element
        /// in tab order.
        /// </summary>
        public void FinalizarEntradaDados() {
            if (this.textBoxNumero.IsKeyboardFocused) {
                textBoxNumero.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Call this on key release to clear the pressed state set by TratarTeclaTecladoNumerico;
        /// modified keys, keys without a button and hidden buttons are ignored.
        /// </summary>
        public void LiberarBotaoTecladoNumerico(Key key, ModifierKeys modificador) {
            if (modificador != ModifierKeys.None)
                return;

            ToggleButton buttonTecla = this.tecladoNumerico.ObterBotaoAssociado(key);
            if (buttonTecla != null && buttonTecla.Visibility == System.Windows.Visibility.Visible)
                buttonTecla.IsChecked = false;
        }

        public void Limpar() {
            this.tecladoNumerico.LiberarBotoes();
            this.textBoxNumero.Clear();
            this.passwordBox.Clear();
        }

        /// <summary>
        /// Ignored in password mode. For example, 3.5 with "0.00" becomes "3.50", using the current
        /// culture's separator. When Util.IsNullOrTrimEmpty reports the format as empty, plain
        /// ToString is used. The event is suppressed, but TextChanged still stores the new number
        /// in valorAnterior, so the next user edit is compared against it.
        /// </summary>
        public void SugerirValor(double valorSugerido, string formatoValor) {
            if (DigitacaoSenha)
                return;

            desativarEventoAlteracaoValor = true;

            if (!Util.IsNullOrTrimEmpty(formatoValor))
                textBoxNumero.Text = valorSugerido.ToString(formatoValor);
            else
                textBoxNumero.Text = valorSugerido.ToString();

            this.tecladoNumerico.LiberarBotoes();

            desativarEventoAlteracaoValor = false;
        }

        /// <summary>
        /// Uses two fixed decimals; for example, 7 becomes "7.00".
        /// </summary>
        public void SugerirValor(double valorSugerido) {
            this.SugerirValor(valorSugerido, "0.00");
        }

        public void LiberarBotoes() {
            this.tecladoNumerico.LiberarBotoes();
        }

        public void HabilitarDigitacao() {
            HabilitarDigitacao(true);
        }

        /// <summary>
        /// True selects all the text so the next key replaces it. False keeps the earlier
        /// selection, or moves the caret to the end when nothing was selected. The selection state
        /// is read before Focus so it can be put back afterwards.
        /// </summary>
        public void HabilitarDigitacao(bool substituirConteudoDigitado) {
            if(DigitacaoSenha) { 
                if(substituirConteudoDigitado)
                    passwordBox.SelectAll();
                FocusHelper.Focus(passwordBox);
            }
            else {
                string oldSelectedText=this.textBoxNumero.SelectedText;
                int oldCaretIndex = this.textBoxNumero.CaretIndex;
                int oldSelectionStart = textBoxNumero.SelectionStart;
                int oldSelectionLength = this.textBoxNumero.SelectionLength;
                if (!this.textBoxNumero.IsKeyboardFocused) 
                    textBoxNumero.Focus();

                if (substituirConteudoDigitado) {
                    textBoxNumero.SelectAll();
                    textBoxNumero.SelectionStart = 0;
                    textBoxNumero.SelectionLength = textBoxNumero.Text.Length;
                }
                else {
                    if (oldSelectedText.IsNullOrEmpty())
                        textBoxNumero.CaretIndex = textBoxNumero.Text.Length;
                    else {
                        textBoxNumero.CaretIndex = oldCaretIndex;
                        textBoxNumero.SelectionStart = oldSelectionStart;
                        textBoxNumero.SelectionLength = oldSelectionLength;
                    }
                }
            }
        }

        /// <summary>
        /// Text mode with decimals rewrites the text with a fixed number of digits. For example,
        /// with 2 decimals and the value 3.5, the format "0.00" gives "3.50". Suppression keeps
        /// this rewrite from raising EventoAlterouValor.
        /// </summary>
        private void textBoxNumero_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
            if (DigitacaoSenha)
                return;

            desativarEventoAlteracaoValor = true;
            if (NumeroCasasDecimais > 0)
                textBoxNumero.Text = Util.ToDouble(this.ValorInformado).ToString("0." + new string('0', NumeroCasasDecimais));

            desativarEventoAlteracaoValor = false;
        }

        /// <summary>
        /// Uses IsKeyboardFocused, unlike the alphanumeric control, which checks IsFocused.
        /// </summary>
        public bool IsFocused() {
            if (DigitacaoSenha)
                return passwordBox.IsKeyboardFocused;
            else
                return textBoxNumero.IsKeyboardFocused;
        }

        private void UserControl_IsEnabledChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
        }

        #region Delegate

        public delegate void DelegateEventoAlterouValor();
        public delegate void DelegateEventoPesquisaAcionada();

        #endregion

        #region Eventos

        public event DelegateEventoAlterouValor EventoAlterouValor;
        public event DelegateEventoPesquisaAcionada EventoPesquisaAcionada;

        #endregion

        /// <summary>
        /// Holds the last number parsed by TextChanged; it is updated on every change, suppressed
        /// or not, and also by ValorSugerido.
        /// </summary>
        private double valorAnterior = 0;
        /// <summary>
        /// Changes are compared as numbers: going from "5" to "5.0" parses to the same 5 and raises
        /// nothing, while going from "5" to "50" raises the event.
        /// </summary>
        private void textBoxNumero_TextChanged(object sender, TextChangedEventArgs e) {
            double novoValor = Util.ToDouble (this.textBoxNumero.Text);
            if(!this.desativarEventoAlteracaoValor && this.EventoAlterouValor!=null) { 
                if (novoValor != valorAnterior) 
                    EventoAlterouValor();
            }

            valorAnterior = novoValor;
        }

        public object ValorSugerido { 
            set { 
                if (DigitacaoSenha)
                    return;

                if (value == null)
                    textBoxNumero.Clear();
                else {
                    this.textBoxNumero.Text = value.ToString();
                    this.valorAnterior = value == null ? 0 : Convert.ToDouble(value);
                }
            } 
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            passwordBox.Visibility = ((this.DigitacaoSenha) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            textBoxNumero.Visibility = ((this.DigitacaoSenha==false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            // Only the backing field changes here, so the getter returns true when the property
            // was never assigned.
            if (!this.manterZeroEsquerdaDefinido)
                this.manterZeroEsquerda = true;
        }

        private void UserControl_GotFocus(object sender, System.Windows.RoutedEventArgs e) {
            // GotFocus bubbles up from the children, so focus entering the control selects all
            // content; passwordBox_GotFocus below does the same.
            HabilitarDigitacao();
        }

        /// <summary>
        /// The button, the image click and the image touch all raise the same search event, and
        /// each checks for subscribers first.
        /// </summary>
        private void buttonPesquisa_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (EventoPesquisaAcionada != null)
                EventoPesquisaAcionada();
        }

        private void passwordBox_GotFocus(object sender, System.Windows.RoutedEventArgs e) {
            HabilitarDigitacao();
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e) {
            if (EventoPesquisaAcionada != null)
                EventoPesquisaAcionada();
        }

        private void Image_TouchDown(object sender, TouchEventArgs e) {
            if (EventoPesquisaAcionada != null)
                EventoPesquisaAcionada();
        }
    }
}
