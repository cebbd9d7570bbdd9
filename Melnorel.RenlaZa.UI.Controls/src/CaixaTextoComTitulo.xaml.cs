using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for CaixaTextoComTitulo.xaml
    /// </summary>
    public partial class CaixaTextoComTitulo : UserControl
    {
        /// <summary>
        /// Máscara que determina quais caracteres serăo considerados
        /// </summary>
        private string mascaraDados = string.Empty;
        /// <summary>
        /// Se true, năo aceita caracter alfabético (muda a aparęncia do texto)
        /// </summary>
        private bool campoNaoAlfabetico = false;
        private int tabIndex = 0;

        /// <summary>
        /// Determina se a propriedade <see cref="CampoNaoAlfabetico"/> teve seu valor alterado (caso contrário deverá utilizar o tamanho padrăo do componente)
        /// </summary>
        private bool propriedadeCampoNaoAlfabeticoAlterada = false;

        /// <summary>
        /// Determina se a propriedade <see cref="LimiteCaracteres"/> teve seu valor alterado
        /// </summary>
        private bool propriedadeLimiteCaracteresAlterada = false;
        /// <summary>
        /// Se true, exibe apenas letras minúsculas
        /// </summary>
        private bool letrasMinusculas = false;

        /// <summary>
        /// Construtor padrăo
        /// </summary>
        public CaixaTextoComTitulo()
        {
            InitializeComponent();

            caixaTexto.Clear();

            if (Util.IsNullOrTrimEmpty(Titulo) == false)
            {
                caixaTexto.TextBoxInfo = Titulo;
            }
        }

        /// <summary>
        /// Apresenta os caracteres com letras minúsculas.
        /// </summary>
        public bool LetrasMinusculas
        {
            get
            {
                return letrasMinusculas;
            }
            set
            {
                letrasMinusculas = value;
                // Only true changes the casing. Setting false afterwards leaves the casing that
                // was already set.
                if (value)
                    caixaTexto.CharacterCasing = CharacterCasing.Lower;
            }
        }

        /// <summary>
        /// Define se o campo será exclusivamente numérico (valor "<see langword="true"/>"), ou pode receber também valores de texto ("<see langword="false"/>").
        /// </summary>
        public bool CampoNaoAlfabetico
        {
            get
            {
                return campoNaoAlfabetico;
            }
            set
            {
                campoNaoAlfabetico = value;
                propriedadeCampoNaoAlfabeticoAlterada = true;
                // False does not move the alignment back. Only true right-aligns the text.
                if (value)
                    caixaTexto.TextAlignment = TextAlignment.Right;

                // Mask, limit and this flag each trigger a recalculation, so the width follows
                // whichever of them was set last. A later font change does not recalculate it.
                calcularLarguraCampo();
            }
        }

        /// <summary>
        /// Define o título que será apresentado na caixa de texto.
        /// </summary>
        public string Titulo
        {
            get
            {
                return caixaTexto.TextBoxInfo;
            }
            set
            {
                caixaTexto.TextBoxInfo = value;
            }
        }

        /// <summary>
        /// Define a largura do componente.
        /// </summary>
        public double Largura
        {
            get
            {
                return caixaTexto.Width;
            }
            set
            {
                caixaTexto.Width = value;
            }
        }

        /// <summary>
        /// Determina quantos dígitos a caixa de texto valida. Este valor servirá para efetuar os cálculos de tamanho da caixa de texto apresentada, caso seja necessário.
        /// </summary>
        public int LimiteCaracteres
        {
            get
            {
                return caixaTexto.MaxLength;
            }
            set
            {
                caixaTexto.MaxLength = value;
                propriedadeLimiteCaracteresAlterada = true;
                calcularLarguraCampo();
            }
        }

        /// <summary>
        /// Determina a máscara que será utilizada para validar o campo.
        /// </summary>
        public string MascaraDados
        {
            get
            {
                return caixaTexto.Mask;
            }
            set
            {
                caixaTexto.Mask = value;
                calcularLarguraCampo();
            }
        }

        /// <summary>
        /// Retorna o valor digitado no campo como número.
        /// </summary>
        public string ValorDigitado
        {
            get
            {
                return caixaTexto.TextValue;
            }
        }

        /// <summary>
        /// Atribui ou retorna o valor digitado no campo como string.
        /// </summary>
        public string TextoDigitado
        {
            get
            {
                return caixaTexto.Text;
            }
            set
            {
                caixaTexto.Text = value;
            }
        }

        /// <summary>
        /// Define o foco na caixa de texto.
        /// </summary>
        public new void Focus()
        {
            // Focus goes to the inner box. Because this member hides the base one with new, a call
            // through a UIElement reference runs the base Focus instead.
            FocusHelper.Focus(caixaTexto);
        }

        /// <summary>
        /// Retorna se a caixa de texto está, ou nāo, com foco.
        /// </summary>
        public new bool IsFocused
        {
            get
            {
                // Reports the inner box's focus. A UIElement reference reads the base property
                // instead.
                return caixaTexto.IsFocused;
            }
        }

        /// <summary>
        /// Determina se o campo permite edicão ou nāo.
        /// </summary>
        public Boolean PermiteEdicao
        {
            get { return !caixaTexto.IsReadOnly; }
            // Inverted mapping: PermiteEdicao true means IsReadOnly false.
            set { caixaTexto.IsReadOnly = !value; }
        }

        /// <summary>
        /// Determina que o controle năo receberá foco através da tecla TAB. 
        /// </summary>
        public bool ImpedeTabStop
        {
            get { return !caixaTexto.IsTabStop; }
            set
            {
                if (value)
                {
                    caixaTexto.IsTabStop = false;
                    caixaTexto.Focusable = false;
                }
                else
                {
                    caixaTexto.IsTabStop = true;
                    caixaTexto.Focusable = true;
                }
            }
        }

        /// <summary>
        /// Calcula a largura necessária para o campo, caso a largura do mesmo năo esteja definida (com exceēćo de padrāo, já que com esta configuraēćo năo serįo efetuados cálculos caso a largura năo seja definida pelo usuįrio).
        /// </summary>
        private void calcularLarguraCampo()
        {
            // Width is computed only when the control is not stretched and has no explicit Width
            // of its own. Only caixaTexto.Width is written, so this.Width stays NaN and each later
            // setter call recalculates.
            if ((this.HorizontalAlignment != HorizontalAlignment.Stretch) && Double.IsNaN(this.Width))
            {
                FormattedText formattedText;
                // A non-blank mask decides the character count instead of LimiteCaracteres.
                // Example: with no mask and LimiteCaracteres 5, a numeric field measures "99999"
                // and a text field measures "XXXXX".
                if (CampoNaoAlfabetico)
                    formattedText = new FormattedText(new string('9', Util.IsNullOrTrimEmpty(MascaraDados) ? LimiteCaracteres : MascaraDados.Length), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(caixaTexto.FontFamily, caixaTexto.FontStyle, caixaTexto.FontWeight, caixaTexto.FontStretch), caixaTexto.FontSize, null);
                else
                    formattedText = new FormattedText(new string('X', Util.IsNullOrTrimEmpty(MascaraDados) ? LimiteCaracteres : MascaraDados.Length), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(caixaTexto.FontFamily, caixaTexto.FontStyle, caixaTexto.FontWeight, caixaTexto.FontStretch), caixaTexto.FontSize, null);

                // Numeric text is narrowed by 10%, and a fixed 35 is added in both cases. Example:
                // "99999" measuring 40 gives 40 × 0.9 + 35 = 71.
                if (CampoNaoAlfabetico)
                    caixaTexto.Width = (formattedText.Width * 0.9) + 35;
                else
                    caixaTexto.Width = formattedText.Width + 35;
            }
        }

        /// <summary>
        /// Impedir que digitem letras no campo
        /// </summary>
        private void caixaTexto_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are filtered only for numeric fields. Text fields accept any key.
            if (!campoNaoAlfabetico)
                return;

            // Filtering is by key, not by character. Anything not listed, including Home, End and
            // Ctrl combinations such as Ctrl+V, is swallowed before the inner box sees it.
            if (((e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) || (e.Key >= Key.D0 && e.Key <= Key.D9) || e.Key == Key.Return || e.Key == Key.Return || e.Key == Key.Tab || e.Key == Key.Escape
              || e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Right || e.Key == Key.Left || e.Key == Key.Up || e.Key == Key.Down) == false)
                e.Handled = true;
        }

        /// <summary>
        /// Evento apresentado sempre que o texto no qual o campo contém é mudado.
        /// </summary>
        public event RoutedEventHandler TextoAlterado;
        private void caixaTexto_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The event is re-raised with the inner box as sender, so handlers receive the masked
            // text box rather than this control.
            if (TextoAlterado != null)
                TextoAlterado(sender, e);
        }

        /// <summary>
        /// Seleciona todo o texto contido na caixa de texto
        /// </summary>
        public void SelecionarTexto()
        {
            caixaTexto.SelectAll();
        }
    }
}
