using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Reports;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;
using Melnorel.RenlaZa.SAT;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe com regras de negócio envolvendo caixa.
    /// </summary>
    public partial class Caixa
    {
        #region Métodos estáticos

        #region Recuperar Movimentos Caixa

        /// <summary>
        /// Recupera a lista de movimentos do caixa, na forma de classes folha.
        /// </summary>
        /// <param name="caixa">Caixa a partir do qual recuperar os movimentos.</param>
        /// <param name="dadosCompletos">Indica se os dados devem ser recuperados por completo para todos os movimentos, caso tenha sido informado false, apenas oa dados principais dos movimentos serão recuperados otimizando assim a performance do processo.</param>
        /// <returns>Lista de movimentos do caixa.</returns>
        public static List<MovimentoCaixa> RecuperarMovimentosCaixa(Data.Caixa caixa, bool dadosCompletos, Int32 idFuncionario)
        {

            ICriteria criteria;

            // With full data, every MovimentoCaixa of the till is loaded with its object tree to
            // depth 5. Otherwise only the main data of four subtypes is read, in separate queries.
            if (dadosCompletos)
            {
                criteria = Sistema.Sessao.CreateCriteria(typeof(MovimentoCaixa)).Add(Restrictions.Eq("Caixa", caixa));

                // An idFuncionario of zero or less means no employee filter, and every employee's
                // movements are returned.
                if (idFuncionario > 0)
                {
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
                }

                return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sistema.Sessao, criteria, 5);
            }
            else
            {
                List<MovimentoCaixa> movimentos = new List<MovimentoCaixa>();

                // Only Suprimento, Sangria, Despesa and Receita are returned in this branch. Any
                // other MovimentoCaixa subtype is left out. The result is grouped by type in that
                // order, not by time.
                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Suprimento)).Add(Restrictions.Eq("Caixa.Id", caixa.Id));

                if (idFuncionario > 0)
                {
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
                }

                List<Suprimento> suprimentos = criteria.List<Suprimento>().ToList();
                movimentos.AddRange(suprimentos);

                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Sangria)).Add(Restrictions.Eq("Caixa.Id", caixa.Id));
                if (idFuncionario > 0)
                {
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
                }
                List<Sangria> sangrias = criteria.List<Sangria>().ToList();
                movimentos.AddRange(sangrias);

                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Despesa)).Add(Restrictions.Eq("Caixa.Id", caixa.Id));
                if (idFuncionario > 0)
                {
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
                }
                List<Despesa> despesas = criteria.List<Despesa>().ToList();
                movimentos.AddRange(despesas);

                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Receita)).Add(Restrictions.Eq("Caixa.Id", caixa.Id));
                if (idFuncionario > 0)
                {
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
                }
                List<Receita> receitas = criteria.List<Receita>().ToList();
                movimentos.AddRange(receitas);

                return movimentos;
            }
        }

        /// <summary>
        /// Recupera a lista de movimentos de caixa do turno de PDVs consolidados.
        /// </summary>
        /// <param name="dataMovimento">Data do turno dos caixas.</param>
        /// <param name="turno">Número do turno.</param>
        /// <returns>Lista de movimentos de caixa dos caixas consolidados pelo turno.</returns>
        private static List<MovimentoCaixa> RecuperarMovimentosCaixaTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            // Passing 0 disables the employee filter.
            return RecuperarMovimentosCaixaTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }

        /// <summary>
        /// Recupera a lista de movimentos de caixa do turno de PDVs consolidados.
        /// </summary>
        /// <param name="dataMovimento">Data do turno dos caixas.</param>
        /// <param name="turno">Número do turno.</param>
        /// <param name="idFuncionario">Id do funcionário</param>
        /// <returns>Lista de movimentos de caixa dos caixas consolidados pelo turno.</returns>
        private static List<MovimentoCaixa> RecuperarMovimentosCaixaTurnoPDVsConsolidados(DateTime dataMovimento, short turno, Int32 idFuncionario)
        {
            // A consolidated shift is selected by movement date, shift number and the PDV's
            // coverage matching Sistema.NumeroCobertura. All tills meeting those three conditions
            // are merged.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(MovimentoCaixa)).
                CreateAlias("Caixa", "Caixa").Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento)).
                Add(Restrictions.Eq("Caixa.Turno", turno)).
                CreateAlias("Caixa.PDV", "PDV").Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            if (idFuncionario > 0)
            {
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
            }

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Recupera a lista de quitações de duplicatas e convênios de caixa do turno de PDVs consolidados.
        /// </summary>
        /// <param name="dataMovimento">Data do turno dos caixas.</param>
        /// <param name="turno">Número do turno.</param>
        /// <returns>Lista de quitações de duplicatas e convênios de caixa dos caixas consolidados pelo turno.</returns>
        private static List<Data.Quitacao> RecuperarQuitacoesTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            return RecuperarQuitacoesTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }

        /// <summary>
        /// Recupera a lista de quitações de duplicatas e convênios de caixa do turno de PDVs consolidados.
        /// </summary>
        /// <param name="dataMovimento">Data do turno dos caixas.</param>
        /// <param name="turno">Número do turno.</param>
        /// <param name="idFuncionario">Id do funcionário</param>
        /// <returns>Lista de quitações de duplicatas e convênios de caixa dos caixas consolidados pelo turno.</returns>
        private static List<Data.Quitacao> RecuperarQuitacoesTurnoPDVsConsolidados(DateTime dataMovimento, short turno, Int32 idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Quitacao)).
                CreateAlias("Caixa", "Caixa").Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento)).
                Add(Restrictions.Eq("Caixa.Turno", turno)).
                CreateAlias("Caixa.PDV", "PDV").Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            if (idFuncionario > 0)
            {
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
            }

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Quitacao>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Recupera a lista de quitações de duplicatas e convênios de um caixa.
        /// </summary>
        /// <param name="caixa">Caixa a partir do qual recuperar as quitações.</param>
        /// <returns>Lista de quitações de duplicatas e convênios do caixa informado.</returns>
        internal static List<Data.Quitacao> RecuperarQuitacoesCaixa(Data.Caixa caixa)
        {
            return RecuperarQuitacoesCaixa(caixa, 0);
        }

        /// <summary>
        /// Recupera a lista de quitações de duplicatas e convênios de um caixa.
        /// </summary>
        /// <param name="caixa">Caixa a partir do qual recuperar as quitações.</param>
        /// <param name="idFuncionario">Id do funcionário</param>
        /// <returns>Lista de quitações de duplicatas e convênios do caixa informado.</returns>
        internal static List<Data.Quitacao> RecuperarQuitacoesCaixa(Data.Caixa caixa, Int32 idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Quitacao)).Add(Restrictions.Eq("Caixa", caixa));

            if (idFuncionario > 0)
            {
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
            }

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Quitacao>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Recupera a lista de trocas de formas de pagamento do turno de PDVs consolidados.
        /// </summary>
        /// <param name="dataMovimento">Data do turno dos caixas.</param>
        /// <param name="turno">Número do turno.</param>
        /// <returns>Lista de trocas de formas de pagamento dos caixas consolidados pelo turno.</returns>
        private static List<TrocaFormasPagamento> RecuperarTrocaFormasPagamentosTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            // Unlike movements and settlements, swaps of payment method are never filtered by
            // employee.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(TrocaFormasPagamento)).
                CreateAlias("Caixa", "Caixa").Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento)).
                Add(Restrictions.Eq("Caixa.Turno", turno)).
                CreateAlias("Caixa.PDV", "PDV").Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Recupera a lista de trocas de formas de pagamento de um caixa.
        /// </summary>
        /// <param name="caixa">Caixa a partir do qual recuperar as trocas.</param>
        /// <returns>Lista de trocas de formas de pagamento do caixa informado.</returns>
        internal static List<TrocaFormasPagamento> RecuperarTrocaFormasPagamentosCaixa(Data.Caixa caixa)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(TrocaFormasPagamento)).
                Add(Restrictions.Eq("Caixa", caixa));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sistema.Sessao, criteria, 5);
        }


        #endregion
        /// <summary>
        /// Obtém a descrição do produto de nível 2 para impressão em cupom fiscal.
        /// </summary>
        /// <param name="produtosNivel2">Lista de produtos de nível 2.</param>
        /// <param name="id">Id do produto de nível 2.</param>
        /// <returns>Descrição obtida.</returns>
        private static string obterDescricaoProdutoNivel2(List<ProdutoNivel2> produtosNivel2, int id)
        {
            string descricao = null;
            // A null or empty list, an unknown id or a blank description all fall back to the
            // placeholder text, so the receipt never prints an empty description.
            if (!Util.IsNullOrEmpty(produtosNivel2))
            {
                descricao = (from s in produtosNivel2 where s.Id == id select s.Descricao).FirstOrDefault();
            }

            if (Util.IsNullOrTrimEmpty(descricao))
            {
                descricao = "PROD. DESCONHECIDO";
            }

            return descricao;
        }

        private static double obterValorTotalVendaProdutos(Dictionary<int, double> totaisVendaProdutosPorProdutoNivel1)
        {
            if (Util.IsNullOrEmpty(totaisVendaProdutosPorProdutoNivel1))
            {
                return 0;
            }
            // The sum of doubles is rounded to 2 places to remove binary error. For example, 0.1 +
            // 0.2 gives 0.30000000000000004, which becomes 0.3. A null or empty dictionary yields
            // 0.
            return Math.Round(totaisVendaProdutosPorProdutoNivel1.Values.Sum(), 2);
        }


        /// <summary>
        /// Obtém a descrição do produto de nível 1 para impressão em cupom fiscal.
        /// </summary>
        /// <param name="produtosNivel1">Lista de produtos de nível 1.</param>
        /// <param name="id">Id do produto de nível 1.</param>
        /// <returns>Descrição obtida.</returns>
        private static string obterDescricaoProdutoNivel1(List<ProdutoNivel1> produtosNivel1, int id)
        {
            string descricao = null;
            if (!Util.IsNullOrEmpty(produtosNivel1))
            {
                descricao = (from s in produtosNivel1 where s.Id == id select s.Descricao).FirstOrDefault();
            }

            // A whitespace-only description counts as missing.
            if (Util.IsNullOrTrimEmpty(descricao))
            {
                descricao = "PROD. DESCONHECIDO";
            }

            return descricao;
        }

        /// <summary>
        /// Obtém a descrição do serviço de nível 1 para impressão em cupom fiscal.
        /// </summary>
        /// <param name="servicosNivel1">Lista de serviços de nível 1.</param>
        /// <param name="id">Id do serviço de nível 1.</param>
        /// <returns>Descrição obtida.</returns>
        private static string obterDescricaoServicoNivel1(List<ServicoNivel1> servicosNivel1, int id)
        {
            string descricao = null;
            if (!Util.IsNullOrEmpty(servicosNivel1))
            {
                descricao = (from s in servicosNivel1 where s.Id == id select s.Descricao).FirstOrDefault();
            }

            if (Util.IsNullOrTrimEmpty(descricao))
            {
                // Services use their own placeholder, which distinguishes them from unknown
                // products.
                descricao = "SERV. DESCONHECIDO";
            }

            return descricao;
        }

        private static double obterValorTotalVendaServicos(Dictionary<int, double> totaisVendaServicosPorServicoNivel1)
        {
            if (Util.IsNullOrEmpty(totaisVendaServicosPorServicoNivel1))
            {
                return 0;
            }
            // The same rounding applies to services. A null or empty dictionary yields 0.
            return Math.Round(totaisVendaServicosPorServicoNivel1.Values.Sum(), 2);
        }

        #endregion

        #region Coleta de Sangria

        /// <summary>
        /// Realiza uma nova coleta de sangria ou reimpressão.
        /// </summary>
        public static void ColetaSangria()
        {
            List<ItemListaOpcoes> opcoesColeta = new List<ItemListaOpcoes>();
            opcoesColeta.Add(new ItemListaOpcoes(1, "Nova Coleta"));
            opcoesColeta.Add(new ItemListaOpcoes(2, "Reimpressão de Coleta"));

            RetornoComunicacaoUsuario retornoComunicacao = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Selecione a opção desejada:", opcoesColeta, true, false);
            if (retornoComunicacao.Resultado == TiposRetornoComunicacaoUsuario.Cancelada)
            {
                return;
            }

            ItemListaOpcoes opcaoSelecionada = retornoComunicacao.Conteudo as ItemListaOpcoes;
            // Id 1 is a new coleta. Any other choice is treated as a reprint.
            if (opcaoSelecionada.Id == 1)
            {
                List<Sangria> sangriasNaoColetadas = recuperarSangriasNaoColetadas();
                // An empty result ends the flow with a message, and no coleta is created.
                if (Util.IsNullOrEmpty(sangriasNaoColetadas))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma sangria foi realizada");
                    return;
                }

                // A zero count has already returned above. This prompt covers exactly one sangria
                // and the next covers more than one, so the wording matches the quantity.
                if (sangriasNaoColetadas.Count == 1 && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente registrar a coleta da sangria realizada?", TiposMensagem.Pergunta))
                {
                    return;
                }

                if (sangriasNaoColetadas.Count > 1 && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente registrar a coleta das " + sangriasNaoColetadas.Count + " sangrias realizadas?", TiposMensagem.Pergunta))
                {
                    return;
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Registrando coleta");

                List<ComandoBD> listaComandos = new List<ComandoBD>();

                // The coleta and every sangria update go into one command list. They are committed
                // together by ExecutarComandosTransacionados, so a sangria cannot end up linked to
                // a coleta that was never saved.
                ColetaSangria coletaSangria = new ColetaSangria();
                coletaSangria.CaixaEmissao = Sistema.UltimoCaixa;
                coletaSangria.DataHoraEmissaoCPU = DateTime.Now;
                coletaSangria.ListaSangrias.AddAll(sangriasNaoColetadas);
                coletaSangria.QuantidadeSangrias = sangriasNaoColetadas.Count;
                // ValorTotal and QuantidadeSangrias are taken from the same list that is linked
                // below, which keeps the stored totals consistent with the linked sangrias.
                coletaSangria.ValorTotal = sangriasNaoColetadas.Sum(s => s.Valor);

                // The coleta command is added before the sangrias that reference it, so it is
                // persisted first within the transaction.
                listaComandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = coletaSangria });

                foreach (Sangria sangriaNaoColetada in sangriasNaoColetadas)
                {
                    // Setting ColetaSangria is what removes a sangria from the pending list on the
                    // next recuperarSangriasNaoColetadas call.
                    sangriaNaoColetada.ColetaSangria = coletaSangria;
                    listaComandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = sangriaNaoColetada });
                }

                DAO.ExecutarComandosTransacionados(listaComandos);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // The report is offered only after the commit, so coletaSangria already carries
                // the Id it prints.
                opcoesRelatorioColeta(false, coletaSangria);
            }
            else
            {
                // A reprint can only be chosen from the 50 most recent coletas.
                List<ColetaSangria> coletasRealizadas = recuperarUltimasColetasRealizadas(50);
                if (Util.IsNullOrEmpty(coletasRealizadas))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há nenhuma coleta a ser reimpressa.");
                    return;
                }

                List<ColunaGridSelecao> colunasGrdSelecao = new List<ColunaGridSelecao>();
                colunasGrdSelecao.Add(new ColunaGridSelecao() { Propriedade = "IdFormatado", Descricao = "Número", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Texto });
                colunasGrdSelecao.Add(new ColunaGridSelecao() { Propriedade = "DataEmissao", Descricao = "Data", LarguraMinima = 60, TipoCampo = TiposCampoPesquisa.Data });
                colunasGrdSelecao.Add(new ColunaGridSelecao() { Propriedade = "HoraEmissao", Descricao = "Hora", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Hora });
                colunasGrdSelecao.Add(new ColunaGridSelecao() { Propriedade = "QuantidadeSangrias", Descricao = "Qtd Sangrias", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Texto, NumeroCasasDecimais = 0 });
                colunasGrdSelecao.Add(new ColunaGridSelecao() { Propriedade = "ValorTotal", Descricao = "Valor Total (R$)", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Monetario, NumeroCasasDecimais = 2 });
                RetornoComunicacaoUsuario retornoColetaSelecionada = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Reimpressão de Coleta", colunasGrdSelecao, coletasRealizadas, "Selecione a coleta para reimpressão:");
                if (retornoColetaSelecionada.Resultado == TiposRetornoComunicacaoUsuario.Cancelada)
                {
                    return;
                }

                ColetaSangria coletaSelecionada = retornoColetaSelecionada.Conteudo as ColetaSangria;
                // The selected coleta's list is filled with the sangrias linked to its Id, and the
                // report is built from that list.
                coletaSelecionada.ListaSangrias.AddAll(recuperarSangriasColetadas(coletaSelecionada.Id));

                opcoesRelatorioColeta(true, coletaSelecionada);
            }
        }

        /// <summary>
        /// Realiza as opções relacionadas ao relatório de coleta.
        /// </summary>
        /// <param name="reimpressao">Indica se a coleta é uma reimpressão.</param>
        /// <param name="coletaSangria">Coleta de sangria.</param>
        private static void opcoesRelatorioColeta(bool reimpressao, ColetaSangria coletaSangria)
        {
            string titulo = (reimpressao ? "Reimpressão de coleta" : "Relatório de coleta");
            List<ItemListaOpcoes> opcoesRelatorioColeta = new List<ItemListaOpcoes>();
            opcoesRelatorioColeta.Add(new ItemListaOpcoes(1, "Apresentar na tela"));
            // The print option is offered only when a printer is connected. Otherwise only the
            // screen view is available.
            if (Sistema.ExisteImpressoraConectada)
            {
                opcoesRelatorioColeta.Add(new ItemListaOpcoes(2, "Imprimir"));
            }

            RetornoComunicacaoUsuario opcaoSelecionada = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(titulo, opcoesRelatorioColeta, true, false);
            if (opcaoSelecionada.Resultado == TiposRetornoComunicacaoUsuario.Cancelada)
            {
                return;
            }

            // Id 1 shows the report on screen in Courier New, whose fixed width keeps the columns
            // aligned. The other option sends the same text to the fiscal printer as a management
            // report.
            if ((opcaoSelecionada.Conteudo as ItemListaOpcoes).Id == 1)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando relatório");
                string relatorio = gerarRelatorioColetaSangria(reimpressao, coletaSangria);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(relatorio, TiposMensagem.Relatorio, titulo, new FontFamily("Courier New"));
            }
            else
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo");
                ComunicacaoECF.ImprimirRelatorioGerencial(gerarRelatorioColetaSangria(reimpressao, coletaSangria));
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Gera o texto do relatório da coleta de sangria.
        /// </summary>
        /// <param name="reimpressao">Indica se a coleta é uma reimpressão.</param>
        /// <param name="coletaSangria">Coleta de sangria.</param>
        private static string gerarRelatorioColetaSangria(bool reimpressao, ColetaSangria coletaSangria)
        {
            // Every width in this report comes from the printer's column count, so the screen view
            // and the printed copy share the same layout.
            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder relatorio = new StringBuilder();

            // The header uses the movement date and shift of the till that emitted the coleta, not
            // those of each sangria listed.
            relatorio.AppendLine("Data Mov.: " + coletaSangria.CaixaEmissao.DataMovimento.ToShortDateString() + "     Turno: " + coletaSangria.CaixaEmissao.Turno);
            relatorio.AppendLine();

            relatorio.AppendLine(new string('=', numeroColunas));
            // PadLeft right-aligns the emission line to the printer width. Text longer than the
            // width is left as is.
            relatorio.AppendLine(("Emitido em " + coletaSangria.DataHoraEmissaoCPU.ToShortDateString() + " as " + coletaSangria.DataHoraEmissaoCPU.ToShortTimeString()).PadLeft(numeroColunas, ' '));
            relatorio.AppendLine(new string('=', numeroColunas));
            if (reimpressao)
            {
                relatorio.AppendLine(Util.CentralizarTexto(">>> REIMPRESSAO 2a. VIA <<<", numeroColunas));
            }
            // The coleta number is always shown with at least six digits, so Id 42 prints as
            // 000042.
            relatorio.AppendLine(Util.CentralizarTexto("COLETA DE SANGRIA N." + coletaSangria.Id.ToString("000000"), numeroColunas));

            relatorio.AppendLine(new string('-', numeroColunas));
            // The fixed text of this header is 37 characters: 29 for "DATA  HORA  TN PDV COO
            // OBS." and 8 for "VALOR R$". The gap fills the line to exactly numeroColunas. For
            // example, 48 columns gives 11 spaces. Below 37 columns the space count goes negative
            // and the string constructor throws.
            relatorio.AppendLine("DATA  HORA  TN PDV COO   OBS." + new string(' ', numeroColunas - 37) + "VALOR R$");
            relatorio.AppendLine(new string('-', numeroColunas));
            // The fixed parts of each row come to 34 characters: date/time 11, turno 2, PDV 2, COO
            // 6, value 8, and five single-space separators. The observation takes what remains, so
            // 48 columns leaves 14 characters. It is cut with SubstringEx and padded so the value
            // column stays aligned.
            int tamanhoObs = numeroColunas - 34;
            foreach (Sangria sangria in coletaSangria.ListaSangrias)
            {
                // PadLeft only pads and never truncates. A turno or PDV number above 99, a COO
                // above 999999 or a value wider than 8 characters makes the row longer than
                // numeroColunas and shifts the columns after it.
                relatorio.AppendLine(sangria.DataHoraCPU.ToString("dd/MM HH:mm") + " " + sangria.Caixa.Turno.ToString().PadLeft(2, ' ') + " " + sangria.Caixa.NumeroPDV.ToString().PadLeft(2, ' ') + " " + sangria.NumeroCOO.ToString("000000") + " " + Util.SubstringEx(sangria.Observacao, tamanhoObs).PadRight(tamanhoObs, ' ') + " " + sangria.Valor.ToString("0.00").PadLeft(8, ' '));
            }
            relatorio.AppendLine(new string('-', numeroColunas));
            // "Qtde de depositos -->" is 21 characters and the count is padded to 7, which makes
            // 28. The total is then padded to the remaining numeroColunas - 28, so it ends at the
            // right margin under the VALOR column. The count and total are recomputed from
            // ListaSangrias rather than read from the stored fields.
            relatorio.AppendLine("Qtde de depositos -->" + coletaSangria.ListaSangrias.Count.ToString().PadLeft(7, ' ') + coletaSangria.ListaSangrias.Sum(s => s.Valor).ToString("0.00").PadLeft(numeroColunas - 28, ' '));

            return relatorio.ToString();
        }

        /// <summary>
        /// Recupera as últimas coletas realizadas.
        /// </summary>
        /// <param name="quantidade">Quantidade de valores a serem recuperados.</param>
        /// <returns>Coletas realizadas.</returns>
        private static List<ColetaSangria> recuperarUltimasColetasRealizadas(int quantidade)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando coletas");
            // The newest coletas come first, and at most the requested number is returned.
            var coletas = obterCriteriaPesquisaColetaSangria().AddOrder(Order.Desc("this.DataHoraEmissaoCPU")).SetMaxResults(quantidade).List<ColetaSangria>();
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return coletas.ToList();
        }

        /// <summary>
        /// Recupera as sangrias não coletadas.
        /// </summary>
        /// <returns>Sangrias não coletadas.</returns>
        private static List<Sangria> recuperarSangriasNaoColetadas()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando sangrias");

            // The only criterion for a pending withdrawal is the absence of a coleta. There is no
            // filter by caixa, turno or PDV, so withdrawals from every till are collected
            // together.
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Sangria)).Add(Restrictions.IsNull("this.ColetaSangria"));
            List<Sangria> sangrias = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Sangria>(Sistema.Sessao, criteria, 5);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return sangrias;
        }

        /// <summary>
        /// Recupera as sangrias já coletadas.
        /// </summary>
        /// <param name="idColeta">Id da coleta.</param>
        /// <returns>Sangrias coletadas dela.</returns>
        private static List<Sangria> recuperarSangriasColetadas(int idColeta)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando sangrias");
            // The session is cleared before the query, so the sangrias of the chosen coleta are
            // read from the database and not from objects already held in the session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Sangria)).Add(Restrictions.Eq("ColetaSangria.Id", idColeta));
            // This query loads the object tree to depth 3, while the other queries here use 5.
            List<Sangria> sangrias = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Sangria>(Sistema.Sessao, criteria, 3);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return sangrias;
        }
        #endregion
    }
}
