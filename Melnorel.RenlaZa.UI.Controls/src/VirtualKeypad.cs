/*
 * Builds touch keyboards from ToggleButtons that send keystrokes to whichever element has keyboard
 * focus. A shared base creates each button, records the key it stands for, and on click first
 * raises EventoButtonClicked, then either raises KeyDown for control keys or starts a text
 * composition with the button's caption. The numeric pad and the alphanumeric keyboard differ only
 * in their layouts and in how a physical key, such as a NumPad digit, is mapped onto one of their
 * buttons. A hidden or disabled button is reported as if it did not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Teclas de toque comuns aos teclados virtuais: cada tecla é um ToggleButton associado a uma tecla física;
    /// o clique avisa o dono (EventoButtonClicked, que devolve o foco à caixa de texto) e depois envia a tecla
    /// ao elemento com o foco.
    /// </summary>
    public abstract class TecladoVirtualBase : UserControl
    {
        public delegate void DelegateEventoButtonClicked();
        /// <summary>
        /// Raised before enviarTecla reads Keyboard.FocusedElement, so any focus a subscriber sets
        /// decides where the key goes.
        /// </summary>
        public event DelegateEventoButtonClicked EventoButtonClicked;

        /// <summary>
        /// Keyed by button, so two buttons may share a Key value; ObterBotaoAssociado then returns
        /// only one of them. LiberarBotoes and OcultarBotoes also walk this map.
        /// </summary>
        protected readonly Dictionary<ToggleButton, Key> teclas = new Dictionary<ToggleButton, Key>();

        protected ToggleButton CriarTecla(string texto, Key tecla)
        {
            // Focusable is false so that touching a button does not take keyboard focus away from
            // the element meant to receive the key.
            ToggleButton botao = new ToggleButton { Content = texto, MinWidth = 48, MinHeight = 48, Margin = new Thickness(2), Focusable = false };
            botao.Click += botao_Click;
            teclas[botao] = tecla;
            return botao;
        }

        private void botao_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton botao = (ToggleButton)sender;
            if (EventoButtonClicked != null)
                EventoButtonClicked();
            enviarTecla(teclas[botao], botao.Content as string);
            // Unchecked after every click so the toggle acts as a momentary key and never stays
            // pressed.
            botao.IsChecked = false;
        }

        private static void enviarTecla(Key tecla, string texto)
        {
            IInputElement destino = Keyboard.FocusedElement;
            // With nothing focused, the key is dropped without any effect.
            if (destino == null) return;

            // These keys produce no text, so they are sent as a KeyDown event instead of as text
            // input.
            if (tecla == Key.Back || tecla == Key.Return || tecla == Key.Escape || tecla == Key.Delete)
            {
                PresentationSource source = Keyboard.PrimaryDevice.ActiveSource;
                if (source == null) return;
                KeyEventArgs keyEvent = new KeyEventArgs(Keyboard.PrimaryDevice, source, 0, tecla);
                // Only KeyDown is raised, with no PreviewKeyDown or KeyUp, so a handler must
                // listen on KeyDown to see these keys.
                keyEvent.RoutedEvent = Keyboard.KeyDownEvent;
                destino.RaiseEvent(keyEvent);
                // When no KeyDown handler takes Backspace, a TextBox gets it by hand: a selection
                // is deleted, otherwise the character before the caret. For example, Text "123"
                // with the caret at 3 gives posicao 2, Text "12" and the caret at 2; a caret at 0
                // changes nothing.
                if (tecla == Key.Back && !keyEvent.Handled && destino is TextBox)
                {
                    TextBox caixa = (TextBox)destino;
                    if (caixa.SelectionLength > 0) caixa.SelectedText = string.Empty;
                    else if (caixa.CaretIndex > 0)
                    {
                        int posicao = caixa.CaretIndex - 1;
                        caixa.Text = caixa.Text.Remove(posicao, 1);
                        caixa.CaretIndex = posicao;
                    }
                }
                return;
            }

            // Every other key is typed as the button's caption, not derived from the Key value,
            // and arrives as TextInput on the focused element.
            TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, destino, texto));
        }

        /// <summary>
        /// Botão associado à tecla física; null quando não há, ou quando está oculto ou desabilitado.
        /// </summary>
        public ToggleButton ObterBotaoAssociado(Key tecla)
        {
            bool exigeShift = false;
            return ObterBotaoAssociado(tecla, ref exigeShift);
        }

        public virtual ToggleButton ObterBotaoAssociado(Key tecla, ref bool exigeShift)
        {
            // If several buttons share the key, dictionary enumeration order decides which one is
            // returned.
            ToggleButton botao = teclas.Where(t => t.Value == tecla).Select(t => t.Key).FirstOrDefault();
            // A collapsed or disabled button is reported the same way as a missing one.
            if (botao != null && (botao.Visibility != Visibility.Visible || !botao.IsEnabled))
                return null;
            return botao;
        }

        public void LiberarBotoes()
        {
            foreach (ToggleButton botao in teclas.Keys)
                botao.IsChecked = false;
        }
    }

    /// <summary>
    /// Teclado numérico de toque: dígitos, vírgula, Backspace, Enter e Esc.
    /// </summary>
    public class VirtualKeypad : TecladoVirtualBase
    {
        public ToggleButton N0 { get; private set; }
        public ToggleButton N1 { get; private set; }
        public ToggleButton N2 { get; private set; }
        public ToggleButton N3 { get; private set; }
        public ToggleButton N4 { get; private set; }
        public ToggleButton N5 { get; private set; }
        public ToggleButton N6 { get; private set; }
        public ToggleButton N7 { get; private set; }
        public ToggleButton N8 { get; private set; }
        public ToggleButton N9 { get; private set; }
        public ToggleButton Comma { get; private set; }
        public ToggleButton Backspace { get; private set; }
        public ToggleButton Enter { get; private set; }
        public ToggleButton Esc { get; private set; }

        /// <summary>
        /// These properties have setters only. Collapsing a button also makes ObterBotaoAssociado
        /// stop returning it, and false restores both.
        /// </summary>
        public bool HideBackspaceButton { set { Backspace.Visibility = value ? Visibility.Collapsed : Visibility.Visible; } }
        public bool HideEnterButton { set { Enter.Visibility = value ? Visibility.Collapsed : Visibility.Visible; } }
        public bool HideEscButton { set { Esc.Visibility = value ? Visibility.Collapsed : Visibility.Visible; } }
        public bool HideCommaButton { set { Comma.Visibility = value ? Visibility.Collapsed : Visibility.Visible; } }

        public VirtualKeypad()
        {
            N7 = CriarTecla("7", Key.D7); N8 = CriarTecla("8", Key.D8); N9 = CriarTecla("9", Key.D9); Backspace = CriarTecla("←", Key.Back);
            N4 = CriarTecla("4", Key.D4); N5 = CriarTecla("5", Key.D5); N6 = CriarTecla("6", Key.D6); Esc = CriarTecla("Esc", Key.Escape);
            N1 = CriarTecla("1", Key.D1); N2 = CriarTecla("2", Key.D2); N3 = CriarTecla("3", Key.D3); Enter = CriarTecla("Enter", Key.Return);
            N0 = CriarTecla("0", Key.D0); Comma = CriarTecla(",", Key.OemComma);

            // Four columns arrange the 14 buttons as 7 8 9 ←, then 4 5 6 Esc, then 1 2 3 Enter,
            // and a last row that holds only 0 and the comma.
            UniformGrid grade = new UniformGrid { Columns = 4 };
            foreach (ToggleButton botao in new[] { N7, N8, N9, Backspace, N4, N5, N6, Esc, N1, N2, N3, Enter, N0, Comma })
                grade.Children.Add(botao);
            Content = grade;
        }

        /// <summary>
        /// Teclas do teclado numérico (NumPad) e o ponto decimal também acionam os botões; o ponto decimal
        /// exige a vírgula (exigeShift), que é a tecla enviada à caixa.
        /// </summary>
        public override ToggleButton ObterBotaoAssociado(Key tecla, ref bool exigeShift)
        {
            // NumPad digits map onto the top-row digit keys by offset, because both ranges are
            // contiguous in Key; NumPad7 gives D0 + 7 = D7.
            if (tecla >= Key.NumPad0 && tecla <= Key.NumPad9)
                tecla = Key.D0 + (tecla - Key.NumPad0);
            else if (tecla == Key.Decimal || tecla == Key.OemPeriod)
            {
                // The flag stays set even when the comma button is hidden and null comes back.
                exigeShift = true;
                tecla = Key.OemComma;
            }
            return base.ObterBotaoAssociado(tecla, ref exigeShift);
        }
    }

    /// <summary>
    /// Teclado alfanumérico de toque: letras, dígitos, espaço, Backspace e Esc.
    /// </summary>
    public class VirtualKeyboard : TecladoVirtualBase
    {
        private readonly List<ToggleButton> teclasAcentuacaoPontuacao = new List<ToggleButton>();

        public VirtualKeyboard()
        {
            StackPanel linhas = new StackPanel();
            foreach (string linha in new[] { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" })
            {
                StackPanel painel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                foreach (char c in linha)
                    painel.Children.Add(CriarTecla(c.ToString(), char.IsDigit(c) ? Key.D0 + (c - '0') : (Key)Enum.Parse(typeof(Key), c.ToString())));
                linhas.Children.Add(painel);
            }

            StackPanel ultima = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The punctuation buttons are also kept in their own list so that OcultarBotoes can
            // show or hide them as a group. The slash uses Key.Divide.
            foreach (var pontuacao in new[] { Tuple.Create(",", Key.OemComma), Tuple.Create(".", Key.OemPeriod), Tuple.Create("-", Key.OemMinus), Tuple.Create("/", Key.Divide) })
            {
                ToggleButton botao = CriarTecla(pontuacao.Item1, pontuacao.Item2);
                teclasAcentuacaoPontuacao.Add(botao);
                ultima.Children.Add(botao);
            }
            ToggleButton espaco = CriarTecla(" ", Key.Space);
            espaco.MinWidth = 240;
            ultima.Children.Add(espaco);
            ultima.Children.Add(CriarTecla("←", Key.Back));
            ultima.Children.Add(CriarTecla("Esc", Key.Escape));
            linhas.Children.Add(ultima);
            Content = linhas;
        }

        /// <summary>
        /// Os dígitos do NumPad acionam as teclas numéricas; exibeKeyboard indica que a tecla tem botão visível.
        /// </summary>
        public override ToggleButton ObterBotaoAssociado(Key tecla, ref bool exibeKeyboard)
        {
            if (tecla >= Key.NumPad0 && tecla <= Key.NumPad9)
                tecla = Key.D0 + (tecla - Key.NumPad0);
            ToggleButton botao = base.ObterBotaoAssociado(tecla, ref exibeKeyboard);
            // The incoming value is ignored and replaced with whether a usable button exists for
            // the key.
            exibeKeyboard = botao != null;
            return botao;
        }

        /// <summary>
        /// Oculta os botões das teclas informadas; os de acentuação/pontuação ficam visíveis só quando pedido.
        /// </summary>
        public void OcultarBotoes(Key[] teclasAssociadas, bool mostrarTeclasAcentuacaoPontuacao, bool mostrarTeclaCliqueDireitoMouse)
        {
            // A null array hides nothing. Buttons are only collapsed here and never made visible
            // again, so hides from earlier calls persist.
            foreach (KeyValuePair<ToggleButton, Key> tecla in teclas)
                if (teclasAssociadas != null && teclasAssociadas.Contains(tecla.Value))
                    tecla.Key.Visibility = Visibility.Collapsed;
            // This loop runs after the first one and overrides it for punctuation, so a comma
            // listed in teclasAssociadas still shows when mostrarTeclasAcentuacaoPontuacao is
            // true.
            foreach (ToggleButton botao in teclasAcentuacaoPontuacao)
                botao.Visibility = mostrarTeclasAcentuacaoPontuacao ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
