/*
 * Loads a register's cash movements, settlements (Quitacao) and payment-method swaps, either for
 * one Data.Caixa or for every register of the same movement date, shift and coverage, and runs the
 * sangria (cash withdrawal) collection workflow. ColetaSangria asks for a new collection or a
 * reprint. A new collection loads every uncollected Sangria, asks for confirmation, and saves one
 * ColetaSangria plus each Sangria linked to it in a single transaction. A reprint lists the 50
 * latest collections and reloads the chosen one's sangrias. Both paths end in
 * opcoesRelatorioColeta, which shows or prints the text built by gerarRelatorioColetaSangria. All
 * queries share the static Sistema.Sessao, and each data step is wrapped in
 * ExibirStatusProcessamento/OcultarStatusProcessamento.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        #region Outros Métodos Estáticos
        /// <summary>
        /// With dadosCompletos true, one query on the MovimentoCaixa base type matches the register
        /// entity and is unproxied to depth 5. Otherwise four separate queries run, one per
        /// subtype, each matched by Caixa.Id. An idFuncionario of 0 or less means no employee
        /// filter in either branch.
        /// </summary>
        public static List<MovimentoCaixa> RecuperarMovimentosCaixa(Data.Caixa caixa, Boolean dadosCompletos, Int32 idFuncionario)
        {
            ICriteria criteria;
            if (dadosCompletos)
            {
                criteria = Sistema.Sessao.CreateCriteria<MovimentoCaixa>()
                    .Add(Restrictions.Eq("Caixa", caixa));

                if (idFuncionario > 0)
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

                // Every subtype comes back from the single base-type query, so this list can hold
                // more than the four kinds gathered in the other branch.
                return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sistema.Sessao, criteria, 5);
            }
            else
             { 
                // The result is built by concatenation: all Suprimento first, then Sangria,
                // Despesa and Receita. Nothing sorts it afterwards, so callers get it grouped by
                // type, not by time.
                List<MovimentoCaixa> listaRetorno = new List<MovimentoCaixa>();

                // Each subtype needs a fresh criteria, because an ICriteria is bound to the entity
                // type it was created for. The register and employee filters must therefore be
                // re-added every time.
                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Suprimento))
                    .Add(Restrictions.Eq("Caixa.Id", caixa.Id));
         
                if(idFuncionario > 0)    
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

                List<Suprimento> listaSuprimentos = criteria.List<Suprimento>().ToList();
                listaRetorno.AddRange(listaSuprimentos);

                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Sangria))
                    .Add(Restrictions.Eq("Caixa.Id", caixa.Id));

                if (idFuncionario > 0)
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

                List<Sangria> listaSangrias = criteria.List<Sangria>().ToList();
                listaRetorno.AddRange(listaSangrias);

                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Despesa))
                    .Add(Restrictions.Eq("Caixa.Id", caixa.Id));

                if (idFuncionario > 0)
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

                List<Despesa> listaDespesas = criteria.List<Despesa>().ToList();
                listaRetorno.AddRange(listaDespesas);

                criteria = obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(typeof(Receita))
                    .Add(Restrictions.Eq("Caixa.Id", caixa.Id));

                if (idFuncionario > 0)
                    criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

                List<Receita> listaReceitas = criteria.List<Receita>().ToList();
                listaRetorno.AddRange(listaReceitas);

                return listaRetorno;
            }
        }

        /// <summary>
        /// Passes 0 for the employee, so movements from every employee are included.
        /// </summary>
        private static List<MovimentoCaixa> RecuperarMovimentosCaixaTurnoPDVsConsolidados(DateTime dataMovimento, Int16 turno)
        {
            return RecuperarMovimentosCaixaTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }

        /// <summary>
        /// Consolidates across PDVs. It aliases Caixa and Caixa.PDV, then keeps movements whose
        /// register has exactly this DataMovimento and Turno and whose PDV coverage equals
        /// Sistema.NumeroCobertura. For example, date D and shift 2 return movements from every PDV
        /// of the current coverage on D, shift 2. DataMovimento is compared with Eq, so any time
        /// component must match exactly.
        /// </summary>
        private static List<MovimentoCaixa> RecuperarMovimentosCaixaTurnoPDVsConsolidados(DateTime dataMovimento, Int16 turno, Int32 idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<MovimentoCaixa>()
                .CreateAlias("Caixa", "Caixa")
                    .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                    .Add(Restrictions.Eq("Caixa.Turno", turno))
                    .CreateAlias("Caixa.PDV", "PDV")
                    .Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            if (idFuncionario > 0)
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Passes 0 for the employee, so settlements from every employee are included.
        /// </summary>
        private static List<Quitacao> RecuperarQuitacoesTurnoPDVsConsolidados(DateTime dataMovimento, Int16 turno)
        {
            return RecuperarQuitacoesTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }
        /// <summary>
        /// Uses the same join and filters as the movement query, applied to Quitacao. A positive
        /// idFuncionario narrows the result to one employee.
        /// </summary>
        private static List<Quitacao> RecuperarQuitacoesTurnoPDVsConsolidados(DateTime dataMovimento, Int16 turno, Int32 idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Quitacao>()
                .CreateAlias("Caixa", "Caixa")
                    .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                    .Add(Restrictions.Eq("Caixa.Turno", turno))
                    .CreateAlias("Caixa.PDV", "PDV")
                    .Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            if(idFuncionario > 0)
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Quitacao>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Passes 0 for the employee, so every settlement of the register is returned.
        /// </summary>
        internal static List<Quitacao> RecuperarQuitacoesCaixa(Data.Caixa caixa)
        {
            return RecuperarQuitacoesCaixa(caixa, 0);
        }
        /// <summary>
        /// Matches by the register entity rather than by its Id. The result is unproxied to depth
        /// 5, like the other full-data loaders.
        /// </summary>
        internal static List<Quitacao> RecuperarQuitacoesCaixa(Data.Caixa caixa, Int32 idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Quitacao>()
                .Add(Restrictions.Eq("Caixa", caixa));

            if(idFuncionario > 0)
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Quitacao>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Uses the same date, shift and coverage join as the consolidated queries, with no
        /// employee filter available.
        /// </summary>
        private static List<TrocaFormasPagamento> RecuperarTrocaFormasPagamentosTurnoPDVsConsolidados(DateTime dataMovimento, Int16 turno)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TrocaFormasPagamento>()
                .CreateAlias("Caixa", "Caixa")
                    .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                    .Add(Restrictions.Eq("Caixa.Turno", turno))
                    .CreateAlias("Caixa.PDV", "PDV")
                    .Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Returns every payment-method swap of one register, with no employee filter.
        /// </summary>
        internal static List<TrocaFormasPagamento> RecuperarTrocaFormasPagamentosCaixa(Data.Caixa caixa)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TrocaFormasPagamento>()
                .Add(Restrictions.Eq("Caixa", caixa));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<TrocaFormasPagamento>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Returns the description of the first entry whose Id matches. A null or empty list, no
        /// match, or a blank description all yield "PROD. DESCONHECIDO". For example, with only Id
        /// 7 in the list, a lookup of Id 9 returns the placeholder.
        /// </summary>
        private static string obterDescricaoProdutoNivel2(List<ProdutoNivel2> produtosNivel2, Int32 id)
        {
            String descricao = null;

            if (!produtosNivel2.IsNullOrEmpty())
                descricao = produtosNivel2
                    .Where(s => s.Id == id)
                    .Select(s => s.Descricao)
                    .FirstOrDefault();

            if (descricao.IsNullOrTrimEmpty())
                descricao = "PROD. DESCONHECIDO";

            return descricao;
        }

        /// <summary>
        /// Sums every per-product total and rounds to 2 decimals. For example, {1: 12.341, 2: 7.1}
        /// gives 19.441, which rounds to 19.44. A null or empty dictionary returns 0.
        /// </summary>
        private static Double obterValorTotalVendaProdutos(Dictionary<Int32, Double> totaisVendaProdutosPorProdutoNivel1)
        {
            if (totaisVendaProdutosPorProdutoNivel1.IsNullOrEmpty()) return 0;

            return (Double)Math.Round(totaisVendaProdutosPorProdutoNivel1.Values.Sum(), 2);
        }

        /// <summary>
        /// Uses the same lookup rule as the level-2 version: first match by Id, with "PROD.
        /// DESCONHECIDO" when nothing usable is found.
        /// </summary>
        private static String obterDescricaoProdutoNivel1(List<ProdutoNivel1> produtosNivel1, Int32 id)
        {
            String descricao = null;

            if (!produtosNivel1.IsNullOrEmpty())
                descricao = produtosNivel1
                    .Where(s => s.Id == id)
                    .Select(s => s.Descricao)
                    .FirstOrDefault();

            if (descricao.IsNullOrTrimEmpty())
                descricao = "PROD. DESCONHECIDO";

            return descricao;
        }

        /// <summary>
        /// Uses the same lookup rule for services, with "SERV. DESCONHECIDO" as the fallback.
        /// </summary>
        private static String obterDescricaoServicoNivel1(List<ServicoNivel1> servicosNivel1, Int32 id)
        {
            String descricao = null;

            if (!servicosNivel1.IsNullOrEmpty())
                descricao = servicosNivel1
                    .Where(s => s.Id == id)
                    .Select(s => s.Descricao)
                    .FirstOrDefault();

            if (descricao.IsNullOrTrimEmpty())
                descricao = "SERV. DESCONHECIDO";

            return descricao;
        }

        /// <summary>
        /// Uses the same sum-and-round rule as the product total, with 0 for a null or empty
        /// dictionary.
        /// </summary>
        private static Double obterValorTotalVendaServicos(Dictionary<Int32, Double> totaisVendaServicosPorServicoNivel1)
        {
            if (totaisVendaServicosPorServicoNivel1.IsNullOrEmpty()) return 0;

            return (Double)Math.Round(totaisVendaServicosPorServicoNivel1.Values.Sum(), 2);
        }
        #endregion

        #region Coleta de Sangria

        #region Métodos Públicos Estáticos

        /// <summary>
        /// Entry point of the collection workflow. Option 1 creates and saves a new collection. Any
        /// other choice takes the reprint path.
        /// </summary>
        public static void ColetaSangria()
        {
            List<ItemListaOpcoes> opcoesGeracaoRelatorio = new List<ItemListaOpcoes>();
            opcoesGeracaoRelatorio.Add(new ItemListaOpcoes(1, "Nova Coleta"));
            opcoesGeracaoRelatorio.Add(new ItemListaOpcoes(2, "Reimpressão de Coleta"));

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Selecione a opção desejada:", opcoesGeracaoRelatorio, true, false);

            // Cancelling leaves the database untouched.
            if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelar) return;

            Int32 opcaoSelecionada = ((ItemListaOpcoes)retorno.Conteudo).Id;

            if(opcaoSelecionada == 1)
            { 
                // The query keeps only sangrias with no collection set, with no register, shift or
                // coverage filter. A new collection therefore gathers every pending sangria in the
                // database.
                List<Sangria> listaSangrias = recuperarSangriasNaoColetadas();

                if (listaSangrias.IsNullOrEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma sangria foi realizada");
                    return;
                }
                else
                {
                    // The confirmation text switches between singular and plural by count.
                    // Answering no returns before any object is created or saved.
                    if (listaSangrias.Count == 1 && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente registrar a coleta da sangria realizada?", TiposMensagem.Pergunta))
                        return;
                    if (listaSangrias.Count > 1 && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente registrar a coleta das " + listaSangrias.Count + " sangrias realizadas?", TiposMensagem.Pergunta))
                        return;

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Registrando coleta");
                    List<ComandoBD> listaComandosBD = new List<ComandoBD>();

                    // The collection is bound to Sistema.UltimoCaixa and stamped with the local
                    // clock. Its count and total come from the list just loaded. For example,
                    // sangrias of 50.00, 100.00 and 25.50 give QuantidadeSangrias 3 and ValorTotal
                    // 175.50.
                    ColetaSangria coletaSangria = new ColetaSangria();
                    coletaSangria.CaixaEmissao = Sistema.UltimoCaixa;
                    coletaSangria.DataHoraEmissaoCPU = DateTime.Now;
                    coletaSangria.ListaSangrias.AddAll(listaSangrias);
                    coletaSangria.QuantidadeSangrias = listaSangrias.Count;
                    coletaSangria.ValorTotal = listaSangrias.Sum(s => s.Valor);
                    // The collection's command is queued before the sangria commands that
                    // reference it. This keeps that order inside the transaction.
                    listaComandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.AtualizarObjeto, Objeto = coletaSangria });

                    foreach (Sangria sangria in listaSangrias)
                    {
                        // Setting ColetaSangria is what marks each sangria as collected. Once
                        // saved, it no longer matches the IsNull filter of
                        // recuperarSangriasNaoColetadas.
                        sangria.ColetaSangria = coletaSangria;
                        listaComandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.AtualizarObjeto, Objeto = sangria });
                    }

                    // The collection and all its sangria updates are saved in one transacted
                    // batch.
                    DAO.ExecutarComandosTransacionados(listaComandosBD);
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    // The report opens with reimpressao false, using the in-memory collection that
                    // already holds its sangrias.
                    opcoesRelatorioColeta(false, coletaSangria);
                }
            }
            else
            { 
                // At most 50 collections come back, newest first.
                List<ColetaSangria> listaColetasSangria = recuperarUltimasColetasRealizadas(50);

                if (listaColetasSangria.IsNullOrEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há nenhuma coleta a ser reimpressa.");
                    return;
                }
                else
                {
                    List<ColunaGridSelecao> listaColunasGrid = new List<ColunaGridSelecao>();
                    // Each Propriedade names the ColetaSangria property shown in that column.
                    // TipoCampo and NumeroCasasDecimais control how the value is formatted.
                    listaColunasGrid.Add(new ColunaGridSelecao(){ 
                        Propriedade = "IdFormatado", 
                        Descricao = "Número", 
                        LarguraMinima = 50, 
                        TipoCampo = TiposCampoPesquisa.Inteiro
                    });

                    listaColunasGrid.Add(new ColunaGridSelecao(){ 
                        Propriedade = "DataEmissao", 
                        Descricao = "Data", 
                        LarguraMinima = 60, 
                        TipoCampo = TiposCampoPesquisa.Data
                    });

                    listaColunasGrid.Add(new ColunaGridSelecao(){ 
                        Propriedade = "HoraEmissao", 
                        Descricao = "Hora", 
                        LarguraMinima = 40, 
                        TipoCampo = TiposCampoPesquisa.HoraMinuto
                    });

                    listaColunasGrid.Add(new ColunaGridSelecao(){ 
                        Propriedade = "QuantidadeSangrias", 
                        Descricao = "Qtd Sangrias", 
                        LarguraMinima = 50, 
                        TipoCampo = TiposCampoPesquisa.Inteiro,
                        NumeroCasasDecimais = 0,
                    });

                    listaColunasGrid.Add(new ColunaGridSelecao(){ 
                        Propriedade = "ValorTotal", 
                        Descricao = "Valor Total (R$)", 
                        LarguraMinima = 80, 
                        TipoCampo = TiposCampoPesquisa.Decimal,
                        NumeroCasasDecimais = 2,
                    });                    

                    RetornoComunicacaoUsuario retornoSelecao = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Reimpressão de Coleta", listaColunasGrid, listaColetasSangria, "Selecione a coleta para reimpressão:");

                    if (retornoSelecao.Resultado == TiposRetornoComunicacaoUsuario.Cancelar) return;

                    // The cast uses as, so the selection is read as a ColetaSangria without an
                    // explicit conversion.
                    ColetaSangria coletaSangriaReimprimir = retornoSelecao.Conteudo as ColetaSangria;
                    // The chosen collection's sangrias are loaded by its Id and added to
                    // ListaSangrias before the report is built. The report reads only that list.
                    coletaSangriaReimprimir.ListaSangrias.AddAll(recuperarSangriasColetadas(coletaSangriaReimprimir.Id));
                    opcoesRelatorioColeta(true, coletaSangriaReimprimir);
                }
            }
        }

        #endregion

        #region Métodos Privados Estáticos
        /// <summary>
        /// "Imprimir" is offered only when Sistema.ExisteImpressoraConectada is true. Any selection
        /// other than 1 prints.
        /// </summary>
        private static void opcoesRelatorioColeta(Boolean reimpressao, ColetaSangria coletaSangria)
        {
            String titulo = reimpressao ? "Reimpressão de coleta" : "Relatório de coleta";

            List<ItemListaOpcoes> opcoesGeracaoRelatorio = new List<ItemListaOpcoes>();
            opcoesGeracaoRelatorio.Add(new ItemListaOpcoes(1, "Apresentar na tela"));

            if(Sistema.ExisteImpressoraConectada)
                opcoesGeracaoRelatorio.Add(new ItemListaOpcoes(2, "Imprimir"));

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(titulo, opcoesGeracaoRelatorio, true, false);

            if(retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelar) return;

            Int32 opcaoSelecionada = ((ItemListaOpcoes)retorno.Conteudo).Id;

            if (opcaoSelecionada == 1)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando relatório");

                String pagina = gerarRelatorioColetaSangria(reimpressao, coletaSangria);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // A monospace font keeps the padded columns of the report aligned on screen.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pagina, TiposMensagem.Mensagem, titulo, new System.Windows.Media.FontFamily("Courier New"));
            }
            else
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo");
                // The same text shown on screen is sent to the fiscal printer as a management
                // report.
                ComunicacaoECF.ImprimirRelatorioGerencial(gerarRelatorioColetaSangria(reimpressao, coletaSangria));
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Lays the report out to the printer's column count n, for screen display as well as
        /// printing. The header row is 29 fixed characters, then n-37 spaces, then "VALOR R$", for
        /// exactly n characters. Each detail line is 25 fixed characters, an observation of width
        /// n-34, a space and an 8-character value, also totalling n. For example, with n = 48 the
        /// observation gets 14 characters and the header gap is 11 spaces. An n below 37 makes the
        /// String constructor throw on a negative count.
        /// </summary>
        private static String gerarRelatorioColetaSangria(Boolean reimpressao, ColetaSangria coletaSangria)
        {
            Int32 numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Data Mov.: " + coletaSangria.CaixaEmissao.DataMovimento.ToShortDateString() + "     Turno: " + coletaSangria.CaixaEmissao.Turno);
            sb.AppendLine();
            sb.AppendLine(new String('=', numeroColunas));
            // The emission stamp is right-aligned to n. PadLeft never truncates, so a longer text
            // overflows the width.
            sb.AppendLine(("Emitido em " + coletaSangria.DataHoraEmissaoCPU.ToShortDateString() + " as " + coletaSangria.DataHoraEmissaoCPU.ToShortTimeString()).PadLeft(numeroColunas,' '));
            sb.AppendLine(new String('=', numeroColunas));

            if(reimpressao)
                sb.AppendLine(Util.CentralizarTexto(">>> REIMPRESSAO 2a. VIA <<<", numeroColunas));
            // The Id is zero-padded to six digits, so Id 42 prints as "000042".
            sb.AppendLine(Util.CentralizarTexto("COLETA DE SANGRIA N." + coletaSangria.Id.ToString("000000"), numeroColunas));

            sb.AppendLine(new String('-', numeroColunas));
            sb.AppendLine("DATA  HORA  TN PDV COO   OBS." + new String(' ', numeroColunas-37) + "VALOR R$");
            sb.AppendLine(new String('-', numeroColunas));

            Int32 tamanhoObservacao = numeroColunas - 34;
            foreach (Sangria sangria in coletaSangria.ListaSangrias)
            {
                // Turno and PDV are left-padded to 2 characters and COO is zero-padded to 6.
                // Values wider than this push the later columns right. The observation goes
                // through SubstringEx with the observation width and is then right-padded. The
                // value is formatted with the current culture's decimal separator.
                sb.AppendLine(sangria.DataHoraCPU.ToString("dd/MM HH:mm") + " " + sangria.Caixa.Turno.ToString().PadLeft(2,' ') + " " + sangria.Caixa.NumeroPDV.ToString().PadLeft(2,' ') + " " + sangria.NumeroCOO.ToString("000000") + " " + sangria.Observacao.SubstringEx(tamanhoObservacao).PadRight(tamanhoObservacao,' ') + " " + sangria.Valor.ToString("0.00").PadLeft(8,' '));
            }

            sb.AppendLine(new String('-', numeroColunas));
            // The label plus the 7-character count take 28 columns, and the total fills the
            // remaining n-28. The total is recomputed from ListaSangrias rather than read from
            // ValorTotal.
            sb.AppendLine("Qtde de depositos -->" + coletaSangria.ListaSangrias.Count.ToString().PadLeft(7,' ') + coletaSangria.ListaSangrias.Sum(s => s.Valor).ToString("0.00").PadLeft(numeroColunas-28,' '));

            String retorno = sb.ToString();

            return retorno;
        }

        private static List<ColetaSangria> recuperarUltimasColetasRealizadas(Int32 quantidade)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando coletas");

            // Sorting by DataHoraEmissaoCPU descending, then limiting the count, keeps the newest
            // collections.
            ICriteria criteria = obterCriteriaPesquisaColetaSangria()
                .AddOrder(Order.Desc("this.DataHoraEmissaoCPU"))
                .SetMaxResults(quantidade);

            IList<ColetaSangria> resultado = criteria.List<ColetaSangria>();

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return resultado.ToList();
        }

        /// <summary>
        /// Recuperar sangrias não coletadas.
        /// </summary>
        private static List<Sangria> recuperarSangriasNaoColetadas()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando sangrias");

            // Matches sangrias whose ColetaSangria association is null, meaning none has been
            // linked to a collection yet.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Sangria>()
                .Add(Restrictions.IsNull("this.ColetaSangria"));

            List<Sangria> resultado = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Sangria>(Sistema.Sessao, criteria, 5);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return resultado;
        }

        private static List<Sangria> recuperarSangriasColetadas(Int32 idColeta)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando sangrias");

            // Only this loader runs LimparSessaoAcessoBancoDados on the shared session before
            // querying. It also unproxies to depth 3 instead of 5.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            // Filters on the association's Id, so only sangrias linked to collection idColeta are
            // returned.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Sangria>()
                .Add(Restrictions.Eq("ColetaSangria.Id", idColeta));

            List<Sangria> resultado = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Sangria>(Sistema.Sessao, criteria, 3);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return resultado;
        }
        #endregion

        #endregion
    }
}
