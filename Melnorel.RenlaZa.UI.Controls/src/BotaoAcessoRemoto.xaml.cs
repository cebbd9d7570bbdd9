/*
 * Wraps a single remote-access button. Pressing it, by click or by the Alt+S shortcut through
 * TratarTeclaAtalho, first raises EventoAcessoRemotoClick and then calls
 * Funcoes.AcionarOpcaoAcessoRemotoLogMeIn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI {
    /// <summary>
    /// Interaction logic for BotaoAcessoRemoto.xaml
    /// </summary>
    public partial class BotaoAcessoRemoto : UserControl {
        public delegate void DelegateEventoAcessoRemotoClick();
        public event DelegateEventoAcessoRemotoClick EventoAcessoRemotoClick;

        public BotaoAcessoRemoto() {
            InitializeComponent();
        }

        private void buttonAcessoRemoto_Click(object sender, RoutedEventArgs e) {
            EventoAcessoRemotoClick();
            Funcoes.AcionarOpcaoAcessoRemotoLogMeIn();
        }

        public bool TratarTeclaAtalho(KeyEventArgs e) { // verifica se é uma tecla de atalho para uma de suas ações
            // With Alt held, WPF reports Key.System and puts the letter in SystemKey, so both are
            // checked. Any other modifier alongside Alt, or a disabled button, rejects the
            // shortcut.
            if((e.SystemKey == Key.S || e.Key == Key.S) && e.KeyboardDevice.Modifiers == ModifierKeys.Alt && buttonAcessoRemoto.IsEnabled) {
                buttonAcessoRemoto_Click(this, null);
                e.Handled = true;
                return true;
            } else
                return false;
        }
    }
}
