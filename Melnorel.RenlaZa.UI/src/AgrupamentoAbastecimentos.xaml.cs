/*
 * Lets the operator pick pending dispensings, from one nozzle chosen in a search field or from all
 * nozzles, and merge them into one new pending dispensing. The constructor wires the search field
 * and buttons; choosing a nozzle or clicking the all-records button runs
 * SelecionarAbastecimentosPendentes. That method loads pending records and opens a selection list.
 * It checks that at least two were picked and that they agree on nozzle, fuel, customer, attendant
 * and unit price. After the operator confirms, it inserts the new record and deletes the originals
 * through one command list. Any picked records that are not merged are released with
 * Venda.DesfazerReservaAbastecimentoParaVenda. bicoSelecionado is the state passed from the
 * selection event to the filtered search.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Combustivel = Melnorel.RenlaZa.Data.Combustivel;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;
using Produto = Melnorel.RenlaZa.Data.Produto;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Janela para agrupamento de abastecimentos pendentes com base no bico informado.
    /// </summary>
    public partial class AgrupamentoAbastecimentos : BaseWindow
    {
        /// <summary>
        /// Construtor da janela de agrupamento de abastecimentos pendentes.
        /// </summary>
        public AgrupamentoAbastecimentos()
            : base()
        {
            // Stays null until the search field reports a selection; the filtered branch of
            // SelecionarAbastecimentosPendentes reads its Id, so it runs only after one.
            bicoSelecionado = null;   

            InitializeComponent();

            telaAgrupamentoAbastecimentoPendente.ButtonCancelar.Click += ButtonCancelar_Click;
            telaAgrupamentoAbastecimentoPendente.TodosAbastecimentosClick += telaAgrupamentoAbastecimentoPendente_TodosAbastecimentosClick;
            telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.eventoPesquisaAcionada += CampoPesquisaBico_eventoPesquisaAcionada;
            telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.eventoObjetoSelecionado += CampoPesquisaBico_eventoObjetoSelecionado;
            // The field finds nozzles by typed code and reads Id and DescricaoCombustivel by
            // property name strings, so renaming those properties on Data.Bico breaks the lookup
            // display.
            telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.MetodoPesquisa = Business.Bico.RecuperarPorId;
            telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.NomePropriedadeCodigo = "Id";
            telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.NomePropriedadeDescricao = "DescricaoCombustivel";
            telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.MensagemObjetoNaoEncontrado = "Bico não encontrado.";
        }
        /// <summary>
        /// Bico que foi pesquisado pelo usuario para filtrar os abastecimentos
        /// </summary>
        private Data.Bico bicoSelecionado;

        /// <summary>
        /// Evento do click do botão de cancelar.
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private void ButtonCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = false;
        }

        /// <summary>
        /// Evento do click do botão de pesquisar todos os abastecimentos Pendentes.
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private void telaAgrupamentoAbastecimentoPendente_TodosAbastecimentosClick(object sender, RoutedEventArgs e)
        {
            // Lists pending dispensings of every nozzle; bicoSelecionado is ignored here.
            SelecionarAbastecimentosPendentes(false);
        }

        /// <summary>
        /// Evento da selçeção do bico no campo de pesquisa.
        /// </summary>
        /// <param name="objetoSelecionado">Bico selecionado</param>
        private void CampoPesquisaBico_eventoObjetoSelecionado(object objetoSelecionado)
        {
            // A null selection is ignored and the previous bicoSelecionado is kept.
            if (objetoSelecionado == null) return;

            bicoSelecionado = (Data.Bico)objetoSelecionado;

            SelecionarAbastecimentosPendentes(true);            
        }

        /// <summary>
        /// Seleciona os abastecimentos pendentes através da tela de seleção de abastecimentos Pendentes
        /// </summary>
        private void SelecionarAbastecimentosPendentes(bool filtrarBicoSelecionado)
        {
            // Clears the shared session first so entities loaded on an earlier pass are not reused
            // for this one.
            Sistema.Sessao.Clear();

            // Recupera os bicos disponíveis nesse ponto de venda
            if (CacheDados.ListaBicosDisponiveisParaVendaNestePDV == null)
                Business.Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();

            List<AbastecimentoPendente> listaAbastecimentosPendentes = null;
            List<AbastecimentoPendente> listaAbastecimentosPendentesSelecionados = null;
            ListagemAbastecimento listagem = new ListagemAbastecimento();
            
            if (filtrarBicoSelecionado)
            {
                listaAbastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentes(true, bicoSelecionado.Id, 0, false, false);
                                
                // Returning here happens before the selection list opens, so there is nothing to
                // release.
                if (listaAbastecimentosPendentes.Count == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes desse bico.", TiposMensagem.Informacao);
                    telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
                    return;
                }
                // The items returned are the ones the operator picked; every exit below that does
                // not merge them releases them with DesfazerReservaAbastecimentoParaVenda.
                listaAbastecimentosPendentesSelecionados = listagem.Selecionar(listaAbastecimentosPendentes, bicoSelecionado.Id, 0,null,null,TiposSelecaoAbastecimento.Exclusao);            
            }
            else
            {
                listaAbastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentes(true);

                if (listaAbastecimentosPendentes.Count == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes.", TiposMensagem.Informacao);
                    telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
                    return;
                }
                listaAbastecimentosPendentesSelecionados = listagem.Selecionar(listaAbastecimentosPendentes, 0, 0, null, null, TiposSelecaoAbastecimento.Exclusao);
            }


            // Caso não selecione nenhum abastecimento, volta para tela de agrupamento de abastecimentos
            if (listaAbastecimentosPendentesSelecionados.Count <= 0)
            {                
                // Nothing was picked: the nozzle filter and the field are reset so the next search
                // starts clean, and there is nothing to release.
                bicoSelecionado = null;
                telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.ObjetoSelecionado = null;
                return;
            }

            // Recupera os valores distintos de bico, combustível, cliente, funcionário e preço unitário dos abastecimentos selecionados
            List<Combustivel> listaCombustiveis = listaAbastecimentosPendentesSelecionados.Select(a => a.Combustivel).Distinct().ToList();
            // Distinct uses each type's own equality. These lists serve both to check that the
            // values agree and to supply the single common value for the new record.
            List<Produto> listaProdutos = listaAbastecimentosPendentesSelecionados.Select(a => a.Produto).Distinct().ToList();
            // Prices are compared as exact doubles, so any difference at all counts as two prices.
            List<double> listaPrecoUnitario = listaAbastecimentosPendentesSelecionados.Select(a => a.PrecoUnitario).Distinct().ToList();
            List<Pessoa> listaPessoas = listaAbastecimentosPendentesSelecionados.Select(a => a.ClienteConveniado).Distinct().ToList();
            List<Funcionario> listaFuncionarios = listaAbastecimentosPendentesSelecionados.Select(a => a.Funcionario).Distinct().ToList();
            List<Data.Bico> listaBicos = listaAbastecimentosPendentesSelecionados.Select(a => a.Bico).Distinct().ToList();
            
            // Any list with more than one distinct value rejects the whole selection. Example: two
            // records from the same nozzle priced 5.79 and 5.89 give listaPrecoUnitario.Count 2,
            // so the message shows and both are released.
            if (listaCombustiveis?.Count > 1 || listaPrecoUnitario?.Count > 1 || listaPessoas?.Count > 1 || listaBicos?.Count > 1 || listaFuncionarios?.Count > 1)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os abastecimentos selecionados devem ser do mesmo bico, combustível, cliente, funcionário, e com o mesmo preço unitário.", TiposMensagem.Informacao);
                telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
                Business.Venda.DesfazerReservaAbastecimentoParaVenda(listaAbastecimentosPendentesSelecionados);
                return;
            }

            // Caso tenha selecionado apenas 1 abastecimento, volta para tela de agrupamento de abastecimentos
            else if (listaAbastecimentosPendentesSelecionados.Count <= 1)
            {
                // Reached only when all values agree; a single record has nothing to merge with,
                // so it is released.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É necessário selecionar dois ou mais abastecimentos pendentes", TiposMensagem.Informacao);
                telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
                Business.Venda.DesfazerReservaAbastecimentoParaVenda(listaAbastecimentosPendentesSelecionados);
                return;
            }

            // The {1:c} format uses the current culture's currency. Example: 50.00 and 30.25 show
            // as a total of 80.25.
            string mensagem = string.Format("ATENÇÃO! Foram selecionados {0} abastecimentos totalizando {1:c}\n\n" +
                                            "Confirma o agrupamento?", listaAbastecimentosPendentesSelecionados.Count, System.Math.Round(listaAbastecimentosPendentesSelecionados.Sum(a => a.ValorTotal), 2));

            // Answering No skips the merge and falls through to the release block at the end.
            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Alerta))
            {
                AbastecimentoPendente abastecimento = new AbastecimentoPendente();

                // Seta o funcionário (caso não tenha, define null para evitar erro no insert)
                Funcionario funcionario = listaFuncionarios.FirstOrDefault();
                // The value comes from the first distinct attendant, which after the check above
                // is the only one.
                if (funcionario != null && funcionario.Id > 0)
                    abastecimento.Funcionario = funcionario;
                else
                    abastecimento.Funcionario = null;

                // Seta o Cliente Conveniado
                Pessoa cliente = listaPessoas.FirstOrDefault();
                if (cliente != null && cliente.Id > 0)
                    abastecimento.ClienteConveniado = cliente;
                else
                    abastecimento.ClienteConveniado = null;

                // The new Id is taken here because it is needed both for the insert and for the
                // last reading record updated after the transaction.
                abastecimento.Id = DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 1);
                // Index 0 always exists, since at least two records were picked and each distinct
                // list has exactly one value.
                abastecimento.Bico = listaBicos[0];
                abastecimento.Combustivel = listaCombustiveis[0];
                abastecimento.Produto = listaProdutos[0];
                abastecimento.DataHora = System.DateTime.Now;
                abastecimento.DataHoraAutomacao = System.DateTime.Now;
                // NumeroPDV 0 and status Pendente keep the merged record waiting for sale like the
                // originals were.
                abastecimento.NumeroPDV = 0;
                abastecimento.Situacao = SituacoesAbastecimentoPendente.Pendente;
                // The merged total is the rounded sum of the originals, and the quantity below is
                // derived from this total and the unit price.
                abastecimento.ValorTotal = System.Math.Round(listaAbastecimentosPendentesSelecionados.Sum(a => a.ValorTotal), 2);
                abastecimento.PrecoUnitario = listaPrecoUnitario[0];
                abastecimento.NaoAtualizarUltimoEncerrante = true;

                //Calcula a quantidade com base específica caso seja agrupado a quantidade.
                abastecimento.Quantidade = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(abastecimento.ValorTotal, abastecimento.PrecoUnitario);

                //Prepara o abastecimento novo
                Abastecimento.PrepararAbastecimentoPendenteParaBaixa(abastecimento);

                // The insert is added first and the deletes after it, and all of them are run
                // together by ExecutarComandosTransacionados.
                List<ComandoBD> listaComandos = new List<ComandoBD>();
                listaComandos.Add(new ComandoBD()
                {
                    Objeto = abastecimento,
                    TipoComando = TipoComandoBD.Inserir
                });

                //Prepara para excluir os abastecimentos antigos
                foreach (AbastecimentoPendente item in listaAbastecimentosPendentesSelecionados)
                {
                    // References with Id 0 are cleared before the delete, the same rule applied to
                    // the new record's attendant and customer.
                    if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id == 0)
                        item.AbastecimentoAutomacao = null;

                    if (item.Funcionario != null && item.Funcionario.Id == 0)
                        item.Funcionario = null;

                    if (item.ClienteConveniado != null && item.ClienteConveniado.Id == 0)
                        item.ClienteConveniado = null;

                    // Seta o abastecimento pendente como tendo sido processado
                    Abastecimento.PrepararAbastecimentoPendenteParaBaixa(item);

                    // Each original is prepared with PrepararAbastecimentoPendenteParaBaixa before
                    // its delete command, like the new record.
                    listaComandos.Add(new ComandoBD()
                    {
                        Objeto = item,
                        TipoComando = TipoComandoBD.Excluir
                    });
                }

                // Executa os comandos dentro de uma transação
                DAO.ExecutarComandosTransacionados(listaComandos);

                #region IMPEDIR REPROCESSAMENTO INDEVIDO DE ABASTECIMENTOS AUTOMAÇÃO (RE)RECEBIDOS DURANTE A PESQUISA/AGRUPAMENTO

                // This runs after the transaction, outside it; if the nozzle has no last reading
                // record, nothing is saved.
                UltimoEncerranteBico ultimoEncerrante = Business.Bico.RecuperarUltimoEncerranteBico(abastecimento.Bico.Id);
                if (ultimoEncerrante != null)
                {
                    ultimoEncerrante.IdUltimoAbastecimentoRecebidoAutomacao = abastecimento.Id;
                    DAO.Salvar(ultimoEncerrante);
                }

                #endregion

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O agrupamento dos abastecimentos foi concluído com sucesso");
                // Setting the list to null stops the release block below from acting on records
                // that were just deleted.
                listaAbastecimentosPendentesSelecionados = null;
                telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.LimparSelecao();
                telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.SetFocus();                
            }

            // Reached with a non-empty list only when the operator declined the merge, so the
            // picked records are released.
            if (listaAbastecimentosPendentesSelecionados != null && listaAbastecimentosPendentesSelecionados.Count > 0)
            {
                Business.Venda.DesfazerReservaAbastecimentoParaVenda(listaAbastecimentosPendentesSelecionados);
            }
        }

        /// <summary>
        /// Evento que dispara a pesquisa do método de recuperar bicos no campo de pesquisa.
        /// </summary>
        /// <param name="pesquisaEventArgs">Argumentos ao disparar o evento</param>
        private void CampoPesquisaBico_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando bicos");

                // Only nozzles whose BicoFora flag is false are offered in the search.
                List<Data.Bico> listaBicos = Business.Bico.RecuperarTodos(true).Where(b => b.BicoFora == false).ToList();

                List<ColunaResultadoPesquisa> colunasResultado = new List<ColunaResultadoPesquisa>();
            colunasResultado.Clear();
            colunasResultado.Add(new ColunaResultadoPesquisa("BicoFormatado", "Bico", 50, TiposCampoPesquisa.TextoSimples));
            colunasResultado.Add(new ColunaResultadoPesquisa("DescricaoCombustivel", "Combustível", 250, TiposCampoPesquisa.TextoSimples));

            // Pesquisar os dados
            Pesquisa pesquisa = new Pesquisa("Bicos", colunasResultado, listaBicos);

            // When the search window returns true, the picked nozzle is handed back to the search
            // field through pesquisaEventArgs.
            if (pesquisa.Executar(string.Empty))
            {
                pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
            }
        }

        /// <summary>
        /// Evento de carregamento da janela.
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            telaAgrupamentoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
        }

        /// <summary>
        /// Evento da tecla <ESC> precionada
        /// </summary>
        /// <param name="sender">O objeto que despachou o evento</param>
        /// <param name="e">Os eventos do objeto</param>
        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Pressionou a tecla <ESC>
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Esc without modifier keys takes the same path as the Cancel button; passing null
                // is possible because that handler does not read its arguments.
                ButtonCancelar_Click(sender, null);
            }
        }
    }
}
