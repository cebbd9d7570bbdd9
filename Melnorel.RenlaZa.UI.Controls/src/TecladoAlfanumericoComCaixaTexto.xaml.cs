/*
 * Combines an on-screen alphanumeric keyboard with one entry box: a TextBox, or a PasswordBox when
 * DigitacaoSenha is true, and Loaded shows only that box. Physical keys go through
 * TratarTeclaTecladoAlfanumerico, which asks the keyboard for the matching button, marks it
 * pressed and replays the key on the active box. LiberarBotaotecladoAlfanumerico releases that
 * button when the key comes up. Clicks on the on-screen keyboard send focus back to the box.
 * DigitacaoSenha should be set before NumeroMaximoDigitos and before Loaded, because both choose
 * their box from its current value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System;
using System.Windows.Media;

namespace Melnorel.RenlaZa.UI {
    /// <summary>
    /// Interaction logic for TecladoAlfanumericoComCaixaTexto.xaml
    /// </summary>
    public partial class TecladoAlfanumericoComCaixaTexto : UserControl {
        /// <summary>
        /// While true, textBoxTexto_TextChanged does not raise EventoAlterouValor; SugerirValor
        /// sets it only around its own write to the text.
        /// </summary>
        private bool desativarEventoAlteracaoValor = false;
        private string senhaDigitada = string.Empty;
        public bool DigitacaoSenha { get; set; }

        public string ValorInformado {
            get {
                if (DigitacaoSenha)
                    return passwordBox.Password;
                else
                    return textBoxTexto.Text;
            }
        }

        /// <summary>
        /// A null value is treated as 0, which WPF reads as no length limit; negative values are
        /// ignored and keep the current limit. The getter reads from whichever box DigitacaoSenha
        /// selects now, so changing the mode afterwards reads the other box's limit.
        /// </summary>
        public int? NumeroMaximoDigitos {
            set {
                int valorCalcular = value ?? 0;
                if (valorCalcular < 0)
                    return;

                if (DigitacaoSenha)
                    passwordBox.MaxLength = valorCalcular;
                else
                    textBoxTexto.MaxLength = valorCalcular;
            }
            get {
                if (DigitacaoSenha)
                    return passwordBox.MaxLength;
                else
                    return textBoxTexto.MaxLength;
            }
        }

        public TecladoAlfanumericoComCaixaTexto() {
            InitializeComponent();
            // Every click on the on-screen keyboard runs the handler below, which puts focus back
            // on the entry box.
            this.tecladoAlfanumerico.EventoButtonClicked += new VirtualKeyboard.DelegateEventoButtonClicked(tecladoAlfanumerico_EventoButtonClicked);
        }

        /// <summary>
        /// Text is selected only when focus was elsewhere, so the next key replaces the content; if
        /// the box already has focus, its caret and selection stay as they are.
        /// </summary>
        private void tecladoAlfanumerico_EventoButtonClicked() {
            if (DigitacaoSenha) {
                if (!passwordBox.IsFocused) {
                    passwordBox.SelectAll();
                    passwordBox.Focus();
                }
            }
            else {
                if (!textBoxTexto.IsFocused) {
                    textBoxTexto.SelectAll();
                    textBoxTexto.Focus();
                }
            }
        }

        /// <summary>
        /// Returns true when the key was consumed. Any modifier or Enter returns false so the
        /// caller keeps the key, and so does a key with no matching button. When the button exists
        /// and exibeKeyboard is true, the key is replayed on the active box and the method returns
        /// true, but teclaTratada stays false. Only the branch where exibeKeyboard is false sets
        /// teclaTratada.
        /// </summary>
        public bool TratarTeclaTecladoAlfanumerico(Key key, ModifierKeys modificador, PresentationSource source, out bool teclaTratada) {
            teclaTratada = false;
            if (modificador != ModifierKeys.None)
                return false;
            else if (key == Key.Return)
                return false;
            else {
                bool exibeKeyboard = false;
                // ObterBotaoAssociado reports through the ref argument whether the key should
                // reach the box; the value starts as false.
                var associatedButton = this.tecladoAlfanumerico.ObterBotaoAssociado(key, ref exibeKeyboard);

                if (associatedButton == null)
                    return false;
                else if(!exibeKeyboard) {
                    // Escape is the only key that returns false in this branch; any other key is
                    // reported handled without reaching the box.
                    if (key != Key.Return && key!=Key.Return && key!=Key.Escape) {
                        teclaTratada = true;
                        return true;
                    }
                    else
                        return false;
                }
                else {
                    // Only text mode shows the on-screen key as pressed; password mode leaves the
                    // button state alone.
                    if (!DigitacaoSenha) {
                        if(associatedButton !=null)
                            associatedButton.IsChecked = true;
                    }

                    bool retorno = false;

                    if (associatedButton != null) {
                        if (DigitacaoSenha) {
                            if (!passwordBox.IsFocused)
                                passwordBox.Focus();

                            // The same event args object is raised twice, first as KeyDown and
                            // then as KeyUp, so the box sees one complete keystroke with timestamp
                            // 0.
                            KeyEventArgs keyEvent = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key);
                            keyEvent.RoutedEvent = KeyDownEvent;
                            passwordBox.RaiseEvent(keyEvent);
                            keyEvent.RoutedEvent = KeyUpEvent;
                            passwordBox.RaiseEvent(keyEvent);
                        }
                        else {
                            if (!textBoxTexto.IsFocused)
                                textBoxTexto.Focus();

                            KeyEventArgs keyEvent = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, key);
                            keyEvent.RoutedEvent = KeyDownEvent;
                            textBoxTexto.RaiseEvent(keyEvent);
                            keyEvent.RoutedEvent = KeyUpEvent;
                            textBoxTexto.RaiseEvent(keyEvent);
                        }

                        retorno = true;
                    }

                    return retorno;
                }
            }
        }

        /// <summary>
        /// Call this on key release as the counterpart of TratarTeclaTecladoAlfanumerico. Keys with
        /// modifiers, keys without a button, and hidden buttons are ignored.
        /// </summary>
        public void LiberarBotaotecladoAlfanumerico(Key key, ModifierKeys modificador) {
            if (modificador != ModifierKeys.None)
                return;

                ToggleButton buttonTecla = this.tecladoAlfanumerico.ObterBotaoAssociado(key);
                if (buttonTecla != null && buttonTecla.Visibility == System.Windows.Visibility.Visible)
                    buttonTecla.IsChecked = false;
        }

        /// <summary>
        /// Releases every on-screen button and empties both boxes, whatever the mode.
        /// </summary>
        public void Limpar() {
            this.tecladoAlfanumerico.LiberarBotoes();
            this.textBoxTexto.Clear();
            this.passwordBox.Clear();
        }

        /// <summary>
        /// Does nothing in password mode. The flag is raised around the write so that this change
        /// does not raise EventoAlterouValor, and it is cleared afterwards so later user edits are
        /// reported again.
        /// </summary>
        public void SugerirValor(string valorSugerido) {
            if (DigitacaoSenha)
                return;

            desativarEventoAlteracaoValor = true;

            textBoxTexto.Text = valorSugerido;

            this.tecladoAlfanumerico.LiberarBotoes();

            desativarEventoAlteracaoValor = false;
        }

        public void LiberarBotoes() {
            this.tecladoAlfanumerico.LiberarBotoes();
        }

        /// <summary>
        /// Both GotFocus handlers call this, so focus arriving anywhere in the control selects the
        /// whole content of the active box.
        /// </summary>
        public void SelecionarCaixaTexto() {
            if (DigitacaoSenha) {
                passwordBox.SelectAll();
                FocusHelper.Focus(passwordBox);
            }
            else {
                textBoxTexto.SelectAll();
                FocusHelper.Focus(textBoxTexto);
            }
        }

        private void textBoxTexto_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
        }

        /// <summary>
        /// This is a method, not the inherited property, and it reports the focus of the active box
        /// only.
        /// </summary>
        public bool IsFocused() {
            if (DigitacaoSenha)
                return passwordBox.IsFocused;
            else
                return textBoxTexto.IsFocused;
        }

        private void UserControl_IsEnabledChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
            // Enabled shows a black border on both boxes, and disabled shows gray.
            textBoxTexto.BorderBrush = ((bool)e.NewValue) ? Brushes.Black : Brushes.Gray;
            passwordBox.BorderBrush = ((bool)e.NewValue) ? Brushes.Black : Brushes.Gray;
        }

        #region Delegate

        public delegate void DelegateEventoAlterouValor();

        #endregion

        #region Eventos

        public event DelegateEventoAlterouValor EventoAlterouValor;

        #endregion

        /// <summary>
        /// Every text change is reported, unless suppressed or there is no subscriber; old and new
        /// text are not compared.
        /// </summary>
        private void textBoxTexto_TextChanged(object sender, TextChangedEventArgs e) {
            if (!desativarEventoAlteracaoValor && this.EventoAlterouValor != null)
                this.EventoAlterouValor();
        }
        
        /// <summary>
        /// Write-only. Ignored in password mode. Null and 0 both clear the box, so zero can never
        /// be shown this way. Other values use double.ToString with the current culture, for
        /// example 2.5 becomes "2.5" or "2,5". The suppression flag is not set here, so subscribers
        /// are notified.
        /// </summary>
        public double? ValorSugerido {
            set { 
                if (DigitacaoSenha)
                    return;
                
                if ((value ?? 0) == 0)
                    textBoxTexto.Clear();
                else
                    textBoxTexto.Text = value.ToString();
            }
        }
        
        /// <summary>
        /// Box visibility is decided here once; changing DigitacaoSenha after load does not swap
        /// the boxes.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            passwordBox.Visibility = ((this.DigitacaoSenha) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            textBoxTexto.Visibility = ((this.DigitacaoSenha == false) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
        }
        
        private void UserControl_GotFocus(object sender, System.Windows.RoutedEventArgs e) {
            SelecionarCaixaTexto();
        }

        private void passwordBox_GotFocus(object sender, System.Windows.RoutedEventArgs e) {
            SelecionarCaixaTexto();
        }

        /// <summary>
        /// Passes the arguments unchanged to the keyboard's own OcultarBotoes.
        /// </summary>
        internal void OcultarBotoes(Key[] teclasAssociadas, bool mostrarTeclasAcentuacaoPontuacao, bool mostrarTeclaCliqueDireitoMouse) {
            this.tecladoAlfanumerico.OcultarBotoes(teclasAssociadas, mostrarTeclasAcentuacaoPontuacao, mostrarTeclaCliqueDireitoMouse);
        }
    }
}
