/*
 * Wraps TelaIdentificacaoPessoa in a modal window. The constructors copy the configuration onto
 * the screen, the screen's selection event stores the person and closes with true, and cancel from
 * the screen or from Escape closes with false. The shorter constructors chain to the full one with
 * search disabled, no suggestion list and ConveniadoAbastecimento as the registration type, then
 * set password-only entry and optionally the wanted parameter ids.
 */
#region Importações de Bibliotecas/Pacotes
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
#endregion Importações de Bibliotecas/Pacotes

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Apresenta uma janela para identificar uma pessoa no sistema.
    /// </summary>
    public partial class IdentificacaoPessoa : BaseWindow
    {
        #region Atributos Privados

        /// <summary>
        /// Holds the delegate that the constructor subscribes to SizeChanged.
        /// </summary>
        private SizeChangedEventHandler handlerSizeChanged;

        #endregion Atributos Privados

        #region Propriedades
        /// <summary>
        /// Obtém a pessoa selecionada na tela de identificação.
        /// </summary>
        public Pessoa PessoaSelecionada { get; set; }

        #endregion Propriedades

        #region Construtor

        /// <summary>
        /// Inicializa uma instância da classe.
        /// </summary>
        /// <param name="titulo">O título da janela.</param>
        /// <param name="textoInstrucao">O texto de instrução da janela.</param>
        /// <param name="classePessoaDesejada">Tipo de pessoa desejada pela janela</param>
        /// <param name="permitirPesquisa">Define se o botão de pesquisa será exibido ou não.</param>
        /// <param name="metodoPesquisa">Delegate contendo o método para pesquisa.</param>
        /// <param name="tituloTelaPesquisa">Título da tela de pesquisa.</param>
        /// <param name="textoInstrucaoTelaPesquisa">Texto de instruções da tela de pesquisa.</param>
        public IdentificacaoPessoa(string titulo, string textoInstrucao, ClassesPessoa classePessoaDesejada,
            bool permitirPesquisa, ControleIdentificacaoPessoa.DelegateMetodoPesquisa metodoPesquisa,
                string tituloTelaPesquisa, string textoInstrucaoTelaPesquisa, bool mostrarListaSugestoesSelecoesAnteriores,
                    TiposRegistroSelecao tipoRegistroSelecao)
        {
            // The configuration below is applied only after InitializeComponent, which creates
            // telaIdentificacaoPessoa and headerTitulo.
            InitializeComponent();

            // Atribui os parâmetros.
            telaIdentificacaoPessoa.MostrarListaSugestoesSelecoesAnteriores = mostrarListaSugestoesSelecoesAnteriores;
            telaIdentificacaoPessoa.TipoRegistroSelecao = tipoRegistroSelecao;
            telaIdentificacaoPessoa.MetodoPesquisa = metodoPesquisa;
            telaIdentificacaoPessoa.TituloTelaPesquisa = tituloTelaPesquisa;
            telaIdentificacaoPessoa.TextoInstrucaoTelaPesquisa = textoInstrucaoTelaPesquisa;
            telaIdentificacaoPessoa.PermitirPesquisa = permitirPesquisa;
            headerTitulo.Header = titulo;
            telaIdentificacaoPessoa.TextoInstrucao = textoInstrucao;

            // Inscreve nos eventos da tela identificação pessoa.
            telaIdentificacaoPessoa.EventoCancelar += telaIdentificacaoPessoa_EventoCancelar;
            telaIdentificacaoPessoa.EventoPessoaSelecionada += telaIdentificacaoPessoa_EventoPessoaSelecionada;

            // Define o tipo de pessoa desejada na tela.
            telaIdentificacaoPessoa.ClassePessoa = classePessoaDesejada;
            handlerSizeChanged = new SizeChangedEventHandler(Window_SizeChanged);
            SizeChanged += handlerSizeChanged;
        }

        /// <summary>
        /// Inicializa uma instância da classe.
        /// </summary>
        /// <param name="titulo">O título da janela.</param>
        /// <param name="textoInstrucao">O texto de instrução da janela.</param>
        /// <param name="classePessoaDesejada">Tipo de pessoa desejada para pedido de identificação.</param>
        /// <param name="digitacaoSenha">Indica se o modo de digitação da seguinte janela é modo apenas senha.</param>
        public IdentificacaoPessoa(string titulo, string textoInstrucao,
            ClassesPessoa classePessoaDesejada, bool digitacaoSenha) : this(
                titulo, textoInstrucao, classePessoaDesejada, false, null, null, null, false, TiposRegistroSelecao.ConveniadoAbastecimento)
        {
            // Set after the chained constructor has run, so password-only mode is applied on top
            // of all the other settings.
            telaIdentificacaoPessoa.DigitacaoSenha = digitacaoSenha;
        }

        /// <summary>
        /// Same as the password-only constructor, and additionally hands the list of wanted
        /// parameter ids to the screen.
        /// </summary>
        public IdentificacaoPessoa(string titulo, string textoInstrucao,
           ClassesPessoa classePessoaDesejada, bool digitacaoSenha, List<int> idsParametrosDesejados) : this(
               titulo, textoInstrucao, classePessoaDesejada, false, null, null, null, false, TiposRegistroSelecao.ConveniadoAbastecimento)
        {
            telaIdentificacaoPessoa.DigitacaoSenha = digitacaoSenha;
            telaIdentificacaoPessoa.IdsParametrosDesejados = idsParametrosDesejados;
        }
        #endregion Construtor


        #region Métodos Privados

        /// <summary>
        /// The person is stored before DialogResult, because setting DialogResult closes the window
        /// and the caller reads PessoaSelecionada afterwards.
        /// </summary>
        private void telaIdentificacaoPessoa_EventoPessoaSelecionada(Pessoa pessoa)
        {
            PessoaSelecionada = pessoa;
            DialogResult = true;
        }

        private void telaIdentificacaoPessoa_EventoCancelar()
        {
            DialogResult = false;
        }

        /// <summary>
        /// The screen gets the first chance at every key. When it reports the key as its own,
        /// Handled follows the flag it set. Otherwise only Escape with no modifiers cancels, so
        /// Shift+Escape, for example, passes through unhandled.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool tratouTecla = false;

            if (telaIdentificacaoPessoa.TratarTeclaPressionada(e, e.KeyboardDevice.ActiveSource, ref tratouTecla))
            {
                e.Handled = tratouTecla;
            }
            else
            {
                if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    e.Handled = true;
                    telaIdentificacaoPessoa_EventoCancelar();
                }
            }
        }

        /// <summary>
        /// On key release, the screen's numeric keypad button for that key and modifier combination
        /// is released.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Libera o botão do teclado.
            telaIdentificacaoPessoa.LiberarBotaoTecladoNumerico(e.Key, e.KeyboardDevice.Modifiers);
        }

        private void Window_Activated(object sender, System.EventArgs e)
        {
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion Métodos Privados
    }
}
