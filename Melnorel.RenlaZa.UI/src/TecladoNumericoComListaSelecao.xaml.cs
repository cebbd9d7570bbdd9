/*
 * Lets the user identify an attendant (entity type 'F') by picking a recently selected employee,
 * typing a code or password, or swiping a magnetic card, and closes with the result in
 * ObjetoSelecionado. The constructor loads recent selections into objetosSugestaoSelecao and their
 * names into the control's suggestion list in the same order. OK resolves the input in a fixed
 * order: selected suggestion, then password, card, barcode and finally plain code. Any object
 * found is registered as a new recent selection before the window closes.
 */
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using System.Collections.Generic;
using System.Linq;
using CartaoMagnetico = Melnorel.RenlaZa.Data.CartaoMagnetico;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Interação lógica para TecladoNumerico.xaml
    /// </summary>
    public partial class TecladoNumericoComListaSelecao : BaseWindow
    {
        System.Windows.Controls.Primitives.ToggleButton botaoPressionado;
        bool senha;

        /// <summary>
        /// Null after cancel. After OK it can also be null when typed input matched nobody, even
        /// though DialogResult is true.
        /// </summary>
        public object ObjetoSelecionado { get; set; }

        /// <summary>
        /// Stays null when no suggestions were loaded. It is indexed by the control's
        /// IndiceSelecionadoLista, so its order must match ItensListaSugestao.
        /// </summary>
        List<object> objetosSugestaoSelecao = null;

        /// <summary>
        /// Only 'F' has any handling below. For other values, OK with typed input sets nothing and
        /// still closes with true.
        /// </summary>
        private char _tipoEntidade = ' ';

        /// <summary>
        /// ATENCAO: Esta implementacao atual eh somente para funcionario/atendente
        /// </summary>
        /// <param name="titulo"></param>
        /// <param name="LimiteDigitos"></param>
        /// <param name="tipoEntidade"></param>
        /// <param name="qtdSugestoesLista"></param>
        /// <param name="senha"></param>
        /// <param name="fraseInstrucao"></param>
        private string cartaoMagnetico = string.Empty;
        public TecladoNumericoComListaSelecao(string titulo, int LimiteDigitos, char tipoEntidade, int qtdSugestoesLista, bool senha, string fraseInstrucao)
        {
            InitializeComponent();

            headerTitulo.Header = titulo;
            telaTecladoNumericoComListaSelecao.LimiteDigitos = LimiteDigitos;
            telaTecladoNumericoComListaSelecao.FraseInstrucao = fraseInstrucao;
            telaTecladoNumericoComListaSelecao.CancelarClick += new RoutedEventHandler(telaTecladoNumericoComListaSelecao_CancelarClick);
            telaTecladoNumericoComListaSelecao.OKClick += new RoutedEventHandler(telaTecladoNumericoComListaSelecao_OKClick);

            _tipoEntidade = tipoEntidade;

            this.senha = senha;
            telaTecladoNumericoComListaSelecao.DigitacaoSenha = senha;

            if (tipoEntidade == 'F')
            {
                // A null result leaves the suggestion list empty. AcertarControlesTela runs either
                // way, after all names have been added.
                List<Data.Funcionario> lista = RegistroSelecoes.RecuperarUltimasSelecoes<Data.Funcionario>(TiposRegistroSelecao.Funcionario, qtdSugestoesLista);
                if (lista != null)
                {
                    // Names are added in the same order as the objects, so suggestion i on screen
                    // is objetosSugestaoSelecao[i].
                    objetosSugestaoSelecao = lista.ToList<object>();
                    foreach (Data.Funcionario f in lista)
                        telaTecladoNumericoComListaSelecao.ItensListaSugestao.Add(f.Nome);
                }
            }

            telaTecladoNumericoComListaSelecao.AcertarControlesTela();
        }

        /// <summary>
        /// Card reads are ignored in password mode. The list selection is cleared so OK takes the
        /// card instead of a highlighted suggestion. The code is held in cartaoMagnetico only
        /// during the synchronous OK call and is reset afterwards, so later keypad OKs cannot reuse
        /// it.
        /// </summary>
        public void AcatarLeituraCartaoMagnetico(string codigoCartao)
        {
            if (senha)
                return;

            telaTecladoNumericoComListaSelecao.IndiceSelecionadoLista = -1;
            cartaoMagnetico = codigoCartao;
            telaTecladoNumericoComListaSelecao_OKClick(this, null);
            cartaoMagnetico = string.Empty;
        }

        void telaTecladoNumericoComListaSelecao_OKClick(object sender, RoutedEventArgs e)
        {
            //se o cara escolheu alguma da sugestoes...
            if (telaTecladoNumericoComListaSelecao.IndiceSelecionadoLista > -1)
            {
                ObjetoSelecionado = objetosSugestaoSelecao[telaTecladoNumericoComListaSelecao.IndiceSelecionadoLista];

                //recupera do map para evitar problemas no NHibernate
                if (ObjetoSelecionado != null)
                    ObjetoSelecionado = DAO.RecuperarUnico<Data.Funcionario>(((Data.Funcionario)ObjetoSelecionado).Id);
            }
            //se o cara digitou o cod do funcionario ou a senha...
            else if ((telaTecladoNumericoComListaSelecao.NumeroDigitado > 0) || (!Util.IsNullOrTrimEmpty(cartaoMagnetico)))
            {
                if (_tipoEntidade == 'F')
                {
                    // In password mode the typed number is looked up as a password string. The
                    // card branch below is never reached here, because
                    // AcatarLeituraCartaoMagnetico returns early in this mode.
                    if (senha)
                    {
                        ObjetoSelecionado = Business.Funcionario.RecuperarPorSenha(telaTecladoNumericoComListaSelecao.NumeroDigitado.ToString());
                    }
                    else
                    {
                        ObjetoSelecionado = null;

                        //CARTOES MAGNETICOS COMECARAM A SER PERMITIDOS TAMBEM PARA ATENDENTES
                        if (!Util.IsNullOrTrimEmpty(cartaoMagnetico))
                        {
                            Pessoa pessoa = Business.CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(cartaoMagnetico);
                            // The card must resolve to exactly Data.Funcionario. Any other Pessoa,
                            // or none, shows a message and returns without closing, so the user
                            // can try again.
                            if (pessoa == null || pessoa.GetType() != typeof(Data.Funcionario))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cartão magnético não pertence a um atendente.", TiposMensagem.Informacao);
                                return;
                            }
                            else
                            {
                                // Tags how the person was identified; the barcode and code
                                // branches below set their own modes.
                                pessoa.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.CardMagnetico;
                                ObjetoSelecionado = pessoa;
                            }
                        }
                        else
                        {
                            string codigoFuncionario = telaTecladoNumericoComListaSelecao.NumeroDigitado.ToString();

                            Data.Funcionario funcionario = null;

                            //prioriza o codigo de barras PFBAR
                            if (codigoFuncionario.Length > 6)
                            {
                                object objetoLido = CodigoBarras.RecuperarObjetoPorCodigoBarras(codigoFuncionario);
                                // The exact type check rejects barcodes that resolve to other
                                // kinds of object; those fall through to the code lookup.
                                if (objetoLido != null && objetoLido.GetType() == typeof(Data.Funcionario))
                                {
                                    funcionario = (Data.Funcionario)objetoLido;
                                    funcionario.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.CodigoBarras;
                                    ObjetoSelecionado = funcionario;
                                }
                            }

                            //caso nao tenha encontrado como código de barras, verifica como codigo previo
                            if (ObjetoSelecionado == null)
                            {
                                // Runs when the input has six digits or fewer, or when the barcode
                                // lookup found no employee.
                                funcionario = Business.Funcionario.RecuperarPorCodigo(Util.ToInt32(codigoFuncionario));
                                if (funcionario != null)
                                {
                                    funcionario.ModoIdentificacaoPessoa = ModosIdentificacaoPessoa.CodigoPessoa;
                                    ObjetoSelecionado = funcionario;
                                }
                            }
                        }
                    }
                }
            }
            //senao, o cara não digitou nada
            else
            {
                // Nothing was chosen, typed or swiped, so the window stays open after the message.
                if (_tipoEntidade == 'F')
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Identifique o atendente");
                return;
            }

            // Every pick is registered again, including one taken from the suggestion list.
            if (ObjetoSelecionado != null)
            {
                if (_tipoEntidade == 'F')
                    RegistroSelecoes.RegistrarSelecao(TiposRegistroSelecao.Funcionario, ((Data.Funcionario)ObjetoSelecionado).Id);
            }

            // Reached also when nothing matched, which closes with true and a null
            // ObjetoSelecionado.
            this.DialogResult = true;
            this.Close();
        }

        void telaTecladoNumericoComListaSelecao_CancelarClick(object sender, RoutedEventArgs e)
        {
            ObjetoSelecionado = null;
            this.DialogResult = false;
            this.Close();
        }

        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            //desmarca botão de teclado numérico
            botaoPressionado = telaTecladoNumericoComListaSelecao.obterBotaoAssociado(e.Key);
            // Unlike key down, this runs in password mode too. Keys with no associated button
            // return null.
            if (botaoPressionado == null) return;

            botaoPressionado.IsChecked = false;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Buttons are lit only outside password mode, so the digits being pressed stay hidden.
            if (!senha)
            {
                //marca botão de teclado numérico
                botaoPressionado = telaTecladoNumericoComListaSelecao.obterBotaoAssociado(e.Key);
                if (botaoPressionado != null) botaoPressionado.IsChecked = true;
            }

            // Handled is set only for keys the control consumed.
            if (telaTecladoNumericoComListaSelecao.TratarTeclaPressionada(e.Key)) e.Handled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void TecladoNumericoComListaSelecao_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            centralizarTela();
        }

        private void centralizarTela()
        {
        }
    }
}
