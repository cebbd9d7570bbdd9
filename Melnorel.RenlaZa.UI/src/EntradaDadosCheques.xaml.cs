/*
 * Hosts the cheque entry control in a modal window and connects it to data lookups and to its
 * caller. The constructor stores the payment type, the expected cheques and the total. It also
 * wires the bank search field, the client search, the details button and OK/Cancel, and sets the
 * title from the payment condition. The stored values reach the control only when the window
 * loads. The client search switches between a client list loaded once and a partner list loaded
 * each time it is chosen. On OK the caller reads the cheque list back from ChequesEsperados; on
 * Cancel it is null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for EntradaDadosCheques.xaml
    /// </summary>
    public partial class EntradaDadosCheques : BaseWindow
    {
        #region Propriedades

        /// <summary>
        /// Obtém/define o tipo do pagamento do cheque.
        /// </summary>
        public TiposPagamentoCheque TipoPagamentoCheque { get; set; }

        /// <summary>
        /// Obtém/define o valor total dos cheques.
        /// </summary>
        public double ValorTotalCheques { get; set; }

        /// <summary>
        /// Obtém ou define os dados do cheque.
        /// </summary>
        public List<Cheque> ChequesEsperados { get; set; }

        #endregion Propriedades

        #region Construtores

        /// <summary>
        /// Inicializa uma nova instância de tela da classe EntradaDadosCheques.
        /// </summary>
        /// <param name="TipoPagamentoCheque">Tipo do pagamento do cheque.</param>
        /// <param name="ChequesEsperados">Cheques esperados.</param>
        /// <param name="ValorTotalCheques">Valor total dos cheques recebidos.</param>
        /// <param name="condicaoPgto">Dados da Condição de Pagamento</param>
        public EntradaDadosCheques(TiposPagamentoCheque TipoPagamentoCheque,
            List<Cheque> ChequesEsperados,
            double ValorTotalCheques, CondicaoPagamento condicaoPgto)
        {
            InitializeComponent();

            //Habilitar CampoPesquisa
            telaEntradaDadosCheque.CampoPesquisaBanco.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaBanco_eventoObjetoSelecionado);
            // Opening the bank search runs CampoPesquisaBanco_eventoPesquisaAcionada, which fills
            // ObjetoSelecionado on the event args when the user picks a bank.
            telaEntradaDadosCheque.CampoPesquisaBanco.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaBanco_eventoPesquisaAcionada);
            // A code typed straight into the field is resolved with Banco.RecuperarPorId; the code
            // and description property names below must match Banco members, the same "Id" and
            // "NomeBanco" that the search grid columns bind to.
            telaEntradaDadosCheque.CampoPesquisaBanco.MetodoPesquisa = new CampoPesquisa.DelegateMetodoPesquisa(Business.Banco.RecuperarPorId);
            telaEntradaDadosCheque.CampoPesquisaBanco.NomePropriedadeCodigo = "Id";
            telaEntradaDadosCheque.CampoPesquisaBanco.NomePropriedadeDescricao = "NomeBanco";
            telaEntradaDadosCheque.CampoPesquisaBanco.MensagemObjetoNaoEncontrado = "Banco não encontrado";

            // The control raises this when a client search is requested; the handler writes the
            // chosen record's number straight into the control's MaskedTextBoxCPFCNPJ.
            telaEntradaDadosCheque.eventoPesquisaClienteAcionada += new TelaEntradaDadosCheques.EventoPesquisaAcionada(telaEntradaDadosCheque_eventoPesquisaClienteAcionada);

            // A null condition is allowed and gives the generic cheque breakdown title.
            if (condicaoPgto != null)
                this.headerTitulo.Header = "Condição de Pagamento - " + condicaoPgto.Descricao;
            else
            {
                this.headerTitulo.Header = "Desdobramento dos Cheques Recebidos";
            }

            telaEntradaDadosCheque.CancelarClick += new TelaEntradaDadosCheques.delegateCancelarClick(telaEntradaDadosCheque_CancelarClick);
            telaEntradaDadosCheque.OKClick += new TelaEntradaDadosCheques.delegateOKClick(telaEntradaDadosCheque_OKClick);
            telaEntradaDadosCheque.EventoBotaoDetalhesConsultaClick += new TelaEntradaDadosCheques.DelegateEventoBotaoDetalhesConsultaClick(telaEntradaDadosCheque_EventoBotaoDetalhesConsultaClick);

            // These three values are only stored here; Window_Loaded passes them to
            // ConfigurarTela, so a caller that changes the properties before showing the window
            // changes what the control is configured with.
            this.TipoPagamentoCheque = TipoPagamentoCheque;

            this.ChequesEsperados = ChequesEsperados;

            this.ValorTotalCheques = ValorTotalCheques;

            this.telaEntradaDadosCheque.ManterZeroEsquerda = true;
        }

        /// <summary>
        /// Runs a loop over a grid dialog that lets the user switch between clients and partners.
        /// Clients are fetched once up front, and the last term typed comes back through the out
        /// parameter; partners are fetched again each time mode 1 is picked. The loop ends when a
        /// record is chosen, when the grid returns no content, or when a negative or unknown mode
        /// comes back.
        /// </summary>
        void telaEntradaDadosCheque_eventoPesquisaClienteAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            int modoPesquisa = 0; // 0-Clientes e 1-Conveniados
            bool continuarBuscaClientePessoa = true;
            List<string> opcoesExibicaoTipoPessoa = new List<string>() { "Clientes", "Conveniados" };

            //Clientes
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando clientes");
            bool erro;
            string termoPesquisaUltimoTermoDigitado;
            List<Cliente> clientes = Business.Cliente.RecuperarTodos(CacheDados.IDsParametrosClientePesquisa, true, out erro, out termoPesquisaUltimoTermoDigitado);
            // The status is hidden before the error check so a failed query does not leave it on
            // screen; on error the method returns without showing anything further here.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            if (erro)
                return;

            while (continuarBuscaClientePessoa)
            {
                string declinaPessoaPesquisada = "Clientes"; //Clientes-Conveniados
                System.Collections.IList listaPessoa;

                if (modoPesquisa == 0)
                {
                    // An empty client list ends the whole search, so in that case the user never
                    // gets to switch to partners.
                    if (! clientes.IsNullOrEmpty())
                    {
                        declinaPessoaPesquisada = "Clientes";
                        listaPessoa = clientes;
                    }
                    else
                    {
                        //Cliente não encontrado
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
                        return;
                    }
                }
                //Pesquisar Conveniados
                else if (modoPesquisa == 1)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando conveniados");
                    // This list is queried again on every switch to mode 1, unlike the client
                    // list, which is reused from the first query.
                    List<Conveniado> conveniados = Business.Conveniado.RecuperarTodos(null, CacheDados.IDsParametrosClientePesquisa);
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    if (!conveniados.IsNullOrEmpty())
                    {
                        declinaPessoaPesquisada = "Conveniados";
                        listaPessoa = conveniados;
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Conveniado não encontrado");
                        return;
                    }
                }
                else
                    return;

                // The same three columns are used for clients and partners, bound by the property
                // names Codigo, Nome and NumeroCPFCNPJ.
                List<ColunaGridSelecao> colunasCliente = new List<ColunaGridSelecao>();
                colunasCliente.Clear();
                colunasCliente.Add(new ColunaGridSelecao("Codigo", "Código", 50, TiposCampoPesquisa.Inteiro, 0));
                colunasCliente.Add(new ColunaGridSelecao("Nome", "Nome", 250, TiposCampoPesquisa.Texto, 0));
                colunasCliente.Add(new ColunaGridSelecao("NumeroCPFCNPJ", "CPF/CNPJ", 140, TiposCampoPesquisa.Texto, 0));

                // This is empty when no term was typed. Otherwise, with the term "ana" in partner
                // mode, it reads "Conveniados encontrados (pesquisa pelo termo 'ana')". The term
                // always comes from the client query, even in partner mode.
                string msgPesquisaCliente = (termoPesquisaUltimoTermoDigitado.IsNullOrTrimEmpty()) ? string.Empty
                    : declinaPessoaPesquisada + " encontrados" + " (pesquisa pelo termo '" + termoPesquisaUltimoTermoDigitado + "')";

                // The options list lets the user switch lists from the grid; the boolean after it
                // is true only in client mode.
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa(declinaPessoaPesquisada, colunasCliente, listaPessoa, msgPesquisaCliente, 1, false, opcoesExibicaoTipoPessoa, (modoPesquisa == 0), "dataGridRowStyleClientes");

                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    // Any selected item that is not a Cliente is cast to Conveniado, and either
                    // one is loaded again by Id before its NumeroCPFCNPJ is copied into the
                    // control's text box.
                    if (retorno.Conteudo is Cliente)
                    {
                        Cliente cliente = Business.Cliente.RecuperarPorId(((Cliente)retorno.Conteudo).Id);
                        telaEntradaDadosCheque.MaskedTextBoxCPFCNPJ.Text = cliente.NumeroCPFCNPJ;
                    }
                    else
                    {
                        Conveniado conveniado = Business.Conveniado.RecuperarPorId(((Conveniado)retorno.Conteudo).Id);
                        telaEntradaDadosCheque.MaskedTextBoxCPFCNPJ.Text = conveniado.NumeroCPFCNPJ;
                    }
                    continuarBuscaClientePessoa = false;
                }
                else
                {
                    // A non-OK result with content carries the next mode as text. "1" loops into
                    // partners, "0" goes back to the cached clients and "-1" stops the loop. Any
                    // other non-negative number reaches the final else above and returns.
                    if (retorno.Conteudo == null)
                        continuarBuscaClientePessoa = false;
                    else
                    {
                        modoPesquisa = retorno.Conteudo.ToString().ToInt32();
                        continuarBuscaClientePessoa = (modoPesquisa > -1);
                    }
                        
                }
            }
        }

        #endregion Construtores

        #region Métodos de Eventos

        /// <summary>
        /// Método de evento do botão de Detalhes
        /// </summary>
        /// <param name="detalhesConsulta"></param>
        private void telaEntradaDadosCheque_EventoBotaoDetalhesConsultaClick(RetornoConsultaCheque detalhesConsulta, Pessoa responsavelCheque, string cpf_cnpj_responsavel)
        {
            // Opens the details modally, owned by the active window so it stays on top of it;
            // ShowDialog blocks until the user closes it, and nothing is read back.
            DetalhesConsultaCheque tela = new DetalhesConsultaCheque(detalhesConsulta, responsavelCheque, cpf_cnpj_responsavel);
            tela.Owner = UIFunctions.ObterJanelaAtiva();
            tela.ShowDialog();
        }

        /// <summary>
        /// Método de evento que inicia a tela de pesquisa dos campos que utilizam pesquisa.
        /// </summary>
        /// <param name="pesquisaEventArgs">Dados da pesquisa.</param>
        void CampoPesquisaBanco_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            //Consulto lista de opções
            List<Banco> bancos = Business.Banco.RecuperarLista(true);

            //Se não tem banco não pode continuar.
            if (bancos.IsNullOrEmpty())
            {
                // With no banks the grid is never shown and ObjetoSelecionado stays unset, so the
                // field gets no selection.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem bancos cadastrados");
                return;
            }

            //Defino as colunas do objeto de pesquisa.
            List<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();
            colunas.Clear();
            colunas.Add(new ColunaResultadoPesquisa("Id", "Código", 45, TiposCampoPesquisa.Inteiro, null, true, true, HorizontalAlignment.Right));
            colunas.Add(new ColunaResultadoPesquisa("NomeBanco", "Nome", 500, TiposCampoPesquisa.Texto, null, true, true, HorizontalAlignment.Left));

            //Inicializo o objeto de pesquisa.
            Pesquisa pesquisa = new Pesquisa("Bancos", colunas, bancos, null, 1);
            // The search starts with an empty term; ObjetoSelecionado is set only when Executar
            // returns true, so a cancelled search leaves the args unchanged.
            if (pesquisa.Executar(string.Empty))
                pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
        }

        /// <summary>
        /// Método de evento que recebe o objeto selecionado na tela de pesquisa.
        /// </summary>
        /// <param name="objetoSelecionado">Objeto selecionado.</param>
        void CampoPesquisaBanco_eventoObjetoSelecionado(object objetoSelecionado)
        {

        }

        /// <summary>
        /// Método executado ao clicar no botção Ok.
        /// </summary>
        private void telaEntradaDadosCheque_OKClick()
        {
            // The list is copied from the control before closing so the caller can read it from
            // ChequesEsperados after ShowDialog returns true.
            this.ChequesEsperados = telaEntradaDadosCheque.ChequesEsperados;
            // DialogResult can only be assigned on a window opened with ShowDialog; otherwise WPF
            // throws InvalidOperationException.
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Método executado ao clicar no botção cancel.
        /// </summary>
        private void telaEntradaDadosCheque_CancelarClick()
        {
            // The list is set to null on cancel so the caller cannot mistake the list passed in,
            // or a partly edited one, for confirmed cheques.
            this.ChequesEsperados = null;
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Método executado ao carregar a tela.
        /// </summary>
        /// <param name="sender">Objeto que chamou o método.</param>
        /// <param name="e">Dados do evento.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Configuration waits for Loaded, after the constructor and any property changes made
            // before ShowDialog, so the control receives the final values.
            telaEntradaDadosCheque.ConfigurarTela(this.TipoPagamentoCheque, this.ChequesEsperados, this.ValorTotalCheques);
        }

        #endregion Métodos de Eventos

    }
}
