/*
 * Provides the previous, next and cancel buttons of a configuration wizard and forwards each press
 * as a parameterless event to the hosting step. The host calls ConfigurarBotoes for each step to
 * choose which buttons show and how the next button is labelled. It may also route key presses
 * through TratarTeclaAtalho, so PageUp, PageDown and Escape act like the buttons. The click
 * handlers and the shortcut path raise the same events, so a subscriber sees the same call either
 * way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI {
    /// <summary>
    /// Lógica interna para BotoesAssistenteConfiguracao.xaml
    /// </summary>
    public partial class BotoesAssistenteConfiguracao : UserControl {
        public delegate void DelegateEventoAnteriorClick();
        public delegate void DelegateEventoProximoClick();
        public delegate void DelegateEventoCancelarClick();
        
        public event DelegateEventoAnteriorClick EventoAnteriorClick;
        public event DelegateEventoProximoClick EventoProximoClick;
        public event DelegateEventoCancelarClick EventoCancelarClick;

        /// <summary>
        /// Backing fields for the two properties below; both start true, and their setters push the
        /// value onto the controls.
        /// </summary>
        private bool apresentarTeclasAtalho = true;
        private bool botoesPodemReceberFoco = true;

        public BotoesAssistenteConfiguracao() {
            InitializeComponent();
        }

        public void ConfigurarBotoes(TiposPassosAssistenteConfiguracao tipoPasso) {            
            switch (tipoPasso) {
                case TiposPassosAssistenteConfiguracao.Primeiro:
                    // Hidden rather than Collapsed keeps the previous button's space, so the other
                    // buttons do not shift on the first step; disabling it also makes
                    // TratarTeclaAtalho ignore PageUp.
                    this.buttonAnterior.Visibility = Visibility.Hidden;
                    this.buttonAnterior.IsEnabled = false;

                    this.buttonProximo.Visibility = Visibility.Visible;
                    this.buttonProximo.IsEnabled = true;
                    this.textProximo.Text = "Próximo";
                    break;
                case TiposPassosAssistenteConfiguracao.Ultimo:
                    this.buttonAnterior.Visibility = Visibility.Visible;
                    this.buttonAnterior.IsEnabled = true;

                    this.buttonProximo.Visibility = Visibility.Visible;
                    this.buttonProximo.IsEnabled = true;
                    // On the last step the next button is relabelled as the finish action but
                    // still raises EventoProximoClick, like any other step.
                    this.textProximo.Text = "Finalizar";
                    break;
                // Any other step value gets both buttons visible and enabled, with the ordinary
                // next label.
                default:
                    this.buttonAnterior.Visibility = Visibility.Visible;
                    this.buttonAnterior.IsEnabled = true;

                    this.buttonProximo.Visibility = Visibility.Visible;
                    this.buttonProximo.IsEnabled = true;
                    this.textProximo.Text = "Próximo";
                    break;
            }
        }

        public bool ApresentarTeclasAtalho {
            get {
                return apresentarTeclasAtalho;
            }
            set {
                apresentarTeclasAtalho = value;
                // The hint texts are collapsed rather than hidden, so turning them off frees their
                // layout space; the shortcuts themselves keep working in TratarTeclaAtalho.
                if(apresentarTeclasAtalho) {
                    textAtalhoAnterior.Visibility = Visibility.Visible;
                    textAtalhoProximo.Visibility = Visibility.Visible;
                    textAtalhoCanc.Visibility = Visibility.Visible;
                } else {
                    textAtalhoAnterior.Visibility = Visibility.Collapsed;
                    textAtalhoProximo.Visibility = Visibility.Collapsed;
                    textAtalhoCanc.Visibility = Visibility.Collapsed;
                }
            }
        }

        // apenas para testes automatizados
        public bool BotoesPodemReceberFoco {
            get {
                return botoesPodemReceberFoco;
            }
            set {
                botoesPodemReceberFoco = value;
                // Both IsTabStop and Focusable are set, so a false value keeps the buttons out of
                // Tab navigation and also stops them taking focus by mouse or by code.
                buttonAnterior.IsTabStop = botoesPodemReceberFoco;
                buttonAnterior.Focusable = botoesPodemReceberFoco;
                buttonProximo.IsTabStop = botoesPodemReceberFoco;
                buttonProximo.Focusable = botoesPodemReceberFoco;
                buttonCancelar.IsTabStop = botoesPodemReceberFoco;
                buttonCancelar.Focusable = botoesPodemReceberFoco;
            }
        }

        /// <summary>
        /// TratarTeclaAtalho calls these same handlers with null event args, so the handlers must
        /// not read e.
        /// </summary>
        public void buttonCancelar_Click(object sender, RoutedEventArgs e) {
            EventoCancelarClick();
        }

        public void buttonAnterior_Click(object sender, RoutedEventArgs e) {
            EventoAnteriorClick();
        }

        public void buttonProximo_Click(object sender, RoutedEventArgs e) {             
            EventoProximoClick();
        }

        public void ButtonProximoSetFocus() {
            // Focus is applied later on the UI thread through FocusHelper, so it is not yet set
            // when this method returns.
            FocusHelper.Focus(buttonProximo);
        }

        public void ButtonCancelarSetFocus() {
            FocusHelper.Focus(buttonCancelar);
        }

        private void buttonCancelar_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) {
        }

        public bool TratarTeclaAtalho(KeyEventArgs e) { // verifica se é uma tecla de atalho para uma de suas ações
            // The checks run in order and the first match wins. Each one requires no modifier keys
            // and a target button that is both enabled and visible, so the hidden previous button
            // on the first step ignores PageUp.
            if(e.Key == Key.Prior && e.KeyboardDevice.Modifiers == ModifierKeys.None && buttonAnterior.IsEnabled && buttonAnterior.Visibility == Visibility.Visible) {
                buttonAnterior_Click(this, null);
                e.Handled = true;
                return true;
            } else if(e.Key == Key.Next && e.KeyboardDevice.Modifiers == ModifierKeys.None && buttonProximo.IsEnabled && buttonProximo.Visibility == Visibility.Visible) {
                buttonProximo_Click(this, null);
                e.Handled = true;
                return true;
            } else if(e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None && buttonCancelar.IsEnabled && buttonCancelar.Visibility == Visibility.Visible) {
                buttonCancelar_Click(this, null);
                e.Handled = true;
                return true;
            } else
                return false;
        }

        /// <summary>
        /// Only the label text changes; the button still raises EventoCancelarClick.
        /// </summary>
        public void AlterarTextoBotaoCancelar(string texto) {
            textCanc.Text = texto;
        }
    }
}
