/*
 * Builds the printed cash-closing text for one caixa. The scope is one PDV, date and shift; all
 * PDVs of the shift when Perfil88 is on; or one attendant when a funcionario with a positive Id is
 * given. Sales, own-consumption losses, till movements, haveres/adiantamentos, quitações and
 * payment-form exchanges are loaded first and pushed through the obterDetalhes* helpers into
 * accumulators shared by reference. Blocks are then written into one StringBuilder in a fixed
 * order: header, averages, troco, entries (A), exits (B), the B−A difference and optional detail
 * sections, each switched by a profile value. An attendant closing may open a typing screen and
 * settle pending fuelings; cancelling there returns an empty string with cancelouRelatorio set.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe que representa o caixa em determinada data e turno (uma única instância por dia-turno
    /// e número de PDV).
    /// </summary>
    public partial class Caixa
    {
        #region Relatórios

        /// <summary>
        /// Retorna o relatório de caixa.
        /// </summary>
        /// <param name="caixa">O caixa.</param>
        /// <param name="encerrantesTurno">Os encerrantes do turno.</param>
        /// <param name="fechamentoParcial">Indica o fechamento parcial.</param>
        /// <param name="funcionarioFechamento">Funcionário fechamento.</param>
        /// <param name="totaisPgtosPOSCaixaDigitados">Totais pgtos P O S caixa digitados.</param>
        /// <param name="cancelouRelatorio">Se algo no fechamento de caixa fez o relatório ser cancelado.</param>
        /// <returns>string</returns>
        public static string GerarRelatorioCaixa(Melnorel.RenlaZa.Data.Caixa caixa, List<EncerranteTurno> encerrantesTurno,
            bool fechamentoParcial, Data.Funcionario funcionarioFechamento, List<TotalPagamentosCartaoTurno> totaisPgtosPOSCaixaDigitados,
            out bool cancelouRelatorio)
        {
            #region Variáveis locais

            // These group-description lists start null and are loaded from the data layer only
            // when a section first needs them. The null checks before each load let the
            // ENTRADA/RESUMO block and the detailed product/service block share a single load per
            // report instead of querying twice.
            List<ServicoNivel1> listaServicoNivel1 = null;
            List<ProdutoNivel1> listaProdutoNivel1 = null;
            List<ProdutoNivel2> listaProdutoNivel2 = null;
            // Only the values 0 and 1 change behaviour below. 0 makes the ENTRADA block zero the
            // fuel amount and rebuild it from the encerrantes. 1 keeps the sale-based figure. Any
            // other number keeps the sale-based entry and also suppresses the fuel sales block,
            // whose condition tests for exactly 0 or exactly 1.
            int paramPerfil94 = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil94));     // Venda de combustível (0 = pelo encerrante; 1 = pelo cupom fiscal)
            // An attendant closing needs both a non-null funcionario and a positive Id. A
            // Funcionario object with Id 0 is treated as an ordinary PDV closing, so every
            // retrieval, block and total below follows the caixa-wide path.
            bool fechadoCaixaPorFuncionario = (funcionarioFechamento != null && funcionarioFechamento.Id > 0);
            if (fechadoCaixaPorFuncionario)
                paramPerfil94 = 1; // Se foi fechado com relacao ao funcionario, a venda de combustível é sempre pelo cupom fiscal
            // Profile values are compared with the lower-case string "s" using ordinary
            // case-sensitive string equality. Any other text, including "S", an empty value or
            // "n", leaves the option off. The same rule holds for every other "s" profile check in
            // this method.
            bool paramPerfil88 = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil88) == "s");      // Relatório com PDVs consolidados
            if (fechadoCaixaPorFuncionario)
                paramPerfil88 = true; // Se foi fechado com relacao ao funcionario, forco o comportamento perfil88
            // Printer width in characters. Every padded line below is built so that label, spaces
            // and value add up to exactly this width. Several headers and line layouts switch to a
            // compact form when the width is below 48.
            int colunasImpressaoECF = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Store-only counters filled by obterDetalhesVendas. The store average divides
            // valorVendasLojaTotal by totalPessoasAtendidasLoja. This is kept apart from the
            // general average, which divides the sum of all sales by the number of sales in
            // vendasTurno.
            int totalPessoasAtendidasLoja = 0;
            double valorVendasLojaTotal = 0d;
            // Holds the amount printed on the COMBUSTIVEL entry line and also used in the fueling
            // average. When Perfil94 is 0, the ENTRADA block zeroes it and rebuilds it from the
            // encerrantes. That happens after the average has already been computed, so the
            // average always uses the sales-based value.
            double valorCustoMercadoriasVendidasTotal = 0d;
            // Count of fuel sales items gathered by obterDetalhesVendas. The averages block adds
            // the aferição count to it before dividing, so a shift with only aferições still gets
            // a non-zero divisor.
            int qtAbastecimentos = 0;
            // Troco given, grouped by the payment class that originated it. It is pre-filled with
            // every enum value so that the direct indexer reads in the INFORME DE TROCO block
            // always find their key, even when no troco of that class occurred.
            Dictionary<ClassesFormaPagamentoOrigemTroco, double> trocosEmDinheiroPorClasse = new Dictionary<ClassesFormaPagamentoOrigemTroco, double>();
            // Totals per group Id for services (nivel 1) and products (nivel 1 and nivel 2). The
            // ENTRADA block prints either their sum or one line per key, depending on Perfil91 and
            // Perfil90. The detail block uses the key counts to decide whether it has anything to
            // print.
            Dictionary<int, double> totalVendasServicosPorNivel1 = new Dictionary<int, double>();
            Dictionary<int, double> totalVendasProdutosPorNivel1 = new Dictionary<int, double>();
            Dictionary<int, double> totalVendasProdutosPorNivel2 = new Dictionary<int, double>();
            // Fuel sales summary keyed by a string built by obterDetalhesVendas. It is printed in
            // key order in the fuel block when Perfil94 is 1. The encerrante path builds its own
            // dictionary with a similar key instead.
            Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco> resumoAbastecimentosVendidos = new Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco>();
            // Item-level discount and increment totals, plus the portions attributed to preferred
            // customers. The report prints the general lines as the item total minus the preferred
            // part, followed by the preferred part on its own line. The two lines therefore add
            // back up to the item total.
            double valorTotalItensDescontoVendas = 0d;
            double valorTotalItensAcrescimoVendas = 0d;
            double valorTotalDescontoClientePref = 0d;
            double valorTotalAcrescimoClientePref = 0d;
            // Retenções are printed as an exit line only when this total is strictly above zero.
            // Zero or negative totals produce no line and leave the exit total unchanged.
            double valorTotalRetencoes = 0d;
            // In an attendant closing this becomes the cash figure printed as DINHEIRO. Sales cash
            // is adjusted in order by the attendant's contábil cash, haver receipts, adiantamentos
            // and troco, and quitação cash. Outside attendant mode it is still accumulated but not
            // printed, since DINHEIRO then uses caixa.DinheiroContabil.
            double valorTotalItensVendas = 0d;
            // Running totals per payment form. Sales, receitas, quitações and payment-form
            // exchanges all feed these same variables by ref, so each exit line shows the combined
            // figure for the whole scope.
            double valorTotalChequesAVista = 0d;
            double valorTotalChequesPre = 0d;
            double valorTotalNotasPrazo = 0d;
            double valorTotalCartasFrete = 0d;
            double valorTotalCrediarios = 0d;
            // Detail lists for the optional per-document sections. They are filled alongside the
            // totals above, so a detail section's sum matches its summary line only when the same
            // sources fed both.
            List<Melnorel.RenlaZa.Data.Cheque> chequesAVista = new List<Melnorel.RenlaZa.Data.Cheque>();
            List<Melnorel.RenlaZa.Data.Cheque> chequesPreData = new List<Melnorel.RenlaZa.Data.Cheque>();
            List<DetalhePagamentoCartao> infoTodosPgtoCartoes = new List<DetalhePagamentoCartao>();
            List<Data.Requisicao> notasPrazo = new List<Data.Requisicao>();
            List<Data.CartaFrete> cartasFrete = new List<Data.CartaFrete>();
            List<Data.Requisicao> listaCrediarios = new List<Data.Requisicao>(); // Casos especiais de listar crediários
            // Card totals and counts keyed by card Id. They are split by channel (TEF or POS) and
            // by kind (credit, debit, other). The summary exit lines and the optional per-card
            // detail both read them. The POS ones may be wholesale replaced by values typed at the
            // till.
            Dictionary<int, double> totalPgtosTEFCreditoPorCartao = new Dictionary<int, double>();
            Dictionary<int, double> totalPgtosTEFDebitoPorCartao = new Dictionary<int, double>();
            Dictionary<int, double> totalPgtosTEFOutrosPorCartao = new Dictionary<int, double>();
            Dictionary<int, double> totalPgtosPOSCreditoPorCartao = new Dictionary<int, double>();
            Dictionary<int, double> totalPgtosPOSDebitoPorCartao = new Dictionary<int, double>();
            Dictionary<int, double> totalPgtosPOSOutrosPorCartao = new Dictionary<int, double>();
            Dictionary<int, int> qtPgtosTEFCreditoPorCartao = new Dictionary<int, int>();
            Dictionary<int, int> qtPgtosTEFDebitoPorCartao = new Dictionary<int, int>();
            Dictionary<int, int> qtPgtosTEFOutrosPorCartao = new Dictionary<int, int>();
            Dictionary<int, int> qtPgtosPOSCreditoPorCartao = new Dictionary<int, int>();
            Dictionary<int, int> qtPgtosPOSDebitoPorCartao = new Dictionary<int, int>();
            Dictionary<int, int> qtPgtosPOSOutrosPorCartao = new Dictionary<int, int>();
            // Per-item sales summaries for products and services. The detail block filters them by
            // their IdNivel1 or IdNivel2 to list the items under each group header.
            Dictionary<int, ResumoVendas> resumoVendasProdutos = new Dictionary<int, ResumoVendas>();
            Dictionary<int, ResumoVendas> resumoVendasServicos = new Dictionary<int, ResumoVendas>();
            Dictionary<int, double> totaisRecargasCelularProdutoGrupo = new Dictionary<int, double>();
            // Unit price seen in sales, keyed by bico Id. When a fuel amount is computed from
            // encerrantes, this price is tried first. The current price of the fuel is the
            // fallback only when no positive price was recorded for that bico.
            Dictionary<int, double> precoUnitarioPorBico = new Dictionary<int, double>();
            // Fuel sold per attendant, keyed by attendant. It also carries a per-fuel breakdown,
            // which the attendant block prints when Perfil93 is 2.
            Dictionary<int, ResumoVendaCombustiveisPorAtendente> resumoAbastecimentosVendidosPorFuncionario = new Dictionary<int, ResumoVendaCombustiveisPorAtendente>();
            List<DadosDescontoAcrescimo> listaDetalhesDescontosAcrescimos = new List<DadosDescontoAcrescimo>();
            // Troco totals per FormasTroco. Filled from receitas, adiantamentos de salário,
            // quitações and payment-form exchanges. Read for the cheque lines among entries and
            // for the GeracaoHaverAdiantamento deduction in attendant mode.
            Dictionary<FormasTroco, double> totalTrocoPorForma = new Dictionary<FormasTroco, double>();
            // Starts as an empty list so later IsNullOrEmpty checks behave the same when no
            // movements exist. It is replaced by the Receita subset of the movements when there
            // are any.
            List<Receita> receitas = new List<Receita>();
            // Assigned per encerrante. It is Automacao when the system uses pump automation and
            // the bico is not marked BicoFora, otherwise Normal. The chosen value decides, through
            // Sistema, whether the item total is rounded.
            TiposEntidadeItemVenda tipoEntidadeItemVendaCombustivel;
            StringBuilder sb = new StringBuilder();
            // The currency symbol is fixed here and prefixed to most amounts. The averages and the
            // pending-fuelings total instead use the "c" and "C2" formats, which take the symbol
            // and separators from the current culture.
            string simboloMoeda = "R$";
            // Set before any work because C# requires out parameters to be assigned on every
            // return path. Only the two cancellation exits in the attendant screen flow change it
            // to true.
            cancelouRelatorio = false;

            #endregion

            #region Dependências para impressão detalhada
            // Values typed by the attendant on the closing screen. The list stays empty unless the
            // Perfil260 screen ran. Later code tests it for null or zero count to choose between
            // computed and typed card figures, and passes it to obterValorDigitadoFuncionario for
            // the other exit lines.
            List<Data.ItemFechamentoCaixaFuncionario> valoresItemFechamentoCaixaFuncionario = new List<Data.ItemFechamentoCaixaFuncionario>();

            // Pre-fills every class with zero. The INFORME DE TROCO block reads four classes with
            // the indexer, which would throw KeyNotFoundException for a missing key.
            foreach (ClassesFormaPagamentoOrigemTroco classe in Enum.GetValues(typeof(ClassesFormaPagamentoOrigemTroco)))
                trocosEmDinheiroPorClasse[classe] = 0D;

            bool paramPerfil267 = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil267) == "s");     // Agrupar as notas a prazo por subtipo de prazo nos relatórios

            // Progress log entries mark each retrieval and printing step. A failure inside a block
            // can then be located from the log by the last step that started.
            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando recuperação das vendas");

            // Assigned in every branch below, so the compiler accepts them without initial values.
            // The same four-way choice, by attendant and by consolidation, repeats for movements,
            // haveres and quitações.
            List<Melnorel.RenlaZa.Data.Venda> vendasTurno;
            List<PerdaConsumoProprio> perdasConsumos;
            // Attendant plus consolidated reads the whole date and turn across PDVs, filtered by
            // the funcionario Id. Attendant alone reads this caixa filtered by the Id.
            // Consolidated alone reads date and turn for all PDVs. Otherwise only this caixa is
            // read.
            if (fechadoCaixaPorFuncionario)
            {
                if (paramPerfil88)
                {
                    vendasTurno = RecuperarVendasTurnoPDVsConsolidadosFuncionario(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                    perdasConsumos = recuperarPerdasConsumosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                }
                else
                {
                    vendasTurno = RecuperarVendasCaixaFuncionario(caixa, funcionarioFechamento.Id);
                    perdasConsumos = recuperarPerdasConsumosCaixa(caixa, funcionarioFechamento.Id);
                }
            }
            else
            {
                if (paramPerfil88)
                {
                    vendasTurno = RecuperarVendasTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                    perdasConsumos = recuperarPerdasConsumosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                }
                else
                {
                    vendasTurno = RecuperarVendasCaixa(caixa);
                    perdasConsumos = recuperarPerdasConsumosCaixa(caixa);
                }
            }

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou recuperação das vendas");

            // Fills every accumulator passed by ref from the shift's sales. The same variables are
            // handed over again when pending fuelings are settled in attendant mode. Those figures
            // are therefore added into the ones produced here rather than kept separately.
            obterDetalhesVendas(vendasTurno, ref totalPessoasAtendidasLoja, ref valorVendasLojaTotal, ref qtAbastecimentos, ref valorCustoMercadoriasVendidasTotal,
                ref trocosEmDinheiroPorClasse, ref totalVendasServicosPorNivel1, ref totalVendasProdutosPorNivel1, ref totalVendasProdutosPorNivel2,
                ref valorTotalItensAcrescimoVendas, ref valorTotalItensDescontoVendas, ref valorTotalAcrescimoClientePref, ref valorTotalDescontoClientePref,
                ref valorTotalChequesAVista, ref valorTotalChequesPre, ref valorTotalNotasPrazo, ref valorTotalCartasFrete,
                ref totalPgtosTEFDebitoPorCartao, ref totalPgtosTEFCreditoPorCartao, ref totalPgtosTEFOutrosPorCartao,
                ref totalPgtosPOSDebitoPorCartao, ref totalPgtosPOSCreditoPorCartao, ref totalPgtosPOSOutrosPorCartao,
                ref qtPgtosTEFDebitoPorCartao, ref qtPgtosTEFCreditoPorCartao, ref qtPgtosTEFOutrosPorCartao,
                ref qtPgtosPOSDebitoPorCartao, ref qtPgtosPOSCreditoPorCartao, ref qtPgtosPOSOutrosPorCartao,
                ref resumoVendasProdutos, ref resumoVendasServicos, ref chequesAVista, ref chequesPreData, ref infoTodosPgtoCartoes,
                ref notasPrazo, ref cartasFrete, ref resumoAbastecimentosVendidos, ref totaisRecargasCelularProdutoGrupo,
                ref resumoAbastecimentosVendidosPorFuncionario, ref listaDetalhesDescontosAcrescimos, ref precoUnitarioPorBico, ref totalTrocoPorForma,
                ref valorTotalItensVendas, ref valorTotalCrediarios, ref listaCrediarios, ref valorTotalRetencoes);

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou tratamento dos dados das vendas");

            // Own-consumption summaries and totals, kept apart from sales. Their totals are
            // printed once as entries (CONSUMO COMBUSTIVEL, CONSUMO PRODUTOS) and once as the exit
            // NOTAS A PRAZO (CONSUMO), so they add the same amount to A and B and leave the
            // difference unchanged.
            Dictionary<int, ResumoVendas> resumoConsumosPropriosProdutos = new Dictionary<int, ResumoVendas>();
            Dictionary<int, ResumoVendaCombustiveisPorCombustivelBicoPreco> resumoConsumosPropriosCombustiveis = new Dictionary<int, ResumoVendaCombustiveisPorCombustivelBicoPreco>();
            double totalConsumosPropriosProdutos = 0d;
            double totalConsumosPropriosCombustiveis = 0d;
            // The helper runs only when losses exist. Otherwise both totals stay 0 and the
            // consumption lines are skipped, because they are printed only when the totals are
            // strictly above zero.
            if (!Util.IsNullOrEmpty(perdasConsumos))
            {
                obterDetalhesPerdasConsumos(perdasConsumos, ref resumoConsumosPropriosProdutos, ref resumoConsumosPropriosCombustiveis,
                    ref totalConsumosPropriosProdutos, ref totalConsumosPropriosCombustiveis);
            }

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou tratamento dos dados das perdas e consumos próprios");

            #region Captura do recebimento de valores do funcionario no fechamento caso tenha opção habilitada (apresentando aqui tela com botoes qdo a opcao em questao é habilitada)
            // Set only when the attendant screen flow below completes. It suppresses the INFORME
            // DE TROCO block and forces the DINHEIRO exit line through tratarDinheiroContabil.
            bool abastPendsDetectadoBaixados = false;

            // The typing screen applies only to an attendant closing with Perfil260 set to "s".
            // The screen receives the notas a prazo and cartas frete totals already gathered from
            // the attendant's sales.
            if (fechadoCaixaPorFuncionario && (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil260) == "s"))
            {
                Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Apresentando tela para digitação dos valores recebidos pelo funcionário");
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarTelaDigitacaoValoresFechamentoCaixa(caixa, funcionarioFechamento,
                    valorTotalNotasPrazo, valorTotalCartasFrete);

                // Any non-zero Resultado counts as a cancel. The method returns an empty string
                // with cancelouRelatorio true, so callers must check the flag instead of treating
                // an empty text as an empty report.
                if (retorno.Resultado != 0)
                {
                    Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Cancelou tela para digitação dos valores recebidos pelo funcionário");
                    cancelouRelatorio = true;
                    return "";
                }

                // The "as" cast yields null when Conteudo is not a
                // List<ItemFechamentoCaixaFuncionario>. Later checks treat null the same as an
                // empty list, so the computed figures are used in that case.
                valoresItemFechamentoCaixaFuncionario = retorno.Conteudo as List<Data.ItemFechamentoCaixaFuncionario>;

                Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Tratando abastecimentos pendentes do funcionário");
                List<Melnorel.RenlaZa.Data.Venda> vendasPgtoAbastPend;
                // A false return also cancels the whole report with an empty string. This happens
                // after the typing screen was already accepted, and the typed values are discarded
                // with it.
                if (!Abastecimento.BaixarAbastecimentosPendentesFuncionario(funcionarioFechamento, out vendasPgtoAbastPend, false))
                {
                    Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Não baixou abastecimentos pendentes do funcionário");
                    cancelouRelatorio = true;
                    return "";
                }

                if (!Util.IsNullOrEmpty(vendasPgtoAbastPend))
                {
                    // Somar aos relatórios os valores desse funcionario
                    obterDetalhesVendas(vendasPgtoAbastPend, ref totalPessoasAtendidasLoja, ref valorVendasLojaTotal, ref qtAbastecimentos, ref valorCustoMercadoriasVendidasTotal,
                        ref trocosEmDinheiroPorClasse, ref totalVendasServicosPorNivel1, ref totalVendasProdutosPorNivel1, ref totalVendasProdutosPorNivel2,
                        ref valorTotalItensAcrescimoVendas, ref valorTotalItensDescontoVendas, ref valorTotalAcrescimoClientePref, ref valorTotalDescontoClientePref,
                        ref valorTotalChequesAVista, ref valorTotalChequesPre, ref valorTotalNotasPrazo, ref valorTotalCartasFrete,
                        ref totalPgtosTEFDebitoPorCartao, ref totalPgtosTEFCreditoPorCartao, ref totalPgtosTEFOutrosPorCartao,
                        ref totalPgtosPOSDebitoPorCartao, ref totalPgtosPOSCreditoPorCartao, ref totalPgtosPOSOutrosPorCartao,
                        ref qtPgtosTEFDebitoPorCartao, ref qtPgtosTEFCreditoPorCartao, ref qtPgtosTEFOutrosPorCartao,
                        ref qtPgtosPOSDebitoPorCartao, ref qtPgtosPOSCreditoPorCartao, ref qtPgtosPOSOutrosPorCartao,
                        ref resumoVendasProdutos, ref resumoVendasServicos, ref chequesAVista, ref chequesPreData, ref infoTodosPgtoCartoes,
                        ref notasPrazo, ref cartasFrete, ref resumoAbastecimentosVendidos, ref totaisRecargasCelularProdutoGrupo,
                        ref resumoAbastecimentosVendidosPorFuncionario, ref listaDetalhesDescontosAcrescimos, ref precoUnitarioPorBico, ref totalTrocoPorForma,
                        ref valorTotalItensVendas, ref valorTotalCrediarios, ref listaCrediarios, ref valorTotalRetencoes);

                    // Appending the settled sales to vendasTurno makes the "pessoas atendidas"
                    // count and the general average include them. In consolidated mode they also
                    // become candidates for the transferred-sales block.
                    vendasTurno.AddRange(vendasPgtoAbastPend);
                }

                // Marks that the attendant path completed, whether or not any pending fuelings
                // existed. Reaching this point is enough to hide the troco section and force the
                // DINHEIRO line.
                abastPendsDetectadoBaixados = true;

                Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou tratamento dos abastecimentos pendentes do funcionário");
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando recuperação dos movimentos de caixa");

            // Same four-way choice as for sales. The attendant non-consolidated call also passes
            // true and the funcionario Id to restrict the movements to that attendant.
            List<MovimentoCaixa> movAtuais;
            if (fechadoCaixaPorFuncionario)
            {
                if (paramPerfil88)
                    movAtuais = RecuperarMovimentosCaixaTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                else
                    movAtuais = RecuperarMovimentosCaixa(caixa, true, funcionarioFechamento.Id);
            }
            else
            {
                if (paramPerfil88)
                    movAtuais = RecuperarMovimentosCaixaTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                else
                    movAtuais = RecuperarMovimentosCaixa(caixa, true);
            }

            // Everything inside needs at least one movement. When there are none, receitas stays
            // empty and no receita payments, troco or contábil cash are added.
            if (!Util.IsNullOrEmpty(movAtuais))
            {
                // Keeps only the Receita movements, by type test and cast. Their payments and
                // troco items feed the same accumulators as the sales, and the list is reused
                // later for recargas and recebimento de contas.
                receitas = movAtuais.Where(m => m is Receita).Cast<Receita>().ToList();

                // Recuperar pagamentos das receitas
                List<Data.Pagamento> listaPgtosReceitas = receitas.Select(r => r.Pagamentos).SelectMany(p => p).ToList();
                // The dictionaries and lists are passed without ref, but they are reference types,
                // so the helper fills the same instances used by the exit lines. Scalar totals and
                // count dictionaries go by ref so their new values come back.
                if (!Util.IsNullOrEmpty(listaPgtosReceitas))
                    obterDetalhesPagamentos(trocosEmDinheiroPorClasse, ref valorTotalChequesAVista, ref valorTotalChequesPre, ref valorTotalNotasPrazo, ref valorTotalCartasFrete,
                        totalPgtosTEFDebitoPorCartao, totalPgtosTEFCreditoPorCartao, totalPgtosTEFOutrosPorCartao,
                        totalPgtosPOSDebitoPorCartao, totalPgtosPOSCreditoPorCartao, totalPgtosPOSOutrosPorCartao,
                        ref qtPgtosTEFDebitoPorCartao, ref qtPgtosTEFCreditoPorCartao, ref qtPgtosTEFOutrosPorCartao,
                        ref qtPgtosPOSDebitoPorCartao, ref qtPgtosPOSCreditoPorCartao, ref qtPgtosPOSOutrosPorCartao,
                        chequesAVista, chequesPreData, infoTodosPgtoCartoes, notasPrazo, cartasFrete, listaPgtosReceitas, caixa, ref valorTotalCrediarios, listaCrediarios);

                // Recuperar itens de troco das receitas
                List<ItemTrocoOperacao> listaItensTroco = receitas.Select(r => r.ItensTroco).SelectMany(p => p).ToList();
                // Troco given on receitas is added per form into totalTrocoPorForma. The
                // ChequeTerceiros and ChequeProprio entries printed in ENTRADA/RESUMO read this
                // dictionary.
                if (!Util.IsNullOrEmpty(listaItensTroco))
                    obterDetalhesTroco(ref totalTrocoPorForma, listaItensTroco);

                // Dinheiro: somar o dinheiro contábil dos movimentos do funcionário
                if (fechadoCaixaPorFuncionario)
                {
                    // In an attendant closing, the contábil cash of the attendant's movements is
                    // added to the attendant's cash figure, rounded to cents. Outside attendant
                    // mode DINHEIRO uses caixa.DinheiroContabil instead, so this addition is
                    // skipped.
                    valorTotalItensVendas = Math.Round(valorTotalItensVendas + obterValorDinheiroContabilTotal(movAtuais, true), 2);
                }
            }

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou recuperação dos movimentos de caixa");

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando recuperação dos haveres/adiantamentos");
            // Starts empty so the LINQ sums below work even when a branch returns an empty list.
            // Each branch replaces it with the retrieved list.
            List<HaverAdiantamento> haveresAdiantamentos = new List<HaverAdiantamento>();
            if (fechadoCaixaPorFuncionario)
            {
                if (paramPerfil88)
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                else
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosCaixa(caixa, funcionarioFechamento.Id);
            }
            else
            {
                if (paramPerfil88)
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                else
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosCaixa(caixa);
            }

            // Haver receipts paid with a customer cheque count as cheques à vista. Example: two
            // PagHaver entries of type ChequeCliente, 50.00 and 30.00, raise the cheque total by
            // 80.00.
            if (!Util.IsNullOrEmpty(haveresAdiantamentos))
                // Cheques à vista: somar os recebimentos de haver em cheque de cliente
                valorTotalChequesAVista = Math.Round(valorTotalChequesAVista +
                    haveresAdiantamentos.Where(h => h.Tipo == TiposHaverAdiantamento.PagHaver && h.TipoDocumento == TiposDocumentoHaver.ChequeCliente).Sum(h => h.Valor), 2);

            // Recuperar itens de troco dos haveres/adiantamentos
            List<ItemTrocoOperacao> listaItensTrocoHaveres = haveresAdiantamentos.Where(z => z.Tipo == TiposHaverAdiantamento.AdiantamentoSal).Select(y => y.ItensTroco).SelectMany(x => x).ToList();
            // Troco is collected only from salary advances (AdiantamentoSal). PagHaver entries
            // contribute their value elsewhere but no troco items here.
            if (!Util.IsNullOrEmpty(listaItensTrocoHaveres))
                obterDetalhesTroco(ref totalTrocoPorForma, listaItensTrocoHaveres);

            if (fechadoCaixaPorFuncionario)
            {
                // Attendant-only cash adjustments. Haver received as merchandise sale is added.
                // Salary advances, net of troco not given in cash, are subtracted, and so is troco
                // that generated a haver/adiantamento.
                if (!Util.IsNullOrEmpty(haveresAdiantamentos))
                {
                    // Dinheiro: somar os recebimentos de haver em venda de mercadoria
                    valorTotalItensVendas = Math.Round(valorTotalItensVendas +
                        haveresAdiantamentos.Where(h => h.Tipo == TiposHaverAdiantamento.PagHaver && h.TipoDocumento == TiposDocumentoHaver.VendaMerc).Sum(h => h.Valor), 2);

                    // Adiantamentos (salarios), descontando o troco que não foi dado em dinheiro
                    double totalAdiantamentos = Math.Round(haveresAdiantamentos.Where(z => z.Tipo == TiposHaverAdiantamento.AdiantamentoSal).Sum(a => a.Valor), 2);
                    if (!Util.IsNullOrEmpty(listaItensTrocoHaveres))
                    {
                        // Example: advances of 100.00 with troco items of 15.00 in Dinheiro and
                        // 20.00 in ChequeProprio. Only the 20.00 non-cash troco is deducted,
                        // leaving 80.00 of advances to subtract from the cash.
                        double somaTroco = Math.Round(listaItensTrocoHaveres.Where(t => t.FormaTroco != FormasTroco.Dinheiro).Sum(t => t.Valor), 2);
                        totalAdiantamentos = Math.Round(totalAdiantamentos - somaTroco, 2);
                    }

                    // A dictionary holds at most one entry per key, so this sums zero or one
                    // value. It yields 0 when no troco generated a haver/adiantamento.
                    double somaTrocoGerandoHaver = totalTrocoPorForma.Where(t => t.Key == FormasTroco.GeracaoHaverAdiantamento).Select(i => i.Value).Sum();
                    // Example: cash 500.00, net advances 80.00, haver-generating troco 10.00 gives
                    // 500.00 − 80.00 − 10.00 = 410.00.
                    valorTotalItensVendas = Math.Round(valorTotalItensVendas - totalAdiantamentos - somaTrocoGerandoHaver, 2);
                }
            }

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou recuperação dos haveres/adiantamentos");

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando recuperação das quitações");

            List<Data.Quitacao> listaQuitacoes = new List<Data.Quitacao>();
            if (fechadoCaixaPorFuncionario)
            {
                if (paramPerfil88)
                    listaQuitacoes = RecuperarQuitacoesTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                else
                    listaQuitacoes = RecuperarQuitacoesCaixa(caixa, funcionarioFechamento.Id);
            }
            else
            {
                if (paramPerfil88)
                    listaQuitacoes = RecuperarQuitacoesTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                else
                    listaQuitacoes = RecuperarQuitacoesCaixa(caixa);
            }

            // Quitação payments and troco go through the same helpers as receitas, so their card,
            // cheque and prazo amounts land in the shared totals and detail lists.
            if (!Util.IsNullOrEmpty(listaQuitacoes))
            {
                // Recuperar pagamentos das quitacoes
                List<Data.Pagamento> listaPgtosQuitacoes = listaQuitacoes.Select(q => q.Pagamentos).SelectMany(p => p).ToList();
                if (!Util.IsNullOrEmpty(listaPgtosQuitacoes))
                    obterDetalhesPagamentos(trocosEmDinheiroPorClasse, ref valorTotalChequesAVista, ref valorTotalChequesPre, ref valorTotalNotasPrazo, ref valorTotalCartasFrete,
                        totalPgtosTEFDebitoPorCartao, totalPgtosTEFCreditoPorCartao, totalPgtosTEFOutrosPorCartao,
                        totalPgtosPOSDebitoPorCartao, totalPgtosPOSCreditoPorCartao, totalPgtosPOSOutrosPorCartao,
                        ref qtPgtosTEFDebitoPorCartao, ref qtPgtosTEFCreditoPorCartao, ref qtPgtosTEFOutrosPorCartao,
                        ref qtPgtosPOSDebitoPorCartao, ref qtPgtosPOSCreditoPorCartao, ref qtPgtosPOSOutrosPorCartao,
                        chequesAVista, chequesPreData, infoTodosPgtoCartoes, notasPrazo, cartasFrete, listaPgtosQuitacoes, caixa, ref valorTotalCrediarios, listaCrediarios);

                // Recuperar itens de troco das quitacoes
                List<ItemTrocoOperacao> listaItensTrocoQuitacoes = listaQuitacoes.Select(q => q.ItensTroco).SelectMany(x => x).ToList();
                if (!Util.IsNullOrEmpty(listaItensTrocoQuitacoes))
                    obterDetalhesTroco(ref totalTrocoPorForma, listaItensTrocoQuitacoes);

                if (fechadoCaixaPorFuncionario)
                {
                    // For each quitação, the attendant's cash grows by the net cash received and
                    // by the troco left as haver. A negative ValorTotal marks a customer credit
                    // being paid out and reduces the cash. Example: net cash 100.00, haver troco 0
                    // and total −20.00 gives +100.00 − 20.00.
                    foreach (Data.Quitacao quitacao in listaQuitacoes)
                    {
                        // Vendas: Adicionar ao total de vendas os dinheiros recebidos (com e sem troco em haver)
                        valorTotalItensVendas = Math.Round(valorTotalItensVendas + PDV.ObterValorRecebidoDinheiroLiquido(quitacao.Pagamentos, quitacao.ItensTroco), 2);
                        valorTotalItensVendas = Math.Round(valorTotalItensVendas + PDV.ObterValorTrocoHaver(quitacao.ItensTroco), 2);
                        if (quitacao.ValorTotal < 0D) // Baixas de valores de crédito do cliente
                            valorTotalItensVendas = Math.Round(valorTotalItensVendas + quitacao.ValorTotal, 2);
                    }
                }
            }

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou recuperação das quitações");

            #region Trocas de forma de pagamento

            // Payment-form exchanges are read only outside attendant mode. An attendant closing
            // never includes them in any total.
            if (!fechadoCaixaPorFuncionario)
            {
                Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando recuperação das Trocas de forma de pagamento");

                List<TrocaFormasPagamento> listaTrocasFormasPagamento;
                if (paramPerfil88)
                    listaTrocasFormasPagamento = RecuperarTrocaFormasPagamentosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                else
                    listaTrocasFormasPagamento = RecuperarTrocaFormasPagamentosCaixa(caixa);

                if (!Util.IsNullOrEmpty(listaTrocasFormasPagamento))
                {
                    // Recuperar pagamentos das trocas de formas de pagamento
                    List<Data.Pagamento> listaPgtosTrocasFormasPagamento = listaTrocasFormasPagamento.Select(r => r.Pagamentos).SelectMany(p => p).ToList();
                    if (!Util.IsNullOrEmpty(listaPgtosTrocasFormasPagamento))
                        obterDetalhesPagamentos(trocosEmDinheiroPorClasse, ref valorTotalChequesAVista, ref valorTotalChequesPre, ref valorTotalNotasPrazo, ref valorTotalCartasFrete,
                            totalPgtosTEFDebitoPorCartao, totalPgtosTEFCreditoPorCartao, totalPgtosTEFOutrosPorCartao,
                            totalPgtosPOSDebitoPorCartao, totalPgtosPOSCreditoPorCartao, totalPgtosPOSOutrosPorCartao,
                            ref qtPgtosTEFDebitoPorCartao, ref qtPgtosTEFCreditoPorCartao, ref qtPgtosTEFOutrosPorCartao,
                            ref qtPgtosPOSDebitoPorCartao, ref qtPgtosPOSCreditoPorCartao, ref qtPgtosPOSOutrosPorCartao,
                            chequesAVista, chequesPreData, infoTodosPgtoCartoes, notasPrazo, cartasFrete, listaPgtosTrocasFormasPagamento, caixa, ref valorTotalCrediarios, listaCrediarios);

                    // Recuperar itens de troco das trocas de formas de pagamento
                    List<ItemTrocoOperacao> listaItensTrocoCaixa = listaTrocasFormasPagamento.Select(r => r.ItensTroco).SelectMany(p => p).ToList();
                    if (!Util.IsNullOrEmpty(listaItensTrocoCaixa))
                        obterDetalhesTroco(ref totalTrocoPorForma, listaItensTrocoCaixa);
                }

                Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou recuperação das Trocas de forma de pagamento");
            }

            #endregion

            #region Totais de pagamentos POS digitados no caixa

            // The out parameters replace the six POS dictionaries entirely. Whenever typed POS
            // totals are given, every POS amount gathered from sales, receitas, quitações and
            // exchanges is discarded in favour of the typed values.
            if (!Util.IsNullOrEmpty(totaisPgtosPOSCaixaDigitados))
                obterTotaisPgtosPOSDigitadosPorCartao(totaisPgtosPOSCaixaDigitados, out totalPgtosPOSCreditoPorCartao, out totalPgtosPOSDebitoPorCartao,
                    out totalPgtosPOSOutrosPorCartao, out qtPgtosPOSCreditoPorCartao, out qtPgtosPOSDebitoPorCartao, out qtPgtosPOSOutrosPorCartao);

            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 1 - Cabeçalho");

            #region Construção do cabeçalho do relatório

            // Falls back to NomeFantasia, then to a fixed warning text, so the header line is
            // never empty.
            string razaoSocial = Sistema.Registro.RazaoSocial;
            if (Util.IsNullOrTrimEmpty(razaoSocial))
            {
                razaoSocial = Sistema.Registro.NomeFantasia;
                if (Util.IsNullOrTrimEmpty(razaoSocial))
                    razaoSocial = "*** Razão Social não encontrada! ***";
            }
            razaoSocial = razaoSocial.Trim();
            // Centered within the printer width after being limited to it.
            sb.AppendLine(Util.CentralizarTexto(Util.SubstringEx(razaoSocial, colunasImpressaoECF), colunasImpressaoECF));
            // Version.ToString(3) yields major.minor.build.
            string strVersao = String.Format("{0} v. {1}", Util.ApplicationName, Sistema.Versao.ToString(3));
            string strTitRelatConsolidado = (paramPerfil88) ? " (PDVs CONSOLIDADOS)" : string.Empty;

            // Puts the version on the left and the consolidated tag on the right. PadLeft on an
            // empty string makes just the gap. A negative width would make PadLeft throw
            // ArgumentOutOfRangeException.
            sb.AppendLine(String.Format("{0}{1}{2}", strVersao, string.Empty.PadLeft(colunasImpressaoECF - strVersao.Length - strTitRelatConsolidado.Length), strTitRelatConsolidado));
            // Header with movement date, turn, PDV and current responsible, limited to the printer
            // width.
            sb.AppendLine(Util.SubstringEx(String.Format("MOV: {0:dd/MM/yy} TN:{1} PDV:{2} RESP:{3}",
                caixa.DataMovimento, caixa.Turno, caixa.NumeroPDV, caixa.ResponsavelAtual.Nome), colunasImpressaoECF));

            // Partial closings get the "not closed" banner here and again at the very end of the
            // report. An attendant partial closing also names the attendant and its own title.
            if (fechamentoParcial)
            {
                if (fechadoCaixaPorFuncionario)
                {
                    sb.AppendLine(Util.SubstringEx(String.Format("ATENDENTE: {0}-{1}", funcionarioFechamento.Codigo, funcionarioFechamento.Nome), colunasImpressaoECF));
                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto("FECHAMENTO PARCIAL DE CAIXA - POR ATENDENTE", colunasImpressaoECF));
                }

                sb.AppendLine();
                sb.AppendLine(Util.CentralizarTexto(">>>  CAIXA NAO FECHADO  <<<", colunasImpressaoECF));
                sb.AppendLine();
            }

            sb.AppendLine(new string('-', colunasImpressaoECF));
            // Issue time comes from DateTime.Now when the text is built, not from the caixa, so
            // reprints show a different time.
            sb.AppendLine(String.Format("Emitido em {0:dd/MM/yy} as {0:HH:mm} hs", DateTime.Now).PadLeft(colunasImpressaoECF));
            sb.AppendLine(new string('-', colunasImpressaoECF));

            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 2 - Ticket Médio");

            #region Ticket Médio

            // Counts every sale in vendasTurno, including settled pending fuelings.
            int qtCupons = vendasTurno.Count;
            string buffer = "Total de pessoas atendidas";
            string valorFormatado = qtCupons.ToString();
            // Label on the left, value on the right, spaces between. Example: with 48 columns, the
            // 26-character label and the value "12" get 48 − 26 − 2 = 20 spaces. new string(' ',
            // n) throws ArgumentOutOfRangeException when label and value together exceed the
            // width.
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado).PadLeft(colunasImpressaoECF));

            double ticketMedioGeralVendas = 0;

            // Guarded so an empty shift prints 0,00 instead of dividing by zero. Example: 4 sales
            // summing 200.00 give 50.00.
            if (qtCupons > 0)
                ticketMedioGeralVendas = Math.Round(obterSomaValorVendas(vendasTurno) / qtCupons, 2);

            buffer = "Ticket medio geral de vendas";
            valorFormatado = ticketMedioGeralVendas.ToString("c");
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado).PadLeft(colunasImpressaoECF));

            sb.AppendLine();

            buffer = "Total de pessoas atendidas na loja";
            valorFormatado = totalPessoasAtendidasLoja.ToString();
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado).PadLeft(colunasImpressaoECF));

            double ticketMedioGeralVendaLoja = 0;
            // Same guard for the store average. Example: 150.00 over 3 customers prints 50.00.
            if (totalPessoasAtendidasLoja > 0)
                ticketMedioGeralVendaLoja = Math.Round(valorVendasLojaTotal / totalPessoasAtendidasLoja, 2);

            buffer = "Ticket medio geral vendas loja";
            valorFormatado = ticketMedioGeralVendaLoja.ToString("c");
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado).PadLeft(colunasImpressaoECF));

            sb.AppendLine();

            List<Melnorel.RenlaZa.Data.Afericao> lstAfericoes;

            // Aferições follow the consolidation choice. The consolidated list is also reused by
            // the totalizer block when Perfil88 is on.
            if (paramPerfil88)
                lstAfericoes = Afericao.RecuperarAfericoesTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
            else
                lstAfericoes = Afericao.RecuperarAfericoesCaixa(caixa);

            int qtAferecoes = 0;
            double valorAferecoes = 0;

            // Count and value of the aferições, returned through out parameters.
            obterDetalhesAfericoes(lstAfericoes, out qtAferecoes, out valorAferecoes);

            // Aferições count as fuelings, and their value joins the fuel amount. Example: 20
            // sales worth 1000.00 plus 2 aferições worth 40.00 give 1040.00 / 22 = 47.27.
            int totalQtAbastEMedidas = qtAbastecimentos + qtAferecoes;
            double novoAbastLitrosEMedidas = Math.Round((valorCustoMercadoriasVendidasTotal + valorAferecoes), 2);

            buffer = "No. abastecimentos de combustivel";
            valorFormatado = totalQtAbastEMedidas.ToString();
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado).PadLeft(colunasImpressaoECF));

            double ticketMedioGeralAbast = 0;
            if (totalQtAbastEMedidas > 0)
                ticketMedioGeralAbast = Math.Round(novoAbastLitrosEMedidas / totalQtAbastEMedidas, 2);

            buffer = "Media abastecim. combustivel";
            valorFormatado = ticketMedioGeralAbast.ToString("c");
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado).PadLeft(colunasImpressaoECF));

            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 3 - Informe de Troco");

            #region Informe de Troco

            // Filled only when the cheque-troco server answers. It stays null when Perfil201 is
            // off, in attendant mode or on server failure, and the pending-cheque list in Bloco 12
            // then prints nothing.
            List<DocumentoQuitacaoPostoFacil> listaChequesTroco = null;
            int totalGeralChequesTroco = 0;

            // Quando é fechado com relação ao funcionário esse informe não tem sentido
            if (!abastPendsDetectadoBaixados)
            {
                // Only reached when the attendant screen flow did not complete. The four troco
                // lines read the pre-filled dictionary directly.
                sb.AppendLine();
                sb.AppendLine(Util.CentralizarTexto(" INFORME DE TROCO ", colunasImpressaoECF, '='));

                if (Util.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Comum, "Gera Coluna - Troco em Dinheiro");
                buffer = "Troco em Dinheiro";
                // "R$" plus the amount padded to columns − 30. With 48 columns that is 18, so the
                // value takes 20 characters, right-aligned by the spaces computed on the next
                // line.
                valorFormatado = simboloMoeda + trocosEmDinheiroPorClasse[ClassesFormaPagamentoOrigemTroco.Dinheiro].ToString("0.00").PadLeft(colunasImpressaoECF - 30);
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                if (Util.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Comum, "Gera Coluna - Troco a Vista");

                buffer = "Troco em Cheque a Vista";
                valorFormatado = simboloMoeda + trocosEmDinheiroPorClasse[ClassesFormaPagamentoOrigemTroco.Cheque].ToString("0.00").PadLeft(colunasImpressaoECF - 30);
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                if (Util.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Comum, "Gera Coluna - Troco em Cheque Pre");

                buffer = "Troco em Cheque Pre";
                valorFormatado = simboloMoeda + trocosEmDinheiroPorClasse[ClassesFormaPagamentoOrigemTroco.ChequePre].ToString("0.00").PadLeft(colunasImpressaoECF - 30);
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                if (Util.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Comum, "Gera Coluna - Troco em Cartão");

                buffer = "Troco em Cartão";
                valorFormatado = simboloMoeda + trocosEmDinheiroPorClasse[ClassesFormaPagamentoOrigemTroco.Cartao].ToString("0.00").PadLeft(colunasImpressaoECF - 30);
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                // The pending cheque-troco balance is a caixa-wide figure, so it is asked for only
                // outside attendant mode and only with Perfil201 set to "s".
                if (!fechadoCaixaPorFuncionario)
                {
                    // Caixa imprime os Cheques Troco pendentes do servidor
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil201) == "s")
                    {
                        sb.AppendLine();
                        bool falhaServidorChequesTroco;
                        double saldoGeralchequesTrocoPendentes;
                        // One call returns the pending list, the total count and the balance. The
                        // list is kept for the RELACAO DE CHEQUES TROCO PENDENTES section further
                        // down.
                        listaChequesTroco = Cheque.RecuperarChequesPropriosPFWin(out falhaServidorChequesTroco, false, false,
                             int.MaxValue, true, out totalGeralChequesTroco, out saldoGeralchequesTrocoPendentes);
                        // On server failure a notice is printed and the list is cleared, so the
                        // later pending-cheque section is skipped as well.
                        if (falhaServidorChequesTroco)
                        {
                            sb.AppendLine(Util.CentralizarTexto(" < Servidor Chq.Troco nao estava ativo > ", colunasImpressaoECF));
                            listaChequesTroco = null;
                        }
                        else
                        {
                            if (Util.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Comum, "Gera Coluna - Saldo Chq.Troco Pendente");

                            buffer = "Saldo Chq.Troco Pendente";
                            valorFormatado = simboloMoeda + saldoGeralchequesTrocoPendentes.ToString("0.00").PadLeft(colunasImpressaoECF - 30);
                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                        }
                    }
                }
            }

            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 4 - Entrada/Resumo");

            #region Entrada/Resumo

            // Sum of the entry lines (A). It stays 0 when Perfil89 is off, and the difference is
            // printed only under the same profile.
            double totalEntradasRelatorio = 0D; // Entrada (A) 

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil89) == "s")
            {
                sb.AppendLine();
                sb.AppendLine(Util.CentralizarTexto(" ENTRADA/RESUMO ", colunasImpressaoECF, '='));

                #region Venda de combustível (A1)

                // With Perfil94 at 0, the fuel entry is recomputed from each encerrante's
                // QuantidadeCalculada times a price per litre, and the sales-based amount is
                // discarded.
                if (paramPerfil94 == 0)
                {
                    // Venda de combustível calculada pelos encerrantes
                    valorCustoMercadoriasVendidasTotal = 0D;
                    if (!Util.IsNullOrEmpty(encerrantesTurno))
                    {
                        foreach (EncerranteTurno encTurno in encerrantesTurno)
                        {
                            double precoLitro = 0D;
                            // The rounding rule depends on whether the bico is automated. A
                            // BicoFora bico is treated as Normal even with automation on.
                            tipoEntidadeItemVendaCombustivel = (Sistema.UtilizaAutomacaoBombas && !encTurno.Bico.BicoFora ?
                                TiposEntidadeItemVenda.Automacao : TiposEntidadeItemVenda.Normal);

                            // The price seen in sales for this bico is preferred. The current
                            // price of the encerrante's fuel is looked up only when no positive
                            // sales price exists.
                            if (precoUnitarioPorBico.ContainsKey(encTurno.Bico.Id))
                                precoLitro = precoUnitarioPorBico[encTurno.Bico.Id];

                            if (precoLitro <= 0D)
                            {
                                PrecoCombustivel precoCombustivelEncerrante = Combustivel.RecuperarPrecoVigente(encTurno.Combustivel);
                                if (precoCombustivelEncerrante != null)
                                    precoLitro = encTurno.Bico.ObterPrecoUnitario(precoCombustivelEncerrante);
                            }

                            // Encerrantes without a positive price add nothing. Their litres do
                            // not reach the fuel entry line.
                            if (precoLitro > 0D)
                            {
                                // Example: 100.000 litres at 5.899 gives 589.90 when no rounding
                                // is required by the entity type. The running total is rounded to
                                // cents after each encerrante.
                                double valor = Venda.CalcularValorTotalItem(encTurno.QuantidadeCalculada, precoLitro,
                                    Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidadeItemVendaCombustivel, false));

                                valorCustoMercadoriasVendidasTotal = Math.Round(valorCustoMercadoriasVendidasTotal + valor, 2);
                            }
                        }
                    }
                }

                buffer = "COMBUSTIVEL";
                // Entry layout: "R$" + amount padded to columns − 34 + " (-)". With 48 columns
                // that is 2 + 14 + 4 = 20 characters, the same width as the separator line above
                // the subtotal. Entries carry (-) and exits (+).
                valorFormatado = simboloMoeda + valorCustoMercadoriasVendidasTotal.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorCustoMercadoriasVendidasTotal, 2);

                // Printed only for a positive total. It is matched by the NOTAS A PRAZO (CONSUMO)
                // exit, so it does not move the difference.
                if (totalConsumosPropriosCombustiveis > 0)
                {
                    buffer = "CONSUMO COMBUSTIVEL";
                    valorFormatado = simboloMoeda + totalConsumosPropriosCombustiveis.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + totalConsumosPropriosCombustiveis, 2);
                }

                #endregion

                #region Venda de Serviços (A2)
                // Perfil91 at "0" prints one SERVICOS total. Any other value prints one line per
                // nivel-1 service group, using the description looked up by group Id.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil91) == "0")
                {
                    // Total genérico de serviços
                    double valorTotalVendaServicos = obterValorTotalVendaServicos(totalVendasServicosPorNivel1);

                    buffer = "SERVICOS";
                    valorFormatado = simboloMoeda + valorTotalVendaServicos.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorTotalVendaServicos, 2);
                }
                else
                {
                    if (listaServicoNivel1 == null)
                        listaServicoNivel1 = Servico.RecuperarTodosServicoNivel1();

                    foreach (KeyValuePair<int, double> resumoSERV in totalVendasServicosPorNivel1)
                    {
                        string grupo = obterDescricaoServicoNivel1(listaServicoNivel1, resumoSERV.Key);

                        // Group descriptions are limited to columns − 21 characters so the amount
                        // column fits on the same line.
                        buffer = Util.SubstringEx(grupo, colunasImpressaoECF - 21);
                        valorFormatado = simboloMoeda + resumoSERV.Value.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                        totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + resumoSERV.Value, 2);
                    }
                }

                #endregion

                #region Vendas de Produtos (A3)
                int paramPerfil90 = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil90));     // Venda de produtos por nível (0 = total; 1 = nível 1; 2 = nível 2)

                // Perfil90: 0 prints one product total, 1 prints nivel-1 groups, 2 prints nivel-2
                // groups. Any other value prints no product line and adds no products to entry A.
                if (paramPerfil90 == 0)
                {
                    double valorTotalVendaProdutos = obterValorTotalVendaProdutos(totalVendasProdutosPorNivel1);

                    buffer = "VENDA PRODUTOS";
                    valorFormatado = simboloMoeda + valorTotalVendaProdutos.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorTotalVendaProdutos, 2);
                }
                else if (paramPerfil90 == 1)
                {
                    if (totalVendasProdutosPorNivel1.Count > 0)
                    {
                        if (listaProdutoNivel1 == null)
                            listaProdutoNivel1 = Produto.RecuperarTodosProdutoNivel1();

                        foreach (KeyValuePair<int, double> resumoPN1 in totalVendasProdutosPorNivel1)
                        {
                            string grupo = obterDescricaoProdutoNivel1(listaProdutoNivel1, resumoPN1.Key);

                            buffer = Util.SubstringEx(grupo, colunasImpressaoECF - 21);
                            valorFormatado = simboloMoeda + resumoPN1.Value.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                            totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + resumoPN1.Value, 2);
                        }
                    }
                }
                else if (paramPerfil90 == 2)
                {
                    if (totalVendasProdutosPorNivel2.Count > 0)
                    {
                        if (listaProdutoNivel2 == null)
                            listaProdutoNivel2 = Produto.RecuperarTodosProdutoNivel2();

                        foreach (KeyValuePair<int, double> resumoPN2 in totalVendasProdutosPorNivel2)
                        {
                            string grupo = obterDescricaoProdutoNivel2(listaProdutoNivel2, resumoPN2.Key);

                            buffer = Util.SubstringEx(grupo, colunasImpressaoECF - 21);
                            valorFormatado = simboloMoeda + resumoPN2.Value.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                            totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + resumoPN2.Value, 2);
                        }
                    }
                }

                // Printed and added only when positive. Zero consumption adds no line.
                if (totalConsumosPropriosProdutos > 0)
                {
                    buffer = "CONSUMO PRODUTOS";
                    valorFormatado = simboloMoeda + totalConsumosPropriosProdutos.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + totalConsumosPropriosProdutos, 2);
                }
                #endregion

                #region Outras Entradas Permitidas pelo PDV (A5)
                buffer = "RECEITAS";
                // Only receitas without a cash modality (null ModalidadeCaixa or Id ≤ 0) count
                // here. Receitas tied to a modality are left out of this line.
                double valorReceitas = Math.Round(movAtuais.Where(m => m is Receita && (m.ModalidadeCaixa == null || m.ModalidadeCaixa.Id <= 0)).Sum(m => m.Valor), 2);
                valorFormatado = simboloMoeda + valorReceitas.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorReceitas, 2);

                buffer = "RECEB. CHEQUES TERCEIROS";
                // Troco given as third-party cheque is shown as an entry, and 0 when no such troco
                // exists. The ContainsKey check keeps the indexer from throwing for a missing
                // form.
                double valorTotalTrocoGeradoEmChequeTerceiros = ((!Util.IsNullOrEmpty(totalTrocoPorForma) && totalTrocoPorForma.ContainsKey(FormasTroco.ChequeTerceiro)) ? totalTrocoPorForma[FormasTroco.ChequeTerceiro] : 0D);
                valorFormatado = simboloMoeda + valorTotalTrocoGeradoEmChequeTerceiros.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorTotalTrocoGeradoEmChequeTerceiros, 2);

                buffer = "CHEQUES TROCO (PROPRIOS)";
                double valorTotalTrocoGeradoEmChequeProprio = ((!Util.IsNullOrEmpty(totalTrocoPorForma) && totalTrocoPorForma.ContainsKey(FormasTroco.ChequeProprio)) ? totalTrocoPorForma[FormasTroco.ChequeProprio] : 0D);
                valorFormatado = simboloMoeda + valorTotalTrocoGeradoEmChequeProprio.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorTotalTrocoGeradoEmChequeProprio, 2);

                buffer = "HAVER CLIENTE";
                double valorTotalRecebimentosGerandoHaver = 0D;
                double valorTotalHaverGeradoQuitacoes = 0D;
                // Only positive quitações contribute their generated haver. Negative ones are
                // handled as the PAGAMENTO HAVER CLIENTE exit.
                valorTotalHaverGeradoQuitacoes = Math.Round(listaQuitacoes.Where(q => q.ValorTotal > 0D).Sum(q => q.ValorHaverGerado), 2);
                valorTotalRecebimentosGerandoHaver = Math.Round(haveresAdiantamentos.Where(h => h.Tipo == TiposHaverAdiantamento.PagHaver).Sum(h => h.Valor), 2);
                valorTotalRecebimentosGerandoHaver = Math.Round(valorTotalRecebimentosGerandoHaver + valorTotalHaverGeradoQuitacoes, 2);
                valorFormatado = simboloMoeda + valorTotalRecebimentosGerandoHaver.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorTotalRecebimentosGerandoHaver, 2);

                buffer = "RECEBIMENTO CLIENTE";
                // Example: a quitação of 100.00 that generated 15.00 of haver splits into HAVER
                // CLIENTE 15.00 (plus any PagHaver receipts) and RECEBIMENTO CLIENTE 85.00. The
                // receipt line subtracts the haver without rounding again.
                double valorTotalRecebimentosDeCliente = Math.Round(listaQuitacoes.Where(q => q.ValorTotal > 0D).Sum(q => q.ValorTotal), 2);
                valorTotalRecebimentosDeCliente = valorTotalRecebimentosDeCliente - valorTotalHaverGeradoQuitacoes;
                valorFormatado = simboloMoeda + valorTotalRecebimentosDeCliente.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorTotalRecebimentosDeCliente, 2);

                buffer = "ACRESCIMO";
                // Item increments minus the preferred-customer part. Example: 30.00 of increments,
                // 10.00 of them preferred, prints 20.00 here and 10.00 on the next line.
                double acrescimoValorVendas = Math.Round(valorTotalItensAcrescimoVendas - valorTotalAcrescimoClientePref, 2);
                valorFormatado = simboloMoeda + acrescimoValorVendas.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + acrescimoValorVendas, 2);

                buffer = "ACRESCIMO CLIENTE PREF.";
                valorFormatado = simboloMoeda + valorTotalAcrescimoClientePref.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalEntradasRelatorio = Math.Round(totalEntradasRelatorio + valorTotalAcrescimoClientePref, 2);

                // Linha Separadora
                buffer = "";
                // Twenty characters, the same width as an amount with its sign at 48 columns,
                // placed over the amount column.
                valorFormatado = "----------------    ";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                // Total Parcial (A)
                buffer = "SUB TOTAL (A)";
                // Printed total of all entry lines above. It is also the A term of the difference.
                valorFormatado = simboloMoeda + totalEntradasRelatorio.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                #endregion
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 5 - Saida/Fechamento");

            #region Saída/Fechamento

            double totalSaidasRelatorio = 0D; // Saída (B)

            // Outside attendant mode, the exits include the non-fiscal modalities entered at the
            // till conference. In attendant mode the list stays empty and only computed exits
            // appear.
            List<ModalidadeCaixa> modalidadesCaixa_NaoFiscais = new List<ModalidadeCaixa>();
            if (!fechadoCaixaPorFuncionario)
            {
                if (paramPerfil88)
                {
                    modalidadesCaixa_NaoFiscais = RecuperarModalidadesCaixaPorTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                    if (!Util.IsNullOrEmpty(caixa.ModalidadesCaixa))
                    {
                        foreach (ModalidadeCaixa modalidade in caixa.ModalidadesCaixa)
                        {
                            // In consolidated mode, modalities with Id 0 from this caixa's own
                            // collection are appended to those retrieved for the turn.
                            if (modalidade.Id == 0)
                                modalidadesCaixa_NaoFiscais.Add(modalidade);
                        }
                    }
                }
                else
                    modalidadesCaixa_NaoFiscais = caixa.ModalidadesCaixa.ToList();
            }

            sb.AppendLine();
            sb.AppendLine(Util.CentralizarTexto(" SAIDA/FECHAMENTO ", colunasImpressaoECF, '='));

            // True when any Sangria exists among the movements, whatever its modality. It decides
            // the DIFERENCA title and whether the contábil cash may be printed.
            bool existeUmaSangriaSemCoberturaNaMoeda = movAtuais.Where(m => m is Sangria).FirstOrDefault() != null;
            // DINHEIRO is printed after a completed attendant screen flow. Otherwise it is printed
            // only with no Sangria and either Perfil92 at "s" or no Moeda modality recorded.
            // Example: no sangria, Perfil92 "n", only a Debito modality → true.
            bool tratarDinheiroContabil = (abastPendsDetectadoBaixados
                // OU CASO não exista sangria e
                || (!existeUmaSangriaSemCoberturaNaMoeda
                    && (
                        // 1 - tratarDinheiroContabil na modalidade
                        LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil92) == "s"
                        // 2 - OU CASO - Na conferência de caixa não foi informada nenhuma modalidade da moeda
                        || caixa.ModalidadesCaixa.Where(m => m.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Moeda).FirstOrDefault() == null)
                    )
            );

            if (tratarDinheiroContabil)
            {
                // Venda em dinheiro (B1):
                double valorDinheiroContabilPDV = (fechadoCaixaPorFuncionario ? valorTotalItensVendas : caixa.DinheiroContabil);
                double valorDigitadoFuncionarioDinheiro = obterValorDigitadoFuncionario(valorDinheiroContabilPDV,
                    valoresItemFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.Dinheiro, TiposCartao.OutrosCastoes);

                buffer = "DINHEIRO";
                valorFormatado = simboloMoeda + valorDigitadoFuncionarioDinheiro.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + valorDigitadoFuncionarioDinheiro, 2);
            }

            // Outras Saídas (modalidades de caixa)
            foreach (ModalidadeCaixa moedc in modalidadesCaixa_NaoFiscais.OrderBy(mc => mc.TipoModalidadeCaixa.NaturezaFinanceira).ThenBy(mc => mc.Id))
            {
                // Zero or negative modality values are skipped entirely, with no line and no
                // effect on the exit total.
                if (moedc.Valor <= 0D)
                    continue;

                string sinal;
                // Debito modalities add to exits and print (+). Every other nature is subtracted
                // and prints (-). Example: Debito 200.00 and another of 50.00 give +150.00.
                if (moedc.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Debito)
                {
                    sinal = "+";
                    totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + moedc.Valor, 2);
                }
                else
                {
                    sinal = "-";
                    totalSaidasRelatorio = Math.Round(totalSaidasRelatorio - moedc.Valor, 2);
                }

                // A null description becomes an empty label instead of failing.
                buffer = Util.SubstringEx(moedc.TipoModalidadeCaixa.Descricao ?? string.Empty, colunasImpressaoECF - 21);
                valorFormatado = String.Format("{0} ({1})", (simboloMoeda + moedc.Valor.ToString("0.00").PadLeft(colunasImpressaoECF - 34)), sinal);
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            }

            // Sangrias sem modalidade de caixa, agrupadas por tipo de retirada
            Dictionary<int, double> sangriasSemCoberturaAgrupadasPorTipoRetirada = obterSangriasSemModalidadeCaixaAgrupadasPorTipoRetirada(movAtuais);

            if (!Util.IsNullOrEmpty(sangriasSemCoberturaAgrupadasPorTipoRetirada))
            {
                List<TipoRetirada> listaTiposRetirada = RecuperarListaTiposRetirada(null);
                foreach (var tr in sangriasSemCoberturaAgrupadasPorTipoRetirada)
                {
                    buffer = "SANGRIA " + Util.SubstringEx(listaTiposRetirada.Where(t => t.Id == tr.Key).Select(t => t.Descricao).FirstOrDefault(), colunasImpressaoECF - 29);
                    valorFormatado = simboloMoeda + tr.Value.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + tr.Value, 2);
                }
            }

            // Cash supplies without a modality are subtracted from exits, because that cash came
            // into the till instead of leaving it.
            double suprimetoForcos = Math.Round(movAtuais.Where(m => m is Suprimento && (m.ModalidadeCaixa == null || m.ModalidadeCaixa.Id <= 0)).Sum(m => m.Valor), 2);
            buffer = "SUPRIMENTO/REFORCO DH";
            valorFormatado = simboloMoeda + suprimetoForcos.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (-)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio - suprimetoForcos, 2);

            // Saídas Permitidas pelo PDV (B3)
            double valorTotalChequeAVista = obterValorDigitadoFuncionario(valorTotalChequesAVista, valoresItemFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.ChequeAVista, null);
            buffer = "CHEQUE A VISTA";
            valorFormatado = simboloMoeda + valorTotalChequeAVista.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + valorTotalChequeAVista, 2);

            double valorTotalChequePre = obterValorDigitadoFuncionario(valorTotalChequesPre, valoresItemFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.ChequePreDatado, null);
            buffer = "CHEQUE PRE-DATADO";
            valorFormatado = simboloMoeda + valorTotalChequePre.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + valorTotalChequePre, 2);

            double adicionouCustoPOSTEFCred;
            // TEF card summaries are always printed, each returning the amount it added to exits.
            adicionouCustoPOSTEFCred = adicionarTextoPagamentoCartaoResumido(colunasImpressaoECF, totalPgtosTEFCreditoPorCartao,
                sb, simboloMoeda, TiposTEF.TEF, TiposPagamentoTEF.Credito, valoresItemFechamentoCaixaFuncionario);
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + adicionouCustoPOSTEFCred, 2);

            double adicionouCustoPOSTEFDeb;
            adicionouCustoPOSTEFDeb = adicionarTextoPagamentoCartaoResumido(colunasImpressaoECF, totalPgtosTEFDebitoPorCartao,
                sb, simboloMoeda, TiposTEF.TEF, TiposPagamentoTEF.Debito, valoresItemFechamentoCaixaFuncionario);
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + adicionouCustoPOSTEFDeb, 2);

            double adicionouCustoPOSTEFOutros;
            adicionouCustoPOSTEFOutros = adicionarTextoPagamentoCartaoResumido(colunasImpressaoECF, totalPgtosTEFOutrosPorCartao,
                sb, simboloMoeda, TiposTEF.TEF, TiposPagamentoTEF.Outros, valoresItemFechamentoCaixaFuncionario);
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + adicionouCustoPOSTEFOutros, 2);

            // Pagamentos em Cartão POS, apenas quando o funcionário não informou os valores
            if (valoresItemFechamentoCaixaFuncionario == null || valoresItemFechamentoCaixaFuncionario.Count <= 0)
            {
                double adicionouCustoPOSCartoesCred;
                adicionouCustoPOSCartoesCred = adicionarTextoPagamentoCartaoResumido(colunasImpressaoECF, totalPgtosPOSCreditoPorCartao,
                    sb, simboloMoeda, TiposTEF.POS, TiposPagamentoTEF.Credito, valoresItemFechamentoCaixaFuncionario);
                totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + adicionouCustoPOSCartoesCred, 2);

                double adicionouCustoPOSCartoesDeb;
                adicionouCustoPOSCartoesDeb = adicionarTextoPagamentoCartaoResumido(colunasImpressaoECF, totalPgtosPOSDebitoPorCartao,
                    sb, simboloMoeda, TiposTEF.POS, TiposPagamentoTEF.Debito, valoresItemFechamentoCaixaFuncionario);
                totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + adicionouCustoPOSCartoesDeb, 2);

                double adicionouCustoPOSCartoesOutros;
                adicionouCustoPOSCartoesOutros = adicionarTextoPagamentoCartaoResumido(colunasImpressaoECF, totalPgtosPOSOutrosPorCartao,
                    sb, simboloMoeda, TiposTEF.POS, TiposPagamentoTEF.Outros, valoresItemFechamentoCaixaFuncionario);
                totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + adicionouCustoPOSCartoesOutros, 2);
            }

            #region Notas a prazo (Consumo + Vendas)
            // Notas a prazo are grouped by subtype Id, with 0 for notes without detail or subtype.
            // Group 0 carries a null SubtipoPrazo and is printed as NAO INFORMADO.
            var agrupadorNotasAPrazo = notasPrazo
                .GroupBy(x => x.DetalhePagamentoNotaPrazo != null && x.DetalhePagamentoNotaPrazo.SubTipoPrazo != null ? x.DetalhePagamentoNotaPrazo.SubTipoPrazo.Id : 0)
                .Select(g => new
                {
                    SubtipoPrazo = g.Key > 0 ? g.First().DetalhePagamentoNotaPrazo.SubTipoPrazo : null,
                    NotasPrazo = g.ToList()
                }).ToList();

            // The grouped lines need Perfil267 and a positive prazo total. Otherwise a single
            // NOTAS A PRAZO line is printed, even at 0.00.
            if (paramPerfil267 && valorTotalNotasPrazo > 0)
            {
                double totalPgtoTipoAPrazo = 0D;
                if (agrupadorNotasAPrazo != null)
                {
                    foreach (var sub in agrupadorNotasAPrazo)
                    {
                        // Each subgroup sums its own notes. The per-group amounts add up to the
                        // combined total only when the note values match what obterDetalhesVendas
                        // summed.
                        totalPgtoTipoAPrazo = sub.NotasPrazo.Sum(x => x.Valor);

                        buffer = Util.SubstringEx("PRAZO - " + (sub.SubtipoPrazo != null ? sub.SubtipoPrazo.Descricao : "NAO INFORMADO"), colunasImpressaoECF - 21);
                        valorFormatado = simboloMoeda + totalPgtoTipoAPrazo.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + totalPgtoTipoAPrazo, 2);
                    }
                }
            }
            else
            {
                double totalPgtoTipoAPrazo = valorTotalNotasPrazo;
                buffer = "NOTAS A PRAZO";
                valorFormatado = simboloMoeda + totalPgtoTipoAPrazo.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + totalPgtoTipoAPrazo, 2);
            }

            // Consumption is shown as a prazo exit equal to the consumption entries, so the two
            // cancel out in B − A.
            if (totalConsumosPropriosProdutos > 0 || totalConsumosPropriosCombustiveis > 0)
            {
                buffer = "NOTAS A PRAZO (CONSUMO)";
                valorFormatado = simboloMoeda + (totalConsumosPropriosProdutos + totalConsumosPropriosCombustiveis).ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + totalConsumosPropriosProdutos + totalConsumosPropriosCombustiveis, 2);
            }
            #endregion

            #region Adiantamento de salário
            buffer = "ADIANTAMENTO/VALE";
            // Salary advances are printed as an exit, including in attendant mode, where they were
            // also subtracted from the attendant's cash.
            double totalAdiantamentosSalario = Math.Round(haveresAdiantamentos.Where(ha => (ha.Tipo == TiposHaverAdiantamento.AdiantamentoSal)).Sum(ha => ha.Valor), 2);
            valorFormatado = simboloMoeda + totalAdiantamentosSalario.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + totalAdiantamentosSalario, 2);
            #endregion

            #region Carta Frete
            double totalCartaFrete = valorTotalCartasFrete;
            buffer = "CARTA FRETE";
            valorFormatado = simboloMoeda + totalCartaFrete.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + totalCartaFrete, 2);
            #endregion

            #region Crediarios
            double totalCrediarios = valorTotalCrediarios;
            buffer = "CREDIARIO";
            valorFormatado = simboloMoeda + totalCrediarios.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + totalCrediarios, 2);
            #endregion

            #region Usar o valor das quitações negativas e do haver como saída no caixa

            buffer = "PAGAMENTO HAVER CLIENTE";
            // Negative quitações are customer credit paid out. Example: −20.00 and −5.00 sum to
            // −25.00, and multiplying by −1 prints 25.00 as an exit.
            double totalQuitacoesHaver = Math.Round(listaQuitacoes.Where(q => q.ValorTotal < 0D).Sum(q => q.ValorTotal), 2) * -1D;
            valorFormatado = simboloMoeda + totalQuitacoesHaver.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + totalQuitacoesHaver, 2);

            // Despesas Permitidas pelo PDV (B8)
            buffer = "DESPESA";
            // Only despesas without a modality are summed. Those tied to a modality already appear
            // through the modality lines.
            double totalDespesas = Math.Round(movAtuais.Where(m => m is Despesa && (m.ModalidadeCaixa == null || m.ModalidadeCaixa.Id <= 0)).Sum(m => m.Valor), 2);
            // The despesa total passes through obterValorDigitadoFuncionario with the Contabil
            // form before printing.
            double despesaTratada = obterValorDigitadoFuncionario(totalDespesas, valoresItemFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.Contabil, null);
            valorFormatado = simboloMoeda + despesaTratada.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + despesaTratada, 2);

            #endregion

            // Outras Saídas
            // Descontos/Acréscimos (B11)
            buffer = "DESCONTO";
            // Mirrors the ACRESCIMO split: item discounts minus the preferred part, then the
            // preferred part on its own line.
            double valorTotalDescontoVendas = Math.Round(valorTotalItensDescontoVendas - valorTotalDescontoClientePref, 2);
            valorFormatado = simboloMoeda + valorTotalDescontoVendas.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + valorTotalDescontoVendas, 2);

            buffer = "DESCONTO CLIENTE PREF.";
            valorFormatado = simboloMoeda + valorTotalDescontoClientePref.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + valorTotalDescontoClientePref, 2);

            // Retenções caixa (B12)
            if (valorTotalRetencoes > 0D)
            {
                // Printed only when positive.
                buffer = "RETENÇÃO DE IMPOSTO";
                valorFormatado = simboloMoeda + valorTotalRetencoes.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + valorTotalRetencoes, 2);
            }

            // Linha Separadora
            buffer = "";
            valorFormatado = "----------------    ";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

            // Total Parcial (B)
            buffer = "SUB TOTAL (B)";
            // Printed total of all exit lines. It is the B term of the difference.
            valorFormatado = simboloMoeda + totalSaidasRelatorio.ToString("0.00").PadLeft(colunasImpressaoECF - 34) + " (+)";
            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 6 - Diferença");

            #region Diferença

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil89) == "s")
            {
                sb.AppendLine();
                // With a Sangria present the difference is labelled final. Without one it is
                // marked partial because the sangria is still missing.
                if (existeUmaSangriaSemCoberturaNaMoeda)
                    sb.AppendLine(Util.CentralizarTexto(" DIFERENCA ", colunasImpressaoECF, '='));
                else
                    sb.AppendLine(Util.CentralizarTexto(" DIFERENCA PARCIAL (FALTA SANGRIA) ", colunasImpressaoECF, '='));

                // Example: B 980.00 and A 1000.00 give −20.00, printed as "(B-A) FALTA CAIXA" with
                // 20.00 and (-). A zero result prints SOBRA with (+).
                double diferencaRelatorio = Math.Round(totalSaidasRelatorio - totalEntradasRelatorio, 2);
                bool diferencaNegativa = (diferencaRelatorio < 0D);

                buffer = String.Format("(B-A) {0} CAIXA", (diferencaNegativa ? "FALTA" : "SOBRA"));
                valorFormatado = simboloMoeda + Math.Abs(diferencaRelatorio).ToString("0.00").PadLeft(colunasImpressaoECF - 34) + String.Format(" ({0})", (diferencaNegativa ? "-" : "+"));
                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 6.5 - Detalhamento do Cartão");

            #region Pg. em Cartão detalhado

            // Perfil100 is read as a number. Any value above zero enables the card detail, and a
            // non-numeric value counts as off only if Util.ToInt32 yields 0 or less.
            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil100)) > 0)
            {
                // The card list is loaded once and handed to every detail call.
                List<Melnorel.RenlaZa.Data.Cartao> cartoes = Cartao.RecuperarListaCartoes(false, true);
                if (!Util.IsNullOrEmpty(cartoes))
                {
                    double valorCartoesForaFechamentoCaixa = 0D;
                    int qtdCartoesForaFechamentoCaixa = 0;

                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto(" DETALHAMENTO DOS CARTOES ", colunasImpressaoECF, '='));

                    if (valoresItemFechamentoCaixaFuncionario == null || valoresItemFechamentoCaixaFuncionario.Count <= 0)
                    {
                        // With no typed values, six calls print per-card detail for TEF and POS
                        // credit, debit and other. Each returns its amount and count through out
                        // variables, which are added to the card grand total and to the exit
                        // total.
                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, qtPgtosTEFCreditoPorCartao, totalPgtosTEFCreditoPorCartao, sb, simboloMoeda, "CARTAO CREDITO TEF", TiposTEF.TEF, out double somaValor, out int somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;

                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, qtPgtosTEFDebitoPorCartao, totalPgtosTEFDebitoPorCartao, sb, simboloMoeda, "CARTAO DEBITO TEF", TiposTEF.TEF, out somaValor, out somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;

                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, qtPgtosTEFOutrosPorCartao, totalPgtosTEFOutrosPorCartao, sb, simboloMoeda, "CARTAO OUTROS TEF", TiposTEF.TEF, out somaValor, out somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;

                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, qtPgtosPOSCreditoPorCartao, totalPgtosPOSCreditoPorCartao, sb, simboloMoeda, "CARTAO CREDITO POS", TiposTEF.POS, out somaValor, out somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;

                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, qtPgtosPOSDebitoPorCartao, totalPgtosPOSDebitoPorCartao, sb, simboloMoeda, "CARTAO DEBITO POS", TiposTEF.POS, out somaValor, out somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;

                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, qtPgtosPOSOutrosPorCartao, totalPgtosPOSOutrosPorCartao, sb, simboloMoeda, "CARTAO OUTROS POS", TiposTEF.POS, out somaValor, out somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;
                    }
                    else
                    {
                        // With typed values, the quantity dictionary is null and the amounts come
                        // from the typed list filtered by card kind. All three calls pass
                        // TiposTEF.TEF.
                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, null, obterCartoesInformadoFuncionarioFechamentoCaixa(valoresItemFechamentoCaixaFuncionario,
                            TiposCartao.CreditoVista), sb, simboloMoeda, "CARTAO CREDITO", TiposTEF.TEF, out double somaValor, out int somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;

                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, null, obterCartoesInformadoFuncionarioFechamentoCaixa(valoresItemFechamentoCaixaFuncionario,
                            TiposCartao.Debito), sb, simboloMoeda, "CARTAO DEBITO", TiposTEF.TEF, out somaValor, out somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;

                        adicionarTextoPagamentoCartaoDetalhado(cartoes, colunasImpressaoECF, null, obterCartoesInformadoFuncionarioFechamentoCaixa(valoresItemFechamentoCaixaFuncionario,
                            TiposCartao.OutrosCastoes), sb, simboloMoeda, "CARTAO OUTROS", TiposTEF.TEF, out somaValor, out somaQt);
                        totalSaidasRelatorio = Math.Round(totalSaidasRelatorio + somaValor, 2);
                        valorCartoesForaFechamentoCaixa = Math.Round(valorCartoesForaFechamentoCaixa + somaValor, 2);
                        qtdCartoesForaFechamentoCaixa += somaQt;
                    }

                    buffer = "";
                    valorFormatado = "----------------";
                    // Only two placeholders are used. The separator is right-aligned over the card
                    // amount column.
                    sb.AppendLine(String.Format("{0}{1}", new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    buffer = "TOTAL GERAL CARTOES";
                    // A positive count prints count (3 wide) and amount (11 wide), 14 characters
                    // in all. With no count only the amount is printed, padded to the same 14
                    // characters.
                    if (qtdCartoesForaFechamentoCaixa > 0)
                        valorFormatado = qtdCartoesForaFechamentoCaixa.ToString().PadLeft(3) + valorCartoesForaFechamentoCaixa.ToString("0.00").PadLeft(11);
                    else
                        valorFormatado = valorCartoesForaFechamentoCaixa.ToString("0.00").PadLeft(14);

                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 7 - Venda Transferida Para Outros PDVs");

            #region Venda transferida para outro PDV que recebeu (PDV Destino)
            List<Melnorel.RenlaZa.Data.Venda> vendasPDVDestino;
            List<MovimentoCaixa> movPDVDestino;
            // In consolidated mode, transferred records are picked from what was already loaded.
            // These are records whose origin PDV is set and differs from the caixa's PDV.
            // Otherwise they are fetched for this PDV, date and turn.
            if (paramPerfil88)
            {
                vendasPDVDestino = vendasTurno.Where(v => v.NumeroPDVOrigem > 0 && v.NumeroPDVOrigem != v.Caixa.NumeroPDV).ToList();
                movPDVDestino = movAtuais.Where(m => m.NumeroPDVOrigem > 0 && m.NumeroPDVOrigem != m.Caixa.NumeroPDV).ToList();
            }
            else
            {
                vendasPDVDestino = Venda.RecuperarVendasTransferidas(caixa.NumeroPDV, caixa.DataMovimento, caixa.Turno);
                movPDVDestino = RecuperarMovimentosCaixaTransferidos(caixa.NumeroPDV, caixa.DataMovimento, caixa.Turno);
            }

            // The block appears only when there is at least one transferred sale or movement.
            if (vendasPDVDestino.Count > 0 || movPDVDestino.Count > 0)
            {
                // Width of the PDV description column. Example: 48 columns give 15 characters
                // between the separator and the arrow.
                int colunas = colunasImpressaoECF - 33;

                sb.AppendLine();
                sb.AppendLine(Util.CentralizarTexto(" VENDA TRANSFERIDA PARA OUTROS PDVs ", colunasImpressaoECF, '='));

                List<Melnorel.RenlaZa.Data.PDV> listaPDVs = PDV.RecuperarTodos();

                if (movPDVDestino.Count > 0)
                {
                    // Suprimentos enviados para outro PDV
                    var listaSuprimentosPorPDV = movPDVDestino.Where(m => m is Suprimento).GroupBy(m => m.Caixa.NumeroPDV).Select(g => new { PDV = g.Key, SomaValorTotal = Math.Round(g.Sum(m => m.Valor), 2) });
                    // Per receiving PDV, in PDV order, the summed supplies are printed with the
                    // PDV number, its description and the amount padded to 10. Sangrias, despesas
                    // and receitas below follow the same pattern.
                    foreach (var lpdv in listaSuprimentosPorPDV.OrderBy(g => g.PDV))
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV(listaPDVs, lpdv.PDV);
                        sb.AppendLine(String.Format("SUPRIM. PDV:{0:00}{1}{2} --> {3} {4}", lpdv.PDV, (Util.IsNullOrTrimEmpty(descricaoCoberturaPDV) ? " " : "-"),
                            Util.SubstringEx(descricaoCoberturaPDV, colunas).PadRight(colunas), simboloMoeda, lpdv.SomaValorTotal.ToString("0.00").PadLeft(10)));
                    }

                    // Sangrias enviadas para outro PDV
                    var listaSangriasPorPDV = movPDVDestino.Where(m => m is Sangria).GroupBy(m => m.Caixa.NumeroPDV).Select(g => new { PDV = g.Key, SomaValorTotal = Math.Round(g.Sum(m => m.Valor), 2) });
                    foreach (var lpdv in listaSangriasPorPDV.OrderBy(g => g.PDV))
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV(listaPDVs, lpdv.PDV);
                        sb.AppendLine(String.Format("SANGRIA PDV:{0:00}{1}{2} --> {3} {4}", lpdv.PDV, (Util.IsNullOrTrimEmpty(descricaoCoberturaPDV) ? " " : "-"),
                            Util.SubstringEx(descricaoCoberturaPDV, colunas).PadRight(colunas), simboloMoeda, lpdv.SomaValorTotal.ToString("0.00").PadLeft(10)));
                    }

                    // Despesas enviadas para outro PDV
                    var listaDespesasPorPDV = movPDVDestino.Where(m => m is Despesa).GroupBy(m => m.Caixa.NumeroPDV).Select(g => new { PDV = g.Key, SomaValorTotal = Math.Round(g.Sum(m => m.Valor), 2) });
                    foreach (var lpdv in listaDespesasPorPDV.OrderBy(g => g.PDV))
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV(listaPDVs, lpdv.PDV);
                        sb.AppendLine(String.Format("DESPESA PDV:{0:00}{1}{2} --> {3} {4}", lpdv.PDV, (Util.IsNullOrTrimEmpty(descricaoCoberturaPDV) ? " " : "-"),
                            Util.SubstringEx(descricaoCoberturaPDV, colunas).PadRight(colunas), simboloMoeda, lpdv.SomaValorTotal.ToString("0.00").PadLeft(10)));
                    }

                    // Receitas enviadas para outro PDV
                    var listaReceitasPorPDV = movPDVDestino.Where(m => m is Receita).GroupBy(m => m.Caixa.NumeroPDV).Select(g => new { PDV = g.Key, SomaValorTotal = Math.Round(g.Sum(m => m.Valor), 2) });
                    foreach (var lpdv in listaReceitasPorPDV.OrderBy(g => g.PDV))
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV(listaPDVs, lpdv.PDV);
                        sb.AppendLine(String.Format("RECEITA PDV:{0:00}{1}{2} --> {3} {4}", lpdv.PDV, (Util.IsNullOrTrimEmpty(descricaoCoberturaPDV) ? " " : "-"),
                            Util.SubstringEx(descricaoCoberturaPDV, colunas).PadRight(colunas), simboloMoeda, lpdv.SomaValorTotal.ToString("0.00").PadLeft(10)));
                    }
                }

                // Vendas enviadas para outro PDV
                if (vendasPDVDestino.Count > 0)
                {
                    // Transferred sales are summed by ValorTotalLiquido per receiving PDV.
                    var listaVendasPorPDV = vendasPDVDestino.GroupBy(v => v.Caixa.NumeroPDV).Select(g => new { PDV = g.Key, SomaValorTotal = Math.Round(g.Sum(v => v.ValorTotalLiquido), 2) });
                    foreach (var lpdv in listaVendasPorPDV.OrderBy(g => g.PDV))
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV(listaPDVs, lpdv.PDV);
                        sb.AppendLine(String.Format("VENDA   PDV:{0:00}{1}{2} --> {3} {4}", lpdv.PDV, (Util.IsNullOrTrimEmpty(descricaoCoberturaPDV) ? " " : "-"),
                            Util.SubstringEx(descricaoCoberturaPDV, colunas).PadRight(colunas), simboloMoeda, lpdv.SomaValorTotal.ToString("0.00").PadLeft(10)));
                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 8 - Venda de Combustível Por Vendedor");

            #region Venda de Combustível Por Vendedor (Funcionário do Caixa) -- abastecimentos que foram atribuídos aos funcionários

            // Printed only when some fuel was attributed to attendants and Perfil93 is not 0.
            if (resumoAbastecimentosVendidosPorFuncionario.Count > 0)
            {
                int paramPerfil93 = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil93));   // 0 = não apresenta; 2 = detalha os combustíveis por atendente
                if (paramPerfil93 != 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto(" VENDA COMBUSTIVEL POR ATENDENTE ", colunasImpressaoECF, '='));
                    sb.AppendLine(new string('=', colunasImpressaoECF));
                    // Header widths match the row layout: "CODIGO ATENDENTE" (16), columns − 40
                    // spaces and a 24-character tail.
                    sb.AppendLine("CODIGO ATENDENTE" + new string(' ', colunasImpressaoECF - 40) + "Fq      QTDE    VALOR R$");
                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    bool primeiroAbastVendidoPorFuncionario = true;
                    // Attendants are ordered by total quantity sold, highest first.
                    foreach (ResumoVendaCombustiveisPorAtendente info in resumoAbastecimentosVendidosPorFuncionario.Values.OrderByDescending(x => x.QtdeTotalAbastecimentosVendidos).ToList())
                    {
                        // Blank separator lines between attendants appear only in detail mode 2,
                        // where each attendant has its own fuel sub-table.
                        if (!primeiroAbastVendidoPorFuncionario && paramPerfil93 == 2)
                            sb.AppendLine();

                        // Row widths: 6 + 1 + (columns − 33) + 1 + 3 + 1 + 9 + 1 + 11 = columns.
                        // With 48, the name takes 15 characters.
                        sb.AppendLine(String.Format("{0} {1} {2} {3} {4}",
                            info.CodigoAtendente.ToString().PadLeft(6),
                            Util.SubstringEx(info.NomeAtendente, colunasImpressaoECF - 33).PadRight(colunasImpressaoECF - 33),
                            info.QtdeItensAbastecimentoVendidos.ToString().PadLeft(3),
                            info.QtdeTotalAbastecimentosVendidos.ToString("0.000").PadLeft(9),
                            info.ValorTotalAbastecimentosVendidos.ToString("0.00").PadLeft(11)
                        ));

                        // Combustíveis por Funcionário
                        if (paramPerfil93 == 2)
                        {
                            sb.AppendLine(new string('=', colunasImpressaoECF));
                            sb.AppendLine("COMBUSTIVEL" + new string(' ', colunasImpressaoECF - 35) + "Fq      QTDE    VALOR R$");
                            sb.AppendLine(new string('-', colunasImpressaoECF));

                            // Fuel name width. (columns − 26) + 1 + 3 + 1 + 9 + 1 + 11 fills the
                            // line exactly.
                            int collunCombustiveisVunidos = colunasImpressaoECF - 26;
                            // Each attendant's fuels are listed by quantity, highest first.
                            foreach (ItemResumoVendaCombustiveisPorAtendente itemAbastecimentoCombust in info.ItensResumoVendasPorCombustivel.Values.OrderByDescending(i => i.QtdeTotalAbastecimentos).ToList())
                            {
                                sb.AppendLine(String.Format("{0} {1} {2} {3}",
                                    Util.SubstringEx(itemAbastecimentoCombust.DescricaoCombustivel, collunCombustiveisVunidos).PadRight(collunCombustiveisVunidos),
                                    itemAbastecimentoCombust.QtdeItensAbastecimento.ToString().PadLeft(3),
                                    itemAbastecimentoCombust.QtdeTotalAbastecimentos.ToString("0.000").PadLeft(9),
                                    itemAbastecimentoCombust.ValorTotalAbastecimentos.ToString("0.00").PadLeft(11))
                                );
                            }

                        }

                        primeiroAbastVendidoPorFuncionario = false;
                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 9 - Venda de Combustível");

            #region Venda de Combustível

            // Prints only with Perfil95 at "s", and only when the source matching Perfil94 has
            // data: sales summaries for 1, encerrantes for 0.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil95) == "s")
            {
                if ((paramPerfil94 == 1 && !Util.IsNullOrEmpty(resumoAbastecimentosVendidos))
                    || (paramPerfil94 == 0 && !Util.IsNullOrEmpty(encerrantesTurno)))
                {
                    sb.AppendLine();
                    sb.AppendLine(new string('=', colunasImpressaoECF));
                    if (paramPerfil94 == 0)
                        sb.AppendLine(Util.CentralizarTexto(" VENDA COMBUSTIVEL PELO ENCERRANTE ", colunasImpressaoECF));
                    else
                        sb.AppendLine(Util.CentralizarTexto(" VENDA COMBUSTIVEL PELO CUPOM FISCAL ", colunasImpressaoECF));
                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    // Narrow printers get an abbreviated header. The gap width keeps the tail
                    // aligned with the row columns.
                    if (colunasImpressaoECF < 48)
                        sb.AppendLine(String.Format("BIC COMBUST {0}PR UN      QTDE   VALOR R$", new string(' ', colunasImpressaoECF - 38)));
                    else
                        sb.AppendLine(String.Format("BIC COMBUSTIVEL {0}PRC.UNIT.      QTDE   VALOR R$", new string(' ', colunasImpressaoECF - 46)));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    List<ResumoVendaCombustiveisPorCombustivelBicoPreco> temporarioOrdenado;
                    if (paramPerfil94 == 0)
                    {
                        // Resumo calculado pelos encerrantes, agrupado por combustível/bico/preço
                        Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco> resumoEncerrantes = new Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco>();
                        // One row per encerrante, priced as in the ENTRADA loop. Unlike that loop,
                        // a bico without a price is still listed, with 0 passed as the price.
                        foreach (EncerranteTurno encTurno in encerrantesTurno)
                        {
                            double precoLitro = 0D;
                            tipoEntidadeItemVendaCombustivel = (Sistema.UtilizaAutomacaoBombas && !encTurno.Bico.BicoFora ?
                                TiposEntidadeItemVenda.Automacao : TiposEntidadeItemVenda.Normal);

                            if (precoUnitarioPorBico.ContainsKey(encTurno.Bico.Id))
                                precoLitro = precoUnitarioPorBico[encTurno.Bico.Id];

                            if (precoLitro <= 0D)
                            {
                                PrecoCombustivel precoCombustivelEncerrante = Combustivel.RecuperarPrecoVigente(encTurno.Combustivel);
                                if (precoCombustivelEncerrante != null)
                                    precoLitro = encTurno.Bico.ObterPrecoUnitario(precoCombustivelEncerrante);
                            }

                            double valorTotalItem = Venda.CalcularValorTotalItem(encTurno.QuantidadeCalculada, precoLitro,
                                Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidadeItemVendaCombustivel, false));
                            // The key pads fuel Id to 4 and bico Id to 3 digits, so ordering by
                            // key groups by fuel, then bico, then price. Example: fuel 3, bico 12,
                            // price 5.899 → "0003|012|005.899", with the decimal separator of the
                            // current culture. Dictionary.Add throws ArgumentException when two
                            // encerrantes produce the same key.
                            string chave = String.Format("{0:0000}|{1:000}|{2:000.000}", encTurno.Combustivel.Id, encTurno.Bico.Id, precoLitro);

                            resumoEncerrantes.Add(chave, new ResumoVendaCombustiveisPorCombustivelBicoPreco
                            {
                                IdBico = encTurno.Bico.Id,
                                DescricaoCombustivel = encTurno.Combustivel.Descricao,
                                IdCombustivel = encTurno.Combustivel.Id,
                                PrecoUnitario = precoLitro,
                                TotalQuantidadeVendida = encTurno.QuantidadeCalculada,
                                TotalValorVendido = valorTotalItem
                            });
                        }

                        temporarioOrdenado = resumoEncerrantes.OrderBy(r => r.Key).Select(r => r.Value).ToList();
                    }
                    else
                        temporarioOrdenado = resumoAbastecimentosVendidos.OrderBy(r => r.Key).Select(r => r.Value).ToList();

                    // qtdBomba, totalLitros and totalValor are per-fuel subtotals reset on each
                    // fuel change. The totalGeral pair spans all rows.
                    int qtdBomba = 0;
                    double totalLitros = 0D;
                    double totalValor = 0D;
                    double totalGeralLitros = 0D;
                    double totalGeralValor = 0D;
                    bool ultimoCombustivel = false;
                    int qtCombust = 0;

                    for (int i = 0; i <= temporarioOrdenado.Count - 1; i++)
                    {
                        ultimoCombustivel = false;
                        ResumoVendaCombustiveisPorCombustivelBicoPreco temp = temporarioOrdenado[i];

                        // A fuel change is detected by comparing with the previous row. This
                        // relies on the key ordering placing each fuel's rows together.
                        if (i > 0 && (temporarioOrdenado[i - 1].IdCombustivel != temp.IdCombustivel))
                        {
                            qtdBomba = 0;
                            totalLitros = 0D;
                            totalValor = 0D;
                        }

                        qtdBomba++;
                        totalLitros = Math.Round(totalLitros + temp.TotalQuantidadeVendida, 3);
                        totalValor = Math.Round(totalValor + temp.TotalValorVendido, 2);
                        totalGeralLitros = Math.Round(totalGeralLitros + temp.TotalQuantidadeVendida, 3);
                        totalGeralValor = Math.Round(totalGeralValor + temp.TotalValorVendido, 2);

                        // Row layout: "Bnn" + 1 + (columns − 32) + 1 + 6 + 1 + 9 + 1 + 10 =
                        // columns.
                        sb.AppendLine(String.Format("B{0:00} {1} {2} {3} {4}",
                            temp.IdBico,
                            Util.SubstringEx(temp.DescricaoCombustivel, colunasImpressaoECF - 32).PadRight(colunasImpressaoECF - 32),
                            temp.PrecoUnitario.ToString("0.000").PadLeft(6),
                            temp.TotalQuantidadeVendida.ToString("0.000").PadLeft(9),
                            temp.TotalValorVendido.ToString("0.00").PadLeft(10)
                        ));

                        // Mostra sub-Total
                        if ((qtdBomba > 1) && ((i == temporarioOrdenado.Count - 1) || (temporarioOrdenado[i + 1].IdCombustivel != temp.IdCombustivel)))
                        {
                            // A SUB-TOTAL is printed only when a fuel has two or more rows and the
                            // next row is another fuel or the list ends. Example: rows for
                            // gasoline on bicos 1 and 2 print one SUB-TOTAL after bico 2.
                            sb.AppendLine((String.Format("SUB-TOTAL       " + totalLitros.ToString("0.000").PadLeft(9) + " " + totalValor.ToString("0.00").PadLeft(10)).PadLeft(colunasImpressaoECF)));
                            ultimoCombustivel = true;
                            qtCombust = qtCombust + 1;
                        }
                    }

                    // The grand total needs more than one row, and either the last row was not
                    // closed by a SUB-TOTAL or more than one SUB-TOTAL was printed. Example: one
                    // fuel with two bicos prints its SUB-TOTAL and no grand total.
                    if ((temporarioOrdenado.Count > 1) && ((!ultimoCombustivel) || (qtCombust > 1)))
                        sb.AppendLine(String.Format((("Total Combustiveis  " + totalGeralLitros.ToString("0.000").PadLeft(9)) + " " + totalGeralValor.ToString("0.00").PadLeft(10))).PadLeft(colunasImpressaoECF));
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 10 - Venda de Produtos e Serviços");

            #region Venda de Produtos e Serviços

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil96) == "s")
            {
                // Verifica se existe pelo menos um item nas listas de vendas de produtos (por nível)
                int paramPerfil90 = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil90));
                // The block runs when the product dictionary for the current level has entries, or
                // when there are service sales. Perfil90 at 0 or 2 checks nivel 2; any other value
                // checks nivel 1.
                bool existeVendaProdutos = false;

                if (paramPerfil90 == 0 || paramPerfil90 == 2)
                    existeVendaProdutos = totalVendasProdutosPorNivel2.Count > 0;
                else
                    existeVendaProdutos = totalVendasProdutosPorNivel1.Count > 0;

                if (!existeVendaProdutos)
                    existeVendaProdutos = totalVendasServicosPorNivel1.Count > 0;

                if (existeVendaProdutos)
                {
                    sb.AppendLine();
                    sb.AppendLine(new string('=', colunasImpressaoECF));
                    sb.AppendLine(Util.CentralizarTexto(" VENDA DE PRODUTOS E SERVICOS ", colunasImpressaoECF));

                    // Counters shared by the nivel-2 and nivel-1 branches. qtItensPN2 and the
                    // totalGeral pair feed the TOTAL GERAL PROD line in either branch.
                    int qtItensPorGrupo = 0;
                    int qtItensPN2 = 0;
                    double totalGeralPN2 = 0D;
                    double somaPN2 = 0D;
                    double totalGeralQtdePN2 = 0D;
                    double SomaQtdePN2 = 0D;

                    if (paramPerfil90 == 0 || paramPerfil90 == 2)
                    {
                        // Vendas de Produtos Agrupadas por Nível 2
                        if (totalVendasProdutosPorNivel2.Count > 0)
                        {
                            if (listaProdutoNivel2 == null)
                                listaProdutoNivel2 = Produto.RecuperarTodosProdutoNivel2();

                            // Groups are printed in group Id order, each with a header naming the
                            // group and the QTDE and VALOR columns.
                            foreach (KeyValuePair<int, double> pn2 in totalVendasProdutosPorNivel2.OrderBy(p => p.Key))
                            {
                                sb.AppendLine(new string('-', colunasImpressaoECF));

                                buffer = Util.SubstringEx(obterDescricaoProdutoNivel2(listaProdutoNivel2, pn2.Key), colunasImpressaoECF - 15);
                                valorFormatado = "QTDE  VALOR R$";
                                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                                sb.AppendLine(new string('-', colunasImpressaoECF));

                                // Items of the group are taken from the per-item summaries by
                                // IdNivel2 and listed by item Id.
                                List<ResumoVendas> vendasProdutosPorNivel2 = resumoVendasProdutos.Where(r => r.Value.IdNivel2 == pn2.Key).Select(
                                    r => r.Value).OrderBy(r => r.IdEntidadeItemVenda).ToList();

                                qtItensPorGrupo = vendasProdutosPorNivel2.Count;
                                qtItensPN2 = qtItensPN2 + qtItensPorGrupo;

                                // Group sums are rounded to cents. Quantities are rounded to 2
                                // decimals, so fractional litre-like quantities lose precision
                                // here.
                                somaPN2 = Math.Round(vendasProdutosPorNivel2.Sum(r => r.TotalValorVendido), 2);
                                SomaQtdePN2 = Math.Round(vendasProdutosPorNivel2.Sum(r => r.TotalQuantidadeVendida), 2);

                                totalGeralPN2 = Math.Round(totalGeralPN2 + somaPN2, 2);
                                totalGeralQtdePN2 = Math.Round(totalGeralQtdePN2 + SomaQtdePN2, 2);

                                // Item layout: 6 + 1 + (columns − 23) + 7 + 9 = columns.
                                foreach (ResumoVendas info in vendasProdutosPorNivel2)
                                    sb.AppendLine(String.Format("{0} {1}{2}{3}",
                                        info.IdEntidadeItemVenda.ToString().PadLeft(6),
                                        Util.SubstringEx(info.DescricaoEntidadeItemVenda, colunasImpressaoECF - 23).PadRight(colunasImpressaoECF - 23),
                                        info.TotalQuantidadeVendida.ToString("0.00").PadLeft(7), info.TotalValorVendido.ToString("0.00").PadLeft(9)
                                    ));

                                // A group subtotal appears only for groups with more than one
                                // item.
                                if (vendasProdutosPorNivel2.Count > 1)
                                    sb.AppendLine(String.Format("SUB-TOTAL ({0} Itens)  {1}{2}", qtItensPorGrupo.ToString(), SomaQtdePN2.ToString("0.00").PadLeft(7), somaPN2.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                            }
                        }
                    }
                    else
                    {
                        // Vendas Somente Agrupadas por Nível 1
                        if (totalVendasProdutosPorNivel1.Count > 0)
                        {
                            if (listaProdutoNivel1 == null)
                                listaProdutoNivel1 = Produto.RecuperarTodosProdutoNivel1();

                            // Same listing as nivel 2, but grouped by IdNivel1. Perfil90 at 1 or
                            // any value other than 0 or 2 takes this branch.
                            foreach (KeyValuePair<int, double> pn1 in totalVendasProdutosPorNivel1.OrderBy(p => p.Key))
                            {
                                sb.AppendLine(new string('-', colunasImpressaoECF));

                                buffer = Util.SubstringEx(obterDescricaoProdutoNivel1(listaProdutoNivel1, pn1.Key), colunasImpressaoECF - 15);
                                valorFormatado = "QTDE  VALOR R$";
                                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                                sb.AppendLine(new string('-', colunasImpressaoECF));

                                List<ResumoVendas> vendasProdutosPorNivel1 = resumoVendasProdutos.Where(r => r.Value.IdNivel1 == pn1.Key).Select(
                                    r => r.Value).OrderBy(r => r.IdEntidadeItemVenda).ToList();

                                qtItensPorGrupo = vendasProdutosPorNivel1.Count;
                                qtItensPN2 = qtItensPN2 + qtItensPorGrupo;

                                SomaQtdePN2 = Math.Round(vendasProdutosPorNivel1.Sum(r => r.TotalQuantidadeVendida), 2);
                                somaPN2 = Math.Round(vendasProdutosPorNivel1.Sum(r => r.TotalValorVendido), 2);

                                totalGeralPN2 = Math.Round(totalGeralPN2 + somaPN2, 2);
                                totalGeralQtdePN2 = Math.Round(totalGeralQtdePN2 + SomaQtdePN2, 2);

                                foreach (ResumoVendas info in vendasProdutosPorNivel1)
                                    sb.AppendLine(String.Format("{0} {1}{2}{3}",
                                        info.IdEntidadeItemVenda.ToString().PadLeft(6),
                                        Util.SubstringEx(info.DescricaoEntidadeItemVenda, colunasImpressaoECF - 23).PadRight(colunasImpressaoECF - 23),
                                        info.TotalQuantidadeVendida.ToString("0.00").PadLeft(7),
                                        info.TotalValorVendido.ToString("0.00").PadLeft(9)
                                    ));

                                if (vendasProdutosPorNivel1.Count > 1)
                                    sb.AppendLine(String.Format("SUB-TOTAL ({0} Itens){1}{2}", qtItensPorGrupo.ToString(), SomaQtdePN2.ToString("0.00").PadLeft(9), somaPN2.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                            }
                        }
                    }

                    // Imprimir Total Geral Quando Exitir mais Itens Vendidos
                    if (qtItensPN2 > 0)
                    {
                        // The grand total line for products is printed once any item was listed.
                        // Narrow printers use the shorter "TOT GERAL PROD" label.
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        if (colunasImpressaoECF < 48)
                            sb.AppendLine(String.Format("TOT GERAL PROD {0} Itens {1}{2}", qtItensPN2.ToString(), totalGeralQtdePN2.ToString("0.00").PadLeft(8), totalGeralPN2.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                        else
                            sb.AppendLine(String.Format("TOTAL GERAL PROD ({0} Itens){1}{2}", qtItensPN2.ToString(), totalGeralQtdePN2.ToString("0.00").PadLeft(9), totalGeralPN2.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                    }

                    // Vendas de Serviços
                    if (totalVendasServicosPorNivel1.Count > 0)
                    {
                        // Services have their own counters. They print after products, with their
                        // own grand total.
                        qtItensPorGrupo = 0;
                        int qtItensNS1 = 0;
                        double totalGeralNS1 = 0D;
                        double somaNS1 = 0D;
                        double totalGeralQtdeNS1 = 0D;
                        double somaQtdeNS1 = 0D;

                        if (listaServicoNivel1 == null)
                            listaServicoNivel1 = Servico.RecuperarTodosServicoNivel1();

                        // Service groups in Id order, items filtered by IdNivel1 and sorted by
                        // item Id.
                        foreach (KeyValuePair<int, double> sn1 in totalVendasServicosPorNivel1.OrderBy(s => s.Key))
                        {
                            sb.AppendLine(new string('-', colunasImpressaoECF));

                            buffer = Util.SubstringEx(obterDescricaoServicoNivel1(listaServicoNivel1, sn1.Key), colunasImpressaoECF - 15);
                            valorFormatado = "QTDE  VALOR R$";
                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                            sb.AppendLine(new string('-', colunasImpressaoECF));

                            List<ResumoVendas> vendasServicosPorNivel1 = resumoVendasServicos.Where(r => r.Value.IdNivel1 == sn1.Key).Select(r => r.Value).OrderBy(r => r.IdEntidadeItemVenda).ToList();

                            qtItensPorGrupo = vendasServicosPorNivel1.Count;
                            qtItensNS1 = qtItensNS1 + qtItensPorGrupo;

                            somaQtdeNS1 = Math.Round(vendasServicosPorNivel1.Sum(r => r.TotalQuantidadeVendida), 2);
                            somaNS1 = Math.Round(vendasServicosPorNivel1.Sum(r => r.TotalValorVendido), 2);

                            totalGeralNS1 = Math.Round(totalGeralNS1 + somaNS1, 2);
                            totalGeralQtdeNS1 = Math.Round(totalGeralQtdeNS1 + somaQtdeNS1, 2);

                            foreach (ResumoVendas info in vendasServicosPorNivel1)
                                sb.AppendLine(String.Format("{0} {1}{2}{3}",
                                    info.IdEntidadeItemVenda.ToString().PadLeft(6),
                                    Util.SubstringEx(info.DescricaoEntidadeItemVenda, colunasImpressaoECF - 23).PadRight(colunasImpressaoECF - 23),
                                    info.TotalQuantidadeVendida.ToString("0.00").PadLeft(7),
                                    info.TotalValorVendido.ToString("0.00").PadLeft(9)
                                ));

                            if (vendasServicosPorNivel1.Count > 1)
                                sb.AppendLine(String.Format("SUB-TOTAL ({0} Itens){1}{2}", qtItensPorGrupo.ToString(), somaQtdeNS1.ToString("0.00").PadLeft(9), somaNS1.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                        }

                        // Imprimir Total Geral Quando Exitir mais Itens Vendidos
                        if (qtItensNS1 > 0)
                        {
                            // Printed when any service item was listed. The label shortens below
                            // 48 columns.
                            sb.AppendLine(new string('-', colunasImpressaoECF));

                            if (colunasImpressaoECF < 48)
                                sb.AppendLine(String.Format("TOT GERAL SERV ({0} Itens){1}{2}", qtItensNS1.ToString(), totalGeralQtdeNS1.ToString().PadLeft(9), totalGeralNS1.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                            else
                                sb.AppendLine(String.Format("TOTAL GERAL SERV ({0} Itens){1}{2}", qtItensNS1.ToString(), totalGeralQtdeNS1.ToString().PadLeft(9), totalGeralNS1.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                        }
                    }
                }


            }
            #endregion

            #region Recargas de Celular - Vinculadas à Receitas
            // Phone recharges are shown only with Perfil305 at "s" and when receitas exist, since
            // recharges are fetched through their receitas.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil305) == "s")
            {
                if (!Util.IsNullOrEmpty(receitas))
                {
                    List<Melnorel.RenlaZa.Data.RecargaCelular> listaRecargasCelularVinculadaReceitas = RecargaCelular.RecuperarRecargasCelularVinculadasReceitas(receitas);

                    if (!Util.IsNullOrEmpty(listaRecargasCelularVinculadaReceitas))
                    {
                        sb.AppendLine();
                        sb.AppendLine(new string('=', colunasImpressaoECF));
                        sb.AppendLine(Util.CentralizarTexto(" RECARGAS DE CELULAR ", colunasImpressaoECF));

                        // Groups by operator Id, with 0 for recharges without operator. The
                        // group's first element provides the operator shown; a missing operator or
                        // an empty name prints DESCONHECIDA.
                        var recargasOperadora = listaRecargasCelularVinculadaReceitas.GroupBy(r => r.Operadora == null ? 0 : r.Operadora.Id);

                        foreach (var grupoOperadora in recargasOperadora)
                        {
                            var operadoraTelefonia = grupoOperadora.ElementAt(0).Operadora;
                            var nomeOperadora = Util.SubstringEx(operadoraTelefonia == null || Util.IsNullOrTrimEmpty(operadoraTelefonia.Nome) ? "DESCONHECIDA" :
                                    operadoraTelefonia.Nome, colunasImpressaoECF - 28);

                            sb.AppendLine(new string('-', colunasImpressaoECF));
                            buffer = nomeOperadora;
                            valorFormatado = "QTD   VALOR R$";
                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                            sb.AppendLine(new string('-', colunasImpressaoECF));

                            // Within an operator, recharges are grouped by product Id. Each group
                            // prints its count and summed value.
                            var recargaPrecoValor = grupoOperadora.GroupBy(r => r.Produto == null ? 0 : r.Produto.Id);
                            foreach (var recarga in recargaPrecoValor)
                            {
                                var produto = recarga.ElementAt(0).Produto;
                                var nomeProduto = produto != null ? produto.Nome : null;
                                if (Util.IsNullOrTrimEmpty(nomeProduto))
                                    nomeProduto = ((produto != null ? produto.Codigo : null) ?? "DESCONHECIDO");

                                buffer = Util.SubstringEx(nomeProduto, colunasImpressaoECF - 28);
                                // Count followed by the amount padded to 12, right-aligned by the
                                // spaces computed on the next line.
                                valorFormatado = String.Format("{0}{1}", recarga.Count(), Math.Round(recarga.Sum(r => r.Valor), 2).ToString("0.00").PadLeft(12));
                                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                            }
                            // Operator total with item count and summed value, right-aligned to
                            // the printer width.
                            sb.AppendLine(("TOTAL " + nomeOperadora + "  " + grupoOperadora.Count() + " Itens " + grupoOperadora.Sum(d => d.Valor).ToString("0.00").PadLeft(12)).PadLeft(colunasImpressaoECF));
                        }
                        // Grand total of every recharge linked to the receitas.
                        sb.AppendLine(("TOT GERAL RECARGAS  " + listaRecargasCelularVinculadaReceitas.Count + " Itens " + listaRecargasCelularVinculadaReceitas.Sum(d => d.Valor).ToString("0.00").PadLeft(12)).PadLeft(colunasImpressaoECF));
                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 11 - Detalhamento Movimentação do Caixa");

            #region Detalhamento da Movimentações do Caixa

            // The movement-detail header is printed at most once, by whichever of the following
            // sections first has data.
            bool cabecalhoBlocoMovCaixaGerado = false;
            if (!Util.IsNullOrEmpty(movAtuais))
            {
                // Sangrias e Retiradas
                List<Sangria> listaSangrias = movAtuais.Where(m => m is Sangria).Cast<Sangria>().OrderBy(m => m.DataHoraCPU).ToList();
                // All sangrias are listed by time, including those with a modality, with their
                // withdrawal type and amount.
                if (!Util.IsNullOrEmpty(listaSangrias))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtSangriaRetirada = "SANGRIAS/RETIRADAS";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtSangriaRetirada;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Sangria sang in listaSangrias) 
                    {
                        buffer = Util.SubstringEx(sang.TipoRetirada.Descricao, colunasImpressaoECF - 26);
                        valorFormatado = String.Format("{0:HH:mm} hs   {1}", sang.DataHoraCPU, sang.Valor.ToString("0.00").PadLeft(12));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    // Closes each category with its count and summed value.
                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, listaSangrias.Count, listaSangrias.Sum(s => s.Valor), txtSangriaRetirada);
                }

                // Suprimentos e Reforços
                List<Suprimento> listaSuprimentos = movAtuais.Where(m => m is Suprimento).Cast<Suprimento>().OrderBy(m => m.DataHoraCPU).ToList();
                if (!Util.IsNullOrEmpty(listaSuprimentos))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtSuprimentoReforco = "SUPRIMENTOS/REFORCOS";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtSuprimentoReforco;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Suprimento sup in listaSuprimentos)
                    {
                        // Every supply row uses the same fixed label, with its time and amount.
                        buffer = "Reforco Dinheiro";
                        valorFormatado = String.Format("{0:HH:mm} hs   {1}", sup.DataHoraCPU, sup.Valor.ToString("0.00").PadLeft(12));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, listaSuprimentos.Count, listaSuprimentos.Sum(s => s.Valor), txtSuprimentoReforco);
                }
            }

            // Acréscimos e Descontos
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil97) == "s")
            {
                // Discount, increment, despesa, receita and quitação details all sit under
                // Perfil97. With it off, none of them is printed.
                if (listaDetalhesDescontosAcrescimos.Count > 0)
                {
                    List<DadosDescontoAcrescimo> lstDescontos = listaDetalhesDescontosAcrescimos.Where(x => x.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto).ToList();

                    if (!Util.IsNullOrEmpty(lstDescontos))
                    {
                        if (!cabecalhoBlocoMovCaixaGerado)
                        {
                            incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                            cabecalhoBlocoMovCaixaGerado = true;
                        }

                        string txtDescontos = "DESCONTOS";

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        buffer = txtDescontos;
                        valorFormatado = "VALOR R$";
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        foreach (DadosDescontoAcrescimo desc in lstDescontos)
                        {
                            buffer = "Desconto";

                            // Cupom fiscal or unrelated documents show the COO. Other fiscal
                            // document types show their name and number, zero-padded to 6 digits.
                            if (desc.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal || desc.TipoDocumentoFiscal == TiposDocumentoFiscal.NenhumRelacionado)
                                valorFormatado = String.Format("COO: {0:000000}   {1}", desc.COOCupomFiscal, desc.Valor.ToString("0.00").PadLeft(12));
                            else
                                valorFormatado = String.Format("{0}: {1:000000}   {2}", desc.NomeTipoDocumentoFiscal, desc.NumeroDocumentoFiscal, desc.Valor.ToString("0.00").PadLeft(12));

                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                        }

                        montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, lstDescontos.Count, lstDescontos.Sum(s => s.Valor), txtDescontos);
                    }

                    List<DadosDescontoAcrescimo> acrescimos = listaDetalhesDescontosAcrescimos.Where(x => x.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo).ToList();

                    if (!Util.IsNullOrEmpty(acrescimos))
                    {
                        if (!cabecalhoBlocoMovCaixaGerado)
                        {
                            incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                            cabecalhoBlocoMovCaixaGerado = true;
                        }

                        string txtAcrescimo = "ACRESCIMOS";

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        buffer = txtAcrescimo;
                        valorFormatado = "VALOR R$";
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        foreach (DadosDescontoAcrescimo acr in acrescimos)
                        {
                            buffer = "Acrescimo";

                            if (acr.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal || acr.TipoDocumentoFiscal == TiposDocumentoFiscal.NenhumRelacionado)
                                valorFormatado = String.Format("COO: {0:000000}   {1}", acr.COOCupomFiscal, acr.Valor.ToString("0.00").PadLeft(12));
                            else
                                valorFormatado = String.Format("{0}: {1:000000}   {2}", acr.NomeTipoDocumentoFiscal, acr.NumeroDocumentoFiscal, acr.Valor.ToString("0.00").PadLeft(12));

                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                        }

                        montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, acrescimos.Count, acrescimos.Sum(s => s.Valor), txtAcrescimo);
                    }
                }

                // Despesas
                List<Despesa> listaDespesas = movAtuais.Where(m => m is Despesa).Cast<Despesa>().ToList();

                // Despesas are listed regardless of modality, with the nivel-3 description and
                // time.
                if (!Util.IsNullOrEmpty(listaDespesas))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtDespesa = "DESPESA";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtDespesa;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Despesa desp in listaDespesas)
                    {
                        buffer = Util.SubstringEx(desp.DespesaNivel3.Descricao, colunasImpressaoECF - 23);
                        valorFormatado = String.Format("{0:HH:mm}  {1}", desp.DataHoraCPU, desp.Valor.ToString("0.00").PadLeft(12));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, listaDespesas.Count, listaDespesas.Sum(d => d.Valor), txtDespesa);
                }

                // Receitas
                if (!Util.IsNullOrEmpty(receitas))
                {
                    // All receitas from the movements are listed, with type, time and value.
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtReceita = "RECEITA";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtReceita;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Receita rec in receitas)
                    {
                        buffer = Util.SubstringEx(rec.TipoReceita.Descricao, colunasImpressaoECF - 23);
                        valorFormatado = String.Format("{0:HH:mm}  {1}", rec.DataHoraCPU, rec.Valor.ToString("0.00").PadLeft(12));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, receitas.Count, receitas.Sum(d => d.Valor), txtReceita);
                }

                // Recebimentos de Cliente
                if (!Util.IsNullOrEmpty(listaQuitacoes))
                {
                    // Quitações are listed with their signed ValorTotal, so customer-credit
                    // payouts appear as negative amounts and reduce the category total.
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtRecebimentos = "RECEBIMENTO CLIENTE";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtRecebimentos;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Data.Quitacao quita in listaQuitacoes)
                    {
                        buffer = string.Empty;
                        // A linked client with a positive Id shows its name. Otherwise the
                        // CPF/CNPJ typed on the quitação is used, and a row with neither keeps an
                        // empty label.
                        if (quita.Cliente != null && quita.Cliente.Id > 0)
                            buffer = Util.SubstringEx(quita.Cliente.Nome, colunasImpressaoECF - 21);
                        else
                        {
                            if (!Util.IsNullOrTrimEmpty(quita.NumeroCPFCNPJ))
                            {
                                string tipo = "CPF";
                                string informacao = quita.NumeroCPFCNPJ;
                                // The number is tested as CNPJ first, then as CPF. A number that
                                // is neither stays unformatted under the "CPF" prefix.
                                if (Util.CNPJValido(quita.NumeroCPFCNPJ))
                                {
                                    tipo = "CNPJ";
                                    informacao = Util.FormatarCNPJ(quita.NumeroCPFCNPJ);
                                }
                                else if (Util.CPFValido(quita.NumeroCPFCNPJ))
                                    informacao = Util.FormatarCPF(quita.NumeroCPFCNPJ);

                                buffer = Util.SubstringEx(String.Format("{0} {1}", tipo, informacao), colunasImpressaoECF - 21);
                            }
                        }
                        valorFormatado = String.Format("{0:HH:mm}  {1}", quita.DataHoraCPU, quita.ValorTotal.ToString("0.00").PadLeft(12));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, listaQuitacoes.Count, listaQuitacoes.Sum(q => q.ValorTotal), txtRecebimentos);
                }
            }
            #endregion

            #region Detalhamento das Movimentações de Pagamento

            // Cheque and card details need Perfil102 at "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil102) == "s")
            {
                if (!Util.IsNullOrEmpty(chequesAVista))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtChequeAVista = "CHEQUES A VISTA";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtChequeAVista;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Melnorel.RenlaZa.Data.Cheque cheq in chequesAVista)
                    {
                        // Banco name is shown only for a bank with a positive Id. Otherwise the
                        // column stays blank but keeps its width.
                        string bancoCheque = string.Empty;
                        if (cheq.Banco != null && cheq.Banco.Id > 0)
                            bancoCheque = cheq.Banco.NomeBanco;

                        int colunmMovCaixa = colunasImpressaoECF - 23;
                        buffer = Util.SubstringEx(bancoCheque, colunmMovCaixa).PadRight(colunmMovCaixa);

                        // The cheque number is padded on the right with zeros to at least 6
                        // characters, and a null number becomes "000000".
                        valorFormatado = String.Format("Chq:{0} {1}", (cheq.NumeroCheque ?? string.Empty).PadRight(6, '0'), cheq.Valor.ToString("0.00").PadLeft(11));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, chequesAVista.Count, chequesAVista.Sum(m => m.Valor), txtChequeAVista);
                }

                if (!Util.IsNullOrEmpty(chequesPreData))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtChequePre = "CHEQUES PRE-DATADOS";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtChequePre;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Melnorel.RenlaZa.Data.Cheque cheq in chequesPreData)
                    {
                        string bancoCheque = string.Empty;
                        if (cheq.Banco != null && cheq.Banco.Id > 0)
                            bancoCheque = cheq.Banco.NomeBanco;

                        // Pre-dated rows have a shorter bank column, making room for the deposit
                        // date (dd/MM).
                        int colunmMovCaixa = colunasImpressaoECF - 28;
                        buffer = Util.SubstringEx(bancoCheque, colunmMovCaixa).PadRight(colunmMovCaixa);

                        // Layout: number, deposit day/month, then amount padded to 11.
                        valorFormatado = String.Format("Chq:{0} {1:dd/MM} {2}", (cheq.NumeroCheque ?? string.Empty).PadRight(6, '0'), cheq.DataDeposito, cheq.Valor.ToString("0.00").PadLeft(11));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, chequesPreData.Count, chequesPreData.Sum(m => m.Valor), txtChequePre);
                }

                if (!Util.IsNullOrEmpty(infoTodosPgtoCartoes))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    // Ordena por cartão para facilitar o agrupamento do quebra-quebra
                    infoTodosPgtoCartoes = infoTodosPgtoCartoes.OrderBy(p => p.IdCartao).ToList();

                    // Per-card counters for the break section. They reset at each card header and
                    // are printed in the card footer.
                    int contQqBQt = 0;
                    double contQqBValor = 0;
                    for (int i = 0; i <= infoTodosPgtoCartoes.Count - 1; i++)
                    {
                        DetalhePagamentoCartao info = infoTodosPgtoCartoes[i];

                        // Card descriptions are limited to columns − 10 and used both as the group
                        // header and as the footer label.
                        string txtDescCartao = Util.SubstringEx(info.DescricaoCartao, colunasImpressaoECF - 10);

                        // Cabeçalho do Cartão no quebra-quebra:
                        if ((i == 0 || infoTodosPgtoCartoes[i - 1].IdCartao != info.IdCartao))
                        {
                            // A new card starts at the first row or when the card Id differs from
                            // the previous row's. This depends on the list being sorted by
                            // IdCartao just before.
                            contQqBQt = 0;
                            contQqBValor = 0;

                            sb.AppendLine(new string('-', colunasImpressaoECF));

                            buffer = txtDescCartao;
                            valorFormatado = "VALOR R$";
                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                            sb.AppendLine(new string('-', colunasImpressaoECF));
                        }

                        // Payments tied to a sale show POS/TEF, the document (COO for cupom fiscal
                        // or unrelated, else type name and number) and the installment count. The
                        // wide and compact forms differ only in spacing.
                        if (info.Pagamento.Venda != null && info.Pagamento.Venda.Id > 0)
                        {
                            if (info.Pagamento.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal || info.Pagamento.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NenhumRelacionado)
                            {
                                if (colunasImpressaoECF >= 48)
                                    buffer = String.Format("{0} - COO: {1:000000}  Parcelas: {2}", (info.TipoTEF == TiposTEF.POS ? "POS" : "TEF"),
                                        info.Pagamento.NumeroCOODocumentoECF, info.NumeroParcelas);
                                else
                                    buffer = String.Format("{0}-COO:{1:000000} Parcelas:{2}", (info.TipoTEF == TiposTEF.POS ? "POS" : "TEF"),
                                        info.Pagamento.NumeroCOODocumentoECF, info.NumeroParcelas);

                            }
                            else
                            {
                                if (colunasImpressaoECF >= 48)
                                    buffer = String.Format("{0} - {1}: {2:000000}  Parcelas: {3}", (info.TipoTEF == TiposTEF.POS ? "POS" : "TEF"),
                                        info.Pagamento.Venda.NomeTipoDocumentoFiscal, info.Pagamento.Venda.NumeroDocumentoFiscal, info.NumeroParcelas);
                                else
                                    buffer = String.Format("{0}-{1}:{2:000000} Parcelas:{3}", (info.TipoTEF == TiposTEF.POS ? "POS" : "TEF"),
                                        info.Pagamento.Venda.NomeTipoDocumentoFiscal, info.Pagamento.Venda.NumeroDocumentoFiscal, info.NumeroParcelas);
                            }
                        }
                        else
                        {
                            // Payments without a sale show the COO when one exists. Otherwise they
                            // name the origin: Receita, Quitação or Troca, checked in that order.
                            if (info.Pagamento.NumeroCOODocumentoECF > 0)
                            {
                                if (colunasImpressaoECF >= 48)
                                    buffer = String.Format("{0} - COO: {1:000000}  Parcelas: {2}", (info.TipoTEF == TiposTEF.POS ? "POS" : "TEF"), info.Pagamento.NumeroCOODocumentoECF, info.NumeroParcelas);
                                else
                                    buffer = String.Format("{0}-COO:{1:000000} Parcelas:{2}", (info.TipoTEF == TiposTEF.POS ? "POS" : "TEF"), info.Pagamento.NumeroCOODocumentoECF, info.NumeroParcelas);
                            }
                            else
                            {
                                string descDocOrigem = "";
                                if (info.Pagamento.Receita != null)
                                    descDocOrigem = "Receita";
                                else if (info.Pagamento.Quitacao != null)
                                    descDocOrigem = "Quitação";
                                else if (info.Pagamento.TrocaFormasPagamento != null)
                                    descDocOrigem = "Troca";

                                // The origin name is padded to 12 so rows keep their alignment. An
                                // empty origin becomes 12 spaces.
                                descDocOrigem = descDocOrigem.PadRight(12);

                                buffer = String.Format("{0} - {1}  Parcelas: {2}", (info.TipoTEF == TiposTEF.POS ? "POS" : "TEF"),
                                        descDocOrigem, info.NumeroParcelas);
                            }
                        }

                        // Amount width is 11 on wide printers and 10 on narrow ones.
                        if (colunasImpressaoECF >= 48)
                            valorFormatado = info.Pagamento.Valor.ToString("0.00").PadLeft(11);
                        else
                            valorFormatado = info.Pagamento.Valor.ToString("0.00").PadLeft(10);

                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                        // Card counter and value, the value rounded to cents after each payment.
                        contQqBQt++;
                        contQqBValor = Math.Round(contQqBValor + info.Pagamento.Valor, 2);

                        // Rodapé da Quebra-quebra do Cartão:
                        if ((i == infoTodosPgtoCartoes.Count - 1) || (infoTodosPgtoCartoes[i + 1].IdCartao != info.IdCartao))
                        {
                            // The footer is printed when the next row is another card or the list
                            // ends.
                            montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, contQqBQt, contQqBValor, txtDescCartao);
                        }
                    }
                }
            }
            #endregion

            #region Detalhamento das Movimentações de Prazo, Cartas Frete e Crediários
            // Prazo, cartas frete and crediário details need Perfil103 at "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil103) == "s")
            {
                if (!Util.IsNullOrEmpty(notasPrazo))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtNotaPrazoTodos = "VENDAS A PRAZO";

                    // Mostrar agrupado por subtipos de vendas a prazo
                    if (paramPerfil267)
                    {
                        // With Perfil267, notes are printed per subtype group. Each group has its
                        // own header, rows and subtotal, and the combined total follows after all
                        // groups.
                        if (agrupadorNotasAPrazo != null && agrupadorNotasAPrazo.Count > 0)
                        {
                            string subtitAgrupador = "";

                            sb.AppendLine(new string('-', colunasImpressaoECF));

                            foreach (var subTipoPrazo in agrupadorNotasAPrazo)
                            {
                                // A subtype description is limited to columns − 30 so the " - "
                                // join with "VENDAS A PRAZO" still leaves room for the column
                                // label.
                                subtitAgrupador = Util.SubstringEx(subTipoPrazo.SubtipoPrazo == null ? "NAO INFORMADO" : subTipoPrazo.SubtipoPrazo.Descricao, colunasImpressaoECF - 30);

                                buffer = txtNotaPrazoTodos + " - " + subtitAgrupador;
                                valorFormatado = "VALOR R$";
                                sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                                sb.AppendLine(new string('-', colunasImpressaoECF));

                                foreach (Data.Requisicao req in subTipoPrazo.NotasPrazo)
                                {
                                    // Each row's label comes from montarLinhaDadosPgto using the
                                    // note's payment and client. The amount is padded to 11.
                                    buffer = montarLinhaDadosPgto(req.DetalhePagamentoNotaPrazo.Pagamento, req.Cliente, colunasImpressaoECF);

                                    valorFormatado = req.Valor.ToString("0.00").PadLeft(11);

                                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                                }

                                sb.AppendLine(new string('-', colunasImpressaoECF));

                                // Total de vendas a prazo no subagrupador
                                montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, subTipoPrazo.NotasPrazo.Count, Math.Round(subTipoPrazo.NotasPrazo.Sum(np => np.Valor), 2), subtitAgrupador);

                                sb.AppendLine(new string('-', colunasImpressaoECF));
                            }
                        }
                    }
                    else // Mostrar todas notas a prazo simples sem agrupamento
                    {
                        // Without Perfil267, all notes go under one header, followed by the single
                        // total line.
                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        buffer = txtNotaPrazoTodos;
                        valorFormatado = "VALOR R$";
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        foreach (Data.Requisicao req in notasPrazo)
                        {
                            buffer = montarLinhaDadosPgto(req.DetalhePagamentoNotaPrazo.Pagamento, req.Cliente, colunasImpressaoECF);

                            valorFormatado = req.Valor.ToString("0.00").PadLeft(11);

                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                        }
                    }

                    // Total geral de vendas a prazo
                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, notasPrazo.Count, Math.Round(notasPrazo.Sum(np => np.Valor), 2), txtNotaPrazoTodos);
                }

                if (!Util.IsNullOrEmpty(cartasFrete))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtCartasFrete = "CARTAS FRETE";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtCartasFrete;
                    valorFormatado = "VALOR R$";
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Data.CartaFrete cf in cartasFrete)
                    {
                        // Cartas frete rows use the same label builder with their own payment and
                        // client.
                        buffer = montarLinhaDadosPgto(cf.DetalhePagamentoCartaFrete.Pagamento, cf.Cliente, colunasImpressaoECF);
                        valorFormatado = cf.Valor.ToString("0.00").PadLeft(11);
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, cartasFrete.Count, Math.Round(cartasFrete.Sum(np => np.Valor), 2), txtCartasFrete);
                }

                if (!Util.IsNullOrEmpty(listaCrediarios))
                {
                    if (!cabecalhoBlocoMovCaixaGerado)
                    {
                        incluirCabecalhoBlocoMovCaixa(ref sb, colunasImpressaoECF);
                        cabecalhoBlocoMovCaixaGerado = true;
                    }

                    string txtCrediarios = "CREDIARIOS";

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    buffer = txtCrediarios;
                    // The crediário header adds a PARCELAS column before the value.
                    valorFormatado = "PARCELAS" + ("VALOR R$").PadLeft(12);
                    sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    foreach (Data.Requisicao c in listaCrediarios)
                    {
                        buffer = montarLinhaDadosPgto(c.DetalhePagamentoNotaPrazo.Pagamento, c.Cliente, colunasImpressaoECF);

                        // The installment count is printed with two digits. Example: 3
                        // installments of a 300.00 crediário print "03" and 300.00.
                        int qtParcelas = c.Parcelas.Count;
                        valorFormatado = qtParcelas.ToString("00") + c.Valor.ToString("0.00").PadLeft(12);

                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                    }

                    montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, listaCrediarios.Count, Math.Round(listaCrediarios.Sum(c => c.Valor), 2), txtCrediarios);
                }
            }
            #endregion

            #region Detalhamento do Recebimento de Contas
            // Recebimento de contas needs Perfil325 at "s" and receitas to look up the linked
            // account payments.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil325) == "s")
            {
                // Usa as receitas para listar o detalhamento dos pagamentos do recebimento de contas
                if (!Util.IsNullOrEmpty(receitas))
                {
                    List<PagamentoConta> pgtosRecbContaVinculadosReceita = RecuperarPagamentosContaVinculadosReceitas(receitas);

                    if (!Util.IsNullOrEmpty(pgtosRecbContaVinculadosReceita))
                    {
                        buffer = "TIPO DOCUMENTO";
                        valorFormatado = "QTD    VALOR R$";

                        sb.AppendLine();
                        sb.AppendLine(new string('=', colunasImpressaoECF));
                        sb.AppendLine(Util.CentralizarTexto(" RECEBIMENTO DE CONTAS ", colunasImpressaoECF));
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));
                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        double totalGeralRecebimentoDeContas = 0D;
                        // Only debit operations in Normal situation are grouped, by document type.
                        var pgtosPorTipoDocumento = pgtosRecbContaVinculadosReceita.Where(p => p.TipoOperacao == TipoOperacaoCorrespondenteBancario.Debito
                            && p.Situacao == SituacaoPagamentoConta.Normal).GroupBy(r => r.TipoDocumento);
                        foreach (var dad in pgtosPorTipoDocumento)
                        {
                            // Document type descriptions are upper-cased and limited to columns −
                            // 28.
                            buffer = Util.SubstringEx(Util.GetDescription(dad.Key).ToUpper(), colunasImpressaoECF - 28);
                            // Count of payments followed by the summed ValorPago padded to 12.
                            valorFormatado = String.Format("{0}{1}", dad.Count(), Math.Round(dad.Sum(p => p.ValorPago), 2).ToString("0.00").PadLeft(12));
                            sb.AppendLine(String.Format("{0}{1}{2}", buffer, new string(' ', colunasImpressaoECF - buffer.Length - valorFormatado.Length), valorFormatado));

                            totalGeralRecebimentoDeContas = Math.Round(totalGeralRecebimentoDeContas + dad.Sum(p => p.ValorPago), 2);
                        }
                        // The quantity passed is the number of document-type groups, and the value
                        // is the sum over all groups.
                        montarLinhaTotalCategoria(ref sb, colunasImpressaoECF, pgtosPorTipoDocumento.Count(), totalGeralRecebimentoDeContas, "GERAL RECEB CONTAS");
                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 12 - Relação de Cheques Troco Pendentes");

            #region Relação de Cheques Troco Pendentes
            if (!fechadoCaixaPorFuncionario)
            {
                // Printed outside attendant mode, with Perfil205 at "s" and a pending list
                // returned by the server in the troco block.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil205) == "s" && !Util.IsNullOrEmpty(listaChequesTroco))
                {
                    sb.AppendLine();
                    sb.AppendLine(new string('=', colunasImpressaoECF));
                    sb.AppendLine(Util.CentralizarTexto(" RELACAO DE CHEQUES TROCO PENDENTES ", colunasImpressaoECF));
                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    // Two cheques per line when there are at least two. A single cheque gets a
                    // one-column header.
                    if (listaChequesTroco.Count > 1)
                    {
                        if (colunasImpressaoECF >= 48)
                            sb.AppendLine("N.CHEQUE   VALOR (R$)  N.CHEQUE   VALOR (R$)");
                        else
                            sb.AppendLine("N.CHEQUE  VALOR(R$)  N.CHEQUE  VALOR(R$)");
                    }
                    else
                        sb.AppendLine("N.CHEQUE   VALOR (R$)");

                    int contCheque = 0;
                    string strCheque = string.Empty;
                    // At most 100 cheques are printed. Reaching that limit prints a note with the
                    // total count returned by the server.
                    int maxChequesPendentes = 100;
                    foreach (DocumentoQuitacaoPostoFacil c in listaChequesTroco)
                    {
                        contCheque++;

                        // Wide printers and single cheques use number (8) + 2 spaces + amount
                        // (11). Narrow two-column lines use 8 + 1 + 10, so two entries joined by
                        // two spaces fit 40 columns.
                        string valor;
                        // Se tem duas por linha, precisa ser mais compacto
                        if (colunasImpressaoECF >= 48 || listaChequesTroco.Count == 1)
                            valor = Util.ToInt64(c.NumeroDocumento).ToString("00000000") + "  " + c.ValorTotal.ToString("0.00").PadLeft(11);
                        else
                            valor = Util.ToInt64(c.NumeroDocumento).ToString("00000000") + " " + c.ValorTotal.ToString("0.00").PadLeft(10);

                        // Odd cheques are held in strCheque. Even cheques are appended after two
                        // spaces and the pair is printed. Example: with 3 cheques, 1 and 2 share a
                        // line and 3 is printed on its own after the loop.
                        if (contCheque % 2 == 0)
                        {
                            strCheque = strCheque + "  " + valor;
                            sb.AppendLine(strCheque);
                            strCheque = string.Empty;
                        }
                        else
                        {
                            strCheque = valor;
                        }

                        // Evita imprimir mais do que 100 chques
                        if (contCheque >= maxChequesPendentes)
                        {
                            // After the 100th cheque a note is printed and the loop ends. An even
                            // 100th cheque was already printed with its pair, so nothing is left
                            // pending.
                            sb.AppendLine("");
                            if (colunasImpressaoECF >= 48)
                            {
                                sb.AppendLine("Existem " + totalGeralChequesTroco + " cheques pendentes, estao sendo");
                                sb.AppendLine("apresentados aqui apenas os " + maxChequesPendentes + " mais recentes.");
                            }
                            else
                            {
                                sb.AppendLine("Existem " + totalGeralChequesTroco + " cheques pendentes,");
                                sb.AppendLine("estao sendo apresentados aqui");
                                sb.AppendLine("apenas os " + maxChequesPendentes + " mais recentes.");
                            }

                            break;
                        }
                    }

                    // Prints a held odd cheque that never got a partner.
                    if (!Util.IsNullOrTrimEmpty(strCheque))
                        sb.AppendLine(strCheque);
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 13 - Leitura dos Totalizadores das Bombas/Bicos");

            #region Leitura dos Totalizadores, Encerrantes e Aferições

            // The totalizer table is printed only outside attendant mode, with Perfil98 at "s",
            // and only on the PDV that VerificarPDVResponsavelFechamentoEncerrantes reports as
            // responsible.
            if (!fechadoCaixaPorFuncionario)
            {
                // Encerrantes
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil98) == "s")
                {
                    if (PDV.VerificarPDVResponsavelFechamentoEncerrantes())
                    {
                        sb.AppendLine();
                        sb.AppendLine(new string('=', colunasImpressaoECF));
                        sb.AppendLine(Util.CentralizarTexto(" LEITURA DOS TOTALIZADORES DAS BOMBAS/BICOS ", colunasImpressaoECF));
                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        if (colunasImpressaoECF < 48)
                            sb.AppendLine(String.Format("BIC COMBUST {0}FECHAMENTO   AFER.      QTDE", new string(' ', colunasImpressaoECF - 40)));
                        else
                            sb.AppendLine(String.Format("BIC COMBUSTIVEL{0}FECHAMENTO   AFER.     QTDE", new string(' ', colunasImpressaoECF - 43)));

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        //Recuperar Aferições relacionadas ao Caixa
                        List<Melnorel.RenlaZa.Data.Afericao> lstAfericoesCaixa;
                        // With Perfil88 the already loaded consolidated aferições are reused.
                        // Otherwise the consolidated list for the date and turn is fetched here.
                        if (paramPerfil88)
                            lstAfericoesCaixa = lstAfericoes;
                        else
                            lstAfericoesCaixa = Afericao.RecuperarAfericoesTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);

                        // Aferição totals per bico. The table rows themselves take their aferição
                        // from the encerrante.
                        Dictionary<int, double> aferecoesPorBico = obterTotaisAfericaoPorBico(lstAfericoesCaixa);

                        int qtSubTot = 0;
                        double totalFechamento = 0D;
                        double totalAfericao = 0D;
                        double totalQtde = 0D;
                        double totalGeralQtde = 0D;
                        bool ultimoCombustivel = false;
                        int qtCombust = 0;

                        // Every active bico gets a row, even without an encerrante, in which case
                        // all three amounts print as 0.000.
                        List<Melnorel.RenlaZa.Data.Bico> listaBicosAtivos = Bico.RecuperarTodos(false, false, true);

                        for (int i = 0; i <= listaBicosAtivos.Count - 1; i++)
                        {
                            Melnorel.RenlaZa.Data.Bico infoBico = listaBicosAtivos[i];

                            ultimoCombustivel = false;

                            double bombaEncerranteBico = 0D;
                            double bombaAferBico = 0D;
                            double bombaTotalBico = 0D;

                            // Takes the first encerrante of this bico, stopping the inner loop
                            // there.
                            if (!Util.IsNullOrEmpty(encerrantesTurno))
                            {
                                foreach (EncerranteTurno e in encerrantesTurno)
                                {
                                    if (e.Bico.Id != infoBico.Id)
                                        continue;

                                    bombaEncerranteBico = e.EncerranteFinal;
                                    bombaTotalBico = e.QuantidadeCalculada;
                                    bombaAferBico = e.Afericao;
                                    break;
                                }
                            }

                            // A change of the fuel in the bico's tank resets the per-fuel
                            // counters. The list order decides whether the bicos of one fuel are
                            // contiguous.
                            if ((i > 0) && (infoBico.Tanque.Combustivel.Id != listaBicosAtivos[i - 1].Tanque.Combustivel.Id))
                            {
                                qtSubTot = 0;
                                totalFechamento = 0D;
                                totalQtde = 0D;
                            }

                            qtSubTot++;

                            // The first SUB-TOTAL column accumulates the aferição quantities of
                            // the fuel's bicos, and the second their calculated quantities.
                            totalFechamento = Math.Round(totalFechamento + bombaAferBico, 3);
                            totalQtde = Math.Round(totalQtde + bombaTotalBico, 3);

                            totalAfericao = Math.Round(totalAfericao + bombaAferBico, 3);
                            totalGeralQtde = Math.Round(totalGeralQtde + bombaTotalBico, 3);

                            // Row layout: "Bnn" + 1 + (columns − 34) + 1 + 11 + 1 + 7 + 1 + 9 =
                            // columns.
                            sb.AppendLine(String.Format("B{0:00} {1} {2} {3} {4}",
                                infoBico.Id,
                                Util.SubstringEx(infoBico.Tanque.Combustivel.Descricao, colunasImpressaoECF - 34).PadRight(colunasImpressaoECF - 34),
                                bombaEncerranteBico.ToString("0.000").PadLeft(11),
                                bombaAferBico.ToString("0.000").PadLeft(7),
                                bombaTotalBico.ToString("0.000").PadLeft(9)
                            ));

                            // Mostra sub-Total
                            if ((qtSubTot > 1) && ((i == listaBicosAtivos.Count - 1) || (listaBicosAtivos[i + 1].Tanque.Combustivel.Id != infoBico.Tanque.Combustivel.Id)))
                            {
                                // Same subtotal rule as the fuel sales block: two or more bicos of
                                // one fuel, followed by a different fuel or the end of the list.
                                sb.AppendLine(("SUB-TOTAL  " + totalFechamento.ToString("0.000").PadLeft(8) + " " + totalQtde.ToString("0.000").PadLeft(9)).PadLeft(colunasImpressaoECF));
                                ultimoCombustivel = true;
                                qtCombust = qtCombust + 1;
                            }
                        }

                        // The grand total follows the same condition as the fuel sales block,
                        // based on row count and the number of subtotals printed.
                        if ((listaBicosAtivos.Count > 1) && ((!ultimoCombustivel) || (qtCombust > 1)))
                            sb.AppendLine(String.Format(("TOTAL GERAL  " + totalAfericao.ToString("0.000").PadLeft(8) + " " + totalGeralQtde.ToString("0.000").PadLeft(9))).PadLeft(colunasImpressaoECF));
                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 14 - Aferições Registradas Neste PDV");

            #region Aferições Registradas Neste PDV
            if (!fechadoCaixaPorFuncionario)
            {
                // Aferições
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil249) == "s")
                {
                    // Aferições of this caixa only, with their items, regardless of consolidation.
                    List<Melnorel.RenlaZa.Data.Afericao> afericoesDesseCxPDV = Afericao.RecuperarAfericoesPorCaixaComItens(caixa);

                    if (!Util.IsNullOrEmpty(afericoesDesseCxPDV))
                    {
                        sb.AppendLine();
                        sb.AppendLine(new string('=', colunasImpressaoECF));
                        sb.AppendLine(Util.CentralizarTexto(" AFERICOES REGISTRADAS NESTE PDV ", colunasImpressaoECF));
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        sb.AppendLine(String.Format("BIC COMBUSTIVEL{0}HORA         QTD", new string(' ', colunasImpressaoECF - 33)));
                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        foreach (Melnorel.RenlaZa.Data.Afericao afe in afericoesDesseCxPDV)
                        {
                            DateTime horAfe = afe.DataHoraCPU;
                            foreach (ItemAfericao item in afe.ItensAfericao)
                            {
                                // Items without a fuel use their own description. Both forms show
                                // the bico, the time of the aferição and the quantity.
                                if (item.Combustivel == null)
                                    sb.AppendLine((String.Format("B{0:00} {1} {2} {3}", item.Bico.Id,
                                        Util.SubstringEx(item.DescricaoItem, colunasImpressaoECF - 23).PadRight(colunasImpressaoECF - 23),
                                        horAfe.ToString("HH:mm"), Util.SubstringEx(item.Quantidade.ToString("0.000"), colunasImpressaoECF - 36).PadLeft(colunasImpressaoECF - 36))));
                                else
                                    sb.AppendLine((String.Format("B{0:00} {1} {2} {3}", item.Bico.Id,
                                        Util.SubstringEx(item.Combustivel.Descricao, colunasImpressaoECF - 23).PadRight(colunasImpressaoECF - 23),
                                        horAfe.ToString("HH:mm"), Util.SubstringEx(item.Quantidade.ToString("0.000"), colunasImpressaoECF - 36).PadLeft(colunasImpressaoECF - 36))));
                            }
                        }
                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 14.5 - Consumo Próprio de produtos/combustíveis");

            #region Consumo Próprio de produtos/combustíveis

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil385) == "s")
            {
                // Prints when Perfil385 is "s" and at least one of the consumption summaries has
                // entries.
                if (!Util.IsNullOrEmpty(resumoConsumosPropriosProdutos) || !Util.IsNullOrEmpty(resumoConsumosPropriosCombustiveis))
                {
                    sb.AppendLine();
                    sb.AppendLine(new string('=', colunasImpressaoECF));
                    sb.AppendLine(Util.CentralizarTexto("CONSUMO PRÓPRIO DE PRODUTOS/COMBUSTÍVEIS", colunasImpressaoECF));

                    // The combustíveis total is declared without a value and assigned before its
                    // section. It is read by the combined line even when that section is skipped.
                    double totalGeralValorConsumosItens = 0D;
                    double totalGeralValorConsumosCombustiveis;
                    if (!Util.IsNullOrEmpty(resumoConsumosPropriosProdutos))
                    {
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        sb.AppendLine(Util.CentralizarTexto("PRODUTOS", colunasImpressaoECF));
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        sb.AppendLine(String.Format("CODIGO DESCRICAO {0} QTDE  VALOR R$", new string(' ', colunasImpressaoECF - 32)));
                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        double qtTotProd = 0D;
                        foreach (var consumoProd in resumoConsumosPropriosProdutos.OrderBy(x => x.Key))
                        {
                            ResumoVendas rv = consumoProd.Value;

                            // Product rows: code (6) + 1 + description (columns − 25) + 1 +
                            // quantity (7) + 1 + value (9) = columns.
                            sb.AppendLine((Util.SubstringEx(rv.IdEntidadeItemVenda + "", 6).PadLeft(6) + " " + Util.SubstringEx(rv.DescricaoEntidadeItemVenda, colunasImpressaoECF - 25).PadRight(colunasImpressaoECF - 25) + " " +
                                Util.SubstringEx(rv.TotalQuantidadeVendida.ToString("0.00"), 7).PadLeft(7) + " " + Util.SubstringEx(rv.TotalValorVendido.ToString("0.00"), 9).PadLeft(9)));

                            // Product totals are rounded to 3 decimals while summing and printed
                            // with 2.
                            qtTotProd = Math.Round(qtTotProd + rv.TotalQuantidadeVendida, 3);
                            totalGeralValorConsumosItens = Math.Round(totalGeralValorConsumosItens + rv.TotalValorVendido, 3);
                        }

                        // A product total line appears only for more than one product.
                        if (resumoConsumosPropriosProdutos.Count > 1)
                        {
                            sb.AppendLine(new string('-', colunasImpressaoECF));
                            sb.AppendLine(("TOTAL CONSUMO PRODUTOS " + qtTotProd.ToString("0.00").PadLeft(8) + " " + totalGeralValorConsumosItens.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));

                        }
                    }

                    totalGeralValorConsumosCombustiveis = 0D;
                    if (!Util.IsNullOrEmpty(resumoConsumosPropriosCombustiveis))
                    {
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        sb.AppendLine(Util.CentralizarTexto("COMBUSTÍVEIS", colunasImpressaoECF));
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        sb.AppendLine(String.Format("BIC COMBUSTIVEL {0} QTDE  VALOR R$", new string(' ', colunasImpressaoECF - 31)));
                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        double totalGeralQtdeComConsumo = 0D;
                        foreach (var consumoProd in resumoConsumosPropriosCombustiveis.OrderBy(x => x.Key))
                        {
                            ResumoVendaCombustiveisPorCombustivelBicoPreco rv = consumoProd.Value;

                            // Fuel rows: "B" and the bico Id with 2 digits, the description padded
                            // to columns − 23, quantity (8) and value (9).
                            sb.AppendLine("B" + rv.IdBico.ToString("00") + " " + Util.SubstringEx(rv.DescricaoCombustivel, colunasImpressaoECF - 23).PadRight(colunasImpressaoECF - 23) + " "
                                + rv.TotalQuantidadeVendida.ToString("0.000").PadLeft(8) + " "
                                + rv.TotalValorVendido.ToString("0.00").PadLeft(9));

                            totalGeralQtdeComConsumo = Math.Round(totalGeralQtdeComConsumo + rv.TotalQuantidadeVendida, 3);
                            totalGeralValorConsumosCombustiveis = Math.Round(totalGeralValorConsumosCombustiveis + rv.TotalValorVendido, 3);
                        }

                        // A fuel consumption total appears only for more than one entry.
                        if (resumoConsumosPropriosCombustiveis.Count > 1)
                        {
                            sb.AppendLine(new string('-', colunasImpressaoECF));
                            sb.AppendLine(("TOTAL CONSUMO COMBUSTÍVEIS " + totalGeralQtdeComConsumo.ToString("0.000").PadLeft(8) + " " + totalGeralValorConsumosCombustiveis.ToString("0.00").PadLeft(9)).PadLeft(colunasImpressaoECF));
                        }
                    }

                    // The combined consumption total appears only when both products and fuels
                    // were consumed.
                    if (resumoConsumosPropriosCombustiveis.Count > 0 && resumoConsumosPropriosProdutos.Count > 0)
                    {
                        sb.AppendLine(new string('-', colunasImpressaoECF));
                        sb.AppendLine(("TOTAL GERAL CONSUMO PRÓPRIO   " + (totalGeralValorConsumosItens + totalGeralValorConsumosCombustiveis).ToString("0.00").PadLeft(10)).PadLeft(colunasImpressaoECF));

                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 15 - Saldo Remanescente");

            #region Saldo Remanescente
            if (!fechadoCaixaPorFuncionario)
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil99) == "s")
                {
                    // Needs the responsible PDV and encerrantes. The helper returns, per bico, the
                    // quantity from encerrantes, the quantity from ECF sales and the resulting
                    // balance.
                    if (PDV.VerificarPDVResponsavelFechamentoEncerrantes() && !Util.IsNullOrEmpty(encerrantesTurno))
                    {
                        List<ItemSaldoCupomRemanescente> listaSaldosRemanescentes;
                        Abastecimento.ObterSaldosRemanescentesCalculados(encerrantesTurno, out listaSaldosRemanescentes);

                        sb.AppendLine();
                        sb.AppendLine(new string('=', colunasImpressaoECF));

                        // Title and header shorten below 48 columns. The gap widths keep the
                        // headings over the value columns.
                        if (colunasImpressaoECF < 48)
                            sb.AppendLine(Util.CentralizarTexto("SALDO REMANESCENTE (VENDA ENCERR. x ECF)", colunasImpressaoECF));
                        else
                            sb.AppendLine(Util.CentralizarTexto("SALDO REMANESCENTE (VENDA ENCERR. x VENDA ECF)", colunasImpressaoECF));

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        if (colunasImpressaoECF < 48)
                            sb.AppendLine(String.Format("BIC COMBUST {0}PRECO  ENCER+    ECF-  SALDO=", new string(' ', colunasImpressaoECF - 41)));
                        else
                            sb.AppendLine(String.Format("BIC COMBUSTIVEL{0}PRECO  ENCER+    ECF-  SALDO=", new string(' ', colunasImpressaoECF - 44)));

                        sb.AppendLine(new string('-', colunasImpressaoECF));

                        // Ordena por combustível, depois por preço e por número do bico
                        listaSaldosRemanescentes = listaSaldosRemanescentes.OrderBy(s => s.ItemVendaResumido.ItemVenda.Combustivel.Id).ThenBy(s => s.ItemVendaResumido.PrecoUnitario).ThenBy(s => s.NumeroBico).ToList();

                        // Grand totals run over all rows. The sub-totals reset after each printed
                        // SUB-TOTAL.
                        double totalGeralQtVendasEncerrante = 0D;
                        double totalGeralQtVendasECF = 0D;
                        double totalGeralQtSaldos = 0D;

                        double subTotQtVendasEncerrante = 0D;
                        double subTotQtVendasECF = 0D;
                        double subTotQtSaldos = 0D;
                        for (int i = 0; i <= listaSaldosRemanescentes.Count - 1; i++)
                        {
                            ItemSaldoCupomRemanescente infoRestante = listaSaldosRemanescentes[i];

                            // Row layout: "Bnn" + 1 + (columns − 34) + price (6) + three
                            // quantities (8 each) = columns.
                            sb.AppendLine((String.Format("B{0:00} {1}{2}{3}{4}{5}",
                                infoRestante.NumeroBico,
                                Util.SubstringEx(infoRestante.ItemVendaResumido.ItemVenda.Combustivel.Descricao, colunasImpressaoECF - 34).PadRight(colunasImpressaoECF - 34),
                                infoRestante.ItemVendaResumido.PrecoUnitario.ToString("0.000").PadLeft(6),
                                infoRestante.QtdVendasEncerrante.ToString("0.00").PadLeft(8),
                                infoRestante.QtdVendasECF.ToString("0.00").PadLeft(8),
                                infoRestante.QtdSaldo.ToString("0.00").PadLeft(8)
                                )));

                            subTotQtVendasEncerrante = Math.Round(subTotQtVendasEncerrante + infoRestante.QtdVendasEncerrante, 2);
                            subTotQtVendasECF = Math.Round(subTotQtVendasECF + infoRestante.QtdVendasECF, 2);
                            subTotQtSaldos = Math.Round(subTotQtSaldos + infoRestante.QtdSaldo, 2);

                            totalGeralQtVendasEncerrante = Math.Round(totalGeralQtVendasEncerrante + infoRestante.QtdVendasEncerrante, 2);
                            totalGeralQtVendasECF = Math.Round(totalGeralQtVendasECF + infoRestante.QtdVendasECF, 2);
                            totalGeralQtSaldos = Math.Round(totalGeralQtSaldos + infoRestante.QtdSaldo, 2);

                            // The last row always closes its subtotal, so a fuel-and-price run
                            // with a single bico still gets a SUB-TOTAL line.
                            bool subTotal = false;
                            if (i == listaSaldosRemanescentes.Count - 1)
                                subTotal = true;
                            else
                            {
                                ItemSaldoCupomRemanescente infoRestanteMais1 = listaSaldosRemanescentes[i + 1];
                                // Prices are compared as text with 3 decimals. Example: 5.899 and
                                // 5.8990 form one run, 5.899 and 5.900 two.
                                string chaveAtual = String.Format("{0}|{1:0.000}", infoRestante.ItemVendaResumido.ItemVenda.Combustivel.Id, infoRestante.ItemVendaResumido.PrecoUnitario);
                                string chaveMais1 = String.Format("{0}|{1:0.000}", infoRestanteMais1.ItemVendaResumido.ItemVenda.Combustivel.Id, infoRestanteMais1.ItemVendaResumido.PrecoUnitario);

                                if (chaveAtual != chaveMais1)
                                    subTotal = true;
                            }

                            if (subTotal)
                            {
                                sb.AppendLine((String.Format("SUB-TOTAL{0}{1}{2}", subTotQtVendasEncerrante.ToString("0.00").PadLeft(8), subTotQtVendasECF.ToString("0.00").PadLeft(8),
                                    subTotQtSaldos.ToString("0.00").PadLeft(8))).PadLeft(colunasImpressaoECF));

                                // Reset after printing so the next fuel-and-price run starts from
                                // zero.
                                subTotQtVendasEncerrante = 0D;
                                subTotQtVendasECF = 0D;
                                subTotQtSaldos = 0D;
                            }
                        }

                        // The grand total is printed whenever the section runs, even with a single
                        // row.
                        sb.AppendLine(String.Format("TOTAL GERAL{0}{1}{2}", totalGeralQtVendasEncerrante.ToString("0.00").PadLeft(8), totalGeralQtVendasECF.ToString("0.00").PadLeft(8),
                            totalGeralQtSaldos.ToString("0.00").PadLeft(8)).PadLeft(colunasImpressaoECF));
                    }
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 16 - Abastecimento Pendentes");

            #region Abastecimentos pendentes
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Perfil451) == "s")
            {
                // Pending fuelings are listed with Perfil451 at "s". They are not limited to this
                // caixa or attendant.
                List<AbastecimentoPendente> lstAbastPends = Abastecimento.RecuperarListaAbastecimentosPendentes(true);
                if (!Util.IsNullOrEmpty(lstAbastPends))
                {
                    double totalRelatorio = 0;

                    sb.AppendLine();
                    sb.AppendLine(new string('=', colunasImpressaoECF));
                    sb.AppendLine(Util.CentralizarTexto(" ABASTECIMENTOS PENDENTES ", colunasImpressaoECF));
                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    if (colunasImpressaoECF < 48)
                        sb.AppendLine("BIC COMBUST     QTDE   VALOR R$    DATA/HORA");
                    else
                        sb.AppendLine("BIC COMBUSTIVEL     QTDE    VALOR R$   DATA/HORA");

                    sb.AppendLine(new string('-', colunasImpressaoECF));

                    // Tracks the previous description so a blank line separates rows of different
                    // descriptions. The first row gets no blank line.
                    string descCombustvelAtual = string.Empty;
                    string descCombustvelAnterior = string.Empty;

                    // Ordered by description, then bico Id, then time.
                    foreach (AbastecimentoPendente a in lstAbastPends.OrderBy(a => a.Descricao).ThenBy(a => a.Bico.Id).ThenBy(a => a.DataHora))
                    {
                        descCombustvelAtual = a.Descricao;
                        if (!String.Equals(descCombustvelAtual, descCombustvelAnterior) && !Util.IsNullOrTrimEmpty(descCombustvelAnterior))
                        {
                            sb.AppendLine();
                        }

                        // Rows show bico, description padded to columns − 32, quantity, value with
                        // 3 decimals and the date and time as dd/MM HH:mm.
                        sb.AppendLine((String.Format("B{0:00} {1} {2} {3} {4}", a.Bico.Id,
                            Util.SubstringEx(a.Descricao, colunasImpressaoECF - 32).PadRight(colunasImpressaoECF - 32),
                            a.Quantidade.ToString("0.000").PadLeft(6), a.ValorTotal.ToString("0.000").PadLeft(9), a.DataHora.ToString("dd/MM HH:mm").PadLeft(2))
                        ));

                        descCombustvelAnterior = descCombustvelAtual;
                        // The value total is rounded to cents after each fueling.
                        totalRelatorio = Math.Round(totalRelatorio + a.ValorTotal, 2);
                    }

                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto($"Total de abastecimentos pendentes: {lstAbastPends.Count}", colunasImpressaoECF));
                    // The total uses the current culture's currency format with 2 decimals, not
                    // the fixed R$ prefix used elsewhere.
                    sb.AppendLine(Util.CentralizarTexto($"Valor total {totalRelatorio.ToString("C2", System.Globalization.CultureInfo.CurrentCulture)}", colunasImpressaoECF));
                }
            }
            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Iniciando Bloco 17 - Indicador de Fechamento Parcial ou Total");

            #region Indicador Fechamento de caixa total ou parcial (último bloco)

            // Repeats the banner from the header at the end, so a partial closing is marked at
            // both ends of the printout.
            if (fechamentoParcial)
            {
                sb.AppendLine();
                sb.AppendLine(Util.CentralizarTexto(">>>  CAIXA NAO FECHADO  <<<", colunasImpressaoECF));
            }

            #endregion

            #endregion

            Util.GerarLog(TiposLog.Comum, "Relatório de Caixa - Terminou geração do relatório");

            // Returns the full report text. The only empty returns come from the cancellation
            // paths, which set cancelouRelatorio.
            return sb.ToString();
        }

        #endregion
    }
}
