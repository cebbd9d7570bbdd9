using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Campo de pesquisa que pode ser inserido em uma Window
    /// </summary>
    public partial class CampoPesquisa : UserControl
    {
        private string titulo;
        /// <summary>
        /// Título que será exibido na caixa de texto
        /// </summary>
        public string Titulo
        {
            get
            {
                return titulo;
            }
            set
            {
                titulo = value;
                textBoxPesquisa.TextBoxInfo = titulo;
            }
        }

        private KeyboardFocusChangedEventHandler textBoxPesquisaPreviewLostKeyboardFocusEventHandler;
        private TextChangedEventHandler textBoxPesquisaTextChangedEventHandler;

        /// <summary>
        /// Construtor padrão
        /// </summary>
        public CampoPesquisa()
        {
            InitializeComponent();
            textBoxPesquisa.Clear();
            textBoxDescricao.Clear();
            MensagemObjetoNaoEncontrado = "Informação não encontrada.";

            // The handlers are kept in fields so the same instances can be detached and reattached
            // around programmatic changes to the code box.
            textBoxPesquisaPreviewLostKeyboardFocusEventHandler = new KeyboardFocusChangedEventHandler(textBoxPesquisa_PreviewLostKeyboardFocus);
            textBoxPesquisa.PreviewLostKeyboardFocus += textBoxPesquisaPreviewLostKeyboardFocusEventHandler;

            textBoxPesquisaTextChangedEventHandler = new TextChangedEventHandler(textBoxPesquisa_TextChanged);
            textBoxPesquisa.TextChanged += textBoxPesquisaTextChangedEventHandler;
        }

        /// <summary>
        /// Evento sobrecarregado para ser invocado quando da seleção de um objeto no campo de pesquisa.
        /// </summary>
        /// <param name="objetoSelecionado">Objeto que foi selecionado pelo campo de pesquisa</param>
        public delegate void EventoObjetoSelecionado(object objetoSelecionado);

        /// <summary>
        /// Vai abrir o botão de pesquisa
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void textBoxPesquisa_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 runs the search as if the button were clicked, with the text box as sender and
            // null args, and the key is consumed.
            if ((e.Key == Key.F2) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                buttonPesquisa_Click(textBoxPesquisa, null);
                e.Handled = true;
            }
            else if (((e.Key == Key.Enter) || (e.Key == Key.Return) || (e.Key == Key.Tab)) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                Window owner = UIFunctions.GetWindowOwner(this);

                // Dispara o evento somente se a tela pertencente for a Foreground
                if (owner != null && owner.IsActive == false) 
                    return;

                // A blank code searches nothing and the key passes through, so Tab moves on and
                // the current selection stays.
                if (false == Util.IsNullOrTrimEmpty(textBoxPesquisa.Text))
                {
                    // MetodoPesquisa must be set before a code can be confirmed. It receives the
                    // text converted by Util.ToInt32 and returns null when nothing matches.
                    var objeto = MetodoPesquisa(Util.ToInt32(textBoxPesquisa.Text));

                    if (objeto == null)
                    {
                        // Handling the key keeps Tab from leaving the field. After the message the
                        // user is back on the code with its text selected.
                        e.Handled = true;
                        limparSelecaoObjeto();
                        Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(MensagemObjetoNaoEncontrado);
                        SetFocus();
                        return;
                    }

                    // On a match the key is left unhandled, so Tab or Enter keeps its normal
                    // effect after the object is shown.
                    AtribuirObjeto(objeto);

                    if (eventoObjetoSelecionado != null)
                        eventoObjetoSelecionado(objeto);
                }
            }
        }

        /// <summary>
        /// Define o método que será utilizado ao efetuar a pesquisa
        /// </summary>
        public DelegateMetodoPesquisa MetodoPesquisa { get; set; }

        /// <summary>
        /// Delegate para o método de pesquisa
        /// </summary>
        /// <param name="codigo">Código informado para efetuar a pesquisa</param>
        /// <returns>Retorna um objeto referente ao código informado</returns>
        public delegate object DelegateMetodoPesquisa(int codigo);

        /// <summary>
        /// Evento executando quando o <see cref="ObjetoSelecionado"/> deste campo de pesquisa for alterado.
        /// </summary>
        public event EventoObjetoSelecionado eventoObjetoSelecionado;

        /// <summary>
        /// Evento executado quando a pesquisa for acionada, através do botão ou pressionando F2 no Textbox
        /// </summary>
        public event EventoPesquisaAcionada eventoPesquisaAcionada;

        /// <summary>
        /// Delegate para pesquisa acionada
        /// </summary>
        /// <param name="pesquisaEventArgs">Argumentos da pesquisa, onde é informado o objeto selecionado</param>
        public delegate void EventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs);

        /// <summary>
        /// Objeto que foi selecionado pelo campo de pesquisa
        /// </summary>
        public object ObjetoSelecionado { get; set; }

        /// <summary>
        /// Propriedade do objeto para utilizar como código
        /// </summary>
        public string NomePropriedadeCodigo { get; set; }

        /// <summary>
        /// Propriedade do objeto para utilizar como descrição
        /// </summary>
        public string NomePropriedadeDescricao { get; set; }

        /// <summary>
        /// Baseado no código informado pesquisa na grid de pesquisa na window pesquisaGeral e retorna o objeto
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonPesquisa_Click(object sender, RoutedEventArgs e)
        {
            PesquisaEventArgs args = new PesquisaEventArgs();

            // The handler fills args.ObjetoSelecionado. Leaving it null means nothing was chosen,
            // and the current selection and focus are kept.
            if (eventoPesquisaAcionada != null)
                eventoPesquisaAcionada(args);                        

            if (args.ObjetoSelecionado != null)
            {
                AtribuirObjeto(args.ObjetoSelecionado);
                if (eventoObjetoSelecionado != null)
                    eventoObjetoSelecionado(args.ObjetoSelecionado);
                
                // The lost-focus handler is detached while focus moves to the next control, then
                // reattached.
                textBoxPesquisa.PreviewLostKeyboardFocus -= textBoxPesquisaPreviewLostKeyboardFocusEventHandler;
                textBoxPesquisa.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                textBoxPesquisa.PreviewLostKeyboardFocus += textBoxPesquisaPreviewLostKeyboardFocusEventHandler;
            }
        }

        /// <summary>
        /// Limpa o campo de pesquisa e a seleção do objeto
        /// </summary>
        public void LimparSelecao()
        {
            textBoxPesquisa.Clear();
            limparSelecaoObjeto();
        }

        /// <summary>
        /// Atribui um novo objeto e atualiza os campos de pesquisa
        /// </summary>
        /// <param name="obj">Objeto que ira ser atribuído.</param>
        public void AtribuirObjeto(object obj)
        {
            // null clears the code, the description and the selection, and raises the selection
            // event with null.
            if (obj == null)
            {
                LimparSelecao();
                return;
            }

            ObjetoSelecionado = obj;
            // Detached so that writing the code here does not run textBoxPesquisa_TextChanged,
            // which would clear the object just assigned when a description is showing.
            textBoxPesquisa.TextChanged -= textBoxPesquisaTextChangedEventHandler;
            // NomePropriedadeCodigo must name a public instance property of the object's type.
            // Otherwise GetProperty returns null and GetValue throws. A null property value shows
            // an empty code.
            var propriedade = obj.GetType().GetProperty(NomePropriedadeCodigo).GetValue(obj, null);
            if (propriedade != null)
                textBoxPesquisa.Text = propriedade.ToString();
            else
                textBoxPesquisa.Text = string.Empty;
            textBoxPesquisa.TextChanged += textBoxPesquisaTextChangedEventHandler;

            // Same rule for NomePropriedadeDescricao. Writing the description needs no detaching,
            // since the handler is only on the code box.
            propriedade = obj.GetType().GetProperty(NomePropriedadeDescricao).GetValue(obj, null);
            if (propriedade != null)
                textBoxDescricao.Text = propriedade.ToString();
            else
                textBoxDescricao.Text = string.Empty;
        }

        /// <summary>
        /// Limpa o objeto selecionado e a descrição caso a descrição esteja preenchida
        /// </summary>
        private void limparSelecaoObjeto()
        {
            ObjetoSelecionado = null;
            textBoxDescricao.Clear();
            // Subscribers receive null to mean that no object is selected.
            if (eventoObjetoSelecionado != null)
                eventoObjetoSelecionado(null);
        }

        private void textBoxPesquisa_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Muda o foco para o campo <see cref="textBoxPesquisa"/>
        /// </summary>
        public void SetFocus()
        {
            // All text is selected before focusing, so typing replaces the previous code.
            textBoxPesquisa.SelectAll();
            FocusHelper.Focus(textBoxPesquisa);
        }

        /// <summary>
        /// Habilitar ou desabilita a digitação no campo de pesquisa
        /// </summary>
        /// <param name="permitirAlteracao"></param>
        public void AlterarPermissaoAlteracao(bool permitirAlteracao)
        {
            textBoxPesquisa.IsReadOnly = !permitirAlteracao;
            textBoxPesquisa.Focusable = permitirAlteracao;
            textBoxPesquisa.IsTabStop = permitirAlteracao;
            buttonPesquisa.IsEnabled = permitirAlteracao;
        }

        private void textBoxPesquisa_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignored until the control is loaded, so the Clear calls in the constructor cannot
            // clear anything.
            if (this.IsLoaded == false) return;
            // A non-empty description marks a current selection. Any edit of the code then drops
            // the object and the description.
            if (textBoxDescricao.Text.Length > 0)
                limparSelecaoObjeto();
        }

        private bool permiteEdicao = true;
        /// <summary>
        /// Determina se o campo permite edicão ou não.
        /// </summary>
        public bool PermiteEdicao
        {
            get { return permiteEdicao; }
            set
            {
                permiteEdicao = value;
                textBoxPesquisa.IsReadOnly = !permiteEdicao;
                textBoxPesquisa.IsTabStop = permiteEdicao;
                textBoxPesquisa.Focusable = permiteEdicao;
                // Hides the caret as well when editing is off.
                textBoxPesquisa.IsReadOnlyCaretVisible = permiteEdicao;
                buttonPesquisa.IsEnabled = permiteEdicao;
            }
        }

        public double LarguraCampoCodigo
        {
            get
            {
                return textBoxPesquisa.Width;
            }
            set
            {
                textBoxPesquisa.Width = value;
            }
        }

        public double LarguraCampoDescricao
        {
            get
            {
                return textBoxDescricao.Width;
            }
            set
            {
                textBoxDescricao.Width = value;
            }
        }

        /// <summary>
        /// Define a mensagem que deve ser exibida quando o campo de pesquisa não encontrar o objeto informado.
        /// </summary>
        public string MensagemObjetoNaoEncontrado { get; set; }

        /// <summary>
        /// Define o limite de dígitos válidos no campo de pesquisa.
        /// </summary>
        public double LimiteDigitosCodigo
        {
            get
            {
                return TextBoxMask.GetMaximumValue(textBoxPesquisa);
            }
            set
            {
                // Example: value 4 sets a maximum of 9999 and MaxLength 4. The getter returns that
                // maximum value.
                TextBoxMask.SetMaximumValue(textBoxPesquisa, Math.Pow(10, value) - 1);
                textBoxPesquisa.MaxLength = (int)value;
            }
        }

        /// <summary>
        /// Determina se as caixas de texto apresentadas do campo de pesquisa serão esticadas (<see cref="System.Windows.HorizontalAlignment.Stretch"/>),
        /// para ocuparem o máximo possível de espaço.
        /// </summary>
        public bool CampoDescricaoStretch
        {
            get
            {
                return textBoxDescricao.HorizontalAlignment == HorizontalAlignment.Stretch;
            }
            set
            {
                if (value)
                {
                    textBoxDescricao.HorizontalAlignment = HorizontalAlignment.Stretch;
                }
                else
                {
                    // False sets Left, not whatever alignment the box had before Stretch.
                    textBoxDescricao.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
        }
    }
}
