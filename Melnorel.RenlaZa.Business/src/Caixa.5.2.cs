/*
 * Produces the printed cash-register closing report as one text, built by a single static method
 * that first gathers figures and then writes numbered blocks in a fixed order. Two flags set the
 * scope of every query: one attendant or the whole register, and one terminal or the whole shift
 * across terminals. Sales, losses, movements, credits and advances, quittances and payment-method
 * swaps are read for that scope and folded into shared accumulators through obterDetalhesVendas,
 * obterDetalhesPagamentos and obterDetalhesTroco, most of them passed by ref. The printed blocks
 * then read those accumulators: subtotal A collects what the register should account for, subtotal
 * B what the drawer and documents account for, and block 6 prints their difference. Most blocks
 * are switched on by profile values compared with "s", and every column width is derived from the
 * printer column count read once near the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Builds the whole closing report as one string sized to the printer column count. When
        /// cancelouRelatorio comes back true the returned text is empty and must not be printed. A
        /// non-null funcionarioFechamento with Id &gt; 0 switches every data source and several
        /// blocks to the single-attendant mode.
        /// </summary>
        public static string GerarRelatorioCaixa( Data.Caixa caixa, List<EncerranteTurno> encerrantesTurno, bool fechamentoParcial, 
            Funcionario funcionarioFechamento, List<TotalPagamentosCartaoTurno> totaisPgtosPOSCaixaDigitados, out bool cancelouRelatorio )
        {
            // The category lists start as null and are loaded only when a block that prints
            // category names needs them. The null check before each load lets block 4 and block 10
            // share whichever list was fetched first, so a report that never prints category names
            // never loads them.
            List<ServicoNivel1> servicosNivel1 = null;
            // Same lazy pattern as servicosNivel1, for first-level product categories. Block 4
            // loads it in grouping mode 1 and block 10 loads it in any mode other than 0 or 2.
            List<ProdutoNivel1> produtosNivel1 = null;
            // Same lazy pattern for second-level product categories. Block 4 loads it in grouping
            // mode 2, and block 10 loads it in modes 0 and 2.
            List<ProdutoNivel2> produtosNivel2 = null;

            // Profile value 0 prices fuel sales from the pump totals in encerrantesTurno. Value 1
            // uses the fuel sales grouped by the sales themselves. Util.ToInt32 turns a missing or
            // odd profile into a number, so any value other than 0 or 1 leaves the ENTRADA fuel
            // total as summed from the sales and prints no fuel block.
            int tipoConsideracaoVendasCombustivelRelatorioCaixa = Util.ToInt32( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.CONSIDERA_CUPOM_FISCAL_CAIXA_RELATORIO ) );
            // An Id of 0 or less is treated as no attendant, so passing an employee object that
            // was never saved still produces a whole-register closing. Every later branch tests
            // only this flag and never funcionarioFechamento by itself, so the two must not be
            // checked separately.
            bool fechamentoCaixaPorAtendente = funcionarioFechamento != null && funcionarioFechamento.Id > 0;
            // An attendant closing always uses the sales, because pump totals cover every
            // attendant on the pump and cannot be split per person.
            if ( fechamentoCaixaPorAtendente )
                tipoConsideracaoVendasCombustivelRelatorioCaixa = 1;

            // Profile values are compared with a lowercase "s" using ordinary string equality, so
            // "S", "sim" or an empty value all count as off. The same exact test is used for every
            // yes or no profile read in this method.
            bool consolidarDadosPDVsGeny = LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.PERMITE_FECHAMENTO_CAIXA_CONSOLIDACAO_TURNO_PDVs ) == "s";
            // An attendant closing always reads the whole shift across all terminals, because an
            // attendant may have sold on more than one terminal.
            if ( fechamentoCaixaPorAtendente )
                consolidarDadosPDVsGeny = true;

            // Every width calculation below subtracts fixed amounts from this value, such as
            // larguraLinhas - 34 or - 46. A narrow printer makes those results negative, and new
            // string(' ', n) or PadLeft then throws ArgumentOutOfRangeException. The layouts are
            // laid out for widths of at least 48, with alternate headers below 48.
            int larguraLinhas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Count of shop sales as reported by obterDetalhesVendas. It drives the shop ticket
            // average in block 2, while the general average divides by the full vendas list
            // instead, so the two counts can differ whenever fuel-only sales exist.
            int qtdeVendas = 0;
            // Value of shop sales, the dividend of the shop ticket average. In attendant mode it
            // also includes sales created from pending fuelings, because those go through the same
            // accumulating call.
            double valorTotalVendas = 0;
            // The fuel value summed from sales. Block 2 reads it for the fuel average before block
            // 4 may clear and replace it from pump totals, so the average always reflects sales,
            // and only the COMBUSTIVEL entry line and subtotal A see the pump-total figure.
            double valorTotalCombustiveisVendidos = 0;

            // Number of fuelings taken from sales. Block 2 adds the calibration count to it before
            // dividing, so calibrations enter the fuel average but never the sales counts.
            int qtdeAbastecimentos = 0;
            // Keyed by the origin class of the change given. Only the INFORME DE TROCO block reads
            // it, and it indexes the dictionary directly for four of the classes.
            Dictionary<ClassesFormaPagamentoOrigemTroco, double> totaisEncontrosTrocoPorCategoriaOrigem = new Dictionary<ClassesFormaPagamentoOrigemTroco, double>();
            // Keyed by first-level service category, each value being the amount sold in that
            // category. Block 4 prints it per key or as one sum, and block 10 uses its keys to
            // decide which service sections to print.
            Dictionary<int, double> totalServicosVendidosNivel1 = new Dictionary<int, double>();
            // Same shape for first-level product categories. Block 4 mode 1 prints it, and block
            // 10 uses its keys to pick summaries from resumosVendasProdutos by IdNivel1.
            Dictionary<int, double> totalProdutosVendidosNivel1 = new Dictionary<int, double>();
            // Second-level counterpart, used by block 4 in mode 2 and by block 10 in modes 0 and
            // 2, where its keys pick summaries from resumosVendasProdutos by IdNivel2.
            Dictionary<int, double> totalProdutosVendidosNivel2 = new Dictionary<int, double>();

            // variáveis específicas para as vendas de combustíveis pelo encerrantes agrupados por preço
            Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco> vendasCombustivelPorEncerranteAgrupadas =
                new Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco>();

            // Totals of all discounts and surcharges. The OriundosDoCliente pair below holds the
            // part of each that came from preferred-customer rules, and the printed general lines
            // are these totals minus that part, so the two lines together always add the full
            // amount.
            double valorTotalDescontos = 0;
            double valorTotalAcrescimos = 0;
            double valorTotalDescontosOriundosDoCliente = 0;
            double valorTotalAcrescimosOriundosDoCliente = 0;
            // Tax retained on sales. It is added only to subtotal B and printed only when
            // positive, so a retention raises the surplus shown in block 6 by its full value.
            double valorTotalRetencaoImposto = 0;
            // Cash accumulated for an attendant closing from sales, movements, credit use,
            // advances and quittances. For a whole-register closing the DINHEIRO line uses
            // caixa.DinheiroContabil instead, so this value only reaches the printout in attendant
            // mode.
            double valorTotalDinheiro = 0;
            // Cheque, credit-note, freight-letter and store-credit totals, each feeding one line
            // of the exit block. Only the two cheque totals can be replaced there by values the
            // attendant typed.
            double valorTotalChequesAVista = 0;
            double valorTotalChequesPreDatados = 0;
            double valorTotalNotasPrazo = 0;
            double valorTotalCartasFrete = 0;
            double valorTotalCrediarios = 0;

            // Detail lists kept alongside the totals so block 11 can print one line per cheque,
            // card payment, credit note, freight letter and store-credit note. They grow with
            // every call to obterDetalhesVendas and obterDetalhesPagamentos, so they cover sales,
            // receipts, quittances and swaps together.
            List<Data.Cheque> chequesVista = new List<Data.Cheque>();
            List<Data.Cheque> chequesPreDatados = new List<Data.Cheque>();
            List<DetalhePagamentoCartao> cartoes = new List<DetalhePagamentoCartao>();
            List<Requisicao> notasPrazo = new List<Requisicao>();
            List<CartaFrete> cartasFrete = new List<CartaFrete>();
            List<Requisicao> notasCrediarios = new List<Requisicao>();

            // Card totals split by TEF or POS and by credit, debit or other, each keyed by an
            // integer. Block 5 prints a summary line from each dictionary and block 6.5 a detailed
            // breakdown against the card list.
            Dictionary<int, double> totaisCartoesCreditoTEF = new Dictionary<int, double>();
            Dictionary<int, double> totaisCartoesDebitoTEF = new Dictionary<int, double>();
            Dictionary<int, double> totaisCartoesOutrosTEF = new Dictionary<int, double>();
            // The three POS dictionaries are replaced by new objects when
            // obterTotaisPgtosPOSDigitadosPorCartao runs, because it returns them through out
            // parameters. Any code placed before that call that keeps a reference to the old
            // objects would keep reading the sales-based figures.
            Dictionary<int, double> totaisCartoesCreditoPOS = new Dictionary<int, double>();
            Dictionary<int, double> totaisCartoesDebitoPOS = new Dictionary<int, double>();
            Dictionary<int, double> totaisCartoesOutrosPOS = new Dictionary<int, double>();

            // Counts per key, parallel to the card totals above. They are passed only to the
            // detailed card block for its quantity column; typed attendant values come with no
            // counts.
            Dictionary<int, int> qtdeCartoesCreditoTEF = new Dictionary<int, int>();
            Dictionary<int, int> qtdeCartoesDebitoTEF = new Dictionary<int, int>();
            Dictionary<int, int> qtdeCartoesOutrosTEF = new Dictionary<int, int>();
            Dictionary<int, int> qtdeCartoesCreditoPOS = new Dictionary<int, int>();
            Dictionary<int, int> qtdeCartoesDebitoPOS = new Dictionary<int, int>();
            Dictionary<int, int> qtdeCartoesOutrosPOS = new Dictionary<int, int>();

            // Per-item sales summaries keyed by an integer. Block 10 selects from the values by
            // their IdNivel1 or IdNivel2 rather than by key, and orders each category section by
            // IdEntidadeItemVenda.
            Dictionary<int, ResumoVendas> resumosVendasProdutos = new Dictionary<int, ResumoVendas>();
            Dictionary<int, ResumoVendas> resumosVendasServicos = new Dictionary<int, ResumoVendas>();

            Dictionary<int, double> totalVendasPorCombustivel = new Dictionary<int, double>();
            // Unit price per nozzle Id as taken from sales. Blocks 4 and 9 use it to price
            // pump-total volumes, falling back to the fuel's price record when the nozzle has no
            // positive entry here.
            Dictionary<int, double> precosUnitariosPorBico = new Dictionary<int, double>();

            // Keyed by attendant. Each entry carries volume, value and fueling counts plus a
            // per-fuel breakdown, all printed by block 8.
            Dictionary<int, ResumoVendaCombustiveisPorAtendente> totalVendasPorCombustivelPorAtendente = new Dictionary<int, ResumoVendaCombustiveisPorAtendente>();

            // Each discount or surcharge with its fiscal document data. Block 11 splits the list
            // by TipoDescontoAcrescimo and lists one line per entry when the expenses-and-receipts
            // profile is on.
            List<DadosDescontoAcrescimo> descontosAcrescimos = new List<DadosDescontoAcrescimo>();
            // Change amounts by change form. It receives change from sales, receipts, advances,
            // quittances and payment swaps in that order, so code that reads it partway through,
            // such as the attendant cash calculation, sees only the sources added so far. Block 4
            // reads the two cheque-change keys after every source is in.
            Dictionary<FormasTroco, double> totalTrocosPorFormaTroco = new Dictionary<FormasTroco, double>();

            // Every block appends to this one builder and the method returns its text at the end.
            // The two early returns discard it, so a cancelled attendant closing never produces
            // partial text.
            StringBuilder sb = new StringBuilder();
            // The currency prefix is glued to an amount already padded to a fixed width, so "R$"
            // always sits right before the amount column. At 48 columns, for example, the amount
            // is padded to 14, giving a 16-character field.
            string prefixoSifrao = "R$";
            // The out parameter is set to false before anything can return, and only the two early
            // exits in the attendant entry flow set it to true.
            cancelouRelatorio = false;

            // Starts empty so the typed-value checks in blocks 5 and 6.5 see "nothing typed"
            // unless the attendant entry screen runs and hands back a list.
            List<ItemFechamentoCaixaFuncionario> itensInformadosFuncionarioFechamento = new List<ItemFechamentoCaixaFuncionario>();

            // Every enum value is seeded with zero so the INFORME DE TROCO block can index the
            // dictionary directly without a KeyNotFoundException.
            foreach ( ClassesFormaPagamentoOrigemTroco classeFPOT in Enum.GetValues( typeof( ClassesFormaPagamentoOrigemTroco ) ) )
            {
                // The dictionary was just created, so Add cannot meet an existing key here.
                totaisEncontrosTrocoPorCategoriaOrigem.Add( classeFPOT, 0 );
            }

            // Switches credit notes between one total line and one line per sub-type, both in the
            // exit block and in the credit-note listing of block 11.
            bool imprimirEntregasComDadosCategoria = LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_ENTREGAS_NO_RELATORIO_DE_CAIXA_COM_DADOS_DA_CATEGORIA ) == "s";

            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando recuperação das vendas" );
            // vendas is later extended in attendant mode with sales created from pending fuelings,
            // and block 7 filters it again when consolidating. It must not be null, since
            // vendas.Count is read in block 2 without a check.
            List<Data.Venda> vendas;
            List<PerdaConsumoProprio> perdasConsumosProprios;
            // The four branches choose between one attendant or the whole register, and between
            // one terminal or the shift across all terminals. The same four-way choice repeats for
            // movements, credits and receipts, and it must stay consistent between them or inputs
            // and outputs come from different scopes.
            if ( fechamentoCaixaPorAtendente )
            {
                if ( consolidarDadosPDVsGeny )
                {
                    // Attendant on a consolidated shift: sales and losses for that attendant
                    // across every terminal of the movement date and shift.
                    vendas = RecuperarVendasTurnoPDVsConsolidadosFuncionario( caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id );
                    perdasConsumosProprios = recuperarPerdasConsumosTurnoPDVsConsolidados( caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id );
                }
                else
                {
                    // Attendant on a single register: only this register's sales and losses for
                    // the attendant Id.
                    vendas = RecuperarVendasCaixaFuncionario( caixa, funcionarioFechamento.Id );
                    perdasConsumosProprios = recuperarPerdasConsumosCaixa( caixa, funcionarioFechamento.Id );
                }
            }
            else
            {
                if ( consolidarDadosPDVsGeny )
                {
                    // Whole shift across terminals, with no attendant filter.
                    vendas = RecuperarVendasTurnoPDVsConsolidados( caixa.DataMovimento, caixa.Turno );
                    perdasConsumosProprios = recuperarPerdasConsumosTurnoPDVsConsolidados( caixa.DataMovimento, caixa.Turno );
                }
                else
                {
                    // Default scope: this register only, every attendant.
                    vendas = RecuperarVendasCaixa( caixa );
                    perdasConsumosProprios = recuperarPerdasConsumosCaixa( caixa );
                }
            }
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou recuperação das vendas" );

            // This single call fills almost every accumulator by ref. The order of the arguments
            // must match its signature exactly, because many of them share a type and a swap
            // compiles without error.
            obterDetalhesVendas( vendas, ref qtdeVendas, ref valorTotalVendas, ref qtdeAbastecimentos, ref valorTotalCombustiveisVendidos,
                ref totaisEncontrosTrocoPorCategoriaOrigem, ref totalServicosVendidosNivel1, ref totalProdutosVendidosNivel1, ref totalProdutosVendidosNivel2,
                ref valorTotalAcrescimos, ref valorTotalDescontos, ref valorTotalAcrescimosOriundosDoCliente, ref valorTotalDescontosOriundosDoCliente,
                ref valorTotalChequesAVista, ref valorTotalChequesPreDatados, ref valorTotalNotasPrazo, ref valorTotalCartasFrete,
                ref totaisCartoesDebitoTEF, ref totaisCartoesCreditoTEF, ref totaisCartoesOutrosTEF,
                ref totaisCartoesDebitoPOS, ref totaisCartoesCreditoPOS, ref totaisCartoesOutrosPOS,
                ref qtdeCartoesDebitoTEF, ref qtdeCartoesCreditoTEF, ref qtdeCartoesOutrosTEF,
                ref qtdeCartoesDebitoPOS, ref qtdeCartoesCreditoPOS, ref qtdeCartoesOutrosPOS,
                ref resumosVendasProdutos, ref resumosVendasServicos,
                ref chequesVista, ref chequesPreDatados, ref cartoes, ref notasPrazo, ref cartasFrete, ref vendasCombustivelPorEncerranteAgrupadas,
                ref totalVendasPorCombustivel, ref totalVendasPorCombustivelPorAtendente, ref descontosAcrescimos,
                ref precosUnitariosPorBico, ref totalTrocosPorFormaTroco, ref valorTotalDinheiro, ref valorTotalCrediarios, ref notasCrediarios,
                ref valorTotalRetencaoImposto );

            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou tratamento dos dados das vendas" );

            // recuperar as perdas/consumos próprios
            Dictionary<int, ResumoVendas> resumosVendasPerdasProdutos = new Dictionary<int, ResumoVendas>();
            // Fuel own-consumption summaries keyed by an integer, printed in block 14.5 sorted by
            // key. Products use resumosVendasPerdasProdutos in the same way.
            Dictionary<int, ResumoVendaCombustiveisPorCombustivelBicoPreco> resumosVendasPerdasCombustiveis = new Dictionary<int, ResumoVendaCombustiveisPorCombustivelBicoPreco>();
            // Product losses and own consumption valued in money. This value and the fuel one
            // below are added to subtotal A in block 4 and again to subtotal B in block 5 as NOTAS
            // A PRAZO (CONSUMO), so they cancel out in the difference.
            double valorTotalPerdasProdutos = 0;
            // Fuel own consumption in money, printed as CONSUMO COMBUSTIVEL in block 4 and joined
            // with the product losses in the consumption credit line of block 5.
            double valorTotalConsumoProprioCombustiveis = 0;
            // obterDetalhesPerdasConsumos is skipped for a null or empty list, so the losses and
            // own-consumption totals stay at zero.
            if ( !Util.IsNullOrEmpty( perdasConsumosProprios ) )
                obterDetalhesPerdasConsumos( perdasConsumosProprios, ref resumosVendasPerdasProdutos, ref resumosVendasPerdasCombustiveis,
                    ref valorTotalPerdasProdutos, ref valorTotalConsumoProprioCombustiveis );

            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou tratamento dos dados das perdas e consumos próprios" );

            // se for fechamento de caixa por funcionário, deve apresentar uma tela para o funcionário
            // digitar os valores recebidos por ele para fazer o fechamento por funcionário
            bool recuperarAbastecimentosPendentesFuncionario = false;
            // The entry screen opens only for an attendant closing and only when the profile asks
            // for it. Cancelling it, or failing to settle pending fuelings, aborts the whole
            // report.
            if ( fechamentoCaixaPorAtendente &&
                LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.SOLICITAR_VALORES_FECHAMENTO_CAIXA_CONSOLIDA_DIFERENCA_FUNCIONARIO ) == "s" )
            {
                Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Apresentando tela para digitação dos valores recebidos pelo funcionário" );
                // The screen receives the credit-note and freight-letter totals as they stand now,
                // before sales from pending fuelings are folded in below, so the printed totals
                // can end up higher than the figures shown on the screen.
                RetornoComunicacaoUsuario retornoComunicacaoUsuarioDigitacaoValoresRecebidos =  CacheDados.ComunicacaoUsuario.ApresentarTelaDigitacaoValoresFechamentoCaixa( caixa,
                    funcionarioFechamento, valorTotalNotasPrazo, valorTotalCartasFrete );

                // Any result other than OK is treated as a cancel, and the report stops before a
                // single line has been written to the builder.
                if ( retornoComunicacaoUsuarioDigitacaoValoresRecebidos.Resultado != TiposRetornoComunicacaoUsuario.OK )
                {
                    Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Cancelou tela para digitação dos valores recebidos pelo funcionário" );
                    cancelouRelatorio = true;
                    return "";
                }
                else
                {
                    // A Conteudo that is not a List<ItemFechamentoCaixaFuncionario> gives null
                    // here. Later checks treat null the same as an empty list, so in that case the
                    // system figures are shown instead of the typed ones.
                    itensInformadosFuncionarioFechamento = retornoComunicacaoUsuarioDigitacaoValoresRecebidos.Conteudo as List<ItemFechamentoCaixaFuncionario>;

                    Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Tratando abastecimentos pendentes do funcionário" );

                    List<Data.Venda> vendasAbastecimentosPendentes;
                    // Pending fuelings for the attendant are settled into sales at this point.
                    // This runs before the report is printed, so it changes stored data even if
                    // the report is never printed.
                    if ( !Abastecimento.BaixarAbastecimentosPendentesFuncionario( funcionarioFechamento, out vendasAbastecimentosPendentes, false ) )
                    {
                        Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Não baixou abastecimentos pendentes do funcionário" );
                        // Failing to settle pending fuelings is reported to the caller the same
                        // way as a cancelled screen: cancelouRelatorio is true and the text is
                        // empty. The settlement step may still have changed stored data.
                        cancelouRelatorio = true;
                        return "";
                    }

                    // podem ter sido gerados abastecimentos pendentes no mesmo turno para o funcionário, então devemos
                    // adicionar na lista de vendas as vendas dos abastecimentos previamente baixados

                    if ( !Util.IsNullOrEmpty( vendasAbastecimentosPendentes ) )
                    {
                        // Sales created from pending fuelings are added to the same accumulators,
                        // so the totals include them as well as the sales already read.
                        obterDetalhesVendas( vendasAbastecimentosPendentes, ref qtdeVendas, ref valorTotalVendas, ref qtdeAbastecimentos, ref valorTotalCombustiveisVendidos,
                            ref totaisEncontrosTrocoPorCategoriaOrigem, ref totalServicosVendidosNivel1, ref totalProdutosVendidosNivel1, ref totalProdutosVendidosNivel2,
                            ref valorTotalAcrescimos, ref valorTotalDescontos, ref valorTotalAcrescimosOriundosDoCliente, ref valorTotalDescontosOriundosDoCliente,
                            ref valorTotalChequesAVista, ref valorTotalChequesPreDatados, ref valorTotalNotasPrazo, ref valorTotalCartasFrete,
                            ref totaisCartoesDebitoTEF, ref totaisCartoesCreditoTEF, ref totaisCartoesOutrosTEF,
                            ref totaisCartoesDebitoPOS, ref totaisCartoesCreditoPOS, ref totaisCartoesOutrosPOS,
                            ref qtdeCartoesDebitoTEF, ref qtdeCartoesCreditoTEF, ref qtdeCartoesOutrosTEF,
                            ref qtdeCartoesDebitoPOS, ref qtdeCartoesCreditoPOS, ref qtdeCartoesOutrosPOS,
                            ref resumosVendasProdutos, ref resumosVendasServicos,
                            ref chequesVista, ref chequesPreDatados, ref cartoes, ref notasPrazo, ref cartasFrete, ref vendasCombustivelPorEncerranteAgrupadas,
                            ref totalVendasPorCombustivel, ref totalVendasPorCombustivelPorAtendente, ref descontosAcrescimos,
                            ref precosUnitariosPorBico, ref totalTrocosPorFormaTroco, ref valorTotalDinheiro, ref valorTotalCrediarios, ref notasCrediarios,
                            ref valorTotalRetencaoImposto );

                        // They are also appended to vendas, so "pessoas atendidas" and the general
                        // ticket count them too.
                        vendas.AddRange( vendasAbastecimentosPendentes );
                    }

                    // This flag later hides the change block and forces the cash line into the
                    // output side.
                    recuperarAbastecimentosPendentesFuncionario = true;
                    Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou tratamento dos abastecimentos pendentes do funcionário" );
                }
            }

            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando recuperação dos movimentos de caixa" );
            List<MovimentoCaixa> movimentos;
            if ( fechamentoCaixaPorAtendente )
            {
                if ( consolidarDadosPDVsGeny )
                {
                    // With consolidation, movements are read per date, shift and attendant across
                    // terminals, which matches the scope already used for sales and losses.
                    movimentos = RecuperarMovimentosCaixaTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                }
                else
                {
                    // Both single-register calls pass true as the second argument; in this branch
                    // the attendant Id narrows the result.
                    movimentos = RecuperarMovimentosCaixa(caixa, true, funcionarioFechamento.Id);
                }
            }
            else
            {
                if ( consolidarDadosPDVsGeny )
                {
                    movimentos = RecuperarMovimentosCaixaTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                }
                else
                {
                    movimentos = RecuperarMovimentosCaixa(caixa, true);
                }
            }

            // Starts empty so code that depends on receipts can test it even when no movements
            // exist. movimentos itself is read with Where without a null check in several later
            // blocks, so each retrieval branch above is expected to return a list.
            List<Receita> receitas = new List<Receita>();
            // With no movements, no receipt payments, receipt change or movement-based cash is
            // collected, and the attendant cash stays at what the sales produced.
            if ( !Util.IsNullOrEmpty( movimentos ) )
            {
                // Receipts are kept apart because their payments, change and linked phone top-ups
                // or bill payments are reported later.
                receitas = movimentos.Where( m => m is Receita ).ToList().Cast<Receita>().ToList();

                // pagamentos de receitas
                List<Pagamento> pagamentosReceitas = receitas.Select( r => r.Pagamentos ).SelectMany( p => p ).ToList();
                // The card-total dictionaries and detail lists go in without ref, so the helper
                // works on the same objects that obterDetalhesVendas filled, while scalars and
                // counts travel by ref.
                if ( !Util.IsNullOrEmpty( pagamentosReceitas ) )
                {
                    // Payments taken on receipts add to the same cheque, card, credit-note and
                    // freight-letter totals as sales, so those lines show every way money came in.
                    obterDetalhesPagamentos( totaisEncontrosTrocoPorCategoriaOrigem, ref valorTotalChequesAVista, ref valorTotalChequesPreDatados,
                        ref valorTotalNotasPrazo, ref valorTotalCartasFrete, totaisCartoesDebitoTEF, totaisCartoesCreditoTEF, totaisCartoesOutrosTEF,
                        totaisCartoesDebitoPOS, totaisCartoesCreditoPOS, totaisCartoesOutrosPOS,
                        ref qtdeCartoesDebitoTEF, ref qtdeCartoesCreditoTEF, ref qtdeCartoesOutrosTEF,
                        ref qtdeCartoesDebitoPOS, ref qtdeCartoesCreditoPOS, ref qtdeCartoesOutrosPOS, chequesVista, chequesPreDatados, cartoes, notasPrazo, cartasFrete,
                        pagamentosReceitas, caixa, ref valorTotalCrediarios, notasCrediarios );
                }

                // itens de troco de receitas
                List<ItemTrocoOperacao> itensTrocoReceitas = receitas.Select( r => r.ItensTroco ).SelectMany( x => x ).ToList();
                // obterDetalhesTroco receives only totalTrocosPorFormaTroco and the items, so
                // receipt change never reaches the INFORME DE TROCO dictionary.
                if ( !Util.IsNullOrEmpty( itensTrocoReceitas ) )
                    obterDetalhesTroco( ref totalTrocosPorFormaTroco, itensTrocoReceitas );

                // The attendant test sits inside the movements check, so with no movements
                // obterValorDinheiroContabilTotal is never called and the cash keeps its sales
                // value.
                if ( fechamentoCaixaPorAtendente )
                {
                    // In an attendant closing the cash is worked out from the movements, because
                    // the register's own cash figure covers every attendant.
                    valorTotalDinheiro = Math.Round( valorTotalDinheiro + obterValorDinheiroContabilTotal( movimentos, true ), 2 );
                }
            }
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou recuperação dos movimentos de caixa" );

            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando recuperação dos haveres/adiantamentos" );
            // Starts empty, but the retrieval branches below replace it; later code filters it
            // with Where in blocks 4 and 5 without null checks, so each branch is expected to
            // return a list.
            List<HaverAdiantamento> haveresAdiantamentos = new List<HaverAdiantamento>();
            if ( fechamentoCaixaPorAtendente )
            {
                if ( consolidarDadosPDVsGeny )
                {
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                }
                else
                {
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosCaixa(caixa, funcionarioFechamento.Id);
                }
            }
            else
            {
                if ( consolidarDadosPDVsGeny )
                {
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                }
                else
                {
                    haveresAdiantamentos = RecuperarHaveresAdiantamentosCaixa(caixa);
                }
            }

            // Only USO_HAVER entries whose document is QUITACAO are counted here. The sum is added
            // to the cash-cheque total and the result rounded to cents.
            if ( !Util.IsNullOrEmpty( haveresAdiantamentos ) )
            {
                // Using a credit to settle a receipt counts as a cash cheque here. This runs in
                // every closing mode, and then feeds the CHEQUE A VISTA line.
                valorTotalChequesAVista = Math.Round( valorTotalChequesAVista + haveresAdiantamentos.Where( h => h.Tipo == TiposHaverAdiantamento.USO_HAVER && h.TipoDocumento == TiposDocumentoHaver.QUITACAO)
                    .Sum( h => h.Valor ), 2);
            }

            // Only advances that were granted carry change items into the change-by-form totals.
            List<ItemTrocoOperacao> itensTrocoHaveresAdiantamentos = haveresAdiantamentos.Where( z => z.Tipo == TiposHaverAdiantamento.CONCESSAO_ADIANTAMENTO )
                .Select( y => y.ItensTroco ).SelectMany( x => x ).ToList();
            // Nothing is added when the granted advances carry no change items.
            if ( !Util.IsNullOrEmpty( itensTrocoHaveresAdiantamentos ) )
                obterDetalhesTroco( ref totalTrocosPorFormaTroco, itensTrocoHaveresAdiantamentos );

            // This cash adjustment runs only in attendant mode, where valorTotalDinheiro is the
            // figure printed on the DINHEIRO line.
            if ( fechamentoCaixaPorAtendente && !Util.IsNullOrEmpty( haveresAdiantamentos ) )
            {
                // Using a credit against a receipt is added to the attendant's cash.
                valorTotalDinheiro = Math.Round( valorTotalDinheiro + haveresAdiantamentos.Where( h => h.Tipo == TiposHaverAdiantamento.USO_HAVER && h.TipoDocumento == TiposDocumentoHaver.RECEITA )
                    .Sum( h => h.Valor ), 2);

                // Starts as the full value of granted advances, before the non-cash change items
                // are taken out below.
                double totalTrocoDinheiro = Math.Round( haveresAdiantamentos.Where( z => z.Tipo == TiposHaverAdiantamento.CONCESSAO_ADIANTAMENTO )
                    .Sum( a => a.Valor ), 2);

                if ( !Util.IsNullOrEmpty( itensTrocoHaveresAdiantamentos ) )
                {
                    // Change given as card-ledger cash is left out of this subtraction. The rest
                    // is taken away so that only the cash part of the advance is removed. For
                    // example, a 100.00 advance with 30.00 of non-cash change removes 70.00 from
                    // cash.
                    double totalItensTroco = Math.Round( itensTrocoHaveresAdiantamentos.Where( t => t.FormaTroco != FormasTroco.DINHEIRO_CARTAO_CONTABIL )
                        .Sum( t => t.Valor ), 2);

                    totalTrocoDinheiro = Math.Round( totalTrocoDinheiro - totalItensTroco, 2 );
                }

                // Cash change already gathered from receipts is also taken out of the attendant's
                // cash. Quittances and exchanges that are handled later are not included at this
                // point.
                double valorTrocoDinheiroReceitas = totalTrocosPorFormaTroco.Where( t => t.Key == FormasTroco.DINHEIRO ).Sum( i => i.Value );

                // Both deductions are applied together and rounded once. For example, cash of
                // 500.00 with 70.00 of cash advances and 15.00 of cash change gives 500.00 - 70.00
                // - 15.00 = 415.00.
                valorTotalDinheiro = Math.Round( valorTotalDinheiro - totalTrocoDinheiro - valorTrocoDinheiroReceitas, 2 );
            }
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou recuperação dos haveres/adiantamentos" );

            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando recuperação das quitações" );
            // Starts empty and is replaced by the branch below. Quittances are later read with
            // Where in block 4 and listed in block 11, so the retrieval is expected to return a
            // list.
            List<Quitacao> quitacoes = new List<Quitacao>();
            if ( fechamentoCaixaPorAtendente )
            {
                if ( consolidarDadosPDVsGeny )
                {
                    quitacoes = RecuperarQuitacoesTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno, funcionarioFechamento.Id);
                }
                else
                {
                    quitacoes = RecuperarQuitacoesCaixa(caixa, funcionarioFechamento.Id);
                }
            }
            else
            {
                if ( consolidarDadosPDVsGeny )
                {
                    quitacoes = RecuperarQuitacoesTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                }
                else
                {
                    quitacoes = RecuperarQuitacoesCaixa(caixa);
                }
            }

            // Quittance payments and change are folded in the same way as receipts, and then, in
            // attendant mode only, quittance cash is worked out one quittance at a time.
            if ( !Util.IsNullOrEmpty( quitacoes ) )
            {
                // pagamentos das quitações
                List<Pagamento> pagamentosQuitacoes = quitacoes.Select( q => q.Pagamentos ).SelectMany( p => p ).ToList();
                if ( !Util.IsNullOrEmpty( pagamentosQuitacoes ) )
                {
                    // Quittance payments add to the same cheque, card, credit-note, freight-letter
                    // and store-credit totals and detail lists already filled by sales and
                    // receipts.
                    obterDetalhesPagamentos( totaisEncontrosTrocoPorCategoriaOrigem, ref valorTotalChequesAVista, ref valorTotalChequesPreDatados,
                        ref valorTotalNotasPrazo, ref valorTotalCartasFrete, totaisCartoesDebitoTEF, totaisCartoesCreditoTEF, totaisCartoesOutrosTEF,
                        totaisCartoesDebitoPOS, totaisCartoesCreditoPOS, totaisCartoesOutrosPOS,
                        ref qtdeCartoesDebitoTEF, ref qtdeCartoesCreditoTEF, ref qtdeCartoesOutrosTEF,
                        ref qtdeCartoesDebitoPOS, ref qtdeCartoesCreditoPOS, ref qtdeCartoesOutrosPOS, chequesVista, chequesPreDatados, cartoes, notasPrazo, cartasFrete,
                        pagamentosQuitacoes, caixa, ref valorTotalCrediarios, notasCrediarios );
                }

                // itens de troco das quitações
                List<ItemTrocoOperacao> itensTrocoQuitacoes = quitacoes.Select( q => q.ItensTroco ).SelectMany( x => x ).ToList();
                // Quittance change items join the same change-by-form totals that block 4 reads
                // for its third-party and own cheque lines.
                if ( !Util.IsNullOrEmpty( itensTrocoQuitacoes ) )
                    obterDetalhesTroco( ref totalTrocosPorFormaTroco, itensTrocoQuitacoes );

                // Per-quittance cash is gathered only for attendant closings; a whole-register
                // closing prints caixa.DinheiroContabil.
                if ( fechamentoCaixaPorAtendente )
                {
                    // Every step is rounded to cents, so the attendant's cash is built from
                    // already rounded pieces.
                    foreach ( Quitacao quitacao in quitacoes )
                    {
                        // The net cash received is added for each quittance, along with any change
                        // left as customer credit. A negative quittance pays a credit out in cash,
                        // so its total lowers the cash.
                        valorTotalDinheiro = Math.Round( valorTotalDinheiro +
                            PDV.ObterValorRecebidoDinheiroLiquido( quitacao.Pagamentos, quitacao.ItensTroco ), 2 );

                        valorTotalDinheiro = Math.Round( valorTotalDinheiro + PDV.ObterValorTrocoHaver( quitacao.ItensTroco ), 2 );

                        // For example, a quittance of -50.00 lowers the attendant's cash by 50.00,
                        // and block 5 shows the same 50.00 on PAGAMENTO HAVER CLIENTE.
                        if ( quitacao.ValorTotal < 0 )
                            valorTotalDinheiro = Math.Round( valorTotalDinheiro + quitacao.ValorTotal, 2 );
                    }
                }
            }
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou recuperação das quitações" );

            // trocas de forma de pagamento
            if ( !fechamentoCaixaPorAtendente )
            {
                Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando recuperação das Trocas de forma de pagamento" );
                // Payment-method swaps are read only for whole-register closings, in the same
                // single-terminal or consolidated scope as everything else.
                List<TrocaFormasPagamento> trocas;
                if ( consolidarDadosPDVsGeny )
                {
                    trocas = RecuperarTrocaFormasPagamentosTurnoPDVsConsolidados(caixa.DataMovimento, caixa.Turno);
                }
                else
                {
                    trocas = RecuperarTrocaFormasPagamentosCaixa(caixa);
                }

                // A swap contributes its payments and change like a receipt but never touches
                // valorTotalDinheiro or any ENTRADA line.
                if ( !Util.IsNullOrEmpty( trocas ) )
                {
                    // pagamentos das trocas
                    List<Pagamento> pagamentosTrocas = trocas.Select( r => r.Pagamentos ).SelectMany( p => p ).ToList();
                    if ( !Util.IsNullOrEmpty( pagamentosTrocas ) )
                    {
                        obterDetalhesPagamentos( totaisEncontrosTrocoPorCategoriaOrigem, ref valorTotalChequesAVista, ref valorTotalChequesPreDatados,
                            ref valorTotalNotasPrazo, ref valorTotalCartasFrete, totaisCartoesDebitoTEF, totaisCartoesCreditoTEF, totaisCartoesOutrosTEF,
                            totaisCartoesDebitoPOS, totaisCartoesCreditoPOS, totaisCartoesOutrosPOS,
                            ref qtdeCartoesDebitoTEF, ref qtdeCartoesCreditoTEF, ref qtdeCartoesOutrosTEF,
                            ref qtdeCartoesDebitoPOS, ref qtdeCartoesCreditoPOS, ref qtdeCartoesOutrosPOS, chequesVista, chequesPreDatados, cartoes, notasPrazo, cartasFrete,
                            pagamentosTrocas, caixa, ref valorTotalCrediarios, notasCrediarios );
                    }

                    // itens de troco das trocas
                    List<ItemTrocoOperacao> itensTrocoTrocaFormas = trocas.Select( r => r.ItensTroco ).SelectMany( x => x ).ToList();
                    if ( !Util.IsNullOrEmpty( itensTrocoTrocaFormas ) )
                        obterDetalhesTroco( ref totalTrocosPorFormaTroco, itensTrocoTrocaFormas );
                }
                Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou recuperação das Trocas de forma de pagamento" );
            }

            // total das vendas POS dos cartões digitados
            if ( !Util.IsNullOrEmpty( totaisPgtosPOSCaixaDigitados ) )
            {
                // Card amounts typed in for the terminal replace, through out parameters, the POS
                // totals and counts taken from sales, receipts and quittances. They are not added
                // to them.
                obterTotaisPgtosPOSDigitadosPorCartao( totaisPgtosPOSCaixaDigitados, out totaisCartoesCreditoPOS, out totaisCartoesDebitoPOS,
                    out totaisCartoesOutrosPOS, out qtdeCartoesCreditoPOS, out qtdeCartoesDebitoPOS, out qtdeCartoesOutrosPOS );
            }

            //*************************************************************************************************** 
            // BLOCO 1 - Cabeçalho           
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 1 - Cabeçalho" );
            // The heading falls back to the trade name, and then to a fixed warning, so the first
            // line is never empty.
            string razaoSocial = Sistema.Registro.RazaoSocial;
            // A name made only of spaces counts as missing, so the trade name is tried next.
            if ( Util.IsNullOrTrimEmpty( razaoSocial ) )
            {
                razaoSocial = Sistema.Registro.NomeFantasia;
                if ( Util.IsNullOrTrimEmpty( razaoSocial ) )
                    razaoSocial = "*** Razão Social não encontrada! ***";
            }
            // Trimmed after the fallback so surrounding spaces do not count toward the column
            // width.
            razaoSocial = razaoSocial.Trim();
            // SubstringEx limits the name to the line width before CentralizarTexto centres it, so
            // a long name is shortened rather than wrapped onto a second line.
            sb.AppendLine( Util.CentralizarTexto( Util.SubstringEx( razaoSocial, larguraLinhas ), larguraLinhas ) );

            // Version.ToString(3) prints major, minor and build, left-aligned on the second line.
            string textoEsquerda = string.Format( "{0} v. {1}", Util.ApplicationName, Sistema.Versao.ToString( 3 ) );
            // The consolidation tag is the right-hand part of the line and is empty when each
            // register is reported alone, so the version then sits alone with trailing spaces.
            string textoDireita = consolidarDadosPDVsGeny ? " (PDVs CONSOLIDADOS)" : string.Empty;
            // This pads between the version text and the consolidation tag to fill the full width.
            // If the two texts together are longer than the width, the count goes negative and new
            // string throws.
            sb.AppendLine( string.Format( "{0}{1}{2}",
                textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

            // Movement date as dd/MM/yy, shift, terminal number and the current responsible
            // person's name, cut to the width. caixa.ResponsavelAtual is read without a null
            // check, so it must be set.
            sb.AppendLine( Util.SubstringEx( string.Format( "MOV: {0:dd/MM/yy} TN:{1} PDV:{2} RESP:{3}", caixa.DataMovimento, caixa.Turno, caixa.NumeroPDV,
                caixa.ResponsavelAtual.Nome ), larguraLinhas ) );

            // A partial closing gets a banner here and again in block 16. The attendant line and
            // the per-attendant title appear only when the partial closing is also per attendant.
            if ( fechamentoParcial )
            {
                if ( fechamentoCaixaPorAtendente )
                {
                    // The attendant is shown as code and name joined by a hyphen, cut to the
                    // width.
                    sb.AppendLine( Util.SubstringEx( string.Format( "ATENDENTE: {0}-{1}", funcionarioFechamento.Codigo, funcionarioFechamento.Nome ), larguraLinhas ) );
                    sb.AppendLine();
                    sb.AppendLine( Util.CentralizarTexto( "FECHAMENTO PARCIAL DE CAIXA - POR ATENDENTE", larguraLinhas ) );
                }
                sb.AppendLine();
                sb.AppendLine( Util.CentralizarTexto( ">>>  CAIXA NAO FECHADO  <<<", larguraLinhas ) );
                sb.AppendLine();
            }

            sb.AppendLine( new string( '-', larguraLinhas ) );
            // The date and the time come from the same DateTime.Now value, so they cannot
            // disagree; PadLeft right-aligns the stamp between the two rules.
            sb.AppendLine( string.Format( "Emitido em {0:dd/MM/yy} as {0:HH:mm} hs", DateTime.Now ).PadLeft( larguraLinhas ) );
            sb.AppendLine( new string( '-', larguraLinhas ) );

            //*************************************************************************************************** 
            // BLOCO 2 - Ticket Médio         
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 2 - Ticket Médio" );
            // This counts every sale, including fuel, while qtdeVendas counts only what
            // obterDetalhesVendas treats as shop sales.
            int qtdePessoasAtendidas = vendas.Count;

            // Each of these lines is label, spaces and value, with the space count chosen so the
            // whole line is exactly larguraLinhas long; the trailing PadLeft then has nothing to
            // add.
            textoEsquerda = "Total de pessoas atendidas";
            textoDireita = qtdePessoasAtendidas.ToString();
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ).PadLeft( larguraLinhas ) );

            double ticketMedioGeral = 0;
            // A zero divisor is guarded, so an empty shift prints a 0.00 average instead of NaN.
            if ( qtdePessoasAtendidas > 0 )
                ticketMedioGeral = Math.Round( obterSomaValorVendas( vendas ) / qtdePessoasAtendidas, 2 );

            textoEsquerda = "Ticket medio geral de vendas";
            // The "c" format uses the current culture's currency symbol and decimals, unlike the
            // "R$" prefix and "0.00" used in the money blocks below.
            textoDireita = ticketMedioGeral.ToString( "c" );
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ).PadLeft( larguraLinhas ) );

            sb.AppendLine();

            // qtdeVendas comes from obterDetalhesVendas; in attendant mode it also includes sales
            // created from pending fuelings, since those went through the same call.
            textoEsquerda = "Total de pessoas atendidas na loja";
            textoDireita = qtdeVendas.ToString();
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ).PadLeft( larguraLinhas ) );

            double ticketMedioLoja = 0;
            // Guarded in the same way as the general average, so no shop sales prints 0.00.
            if ( qtdeVendas > 0 )
                ticketMedioLoja = Math.Round( valorTotalVendas / qtdeVendas, 2 );

            textoEsquerda = "Ticket medio geral vendas loja";
            textoDireita = ticketMedioLoja.ToString( "c" );
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ).PadLeft( larguraLinhas ) );

            sb.AppendLine();

            // Calibrations are read for the same terminal scope as the report, and block 13 reuses
            // this list when consolidating.
            List<Data.Afericao> afericoesPDV;
            if ( consolidarDadosPDVsGeny )
            {
                afericoesPDV = Afericao.RecuperarAfericoesTurnoPDVsConsolidados( caixa.DataMovimento, caixa.Turno );
            }
            else
            {
                afericoesPDV = Afericao.RecuperarAfericoesCaixa( caixa );
            }

            // The out parameters of obterDetalhesAfericoes replace these zeros.
            int qtdeAfericoes = 0;
            double valorTotalAfericoes = 0;
            obterDetalhesAfericoes( afericoesPDV, out qtdeAfericoes, out valorTotalAfericoes );

            // Pump calibrations count as fuelings in the fuel average even though they are not
            // sold. For example, 10 sales worth 500.00 plus 2 calibrations worth 100.00 give
            // 600.00 / 12 = 50.00.
            int qtdeTotalAbastecimentos = qtdeAbastecimentos + qtdeAfericoes;
            double valorTotalCombustiveisMedidos = Math.Round( valorTotalCombustiveisVendidos + valorTotalAfericoes, 2 );

            textoEsquerda = "No. abastecimentos de combustivel";
            textoDireita = qtdeTotalAbastecimentos.ToString();
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ).PadLeft( larguraLinhas ) );

            // Rounded to cents; no fuelings and no calibrations leaves 0.00.
            double ticketMedioCombustiveis = 0;
            if ( qtdeTotalAbastecimentos > 0 )
                ticketMedioCombustiveis = Math.Round( valorTotalCombustiveisMedidos / qtdeTotalAbastecimentos, 2 );

            textoEsquerda = "Media abastecim. combustivel";
            textoDireita = ticketMedioCombustiveis.ToString( "c" );
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ).PadLeft( larguraLinhas ) );

            //*************************************************************************************************** 
            // BLOCO 3 - Informe de Troco         
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 3 - Informe de Troco" );
            // Stays null unless block 3 loads pending own cheques. Block 12 checks it with
            // IsNullOrEmpty, so block 12 prints nothing when block 3 did not run, the profile was
            // off or the cheque server was inactive.
            List<DocumentoQuitacaoPostoFacil> todosTodosChequesProprios = null;
            // Total count of pending cheques returned together with the list; block 12 prints it
            // in the note shown when the listing stops at 100.
            int qtdeRegistrosCheques = 0;

            // The change block is hidden once pending fuelings have been settled in an attendant
            // closing.
            if ( !recuperarAbastecimentosPendentesFuncionario )
            {

                sb.AppendLine();
                // CentralizarTexto pads the centred title with '=' on both sides; the same style
                // marks each block heading below.
                sb.AppendLine( Util.CentralizarTexto( " INFORME DE TROCO ", larguraLinhas, '=' ) );

                textoEsquerda = "Troco em Dinheiro";
                // The amount is padded to larguraLinhas - 30 so the values line up in one column
                // whatever the label.
                textoDireita = prefixoSifrao + totaisEncontrosTrocoPorCategoriaOrigem[ ClassesFormaPagamentoOrigemTroco.DINHEIRO ].ToString( "0.00" ).PadLeft( larguraLinhas - 30 );
                // At 48 columns the amount is padded to 18, so "R$" plus amount takes 20
                // characters; "Troco em Dinheiro" takes 17, leaving 48 - 17 - 20 = 11 spaces.
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                textoEsquerda = "Troco em Cheque a Vista";
                textoDireita = prefixoSifrao + totaisEncontrosTrocoPorCategoriaOrigem[ ClassesFormaPagamentoOrigemTroco.CHEQUE_PROPRIO_A_VISTA ].ToString( "0.00" ).PadLeft( larguraLinhas - 30 );
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                textoEsquerda = "Troco em Cheque Pre";
                textoDireita = prefixoSifrao + totaisEncontrosTrocoPorCategoriaOrigem[ ClassesFormaPagamentoOrigemTroco.CHEQUE_PROPRIO_PREDATADO ].ToString( "0.00" ).PadLeft( larguraLinhas - 30 );
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                textoEsquerda = "Troco em Cartão";
                textoDireita = prefixoSifrao + totaisEncontrosTrocoPorCategoriaOrigem[ ClassesFormaPagamentoOrigemTroco.CARTAO_CONTABIL ].ToString( "0.00" ).PadLeft( larguraLinhas - 30 );
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                // Skipped in attendant closings; block 12 also tests the attendant flag, so the
                // pending-cheque list is never printed for an attendant.
                if ( !fechamentoCaixaPorAtendente && LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_SALDO_CHEQUE_TROCO_RELATORIO_FECH_CAIXA ) == "s" )
                {
                    sb.AppendLine();
                    // Filled through the out parameters of RecuperarChequesPropriosPFWin, together
                    // with the count and the total value of the pending cheques.
                    bool chqPropWinInativo;
                    double valorChqsProprios;
                    // int.MaxValue asks for every pending own cheque. The total count comes back
                    // through qtdeRegistrosCheques for the truncation note in block 12.
                    todosTodosChequesProprios = Cheque.RecuperarChequesPropriosPFWin( out chqPropWinInativo, false, false, int.MaxValue, true,
                        out qtdeRegistrosCheques, out valorChqsProprios );

                    // When the cheque server is reported inactive, a notice replaces the balance
                    // line.
                    if ( chqPropWinInativo )
                    {
                        sb.AppendLine( Util.CentralizarTexto( " < Servidor Chq.Troco nao estava ativo > ", larguraLinhas ) );
                        // Clearing the list keeps block 12 from printing a list that was never
                        // loaded.
                        todosTodosChequesProprios = null;
                    }
                    else
                    {
                        // The balance is the total value returned for the pending cheques, printed
                        // with the same 30-column offset as the change lines above.
                        textoEsquerda = "Saldo Chq.Troco Pendente";
                        textoDireita = prefixoSifrao + valorChqsProprios.ToString( "0.00" ).PadLeft( larguraLinhas - 30 );
                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    }
                }
            }

            //*************************************************************************************************** 
            // BLOCO 4 - Entrada/Resumo
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 4 - Entrada/Resumo" );
            // Subtotal A, the amount the register should account for. Every ENTRADA line adds to
            // it, and block 6 subtracts it from subtotal B.
            double valorSaldoParcial = 0;
            // valorSaldoParcial stays at 0 when this profile is off. Block 6 reads the same
            // profile, so no difference is printed against an empty subtotal A.
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_BLOCO_ENTRADA_RELATORIO_FECH_CAIXA ) == "s" )
            {
                sb.AppendLine();
                sb.AppendLine( Util.CentralizarTexto( " ENTRADA/RESUMO ", larguraLinhas, '=' ) );

                // Only mode 0 recalculates the fuel value; mode 1, and any other value, keeps the
                // amount summed from sales.
                if ( tipoConsideracaoVendasCombustivelRelatorioCaixa == 0 )
                {
                    // Pump-total mode drops the fuel value summed from sales and reprices each
                    // nozzle's counted volume.
                    valorTotalCombustiveisVendidos = 0;

                    // With no pump totals in mode 0 the fuel line prints 0.00, because the
                    // sales-based amount has already been cleared.
                    if ( !Util.IsNullOrEmpty( encerrantesTurno ) )
                    {
                        foreach ( EncerranteTurno encerranteTurno in encerrantesTurno )
                        {
                            // Reset for each nozzle, so one nozzle's price never carries over to
                            // the next.
                            double precoUnitario = 0;

                            // The item type is only used to ask
                            // VerificarNecessidadeArredondarValorTotalItem whether this nozzle's
                            // total is rounded; it depends on pump automation and the nozzle's
                            // BicoFora flag.
                            TiposEntidadeItemVenda tipoItemVenda = Sistema.UtilizaAutomacaoBombas && !encerranteTurno.Bico.BicoFora ?
                                TiposEntidadeItemVenda.COMBUSTIVEL_VALOR_QUANTIDADE_ENCERRANTE : TiposEntidadeItemVenda.COMBUSTIVEL_VALOR_QUANTIDADE;

                            // The price used for each nozzle is the one seen in the sales. The
                            // current price list is used only when the nozzle sold nothing or its
                            // price came out as zero or less.
                            if ( precosUnitariosPorBico.ContainsKey( encerranteTurno.Bico.Id ) )
                                precoUnitario = precosUnitariosPorBico[ encerranteTurno.Bico.Id ];

                            // Covers both a nozzle that sold nothing and a stored price of zero or
                            // less.
                            if ( precoUnitario <= 0 )
                            {
                                // The fuel's price record is turned into this nozzle's unit price
                                // by Bico.ObterPrecoUnitario.
                                PrecoCombustivel precoCombustivelNaDataVendas = Combustivel.RecuperarPrecoVigente( encerranteTurno.Combustivel);
                                // A null price record leaves the price at zero, so the nozzle is
                                // skipped by the positive-price test below.
                                if ( precoCombustivelNaDataVendas != null )
                                    precoUnitario = encerranteTurno.Bico.ObterPrecoUnitario( precoCombustivelNaDataVendas );
                            }

                            // A nozzle with no price found adds nothing, instead of being valued
                            // at zero with an error.
                            if ( precoUnitario > 0 )
                            {
                                // QuantidadeCalculada is the volume derived from the pump totals,
                                // valued through the same calculation that Venda uses for an item
                                // total.
                                double valorTotalCalculado = Venda.CalcularValorTotalItem( encerranteTurno.QuantidadeCalculada, precoUnitario,
                                    Sistema.VerificarNecessidadeArredondarValorTotalItem( tipoItemVenda ) );

                                // Each nozzle's amount is added and the running total rounded to
                                // cents after every nozzle.
                                valorTotalCombustiveisVendidos = Math.Round( valorTotalCombustiveisVendidos + valorTotalCalculado, 2);
                            }
                        }
                    }
                }

                // At 48 columns the amount is padded to 14, so "R$", the amount and " (-)" take 20
                // characters; "COMBUSTIVEL" takes 11, leaving 48 - 11 - 20 = 17 spaces.
                textoEsquerda = "COMBUSTIVEL";
                textoDireita = prefixoSifrao + valorTotalCombustiveisVendidos.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                // Subtotal A is what should have come into the register. Every line marked (-)
                // here is added to it.
                valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalCombustiveisVendidos, 2 );

                // se possuir consumo próprio de combustível, deve ser incluído no valor saldo parcial
                if ( valorTotalConsumoProprioCombustiveis > 0 )
                {
                    // Fuel own consumption is added to subtotal A as if sold, and matched by the
                    // consumption credit line in block 5.
                    textoEsquerda = "CONSUMO COMBUSTIVEL";
                    textoDireita = prefixoSifrao + valorTotalConsumoProprioCombustiveis.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalConsumoProprioCombustiveis, 2 );
                }

                // serviços: total geral ou por categoria principal
                if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_SERVICOS_AGRUPADOS_POR_TOTAL_OU_CATEGORIA ) == "0" )
                {
                    // Profile "0" gives a single SERVICOS line; any other value, including a
                    // missing one, lists one line per service category.
                    double valorTotalServicos = obterValorTotalVendaServicos( totalServicosVendidosNivel1 );
                    textoEsquerda = "SERVICOS";
                    textoDireita = prefixoSifrao + valorTotalServicos.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalServicos, 2 );
                }
                else
                {
                    if ( servicosNivel1 == null )
                        servicosNivel1 = Servico.RecuperarTodosServicoNivel1();

                    // Categories print in the dictionary's own enumeration order here, while block
                    // 10 sorts them by key.
                    foreach ( KeyValuePair<int, double> servico in totalServicosVendidosNivel1 )
                    {
                        // At 48 columns the description gets 48 - 21 = 27 characters and the
                        // amount field 20, leaving one space between them.
                        textoEsquerda = Util.SubstringEx( obterDescricaoServicoNivel1( servicosNivel1, servico.Key ), larguraLinhas - 21 );
                        textoDireita = prefixoSifrao + servico.Value.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                        valorSaldoParcial = Math.Round( valorSaldoParcial + servico.Value, 2 );
                    }
                }

                // The same profile is read again in block 10, where modes 0 and 2 list products by
                // second-level category.
                int tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria = Util.ToInt32( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_PEDIDO_AGRUPANDO_PRODUTOS_OU_SERVICOS_POR_TOTAL ) );

                // Mode 0 prints one VENDA PRODUTOS line from the first-level totals, even when
                // that total is zero.
                if ( tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria == 0 )
                {
                    double valorTotalProdutos = obterValorTotalVendaProdutos( totalProdutosVendidosNivel1 );
                    textoEsquerda = "VENDA PRODUTOS";
                    textoDireita = prefixoSifrao + valorTotalProdutos.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalProdutos, 2 );
                }
                else if ( tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria == 1 )
                {
                    // Mode 1 prints one line per first-level category, and nothing when no product
                    // was sold.
                    if ( totalProdutosVendidosNivel1.Count > 0 )
                    {
                        if ( produtosNivel1 == null )
                            produtosNivel1 = Produto.RecuperarTodosProdutoNivel1();

                        foreach ( KeyValuePair<int, double> produto in totalProdutosVendidosNivel1 )
                        {
                            textoEsquerda = Util.SubstringEx( obterDescricaoProdutoNivel1( produtosNivel1, produto.Key ), larguraLinhas - 21 );
                            textoDireita = prefixoSifrao + produto.Value.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                            valorSaldoParcial = Math.Round( valorSaldoParcial + produto.Value, 2 );
                        }
                    }
                }
                else if ( tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria == 2 )
                {
                    // Mode 2 prints one line per second-level category. Any value other than 0, 1
                    // or 2 prints no product line and adds nothing to subtotal A.
                    if ( totalProdutosVendidosNivel2.Count > 0 )
                    {
                        if ( produtosNivel2 == null )
                            produtosNivel2 = Produto.RecuperarTodosProdutoNivel2();

                        foreach ( KeyValuePair<int, double> produto in totalProdutosVendidosNivel2 )
                        {
                            textoEsquerda = Util.SubstringEx( obterDescricaoProdutoNivel2( produtosNivel2, produto.Key ), larguraLinhas - 21 );
                            textoDireita = prefixoSifrao + produto.Value.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                            valorSaldoParcial = Math.Round( valorSaldoParcial + produto.Value, 2 );
                        }
                    }
                }

                // se possuir consumo próprio de produtos, deve ser incluído no valor saldo parcial
                if ( valorTotalPerdasProdutos > 0 )
                {
                    // Product losses and own consumption are added to subtotal A here and balanced
                    // by the consumption credit line in block 5.
                    textoEsquerda = "CONSUMO PRODUTOS";
                    textoDireita = prefixoSifrao + valorTotalPerdasProdutos.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalPerdasProdutos, 2 );
                }

                textoEsquerda = "RECEITAS";
                // Only receipts with no register modality count. Receipts with a modality Id > 0
                // show up through the modality lines in block 5 instead.
                double valorTotalReceitas = Math.Round( movimentos.Where( m => m is Receita && ( m.ModalidadeCaixa == null || !( m.ModalidadeCaixa.Id > 0 ) ) ).Sum( m => m.Valor ), 2 );
                textoDireita = prefixoSifrao + valorTotalReceitas.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalReceitas, 2 );

                // Change given as third-party cheques from the register. An empty dictionary or a
                // missing key counts as 0.00, so the line always prints.
                textoEsquerda = "RECEB. CHEQUES TERCEIROS";
                double receivablesMajorThirdChecks = Util.IsNullOrEmpty(totalTrocosPorFormaTroco) || !totalTrocosPorFormaTroco.ContainsKey(FormasTroco.TROCO_CHQ_TERC_CAIXA) ? 0 : totalTrocosPorFormaTroco[FormasTroco.TROCO_CHQ_TERC_CAIXA];
                textoDireita = prefixoSifrao + receivablesMajorThirdChecks.ToString("0.00").PadLeft(larguraLinhas - 34) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorSaldoParcial = Math.Round(valorSaldoParcial + receivablesMajorThirdChecks, 2 );

                // Own-cheque change from the register, read the same way as the line above.
                textoEsquerda = "CHEQUES TROCO (PROPRIOS)";
                double propetyCheckChanges = Util.IsNullOrEmpty(totalTrocosPorFormaTroco) || !totalTrocosPorFormaTroco.ContainsKey(FormasTroco.TROCO_CHQ_PROPRIO_CX) ? 0 : totalTrocosPorFormaTroco[FormasTroco.TROCO_CHQ_PROPRIO_CX];
                textoDireita = prefixoSifrao + propetyCheckChanges.ToString("0.00").PadLeft(larguraLinhas - 34) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorSaldoParcial = Math.Round(valorSaldoParcial + propetyCheckChanges, 2 );

                textoEsquerda = "HAVER CLIENTE";

                double valorTotalHaverCliente = 0;
                double valorTotalHaverGeradoQuitacoes = 0;
                // Credit created on positive quittances is counted under customer credit and taken
                // out of "RECEBIMENTO CLIENTE", so it is not counted twice. For example, a 150.00
                // quittance that generated 20.00 of credit shows 20.00 and 130.00.
                valorTotalHaverGeradoQuitacoes = Math.Round( quitacoes.Where( q => q.ValorTotal > 0 )
                    .Sum( q => q.ValorHaverGerado ), 2 );
                // Every USO_HAVER entry counts here, whatever its document type, while only
                // QUITACAO uses went into the cash-cheque total earlier.
                valorTotalHaverCliente = Math.Round( haveresAdiantamentos.Where( h => h.Tipo == TiposHaverAdiantamento.USO_HAVER )
                    .Sum( h => h.Valor ), 2 );
                valorTotalHaverCliente = Math.Round( valorTotalHaverCliente + valorTotalHaverGeradoQuitacoes, 2 );

                textoDireita = prefixoSifrao + valorTotalHaverCliente.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalHaverCliente, 2 );

                textoEsquerda = "RECEBIMENTO CLIENTE";
                // Only positive quittances count as money received from customers; negative ones
                // appear in block 5 as credit paid out.
                double valorTotalQuitacoesValorTotalPositivo = Math.Round( quitacoes.Where( q => q.ValorTotal > 0 ).Sum( q => q.ValorTotal ), 2 );
                // The subtraction itself is not rounded; the value is rounded when it is added to
                // valorSaldoParcial.
                valorTotalQuitacoesValorTotalPositivo -= valorTotalHaverGeradoQuitacoes;

                textoDireita = prefixoSifrao + valorTotalQuitacoesValorTotalPositivo.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalQuitacoesValorTotalPositivo, 2 );

                textoEsquerda = "ACRESCIMO";
                // Surcharges that come from preferred-customer rules are shown on their own line,
                // so the general surcharge line shows the rest.
                double valorAcrescimosClienteNaoPrefetivo = Math.Round( valorTotalAcrescimos - valorTotalAcrescimosOriundosDoCliente, 2 );
                textoDireita = prefixoSifrao + valorAcrescimosClienteNaoPrefetivo.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorSaldoParcial = Math.Round( valorSaldoParcial + valorAcrescimosClienteNaoPrefetivo, 2 );

                // The preferred-customer part is printed and added separately, so the two
                // surcharge lines together add the whole surcharge total to A.
                textoEsquerda = "ACRESCIMO CLIENTE PREF.";
                textoDireita = prefixoSifrao + valorTotalAcrescimosOriundosDoCliente.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorSaldoParcial = Math.Round( valorSaldoParcial + valorTotalAcrescimosOriundosDoCliente, 2 );

                // The rule is 16 dashes followed by 4 spaces; at 48 columns it sits under the
                // 16-character "R$" and amount field and leaves the " (-)" column blank.
                textoEsquerda = "";
                textoDireita = "----------------" + "    ";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                textoEsquerda = "SUB TOTAL (A)";
                textoDireita = prefixoSifrao + valorSaldoParcial.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            }

            //*************************************************************************************************** 
            // BLOCO 5 - Saida/Fechamento
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 5 - Saida/Fechamento" );
            // Subtotal B. Each exit line adds to it or subtracts from it as its printed sign
            // shows, and block 6 compares it with subtotal A.
            double valorTotalSaida = 0;
            List<ModalidadeCaixa> outrasModalidadesNaoDinheiro = new List<ModalidadeCaixa>();
            // Modality lines are left out of an attendant closing, because they belong to the
            // register as a whole.
            if ( !fechamentoCaixaPorAtendente )
            {
                if ( consolidarDadosPDVsGeny )
                {
                    // In a consolidated shift the modalities come from every register of the date
                    // and shift.
                    outrasModalidadesNaoDinheiro = RecuperarModalidadesCaixaPorTurnoPDVsConsolidados( caixa.DataMovimento, caixa.Turno );

                    // o turno não traz as modalidades do caixa responsável pelo fechamento, então faz o complemento aqui
                    if ( !Util.IsNullOrEmpty( caixa.ModalidadesCaixa ) )
                    {
                        foreach ( ModalidadeCaixa mc in caixa.ModalidadesCaixa )
                        {
                            // Only modalities with Id 0, which are not saved yet, are added from
                            // the register in hand, so saved ones already returned for the shift
                            // are not listed twice.
                            if ( mc.Id == 0 )
                                outrasModalidadesNaoDinheiro.Add( mc );
                        }
                    }
                }
                else
                {
                    // Without consolidation the register's own modalities are used, saved or not.
                    outrasModalidadesNaoDinheiro = caixa.ModalidadesCaixa.ToList();
                }
            }

            sb.AppendLine();
            sb.AppendLine( Util.CentralizarTexto( " SAIDA/FECHAMENTO ", larguraLinhas, '=' ) );

            // temSangria also chooses the block 6 header: with no withdrawal the difference is
            // marked as partial.
            bool temSangria = movimentos.Where( m => m is Sangria ).FirstOrDefault() != null;
            // The cash line appears when pending fuelings were settled, or when there is no
            // withdrawal and either the profile asks for it or the register has no cash-type
            // modality. With a withdrawal and a cash modality, the cash shows through the
            // withdrawal and modality lines instead.
            if ( recuperarAbastecimentosPendentesFuncionario || ( !temSangria && ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_CAIXA_DINHEIRO_RELATORIO_FECH_CAIXA ) == "s" ||
                caixa.ModalidadesCaixa.FirstOrDefault( m => m.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.MODALIDADE_CAIXA ) == null ) ) )
            {
                // A value typed by the attendant for DINHEIRO replaces the system figure when one
                // exists.
                double valorDinheiro = obterValorDigitadoFuncionario( fechamentoCaixaPorAtendente ? valorTotalDinheiro : caixa.DinheiroContabil,
                    itensInformadosFuncionarioFechamento, FormasPagamentoFechamentoCaixa.DINHEIRO, TiposCartao.OUTROS );

                textoEsquerda = "DINHEIRO";
                textoDireita = prefixoSifrao + valorDinheiro.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorTotalSaida = Math.Round( valorTotalSaida + valorDinheiro, 2 );
            }

            // Modalities print ordered by financial nature and then by Id, so entries of the same
            // nature sit together.
            foreach ( ModalidadeCaixa mc in outrasModalidadesNaoDinheiro.OrderBy( mc => mc.TipoModalidadeCaixa.NaturezaFinanceira ).ThenBy( mc => mc.Id ) )
            {
                // Modalities with zero or negative value are not printed and do not change
                // subtotal B.
                if ( mc.Valor <= 0 )
                    continue;

                string operador;
                // Entry-type modalities add to subtotal B and every other type subtracts from it,
                // which the (+) or (-) printed on the line shows.
                if ( mc.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.MODALIDADE_ENTRADA )
                {
                    operador = "+";
                    valorTotalSaida = Math.Round( valorTotalSaida + mc.Valor, 2 );
                }
                else
                {
                    operador = "-";
                    valorTotalSaida = Math.Round( valorTotalSaida - mc.Valor, 2 );
                }

                // A missing description prints as an empty label instead of failing.
                textoEsquerda = Util.SubstringEx( mc.TipoModalidadeCaixa.Descricao ?? string.Empty, larguraLinhas - 21 );
                // Built with the sign in parentheses so each modality line ends with the same "
                // (+)" or " (-)" tail as the fixed lines.
                textoDireita = String.Format( "{0} ({1})", prefixoSifrao + mc.Valor.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ), operador );
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            }

            // Withdrawals without a modality are grouped by withdrawal type. Each group prints its
            // own line and adds to subtotal B.
            Dictionary<int, double> valorTotalSangriasSemModalidadeCaixa = obterSangriasSemModalidadeCaixaAgrupadasPorTipoRetirada( movimentos );
            if ( !Util.IsNullOrEmpty( valorTotalSangriasSemModalidadeCaixa ) )
            {
                // The full list of withdrawal types is loaded once, only to find each group's
                // description.
                List<TipoRetirada> tiposRetirada = RecuperarListaTiposRetirada( null );

                foreach ( KeyValuePair<int, double> tr in valorTotalSangriasSemModalidadeCaixa )
                {
                    // A withdrawal type missing from the list gives null from FirstOrDefault, and
                    // the line then depends on how SubstringEx handles null.
                    textoEsquerda = "SANGRIA " + Util.SubstringEx( tiposRetirada.Where( t => t.Id == tr.Key ).Select( t => t.Descricao ).FirstOrDefault(), larguraLinhas - 29 );
                    // At 48 columns "SANGRIA " takes 8 characters and the description up to 19, so
                    // the label fits in 27 and the 20-character amount field leaves at least one
                    // space.
                    textoDireita = prefixoSifrao + tr.Value.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    valorTotalSaida = Math.Round( valorTotalSaida + tr.Value, 2 );
                }
            }

            // Only top-ups without a modality Id above 0 are summed, the same rule used for
            // receipts and expenses.
            double valorSuprimento = Math.Round( movimentos.Where( m => m is Suprimento && ( m.ModalidadeCaixa == null || !( m.ModalidadeCaixa.Id > 0 ) ) )
                .Sum( m => m.Valor ), 2 );

            textoEsquerda = "SUPRIMENTO/REFORCO DH";
            textoDireita = prefixoSifrao + valorSuprimento.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (-)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            // A cash top-up put into the drawer is taken out of subtotal B, because that money did
            // not come from sales.
            valorTotalSaida = Math.Round( valorTotalSaida - valorSuprimento, 2 );

            // A typed cash-cheque value replaces the system figure, which already includes credit
            // used to settle quittances.
            double valorChequesAVista = obterValorDigitadoFuncionario( valorTotalChequesAVista, itensInformadosFuncionarioFechamento,
                FormasPagamentoFechamentoCaixa.CHEQUE_AVISTA );

            textoEsquerda = "CHEQUE A VISTA";
            textoDireita = prefixoSifrao + valorChequesAVista.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorChequesAVista, 2 );

            // Pre-dated cheques follow the same typed-value rule as cash cheques.
            double valorChequesPredatados = obterValorDigitadoFuncionario( valorTotalChequesPreDatados, itensInformadosFuncionarioFechamento,
                FormasPagamentoFechamentoCaixa.CHEQUE_PREDATADO );

            textoEsquerda = "CHEQUE PRE-DATADO";
            textoDireita = prefixoSifrao + valorChequesPredatados.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorChequesPredatados, 2 );

            // The helper appends the summary text for the given dictionary to sb and returns the
            // amount to add to subtotal B.
            double valorCartoesResumido = adicionarTextoPagamentoCartaoResumido( larguraLinhas, totaisCartoesCreditoTEF,
                sb, prefixoSifrao, TiposTEF.TEF, TiposPagamentoTEF.Credito, itensInformadosFuncionarioFechamento );
            valorTotalSaida = Math.Round( valorTotalSaida + valorCartoesResumido, 2 );

            valorCartoesResumido = adicionarTextoPagamentoCartaoResumido( larguraLinhas, totaisCartoesDebitoTEF, sb,
                prefixoSifrao, TiposTEF.TEF, TiposPagamentoTEF.Debito, itensInformadosFuncionarioFechamento );
            valorTotalSaida = Math.Round( valorTotalSaida + valorCartoesResumido, 2 );

            valorCartoesResumido = adicionarTextoPagamentoCartaoResumido( larguraLinhas, totaisCartoesOutrosTEF, sb,
                prefixoSifrao, TiposTEF.TEF, TiposPagamentoTEF.Outros, itensInformadosFuncionarioFechamento );
            valorTotalSaida = Math.Round( valorTotalSaida + valorCartoesResumido, 2 );

            // POS lines are printed only when the attendant typed no values, because typed card
            // values replace them in the detail block.
            if ( itensInformadosFuncionarioFechamento == null || itensInformadosFuncionarioFechamento.Count <= 0 )
            {
                valorCartoesResumido = adicionarTextoPagamentoCartaoResumido( larguraLinhas, totaisCartoesCreditoPOS, sb,
                    prefixoSifrao, TiposTEF.POS, TiposPagamentoTEF.Credito, itensInformadosFuncionarioFechamento );
                valorTotalSaida = Math.Round( valorTotalSaida + valorCartoesResumido, 2 );

                valorCartoesResumido = adicionarTextoPagamentoCartaoResumido( larguraLinhas, totaisCartoesDebitoPOS, sb,
                    prefixoSifrao, TiposTEF.POS, TiposPagamentoTEF.Debito, itensInformadosFuncionarioFechamento );
                valorTotalSaida = Math.Round( valorTotalSaida + valorCartoesResumido, 2 );

                valorCartoesResumido = adicionarTextoPagamentoCartaoResumido( larguraLinhas, totaisCartoesOutrosPOS, sb,
                    prefixoSifrao, TiposTEF.POS, TiposPagamentoTEF.Outros, itensInformadosFuncionarioFechamento );
                valorTotalSaida = Math.Round( valorTotalSaida + valorCartoesResumido, 2 );
            }

            // Credit notes are grouped by sub-type Id, with 0 meaning no sub-type. The first
            // note's sub-type stands for the group, and a key of 0 gives a null sub-type that
            // prints as "NAO INFORMADO".
            var notasAgrupadasPorSubtiposPrazo = notasPrazo.GroupBy( x => x.DetalhePagamentoNotaPrazo != null &&
                x.DetalhePagamentoNotaPrazo.SubTipoPrazo != null ?
                x.DetalhePagamentoNotaPrazo.SubTipoPrazo.Id : 0 )
                .Select( g => new { SubtipoPrazo = g.Key > 0 ? g.First().DetalhePagamentoNotaPrazo.SubTipoPrazo : null, NotasPrazo = g.ToList() } ).ToList();

            // The per-category split prints only when there is a positive total. With a zero total
            // the single line prints 0.00 instead.
            if ( imprimirEntregasComDadosCategoria && valorTotalNotasPrazo > 0 )
            {
                double valorNotaPrazo = 0;
                if ( notasAgrupadasPorSubtiposPrazo != null )
                {
                    foreach ( var grupo in notasAgrupadasPorSubtiposPrazo )
                    {
                        // The group sum is added to subtotal B through Math.Round; the printed
                        // value is formatted to two decimals.
                        valorNotaPrazo = grupo.NotasPrazo.Sum( x => x.Valor );

                        textoEsquerda = Util.SubstringEx( "PRAZO - " + ( grupo.SubtipoPrazo != null ? grupo.SubtipoPrazo.Descricao : "NAO INFORMADO" ), larguraLinhas - 21 );
                        textoDireita = prefixoSifrao + valorNotaPrazo.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                        valorTotalSaida = Math.Round( valorTotalSaida + valorNotaPrazo, 2 );
                    }
                }
            }
            else
            {
                // When the split is off, or the total is not positive, one NOTAS A PRAZO line
                // prints the whole total.
                double valorTotalNotaPrazo = valorTotalNotasPrazo;

                textoEsquerda = "NOTAS A PRAZO";
                textoDireita = prefixoSifrao + valorTotalNotaPrazo.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorTotalSaida = Math.Round( valorTotalSaida + valorTotalNotaPrazo, 2 );
            }

            // Losses and own consumption were added to subtotal A as outputs of goods. They are
            // balanced here as credit, so they do not show up as a shortfall.
            if ( valorTotalPerdasProdutos > 0 || valorTotalConsumoProprioCombustiveis > 0 )
            {
                // For example, 30.00 of product losses and 20.00 of fuel consumption add 50.00
                // here, matching the two ENTRADA lines.
                textoEsquerda = "NOTAS A PRAZO (CONSUMO)";
                textoDireita = prefixoSifrao + ( valorTotalPerdasProdutos +
                    valorTotalConsumoProprioCombustiveis ).ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorTotalSaida = Math.Round( valorTotalSaida + valorTotalPerdasProdutos +
                    valorTotalConsumoProprioCombustiveis, 2 );
            }

            textoEsquerda = "ADIANTAMENTO/VALE";
            // Only granted advances (CONCESSAO_ADIANTAMENTO) count here; credit uses went to the
            // HAVER CLIENTE entry line.
            double valorHaveresAdiantamentos = Math.Round( haveresAdiantamentos.Where( ha => ha.Tipo == TiposHaverAdiantamento.CONCESSAO_ADIANTAMENTO )
                .Sum( ha => ha.Valor ), 2 );
            textoDireita = prefixoSifrao + valorHaveresAdiantamentos.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorHaveresAdiantamentos, 2 );

            double valorCartasFrete = valorTotalCartasFrete;

            textoEsquerda = "CARTA FRETE";
            textoDireita = prefixoSifrao + valorCartasFrete.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorCartasFrete, 2 );

            double valorCrediarios = valorTotalCrediarios;

            textoEsquerda = "CREDIARIO";
            textoDireita = prefixoSifrao + valorCrediarios.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorCrediarios, 2 );

            // valor total quitações haver
            textoEsquerda = "PAGAMENTO HAVER CLIENTE";
            // Negative quittances are credit paid out. The sign is flipped so the line prints a
            // positive amount with (+).
            double valorTotalQuitacoesHaverValorTotalPositivo = Math.Round( quitacoes.Where( q => q.ValorTotal < 0 )
                .Sum( q => q.ValorTotal ), 2 ) * -1;
            // For example, quittances of -40.00 and -10.00 sum to -50.00 and print 50.00 (+).
            textoDireita = prefixoSifrao + valorTotalQuitacoesHaverValorTotalPositivo.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorTotalQuitacoesHaverValorTotalPositivo, 2 );

            textoEsquerda = "DESPESA";
            // Expenses with a modality are left out, as with receipts and top-ups, and a typed
            // DESPESA value replaces the system total.
            double valorSaidas = obterValorDigitadoFuncionario( Math.Round( movimentos.Where( m => m is Despesa && ( m.ModalidadeCaixa == null || !( m.ModalidadeCaixa.Id > 0 ) ) )
                .Sum( m => m.Valor ), 2 ), itensInformadosFuncionarioFechamento, FormasPagamentoFechamentoCaixa.DESPESA );
            textoDireita = prefixoSifrao + valorSaidas.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorSaidas, 2 );

            textoEsquerda = "DESCONTO";
            // The split for preferred-customer discounts mirrors the one used for surcharges in
            // block 4.
            double valorDescontos = Math.Round( valorTotalDescontos - valorTotalDescontosOriundosDoCliente, 2 );
            textoDireita = prefixoSifrao + valorDescontos.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorDescontos, 2 );

            textoEsquerda = "DESCONTO CLIENTE PREF.";
            textoDireita = prefixoSifrao + valorTotalDescontosOriundosDoCliente.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            valorTotalSaida = Math.Round( valorTotalSaida + valorTotalDescontosOriundosDoCliente, 2 );

            // Retention is printed and added only when positive, and has no matching line in
            // subtotal A.
            if ( valorTotalRetencaoImposto > 0 )
            {
                textoEsquerda = "RETENÇÃO DE IMPOSTO";
                textoDireita = prefixoSifrao + valorTotalRetencaoImposto.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                valorTotalSaida = Math.Round( valorTotalSaida + valorTotalRetencaoImposto, 2 );
            }

            // Same 16-dash rule as in block 4, placed above SUB TOTAL (B).
            textoEsquerda = "";
            textoDireita = "----------------" + "    ";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

            textoEsquerda = "SUB TOTAL (B)";
            textoDireita = prefixoSifrao + valorTotalSaida.ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) + " (+)";
            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

            //*************************************************************************************************** 
            // BLOCO 6 - Diferença
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 6 - Diferença" );
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_BLOCO_ENTRADA_RELATORIO_FECH_CAIXA ) == "s" )
            {
                sb.AppendLine();
                if ( temSangria )
                    sb.AppendLine( Util.CentralizarTexto( " DIFERENCA ", larguraLinhas, '=' ) );
                else
                    sb.AppendLine( Util.CentralizarTexto( " DIFERENCA PARCIAL (FALTA SANGRIA) ", larguraLinhas, '=' ) );

                // The difference is B minus A. A negative result is a shortfall and prints as its
                // absolute value with "-". For example, A 1000.00 and B 985.50 give FALTA 14.50
                // (-).
                double valorDiferenca = Math.Round( valorTotalSaida - valorSaldoParcial, 2 );
                // Zero counts as a surplus and prints SOBRA 0.00 (+).
                bool temFalta = valorDiferenca < 0;

                textoEsquerda = string.Format( "(B-A) {0} CAIXA", temFalta ? "FALTA" : "SOBRA" );
                textoDireita = prefixoSifrao + Math.Abs( valorDiferenca ).ToString( "0.00" ).PadLeft( larguraLinhas - 34 ) +
                    String.Format( " ({0})", ( temFalta ? "-" : "+" ) );
                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
            }

            //*************************************************************************************************** 
            // BLOCO 6.5 - Detalhamento do Cartão
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 6.5 - Detalhamento do Cartão" );
            // The card detail block prints only when the profile holds a positive number of card
            // issuers.
            int qtdAdministradoras = Util.ToInt32( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.QTDE_ADMINISTRADORAS_CARTAO ) );
            if ( qtdAdministradoras > 0 )
            {
                // With no cards returned the block prints nothing, not even its header.
                List<Data.Cartao> cartoesAdm = Cartao.RecuperarListaCartoes( false, true );
                if ( !Util.IsNullOrEmpty( cartoesAdm ) )
                {
                    // totalA here is this block's own card grand total, unrelated to subtotal A;
                    // totalQtd sums the counts for the final line.
                    double totalA = 0;
                    int totalQtd = 0;

                    sb.AppendLine();
                    sb.AppendLine( Util.CentralizarTexto( " DETALHAMENTO DOS CARTOES ", larguraLinhas, '=' ) );

                    // Without typed values the six TEF and POS dictionaries are detailed with
                    // their counts.
                    if ( itensInformadosFuncionarioFechamento == null || itensInformadosFuncionarioFechamento.Count <= 0 )
                    {
                        double totalSaida;
                        int qtde;
                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, qtdeCartoesCreditoTEF, totaisCartoesCreditoTEF,
                            sb, prefixoSifrao, "CARTAO CREDITO TEF", TiposTEF.TEF, out totalSaida, out qtde );

                        // The detail totals are added to valorTotalSaida after SUB TOTAL (B) and
                        // the difference are already printed. From here on the value no longer
                        // matches the printed subtotal.
                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;

                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, qtdeCartoesDebitoTEF,
                            totaisCartoesDebitoTEF, sb, prefixoSifrao, "CARTAO DEBITO TEF", TiposTEF.TEF, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;

                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, qtdeCartoesOutrosTEF,
                            totaisCartoesOutrosTEF, sb, prefixoSifrao, "CARTAO OUTROS TEF", TiposTEF.TEF, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;

                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, qtdeCartoesCreditoPOS,
                            totaisCartoesCreditoPOS, sb, prefixoSifrao, "CARTAO CREDITO POS", TiposTEF.POS, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;

                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, qtdeCartoesDebitoPOS,
                            totaisCartoesDebitoPOS, sb, prefixoSifrao, "CARTAO DEBITO POS", TiposTEF.POS, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;

                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, qtdeCartoesOutrosPOS,
                            totaisCartoesOutrosPOS, sb, prefixoSifrao, "CARTAO OUTROS POS", TiposTEF.POS, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;
                    }
                    else
                    {
                        // obterCartoesInformadoFuncionarioFechamentoCaixa builds each dictionary
                        // from the typed items of one card type.
                        double totalSaida;
                        int qtde;
                        // Typed values come without counts and are all marked TEF, since the
                        // attendant does not tell TEF and POS apart.
                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, null, obterCartoesInformadoFuncionarioFechamentoCaixa( itensInformadosFuncionarioFechamento, TiposCartao.Credito ),
                            sb, prefixoSifrao, "CARTAO CREDITO", TiposTEF.TEF, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;

                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, null, obterCartoesInformadoFuncionarioFechamentoCaixa( itensInformadosFuncionarioFechamento, TiposCartao.Debito ),
                            sb, prefixoSifrao, "CARTAO DEBITO", TiposTEF.TEF, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;

                        adicionarTextoPagamentoCartaoDetalhado( cartoesAdm, larguraLinhas, null, obterCartoesInformadoFuncionarioFechamentoCaixa( itensInformadosFuncionarioFechamento, TiposCartao.OUTROS ),
                            sb, prefixoSifrao, "CARTAO OUTROS", TiposTEF.TEF, out totalSaida, out qtde );

                        valorTotalSaida = Math.Round( valorTotalSaida + totalSaida, 2 );
                        totalA = Math.Round( totalA + totalSaida, 2 );
                        totalQtd += qtde;
                    }

                    // The rule line uses only the right-hand text, so the 16 dashes end at the
                    // right margin above the total.
                    textoEsquerda = "";
                    textoDireita = "----------------";
                    sb.AppendLine( string.Format( "{0}{1}", new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    textoEsquerda = "TOTAL GERAL CARTOES";
                    // Without counts the quantity column is dropped, and the value is padded to
                    // the same 14 characters.
                    if ( totalQtd > 0 )
                        textoDireita = totalQtd.ToString().PadLeft( 3 ) + totalA.ToString( "0.00" ).PadLeft( 11 );
                    else
                        textoDireita = totalA.ToString( "0.00" ).PadLeft( 14 );
                    // With counts, 3 characters of quantity plus 11 of value give 14, the same
                    // width as the value-only form.
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                }
            }

            //*************************************************************************************************** 
            // BLOCO 7 - Venda Transferida Para Outros PDVs        
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 7 - Venda Transferida Para Outros PDVs" );
            List<Data.Venda> vendasOutrosPDVs;
            List<MovimentoCaixa> movimentosOutrosPDVs;
            if ( consolidarDadosPDVsGeny )
            {
                // With consolidation, the transferred records are already among the loaded data.
                // They are the ones whose source terminal is positive and differs from the
                // terminal of the register they ended up on.
                vendasOutrosPDVs = vendas.Where( v => v.NumeroPDVOrigem > 0 && v.NumeroPDVOrigem != v.Caixa.NumeroPDV ).ToList();
                // Movements use the same source-terminal test as sales.
                movimentosOutrosPDVs = movimentos.Where( m => m.NumeroPDVOrigem > 0 && m.NumeroPDVOrigem != m.Caixa.NumeroPDV ).ToList();
            }
            else
            {
                // Without consolidation, transferred records are fetched for this terminal, date
                // and shift.
                vendasOutrosPDVs = Venda.RecuperarVendasTransferidas( caixa.NumeroPDV, caixa.DataMovimento, caixa.Turno );
                movimentosOutrosPDVs = RecuperarMovimentosCaixaTransferidos( caixa.NumeroPDV, caixa.DataMovimento, caixa.Turno );
            }

            // Both lists are read with Count directly, so they must be non-null. The block prints
            // when either has records.
            if ( vendasOutrosPDVs.Count > 0 || movimentosOutrosPDVs.Count > 0 )
            {
                // Each line is a 12-character label, two digits, one marker, the description, "
                // --> ", "R$", a space and 10 characters of amount; those fixed parts make 33, so
                // the description gets larguraLinhas - 33 and the line ends at the margin.
                int textoTamanhoMaximo = larguraLinhas - 33;

                sb.AppendLine();
                sb.AppendLine( Util.CentralizarTexto( " VENDA TRANSFERIDA PARA OUTROS PDVs ", larguraLinhas, '=' ) );

                List<Data.PDV> pdvCadastrados = PDV.RecuperarTodos();

                if ( movimentosOutrosPDVs.Count > 0 )
                {
                    // Movements are grouped by the terminal of the register they landed on, and
                    // each type prints in its own pass: top-ups, withdrawals, expenses, receipts.
                    foreach ( var transfSuprimento in movimentosOutrosPDVs.Where( m => m is Suprimento ).GroupBy( m => m.Caixa.NumeroPDV )
                        .Select( g => new { PDV = g.Key, SomaValorTotal = Math.Round( g.Sum( m => m.Valor ), 2 ) } ).OrderBy( g => g.PDV ) )
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV( pdvCadastrados, transfSuprimento.PDV );
                        // The format string itself adds "{0:00}", so the terminal number is always
                        // printed with two digits. The description is cut and padded to
                        // larguraLinhas - 33 so the amounts line up in one column.
                        sb.AppendLine( String.Format( "SUPRIM. PDV:{0:00}{1}{2} --> {3} {4}", transfSuprimento.PDV, Util.IsNullOrTrimEmpty( descricaoCoberturaPDV ) ? " " : "-",
                            Util.SubstringEx( descricaoCoberturaPDV, textoTamanhoMaximo ).PadRight( textoTamanhoMaximo ), prefixoSifrao, transfSuprimento.SomaValorTotal.ToString( "0.00" ).PadLeft( 10 ) ) );
                    }

                    foreach ( var transfSangria in movimentosOutrosPDVs.Where( m => m is Sangria ).GroupBy( m => m.Caixa.NumeroPDV )
                        .Select( g => new { PDV = g.Key, SomaValorTotal = Math.Round( g.Sum( m => m.Valor ), 2 ) } ).OrderBy( g => g.PDV ) )
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV( pdvCadastrados, transfSangria.PDV );
                        sb.AppendLine( String.Format( "SANGRIA PDV:{0:00}{1}{2} --> {3} {4}", transfSangria.PDV, Util.IsNullOrTrimEmpty( descricaoCoberturaPDV ) ? " " : "-",
                            Util.SubstringEx( descricaoCoberturaPDV, textoTamanhoMaximo ).PadRight( textoTamanhoMaximo ), prefixoSifrao, transfSangria.SomaValorTotal.ToString( "0.00" ).PadLeft( 10 ) ) );
                    }

                    foreach ( var transfDespesa in movimentosOutrosPDVs.Where( m => m is Despesa ).GroupBy( m => m.Caixa.NumeroPDV )
                        .Select( g => new { PDV = g.Key, SomaValorTotal = Math.Round( g.Sum( m => m.Valor ), 2 ) } ).OrderBy( g => g.PDV ) )
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV( pdvCadastrados, transfDespesa.PDV );
                        sb.AppendLine( String.Format( "DESPESA PDV:{0:00}{1}{2} --> {3} {4}", transfDespesa.PDV, Util.IsNullOrTrimEmpty( descricaoCoberturaPDV ) ? " " : "-",
                            Util.SubstringEx( descricaoCoberturaPDV, textoTamanhoMaximo ).PadRight( textoTamanhoMaximo ), prefixoSifrao, transfDespesa.SomaValorTotal.ToString( "0.00" ).PadLeft( 10 ) ) );
                    }

                    foreach ( var transfReceita in movimentosOutrosPDVs.Where( m => m is Receita ).GroupBy( m => m.Caixa.NumeroPDV )
                        .Select( g => new { PDV = g.Key, SomaValorTotal = Math.Round( g.Sum( m => m.Valor ), 2 ) } ).OrderBy( g => g.PDV ) )
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV( pdvCadastrados, transfReceita.PDV );
                        sb.AppendLine( String.Format( "RECEITA PDV:{0:00}{1}{2} --> {3} {4}", transfReceita.PDV, Util.IsNullOrTrimEmpty( descricaoCoberturaPDV ) ? " " : "-",
                            Util.SubstringEx( descricaoCoberturaPDV, textoTamanhoMaximo ).PadRight( textoTamanhoMaximo ), prefixoSifrao, transfReceita.SomaValorTotal.ToString( "0.00" ).PadLeft( 10 ) ) );
                    }
                }

                if ( vendasOutrosPDVs.Count > 0 )
                {
                    // Sales transferred to each terminal are summed at their net value.
                    foreach ( var transfVenda in vendasOutrosPDVs.GroupBy( v => v.Caixa.NumeroPDV )
                        .Select( g => new { PDV = g.Key, SomaValorTotal = Math.Round( g.Sum( v => v.ValorTotalLiquido ), 2 ) } ).OrderBy( g => g.PDV ) )
                    {
                        string descricaoCoberturaPDV = obterDescricaoCoberturaPDV( pdvCadastrados, transfVenda.PDV );
                        sb.AppendLine( String.Format( "VENDA   PDV:{0:00}{1}{2} --> {3} {4}", transfVenda.PDV, Util.IsNullOrTrimEmpty( descricaoCoberturaPDV ) ? " " : "-",
                            Util.SubstringEx( descricaoCoberturaPDV, textoTamanhoMaximo ).PadRight( textoTamanhoMaximo ), prefixoSifrao, transfVenda.SomaValorTotal.ToString( "0.00" ).PadLeft( 10 ) ) );
                    }
                }
            }

            //*************************************************************************************************** 
            // BLOCO 8 - Venda de Combustível Por Vendedor               
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 8 - Venda de Combustível Por Vendedor" );
            // The block is skipped when no attendant totals were collected, whatever the profile
            // says.
            if ( totalVendasPorCombustivelPorAtendente.Count > 0 )
            {
                // Value 0, or a missing profile, hides the block; 2 adds per-fuel lines under each
                // attendant.
                int tipoApresentarVendaCombustivelAgrupadaPorAtendente = Util.ToInt32( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_VENDA_COMBUST_AGRUPADA_ATEND_RELAT_FECH ) );

                if ( tipoApresentarVendaCombustivelAgrupadaPorAtendente != 0 )
                {
                    sb.AppendLine();
                    sb.AppendLine( Util.CentralizarTexto( " VENDA COMBUSTIVEL POR ATENDENTE ", larguraLinhas, '=' ) );
                    sb.AppendLine( new string( '=', larguraLinhas ) );
                    // Header column positions assume the width minus 40. Smaller widths make the
                    // padding negative.
                    sb.AppendLine( "CODIGO ATENDENTE" + new string( ' ', larguraLinhas - 40 ) + "Fq      QTDE    VALOR R$" );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    // primeiro stops a blank line from being printed before the first attendant.
                    bool primeiro = true;
                    // Attendants are ordered by total volume sold, largest first.
                    foreach ( ResumoVendaCombustiveisPorAtendente resumo in totalVendasPorCombustivelPorAtendente.Values.OrderByDescending( x => x.QtdeTotalAbastecimentosVendidos ).ToList() )
                    {
                        if ( !primeiro )
                        {
                            // Mode 2 separates attendants with a blank line and prints a per-fuel
                            // breakdown. Any other non-zero value prints one line per attendant.
                            if ( tipoApresentarVendaCombustivelAgrupadaPorAtendente == 2 )
                            {
                                sb.AppendLine();
                            }
                        }

                        // Code 6, name larguraLinhas - 33, count 3, volume 9 and value 11, with
                        // four single spaces, add up to exactly larguraLinhas.
                        sb.AppendLine( String.Format( "{0} {1} {2} {3} {4}", resumo.CodigoAtendente.ToString().PadLeft( 6 ),
                            Util.SubstringEx( resumo.NomeAtendente, larguraLinhas - 33 ).PadRight( larguraLinhas - 33 ), resumo.QtdeItensAbastecimentoVendidos.ToString().PadLeft( 3 ),
                            resumo.QtdeTotalAbastecimentosVendidos.ToString( "0.000" ).PadLeft( 9 ), resumo.ValorTotalAbastecimentosVendidos.ToString( "0.00" ).PadLeft( 11 ) ) );

                        if ( tipoApresentarVendaCombustivelAgrupadaPorAtendente == 2 )
                        {
                            sb.AppendLine( new string( '=', larguraLinhas ) );
                            sb.AppendLine( "COMBUSTIVEL" + new string( ' ', larguraLinhas - 35 ) + "Fq      QTDE    VALOR R$" );
                            sb.AppendLine( new string( '-', larguraLinhas ) );

                            // Description larguraLinhas - 26 plus count 3, volume 9, value 11 and
                            // three spaces gives exactly larguraLinhas.
                            int larguraTextoDescricao = larguraLinhas - 26;
                            // Fuels within an attendant are ordered by volume, largest first.
                            foreach ( ItemResumoVendaCombustiveisPorAtendente item in resumo.ItensResumoVendasPorCombustivel.Values.OrderByDescending( x => x.QtdeTotalAbastecimentos ).ToList() )
                            {
                                sb.AppendLine( String.Format( "{0} {1} {2} {3}", Util.SubstringEx( item.DescricaoCombustivel, larguraTextoDescricao ).PadRight( larguraTextoDescricao ),
                                    item.QtdeItensAbastecimento.ToString().PadLeft( 3 ), item.QtdeTotalAbastecimentos.ToString( "0.000" ).PadLeft( 9 ),
                                    item.ValorTotalAbastecimentos.ToString( "0.00" ).PadLeft( 11 ) ) );
                            }
                        }

                        primeiro = false;
                    }
                }
            }


            //*************************************************************************************************** 
            // BLOCO 9 - Venda de Combustível  
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 9 - Venda de Combustível" );
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_VENDA_COMBUSTIVEL_NO_RELATORIO_FECH_CAIXA ) == "s" )
            {
                // The block prints only when the chosen source actually has data.
                if ( ( tipoConsideracaoVendasCombustivelRelatorioCaixa == 1 && !Util.IsNullOrEmpty( vendasCombustivelPorEncerranteAgrupadas ) ) ||
                    ( tipoConsideracaoVendasCombustivelRelatorioCaixa == 0 && !Util.IsNullOrEmpty( encerrantesTurno ) ) )
                {
                    sb.AppendLine();
                    sb.AppendLine( new string( '=', larguraLinhas ) );

                    // The heading names the source actually used: pump totals in mode 0, sales in
                    // mode 1.
                    if ( tipoConsideracaoVendasCombustivelRelatorioCaixa == 0 )
                        sb.AppendLine( Util.CentralizarTexto( " VENDA COMBUSTIVEL PELO ENCERRANTE ", larguraLinhas ) );
                    else
                        sb.AppendLine( Util.CentralizarTexto( " VENDA COMBUSTIVEL PELO CUPOM FISCAL ", larguraLinhas ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    // Below 48 columns a shorter header with abbreviated labels is used.
                    if ( larguraLinhas < 48 )
                        sb.AppendLine( string.Format( "BIC COMBUST {0}PR UN      QTDE   VALOR R$", new string( ' ', larguraLinhas - 38 ) ) );
                    else
                        sb.AppendLine( string.Format( "BIC COMBUSTIVEL {0}PRC.UNIT.      QTDE   VALOR R$", new string( ' ', larguraLinhas - 46 ) ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    // monta gride temporário para combustíveis vendidos pelo encerrante e totcupom
                    // e ordena pelo tipo combustível e preço
                    List<ResumoVendaCombustiveisPorCombustivelBicoPreco> vendasCombustivel;
                    // Mode 0 builds a fresh list from the pump totals; mode 1 takes the grouped
                    // sales already keyed by obterDetalhesVendas.
                    if ( tipoConsideracaoVendasCombustivelRelatorioCaixa == 0 )
                    {
                        Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco> dicEncerrantes =
                            new Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco>();

                        foreach ( EncerranteTurno encerranteTurno in encerrantesTurno )
                        {
                            double precoUnitario = 0;

                            TiposEntidadeItemVenda tipoItemVenda = Sistema.UtilizaAutomacaoBombas && !encerranteTurno.Bico.BicoFora ?
                                TiposEntidadeItemVenda.COMBUSTIVEL_VALOR_QUANTIDADE_ENCERRANTE : TiposEntidadeItemVenda.COMBUSTIVEL_VALOR_QUANTIDADE;

                            // Same price choice as block 4: the sales price first, then the fuel's
                            // price record.
                            if ( precosUnitariosPorBico.ContainsKey( encerranteTurno.Bico.Id ) )
                                precoUnitario = precosUnitariosPorBico[ encerranteTurno.Bico.Id ];

                            if ( precoUnitario <= 0 )
                            {
                                PrecoCombustivel precoCombustivelNaDataVendas = Combustivel.RecuperarPrecoVigente( encerranteTurno.Combustivel );
                                if ( precoCombustivelNaDataVendas != null )
                                    precoUnitario = encerranteTurno.Bico.ObterPrecoUnitario( precoCombustivelNaDataVendas );
                            }

                            // In this listing a nozzle with no price is kept and shows a value of
                            // 0.00, unlike the ENTRADA total, which leaves it out.
                            double valorTotalCalculado = Venda.CalcularValorTotalItem( encerranteTurno.QuantidadeCalculada, precoUnitario,
                                Sistema.VerificarNecessidadeArredondarValorTotalItem( tipoItemVenda ) );
                            // The key is the fuel Id, then the nozzle Id, then the price, each
                            // with a fixed width, so ordering the text sorts by fuel, then nozzle,
                            // then price. Each pump total is expected to have a distinct key,
                            // because Add throws on a duplicate.
                            string chave = string.Format( "{0:0000}|{1:000}|{2:000.000}", encerranteTurno.Combustivel.Id, encerranteTurno.Bico.Id, precoUnitario );

                            dicEncerrantes.Add( chave, new ResumoVendaCombustiveisPorCombustivelBicoPreco() { IdBico = encerranteTurno.Bico.Id,
                                DescricaoCombustivel = encerranteTurno.Combustivel.Descricao, IdCombustivel = encerranteTurno.Combustivel.Id,
                                PrecoUnitario = precoUnitario, TotalQuantidadeVendida = encerranteTurno.QuantidadeCalculada, TotalValorVendido = valorTotalCalculado } );
                        }
                        vendasCombustivel = dicEncerrantes.OrderBy( r => r.Key ).Select( r => r.Value ).ToList();
                    }
                    else
                    {
                        // Sorted by its text key, so the listing order follows the key
                        // obterDetalhesVendas built for each entry.
                        vendasCombustivel = vendasCombustivelPorEncerranteAgrupadas.OrderBy( r => r.Key ).Select( r => r.Value ).ToList();
                    }

                    // "B" and two digits, description larguraLinhas - 32, price 6, volume 9, value
                    // 10 and four spaces make exactly larguraLinhas.
                    int larguraComercialCombustiveis = larguraLinhas - 32;
                    // Per-fuel counters reset whenever the fuel changes; the totals keep running
                    // across the whole list.
                    int contaPorQtde = 0;
                    double qtdeSubTotal = 0;
                    double valorSubTotal = 0;
                    double qtdeTotal = 0;
                    double valorTotal = 0;

                    // Cleared at the start of each row, so after the loop it only says whether the
                    // last row printed a subtotal.
                    bool apresentouImpressaoSeparadorNesteBloco = false;
                    int qtdeImpressaoSeparadores = 0;
                    for ( int i = 0; i <= vendasCombustivel.Count - 1; i++ )
                    {
                        apresentouImpressaoSeparadorNesteBloco = false;
                        ResumoVendaCombustiveisPorCombustivelBicoPreco vcb = vendasCombustivel[ i ];

                        // limpa o totalizador se o combustível de uma determinada posição da matriz for diferente do anterior
                        if ( i > 0 && ( vendasCombustivel[ i - 1 ].IdCombustivel != vcb.IdCombustivel ) )
                        {
                            contaPorQtde = 0;
                            qtdeSubTotal = 0;
                            valorSubTotal = 0;
                        }

                        contaPorQtde += 1;
                        // Volumes round to 3 decimals and values to 2 at every step.
                        qtdeSubTotal = Math.Round( qtdeSubTotal + vcb.TotalQuantidadeVendida, 3 );
                        valorSubTotal = Math.Round( valorSubTotal + vcb.TotalValorVendido, 2 );
                        qtdeTotal = Math.Round( qtdeTotal + vcb.TotalQuantidadeVendida, 3 );
                        valorTotal = Math.Round( valorTotal + vcb.TotalValorVendido, 2 );

                        sb.AppendLine( String.Format( "B{0:00} {1} {2} {3} {4}", vcb.IdBico, Util.SubstringEx( vcb.DescricaoCombustivel, larguraComercialCombustiveis )
                            .PadRight( larguraComercialCombustiveis ), vcb.PrecoUnitario.ToString( "0.000" ).PadLeft( 6 ),
                            vcb.TotalQuantidadeVendida.ToString( "0.000" ).PadLeft( 9 ), vcb.TotalValorVendido.ToString( "0.00" ).PadLeft( 10 ) ) );

                        // A subtotal prints only for a fuel with two or more lines, and only on
                        // that fuel's last line.
                        if ( contaPorQtde > 1 )
                        {
                            // The subtotal prints on the last row of a fuel: either the end of the
                            // list or a next row with another fuel Id.
                            if ( i == vendasCombustivel.Count - 1 || vendasCombustivel[ i + 1 ].IdCombustivel != vcb.IdCombustivel )
                            {
                                // A 16-character label, 9 of volume, a space and 10 of value make
                                // 36 characters, right-aligned by PadLeft.
                                sb.AppendLine( String.Format( String.Format( "SUB-TOTAL       " + qtdeSubTotal.ToString( "0.000" ).PadLeft( 9 ) + " "
                                    + valorSubTotal.ToString( "0.00" ).PadLeft( 10 ) ) ).PadLeft( larguraLinhas ) );
                                apresentouImpressaoSeparadorNesteBloco = true;
                                qtdeImpressaoSeparadores += 1;
                            }
                        }
                    }

                    // With a single row no grand total prints. Two fuels with two rows each print
                    // two subtotals, so qtdeImpressaoSeparadores is 2 and the total still prints.
                    if ( vendasCombustivel.Count > 1 )
                    {
                        // The grand total is left out only when the single subtotal printed was on
                        // the last line, because in that case it would just repeat it.
                        if ( !apresentouImpressaoSeparadorNesteBloco || qtdeImpressaoSeparadores > 1 )
                        {
                            sb.AppendLine( String.Format( "Total Combustiveis  " + qtdeTotal.ToString( "0.000" ).PadLeft( 9 ) + " "
                                + valorTotal.ToString( "0.00" ).PadLeft( 10 ) ).PadLeft( larguraLinhas ) );
                        }
                    }
                }
            }


            //*************************************************************************************************** 
            // BLOCO 10 - Venda de Produtos e Serviços
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 10 - Venda de Produtos e Serviços" );
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_VENDA_PRODUTOS_SERVICOS_RELATORIO_FECH_CAIXA ) == "s" )
            {
                // Read again from the profile, so block 4 and block 10 agree because both read the
                // same value.
                int tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria = Util.ToInt32( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_PEDIDO_AGRUPANDO_PRODUTOS_OU_SERVICOS_POR_TOTAL ) );
                bool iniciouBlocoVendaProdutosServicos = false;
                // Grouping modes 0 and 2 both list by second-level category, and mode 1 lists by
                // first level. The first check decides whether to print the header only, so a
                // block with only services still opens.
                if ( tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria == 0 || tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria == 2 )
                {
                    if ( totalProdutosVendidosNivel2.Count > 0 )
                    {
                        iniciouBlocoVendaProdutosServicos = true;
                    }
                }
                else
                {
                    if ( totalProdutosVendidosNivel1.Count > 0 )
                    {
                        iniciouBlocoVendaProdutosServicos = true;
                    }
                }

                // Services alone are enough to open the block.
                if ( !iniciouBlocoVendaProdutosServicos )
                {
                    iniciouBlocoVendaProdutosServicos = totalServicosVendidosNivel1.Count > 0;
                }

                if ( iniciouBlocoVendaProdutosServicos )
                {
                    sb.AppendLine();
                    sb.AppendLine( new string( '=', larguraLinhas ) );
                    sb.AppendLine( Util.CentralizarTexto( " VENDA DE PRODUTOS E SERVICOS ", larguraLinhas ) );

                    // contaPedidosGeral counts listed item lines across categories, not sales;
                    // qtdeTotal and valorTotal are the running product totals.
                    int contaPedidosGeral = 0;
                    int contaPedidos = 0;
                    double qtdeTotal = 0;
                    double valorTotal = 0;
                    double qtdeTotalPedidos = 0;
                    double valorTotalPedidos = 0;
                    if ( tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria == 0 || tipoImprimirVendaProdutosAgrupadosNovoTotalOuCategoria == 2 )
                    {
                        if ( totalProdutosVendidosNivel2.Count > 0 )
                        {
                            // Loads the second-level list only if block 4 did not already load it.
                            if ( produtosNivel2 == null )
                                produtosNivel2 = Produto.RecuperarTodosProdutoNivel2();

                            // Categories are sorted by key here.
                            foreach ( KeyValuePair<int, double> pn2 in totalProdutosVendidosNivel2.OrderBy( p => p.Key ) )
                            {
                                // A description up to larguraLinhas - 15 leaves at least one space
                                // before the 14-character "QTDE  VALOR R$".
                                sb.AppendLine( new string( '-', larguraLinhas ) );
                                textoEsquerda = Util.SubstringEx( obterDescricaoProdutoNivel2( produtosNivel2, pn2.Key ), larguraLinhas - 15 );
                                textoDireita = "QTDE  VALOR R$";
                                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                                sb.AppendLine( new string( '-', larguraLinhas ) );

                                // Items are picked from the summaries by IdNivel2 and sorted by
                                // their item Id.
                                List<ResumoVendas> produtos = resumosVendasProdutos.Where( r => r.Value.IdNivel2 == pn2.Key ).Select( r => r.Value ).OrderBy( r => r.IdEntidadeItemVenda ).ToList();
                                contaPedidos = produtos.Count;
                                contaPedidosGeral += contaPedidos;

                                valorTotalPedidos = Math.Round( produtos.Sum( r => r.TotalValorVendido ), 2 );
                                // Quantities are rounded to 2 places here, although fuel uses 3.
                                qtdeTotalPedidos = Math.Round( produtos.Sum( r => r.TotalQuantidadeVendida ), 2 );

                                valorTotal = Math.Round( valorTotal + valorTotalPedidos, 2 );
                                qtdeTotal = Math.Round( qtdeTotal + qtdeTotalPedidos, 2 );

                                foreach ( ResumoVendas r in produtos )
                                {
                                    // Id 6, a space, description larguraLinhas - 23, quantity 7
                                    // and value 9 make exactly larguraLinhas.
                                    sb.AppendLine( String.Format( "{0} {1}{2}{3}", r.IdEntidadeItemVenda.ToString().PadLeft( 6 ),
                                        Util.SubstringEx( r.DescricaoEntidadeItemVenda, larguraLinhas - 23 ).PadRight( larguraLinhas - 23 ),
                                        r.TotalQuantidadeVendida.ToString( "0.00" ).PadLeft( 7 ), r.TotalValorVendido.ToString( "0.00" ).PadLeft( 9 ) ) );
                                }

                                // A category with one item shows no subtotal.
                                if ( produtos.Count > 1 )
                                {
                                    // This label has two spaces after "Itens)" and pads quantity
                                    // to 7, while the first-level and service subtotals pad
                                    // quantity to 9.
                                    sb.AppendLine( String.Format( "SUB-TOTAL ({0} Itens)  {1}{2}", contaPedidos.ToString(), qtdeTotalPedidos.ToString( "0.00" ).PadLeft( 7 ),
                                        valorTotalPedidos.ToString( "0.00" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                                }
                            }
                        }
                    }
                    else
                    {
                        // Mode 1, and any other value, lists by first-level category.
                        if ( totalProdutosVendidosNivel1.Count > 0 )
                        {
                            if ( produtosNivel1 == null )
                                produtosNivel1 = Produto.RecuperarTodosProdutoNivel1();

                            foreach ( KeyValuePair<int, double> pn1 in totalProdutosVendidosNivel1.OrderBy( p => p.Key ) )
                            {
                                sb.AppendLine( new string( '-', larguraLinhas ) );
                                textoEsquerda = Util.SubstringEx( obterDescricaoProdutoNivel1( produtosNivel1, pn1.Key ), larguraLinhas - 15 );
                                textoDireita = "QTDE  VALOR R$";
                                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                                sb.AppendLine( new string( '-', larguraLinhas ) );

                                // Items are picked by IdNivel1 and sorted by their item Id.
                                List<ResumoVendas> produtos = resumosVendasProdutos.Where( r => r.Value.IdNivel1 == pn1.Key ).Select( r => r.Value ).OrderBy( r => r.IdEntidadeItemVenda ).ToList();
                                contaPedidos = produtos.Count;
                                contaPedidosGeral += contaPedidos;

                                qtdeTotalPedidos = Math.Round( produtos.Sum( r => r.TotalQuantidadeVendida ), 2 );
                                valorTotalPedidos = Math.Round( produtos.Sum( r => r.TotalValorVendido ), 2 );

                                valorTotal = Math.Round( valorTotal + valorTotalPedidos, 2 );
                                qtdeTotal = Math.Round( qtdeTotal + qtdeTotalPedidos, 2 );

                                foreach ( ResumoVendas r in produtos )
                                {
                                    sb.AppendLine( String.Format( "{0} {1}{2}{3}", r.IdEntidadeItemVenda.ToString().PadLeft( 6 ),
                                        Util.SubstringEx( r.DescricaoEntidadeItemVenda, larguraLinhas - 23 ).PadRight( larguraLinhas - 23 ),
                                        r.TotalQuantidadeVendida.ToString( "0.00" ).PadLeft( 7 ), r.TotalValorVendido.ToString( "0.00" ).PadLeft( 9 ) ) );
                                }

                                if ( produtos.Count > 1 )
                                {
                                    sb.AppendLine( String.Format( "SUB-TOTAL ({0} Itens){1}{2}", contaPedidos.ToString(), qtdeTotalPedidos.ToString( "0.00" ).PadLeft( 9 ),
                                        valorTotalPedidos.ToString( "0.00" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                                }
                            }
                        }
                    }

                    if ( contaPedidosGeral > 0 )
                    {
                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        // Below 48 columns the grand-total label is shortened.
                        if ( larguraLinhas < 48 )
                            sb.AppendLine( String.Format( String.Format( "TOT GERAL PROD {0} Itens {1}{2}", contaPedidosGeral.ToString(), qtdeTotal.ToString( "0.00" ).PadLeft( 8 ),
                                valorTotal.ToString( "0.00" ).PadLeft( 9 ) ) ).PadLeft( larguraLinhas ) );
                        else
                            sb.AppendLine( String.Format( String.Format( "TOTAL GERAL PROD ({0} Itens){1}{2}", contaPedidosGeral.ToString(), qtdeTotal.ToString( "0.00" ).PadLeft( 9 ),
                                valorTotal.ToString( "0.00" ).PadLeft( 9 ) ) ).PadLeft( larguraLinhas ) );
                    }

                    if ( totalServicosVendidosNivel1.Count > 0 )
                    {
                        int contaServicosGeral = 0;
                        int contaServicos = 0;
                        double qtdeTotalServico = 0;
                        double valorTotalServico = 0;
                        double qtdeTotalServicos = 0;
                        double valorTotalServicos = 0;

                        if ( servicosNivel1 == null )
                            servicosNivel1 = Servico.RecuperarTodosServicoNivel1();

                        // Service categories are sorted by key.
                        foreach ( KeyValuePair<int, double> sn1 in totalServicosVendidosNivel1.OrderBy( s => s.Key ) )
                        {
                            sb.AppendLine( new string( '-', larguraLinhas ) );
                            textoEsquerda = Util.SubstringEx( obterDescricaoServicoNivel1( servicosNivel1, sn1.Key ), larguraLinhas - 15 );
                            textoDireita = "QTDE  VALOR R$";
                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                            sb.AppendLine( new string( '-', larguraLinhas ) );

                            // Service items are selected by IdNivel1 from resumosVendasServicos.
                            List<ResumoVendas> servicos = resumosVendasServicos.Where( r => r.Value.IdNivel1 == sn1.Key ).Select( r => r.Value ).OrderBy( r => r.IdEntidadeItemVenda ).ToList();
                            contaServicos = servicos.Count;
                            contaServicosGeral += contaServicos;

                            qtdeTotalServico = Math.Round( servicos.Sum( r => r.TotalQuantidadeVendida ), 2 );
                            valorTotalServico = Math.Round( servicos.Sum( r => r.TotalValorVendido ), 2 );

                            valorTotalServicos = Math.Round( valorTotalServicos + valorTotalServico, 2 );
                            qtdeTotalServicos = Math.Round( qtdeTotalServicos + qtdeTotalServico, 2 );

                            foreach ( ResumoVendas r in servicos )
                            {
                                sb.AppendLine( String.Format( "{0} {1}{2}{3}", r.IdEntidadeItemVenda.ToString().PadLeft( 6 ),
                                    Util.SubstringEx( r.DescricaoEntidadeItemVenda, larguraLinhas - 23 ).PadRight( larguraLinhas - 23 ),
                                    r.TotalQuantidadeVendida.ToString( "0.00" ).PadLeft( 7 ), r.TotalValorVendido.ToString( "0.00" ).PadLeft( 9 ) ) );
                            }

                            if ( servicos.Count > 1 )
                            {
                                sb.AppendLine( String.Format( "SUB-TOTAL ({0} Itens){1}{2}", contaServicos.ToString(), qtdeTotalServico.ToString( "0.00" ).PadLeft( 9 ),
                                    valorTotalServico.ToString( "0.00" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                            }
                        }

                        if ( contaServicosGeral > 0 )
                        {
                            sb.AppendLine( new string( '-', larguraLinhas ) );

                            // The total quantity is printed with ToString() and no format, unlike
                            // the "0.00" used for the per-category quantities.
                            if ( larguraLinhas < 48 )
                                sb.AppendLine( String.Format( "TOT GERAL SERV ({0} Itens){1}{2}", contaServicosGeral.ToString(), qtdeTotalServicos.ToString().PadLeft( 9 ),
                                    valorTotalServicos.ToString( "0.00" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                            else
                                sb.AppendLine( String.Format( "TOTAL GERAL SERV ({0} Itens){1}{2}", contaServicosGeral.ToString(), qtdeTotalServicos.ToString().PadLeft( 9 ),
                                    valorTotalServicos.ToString( "0.00" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                        }
                    }
                }
            }

            // imprimindo os detalhes das recargas de celular das receitas
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_RECARGA_CELULAR_RELATORIO_FECH_CAIXA ) == "s" && !Util.IsNullOrEmpty( receitas ) )
            {
                // Recharges are fetched for the receipts already loaded, so they follow the
                // report's scope.
                List<Data.RecargaCelular> recargasCelular = RecargaCelular.RecuperarRecargasCelularVinculadasReceitas( receitas );
                if ( !Util.IsNullOrEmpty( recargasCelular ) )
                {
                    sb.AppendLine();
                    sb.AppendLine( new string( '=', larguraLinhas ) );
                    sb.AppendLine( Util.CentralizarTexto( " RECARGAS DE CELULAR ", larguraLinhas ) );

                    // Recharges are grouped by carrier Id, with 0 meaning no carrier. The first
                    // item of each group supplies the name, which falls back to "DESCONHECIDA".
                    foreach ( IGrouping<int, Data.RecargaCelular> recargasOperadora in recargasCelular.GroupBy( r => r.Operadora != null ? r.Operadora.Id : 0 ) )
                    {
                        // Every group has at least one element, so ElementAt(0) is always valid.
                        OperadoraTelefonia operadora = recargasOperadora.ElementAt( 0 ).Operadora;
                        // The name is cut to larguraLinhas - 28.
                        string descOperadora = Util.SubstringEx( operadora != null && !Util.IsNullOrTrimEmpty( operadora.Nome ) ?
                            operadora.Nome : "DESCONHECIDA", larguraLinhas - 28 );

                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        textoEsquerda = descOperadora;
                        textoDireita = "QTD   VALOR R$";

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                        sb.AppendLine( new string( '-', larguraLinhas ) );

                        // Within a carrier, recharges are grouped by product Id in the same way,
                        // with 0 for no product.
                        foreach ( IGrouping<int, Data.RecargaCelular> recargasProduto in recargasOperadora.GroupBy( r => r.Produto != null ? r.Produto.Id : 0 ) )
                        {
                            ProdutoRecargaTelefone produtoRecargaTelefone = recargasProduto.ElementAt( 0 ).Produto;
                            string descProdutoRecarTelefone = produtoRecargaTelefone != null ? produtoRecargaTelefone.Nome : null;
                            // An empty product name falls back to the product code, and then to
                            // "DESCONHECIDO".
                            if ( Util.IsNullOrTrimEmpty( descProdutoRecarTelefone ) )
                                descProdutoRecarTelefone = ( produtoRecargaTelefone != null ? produtoRecargaTelefone.Codigo : null ) ?? "DESCONHECIDO";

                            textoEsquerda = Util.SubstringEx( descProdutoRecarTelefone, larguraLinhas - 28 );
                            // The count is followed by the value padded to 12.
                            textoDireita = string.Format( "{0}{1}", recargasProduto.Count(), Math.Round( recargasProduto.Sum( r => r.Valor ), 2 ).ToString( "0.00" ).PadLeft( 12 ) );

                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                        }

                        // The carrier total sums Valor without the Math.Round applied to the
                        // product lines.
                        sb.AppendLine( String.Format( "TOTAL {0}  {1} Itens {2}", descOperadora, recargasOperadora.Count(), recargasOperadora.Sum( d => d.Valor ).ToString( "0.00" ).PadLeft( 12 ) ).PadLeft( larguraLinhas ) );
                    }

                    sb.AppendLine( String.Format( "TOT GERAL RECARGAS  {0} Itens {1}", recargasCelular.Count,
                        recargasCelular.Sum( d => d.Valor ).ToString( "0.00" ).PadLeft( 12 ) ).PadLeft( larguraLinhas ) );
                }
            }

            //*************************************************************************************************** 
            // BLOCO 11 - Detalhamento Movimentação do Caixa  
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 11 - Detalhamento Movimentação do Caixa" );
            // Set by whichever section prints first; each section checks it before calling
            // incluirCabecalhoBlocoMovCaixa.
            bool iniciouBlocoMovimentacaoCaixa = false;
            // Withdrawals and top-ups depend only on movements existing; the other sections also
            // depend on profiles.
            if ( !Util.IsNullOrEmpty( movimentos ) )
            {
                // Withdrawals and top-ups are listed by CPU time. The block header is printed
                // once, by whichever section writes first.
                List<Sangria> sangrias = movimentos.Where( m => m is Sangria ).Cast<Sangria>().OrderBy( m => m.DataHoraCPU ).ToList();
                if ( !Util.IsNullOrEmpty( sangrias ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "SANGRIAS/RETIRADAS";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";

                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Sangria sangria in sangrias )
                    {
                        // A label up to larguraLinhas - 26 and the 23-character right side ("HH:mm
                        // hs   " plus 12 of value) leave at least 3 spaces.
                        textoEsquerda = Util.SubstringEx( sangria.TipoRetirada.Descricao, larguraLinhas - 26 );
                        textoDireita = string.Format( "{0:HH:mm} hs   {1}", sangria.DataHoraCPU, sangria.Valor.ToString( "0.00" ).PadLeft( 12 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    }
                    // montarLinhaTotalCategoria gets the count, the raw sum and the group title.
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, sangrias.Count(), sangrias.Sum( s => s.Valor ), tituloGrupo );
                }

                List<Suprimento> suprimentos = movimentos.Where( m => m is Suprimento ).Cast<Suprimento>().OrderBy( m => m.DataHoraCPU ).ToList();

                if ( !Util.IsNullOrEmpty( suprimentos ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "SUPRIMENTOS/REFORCOS";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";

                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Suprimento suprimento in suprimentos )
                    {
                        textoEsquerda = "Reforco Dinheiro";
                        textoDireita = string.Format( "{0:HH:mm} hs   {1}", suprimento.DataHoraCPU, suprimento.Valor.ToString( "0.00" ).PadLeft( 12 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    }
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, suprimentos.Count(), suprimentos.Sum( s => s.Valor ), tituloGrupo );
                }
            }

            // Discounts, surcharges, expenses, receipts and quittances print only with this
            // profile.
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_SECAO_DESPESAS_RECEITAS_NO_RELATORIO_DE_CAIXA ) == "s" )
            {
                if ( descontosAcrescimos.Count > 0 )
                {
                    List<DadosDescontoAcrescimo> descontos = descontosAcrescimos.Where( x => x.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ).ToList();
                    if ( !Util.IsNullOrEmpty( descontos ) )
                    {
                        if ( !iniciouBlocoMovimentacaoCaixa )
                        {
                            incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                            iniciouBlocoMovimentacaoCaixa = true;
                        }

                        string tituloGrupo = "DESCONTOS";
                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        textoEsquerda = tituloGrupo;
                        textoDireita = "VALOR R$";

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        foreach ( DadosDescontoAcrescimo desconto in descontos )
                        {
                            textoEsquerda = "Desconto";
                            if ( desconto.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal ||
                                desconto.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT_CF_e )
                            {
                                // Fiscal coupons and SAT receipts are identified by COO. Other
                                // documents are identified by their type name and number.
                                textoDireita = string.Format( "COO: {0:000000}   {1}", desconto.COOCupomFiscal, desconto.Valor.ToString( "0.00" ).PadLeft( 12 ) );
                            }
                            else
                            {
                                // The document number is padded to six digits with zeros.
                                textoDireita = string.Format( "{0}: {1:000000}   {2}", desconto.NomeTipoDocumentoFiscal, desconto.NumeroDocumentoFiscal, desconto.Valor.ToString( "0.00" ).PadLeft( 12 ) );
                            }

                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                        }
                        montarLinhaTotalCategoria( ref sb, larguraLinhas, descontos.Count(), descontos.Sum( s => s.Valor ), tituloGrupo );
                    }


                    List<DadosDescontoAcrescimo> acrescimos = descontosAcrescimos.Where( x => x.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo ).ToList();
                    if ( !Util.IsNullOrEmpty( acrescimos ) )
                    {
                        if ( !iniciouBlocoMovimentacaoCaixa )
                        {
                            incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                            iniciouBlocoMovimentacaoCaixa = true;
                        }

                        string tituloGrupo = "ACRESCIMOS";
                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        textoEsquerda = tituloGrupo;
                        textoDireita = "VALOR R$";

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        foreach ( DadosDescontoAcrescimo acrescimo in acrescimos )
                        {
                            textoEsquerda = "Acrescimo";
                            if ( acrescimo.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal ||
                                acrescimo.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT_CF_e )
                            {
                                textoDireita = string.Format( "COO: {0:000000}   {1}", acrescimo.COOCupomFiscal, acrescimo.Valor.ToString( "0.00" ).PadLeft( 12 ) );
                            }
                            else
                            {
                                textoDireita = string.Format( "{0}: {1:000000}   {2}", acrescimo.NomeTipoDocumentoFiscal, acrescimo.NumeroDocumentoFiscal, acrescimo.Valor.ToString( "0.00" ).PadLeft( 12 ) );
                            }

                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                        }
                        montarLinhaTotalCategoria( ref sb, larguraLinhas, acrescimos.Count(), acrescimos.Sum( s => s.Valor ), tituloGrupo );
                    }
                }

                // Expenses keep the order of movimentos, while withdrawals and top-ups are sorted
                // by time.
                List<Despesa> despesas = movimentos.Where( m => m is Despesa ).Cast<Despesa>().ToList();
                if ( !Util.IsNullOrEmpty( despesas ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "DESPESA";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";

                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Despesa despesa in despesas )
                    {
                        // A description up to larguraLinhas - 23 and the 19-character right side
                        // (5 of time, 2 spaces, 12 of value) leave at least 4 spaces.
                        textoEsquerda = Util.SubstringEx( despesa.DespesaNivel3.Descricao, larguraLinhas - 23 );
                        textoDireita = string.Format( "{0:HH:mm}  {1}", despesa.DataHoraCPU, despesa.Valor.ToString( "0.00" ).PadLeft( 12 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    }
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, despesas.Count(), despesas.Sum( s => s.Valor ), tituloGrupo );
                }

                // Every receipt is listed, with or without a modality, unlike the RECEITAS entry
                // line.
                if ( !Util.IsNullOrEmpty( receitas ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "RECEITA";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";

                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Receita receita in receitas )
                    {
                        textoEsquerda = Util.SubstringEx( receita.TipoReceita.Descricao, larguraLinhas - 23 );
                        textoDireita = string.Format( "{0:HH:mm}  {1}", receita.DataHoraCPU, receita.Valor.ToString( "0.00" ).PadLeft( 12 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    }
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, receitas.Count(), receitas.Sum( s => s.Valor ), tituloGrupo );
                }

                if ( !Util.IsNullOrEmpty( quitacoes ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "RECEBIMENTO CLIENTE";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Quitacao quitacao in quitacoes )
                    {
                        // A quittance with neither a customer nor a document number prints with an
                        // empty label.
                        textoEsquerda = string.Empty;
                        // A quittance is identified by the customer's name, or failing that by the
                        // document number. CNPJ is tried before CPF, and a number valid as neither
                        // prints unformatted under "CPF".
                        if ( quitacao.Cliente != null && quitacao.Cliente.Id > 0 )
                        {
                            textoEsquerda = Util.SubstringEx( quitacao.Cliente.Nome, larguraLinhas - 21 );
                        }
                        else if ( !Util.IsNullOrTrimEmpty( quitacao.NumeroCPFCNPJ ) )
                        {
                            string idPre = "CPF";
                            string idPos = quitacao.NumeroCPFCNPJ;
                            if ( Util.CNPJValido( quitacao.NumeroCPFCNPJ ) )
                            {
                                idPre = "CNPJ";
                                idPos = Util.FormatarCNPJ( quitacao.NumeroCPFCNPJ );
                            }
                            else if ( Util.CPFValido( quitacao.NumeroCPFCNPJ ) )
                            {
                                idPos = Util.FormatarCPF( quitacao.NumeroCPFCNPJ );
                            }
                            textoEsquerda = Util.SubstringEx( string.Format( "{0} {1}", idPre, idPos ), larguraLinhas - 21 );
                        }
                        textoDireita = string.Format( "{0:HH:mm}  {1}", quitacao.DataHoraCPU, quitacao.ValorTotal.ToString( "0.00" ).PadLeft( 12 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    }
                    // The total adds ValorTotal as signed values, so negative quittances lower it.
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, quitacoes.Count(), quitacoes.Sum( s => s.ValorTotal ), tituloGrupo );
                }
            }


            // Cheques and card payments print only with this profile.
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_SECAO_CHEQUES_CARTOES_NO_RELATORIO_DE_CAIXA ) == "s" )
            {
                if ( !Util.IsNullOrEmpty( chequesVista ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "CHEQUES A VISTA";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";

                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Data.Cheque cheque in chequesVista )
                    {
                        // A bank with Id 0 or less, or none, prints an empty name.
                        string nomeBanco = string.Empty;
                        if ( cheque.Banco != null && cheque.Banco.Id > 0 )
                        {
                            nomeBanco = cheque.Banco.NomeBanco;
                        }

                        // "Chq:", six digits, a space and an 11-character value make 22, so the
                        // bank name padded to larguraLinhas - 23 leaves one space.
                        int tamanhoOutrasInformacoes = 23;

                        int tamanhoNomeBanco = larguraLinhas - tamanhoOutrasInformacoes;
                        textoEsquerda = Util.SubstringEx( nomeBanco, tamanhoNomeBanco ).PadRight( tamanhoNomeBanco );
                        // A null cheque number is padded on the right with zeros to six
                        // characters.
                        textoDireita = string.Format( "Chq:{0} {1}", ( cheque.NumeroCheque ?? string.Empty ).PadRight( 6, '0' ), cheque.Valor.ToString( "0.00" ).PadLeft( 11 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    }
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, chequesVista.Count(), chequesVista.Sum( s => s.Valor ), tituloGrupo );
                }

                if ( !Util.IsNullOrEmpty( chequesPreDatados ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "CHEQUES PRE-DATADOS";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";

                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Data.Cheque cheque in chequesPreDatados )
                    {
                        string nomeBanco = string.Empty;
                        if ( cheque.Banco != null && cheque.Banco.Id > 0 )
                        {
                            nomeBanco = cheque.Banco.NomeBanco;
                        }

                        // "Chq:", six digits, a space, dd/MM, a space and 11 of value make 28, so
                        // the padded bank name runs straight into "Chq:".
                        int tamanhoOutrasInformacoes = 28;

                        int tamanhoNomeBanco = larguraLinhas - tamanhoOutrasInformacoes;
                        textoEsquerda = Util.SubstringEx( nomeBanco, tamanhoNomeBanco ).PadRight( tamanhoNomeBanco );
                        textoDireita = string.Format( "Chq:{0} {1:dd/MM} {2}", ( cheque.NumeroCheque ?? string.Empty ).PadRight( 6, '0' ), cheque.DataDeposito,
                            cheque.Valor.ToString( "0.00" ).PadLeft( 11 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    }
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, chequesPreDatados.Count(), chequesPreDatados.Sum( s => s.Valor ), tituloGrupo );
                }

                if ( !Util.IsNullOrEmpty( cartoes ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    // Cards are sorted by card Id so each card's entries sit together. The header,
                    // count and total reset whenever the Id changes.
                    cartoes = cartoes.OrderBy( p => p.IdCartao ).ToList();

                    // Card descriptions are cut to larguraLinhas - 10, leaving room for "VALOR
                    // R$".
                    int tamanhoMaximoDescCartao = larguraLinhas - 10;

                    int contaCartao = 0;
                    double valorTotalCartao = 0;
                    string descCartao;
                    for ( int i = 0; i <= cartoes.Count - 1; i++ )
                    {
                        DetalhePagamentoCartao detalhePagamentoCartao = cartoes[ i ];
                        descCartao = Util.SubstringEx( detalhePagamentoCartao.DescricaoCartao, tamanhoMaximoDescCartao );

                        // A new card Id starts a new section with its own header, count and total.
                        if ( i == 0 || cartoes[ i - 1 ].IdCartao != detalhePagamentoCartao.IdCartao )
                        {
                            contaCartao = 0;
                            valorTotalCartao = 0;

                            sb.AppendLine( new string( '-', larguraLinhas ) );
                            textoEsquerda = descCartao;
                            textoDireita = "VALOR R$";

                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                            sb.AppendLine( new string( '-', larguraLinhas ) );
                        }

                        // A payment made in a sale is shown by its fiscal document. A payment
                        // outside a sale uses the COO if there is one, and otherwise the kind of
                        // document that carries it.
                        if ( detalhePagamentoCartao.Pagamento.Venda != null && detalhePagamentoCartao.Pagamento.Venda.Id > 0 )
                        {
                            if ( detalhePagamentoCartao.Pagamento.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal ||
                                detalhePagamentoCartao.Pagamento.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT_CF_e )
                            {
                                // Below 48 columns the same data prints without spaces around the
                                // separators.
                                if ( larguraLinhas >= 48 )
                                    textoEsquerda = String.Format( "{0} - COO: {1:000000}  Parcelas: {2}",
                                        ( detalhePagamentoCartao.TipoTEF == TiposTEF.POS ? "POS" : "TEF" ), detalhePagamentoCartao.Pagamento.NumeroCOODocumentoECF,
                                        detalhePagamentoCartao.NumeroParcelas );
                                else
                                    textoEsquerda = String.Format( "{0}-COO:{1:000000} Parcelas:{2}", ( detalhePagamentoCartao.TipoTEF == TiposTEF.POS ? "POS" : "TEF" ),
                                        detalhePagamentoCartao.Pagamento.NumeroCOODocumentoECF, detalhePagamentoCartao.NumeroParcelas );
                            }
                            else
                            {
                                if ( larguraLinhas >= 48 )
                                    textoEsquerda = String.Format( "{0} - {1}: {2:000000}  Parcelas: {3}", detalhePagamentoCartao.TipoTEF == TiposTEF.POS ? "POS" : "TEF",
                                        detalhePagamentoCartao.Pagamento.Venda.NomeTipoDocumentoFiscal, detalhePagamentoCartao.Pagamento.Venda.NumeroDocumentoFiscal,
                                        detalhePagamentoCartao.NumeroParcelas );
                                else
                                    textoEsquerda = String.Format( "{0}-{1}:{2:000000} Parcelas:{3}", detalhePagamentoCartao.TipoTEF == TiposTEF.POS ? "POS" : "TEF",
                                        detalhePagamentoCartao.Pagamento.Venda.NomeTipoDocumentoFiscal, detalhePagamentoCartao.Pagamento.Venda.NumeroDocumentoFiscal,
                                        detalhePagamentoCartao.NumeroParcelas );
                            }
                        }
                        else if ( detalhePagamentoCartao.Pagamento.NumeroCOODocumentoECF > 0 )
                        {
                            if ( larguraLinhas >= 48 )
                                textoEsquerda = String.Format( "{0} - COO: {1:000000}  Parcelas: {2}", ( detalhePagamentoCartao.TipoTEF == TiposTEF.POS ? "POS" : "TEF" ),
                                    detalhePagamentoCartao.Pagamento.NumeroCOODocumentoECF, detalhePagamentoCartao.NumeroParcelas );
                            else
                                textoEsquerda = String.Format( "{0}-COO:{1:000000} Parcelas:{2}", ( detalhePagamentoCartao.TipoTEF == TiposTEF.POS ? "POS" : "TEF" ),
                                    detalhePagamentoCartao.Pagamento.NumeroCOODocumentoECF, detalhePagamentoCartao.NumeroParcelas );
                        }
                        else
                        {
                            // A payment with no sale and no COO names its carrier document, or
                            // nothing when none is set.
                            string descricaoTipoDocumento = "";
                            if ( detalhePagamentoCartao.Pagamento.Receita != null )
                                descricaoTipoDocumento = "Receita";
                            else if ( detalhePagamentoCartao.Pagamento.Quitacao != null )
                                descricaoTipoDocumento = "Quitação";
                            else if ( detalhePagamentoCartao.Pagamento.TrocaFormasPagamento != null )
                                descricaoTipoDocumento = "Troca";
                            // Padded to 12 so "Parcelas" starts at the same column for each
                            // document type.
                            descricaoTipoDocumento = descricaoTipoDocumento.PadRight( 12 );

                            textoEsquerda = String.Format( "{0} - {1}  Parcelas: {2}", detalhePagamentoCartao.TipoTEF == TiposTEF.POS ? "POS" : "TEF",
                                descricaoTipoDocumento, detalhePagamentoCartao.NumeroParcelas );
                        }

                        // The value is padded to 11 at 48 columns and wider, and to 10 below.
                        if ( larguraLinhas >= 48 )
                            textoDireita = detalhePagamentoCartao.Pagamento.Valor.ToString( "0.00" ).PadLeft( 11 );
                        else
                            textoDireita = detalhePagamentoCartao.Pagamento.Valor.ToString( "0.00" ).PadLeft( 10 );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                        contaCartao += 1;
                        valorTotalCartao = Math.Round( valorTotalCartao + detalhePagamentoCartao.Pagamento.Valor, 2 );

                        // The card total prints on the last entry of each card Id.
                        if ( i == cartoes.Count - 1 || cartoes[ i + 1 ].IdCartao != detalhePagamentoCartao.IdCartao )
                            montarLinhaTotalCategoria( ref sb, larguraLinhas, contaCartao, valorTotalCartao, descCartao );
                    }
                }
            }

            // Credit notes, freight letters and store-credit notes print only with this profile.
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_SECAO_VENDAS_PRAZO_CARTAFRETE_NO_RELATORIO_DE_CAIXA ) == "s" )
            {
                if ( !Util.IsNullOrEmpty( notasPrazo ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "VENDAS A PRAZO";

                    if ( imprimirEntregasComDadosCategoria )
                    {
                        if ( notasAgrupadasPorSubtiposPrazo != null && notasAgrupadasPorSubtiposPrazo.Count > 0 )
                        {
                            string descricaoPrazoTratada = "";
                            sb.AppendLine( new string( '-', larguraLinhas ) );
                            foreach ( var grupoPrazo in notasAgrupadasPorSubtiposPrazo )
                            {
                                // "VENDAS A PRAZO - " is 17 characters, the sub-type is cut to
                                // larguraLinhas - 30 and "VALOR R$" is 8, so at least 5 spaces
                                // remain.
                                descricaoPrazoTratada = Util.SubstringEx( ( grupoPrazo.SubtipoPrazo == null ? "NAO INFORMADO" : grupoPrazo.SubtipoPrazo.Descricao ), larguraLinhas - 30 );

                                textoEsquerda = tituloGrupo + " - " + descricaoPrazoTratada;
                                textoDireita = "VALOR R$";

                                sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                                sb.AppendLine( new string( '-', larguraLinhas ) );

                                foreach ( Requisicao notaPrazo in grupoPrazo.NotasPrazo )
                                {
                                    // Each listed credit note is expected to have
                                    // DetalhePagamentoNotaPrazo. In the grouping, a null detail
                                    // puts the note in group 0 and it is still read here.
                                    textoEsquerda = montarLinhaDadosPgto( notaPrazo.DetalhePagamentoNotaPrazo.Pagamento, notaPrazo.Cliente, larguraLinhas );
                                    textoDireita = notaPrazo.Valor.ToString( "0.00" ).PadLeft( 11 );

                                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                                }
                                sb.AppendLine( new string( '-', larguraLinhas ) );
                                // Each sub-type ends with its own count and total under the
                                // sub-type name.
                                montarLinhaTotalCategoria( ref sb, larguraLinhas, grupoPrazo.NotasPrazo.Count, Math.Round( grupoPrazo.NotasPrazo.Sum( np => np.Valor ), 2 ), descricaoPrazoTratada );
                                sb.AppendLine( new string( '-', larguraLinhas ) );
                            }
                        }
                    }
                    else
                    {
                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        textoEsquerda = tituloGrupo;
                        textoDireita = "VALOR R$";

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                        sb.AppendLine( new string( '-', larguraLinhas ) );

                        foreach ( Requisicao notaPrazo in notasPrazo )
                        {
                            // Each note is described by montarLinhaDadosPgto from its payment and
                            // customer.
                            textoEsquerda = montarLinhaDadosPgto( notaPrazo.DetalhePagamentoNotaPrazo.Pagamento, notaPrazo.Cliente, larguraLinhas );
                            textoDireita = notaPrazo.Valor.ToString( "0.00" ).PadLeft( 11 );

                            sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                        }
                    }

                    // The overall total for credit notes prints after the per-category lists as
                    // well.
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, notasPrazo.Count, Math.Round( notasPrazo.Sum( np => np.Valor ), 2 ), tituloGrupo );
                }

                if ( !Util.IsNullOrEmpty( cartasFrete ) )
                {
                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }

                    string tituloGrupo = "CARTAS FRETE";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "VALOR R$";

                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    foreach ( CartaFrete cartaFrete in cartasFrete )
                    {
                        textoEsquerda = montarLinhaDadosPgto( cartaFrete.DetalhePagamentoCartaFrete.Pagamento, cartaFrete.Cliente, larguraLinhas );
                        textoDireita = cartaFrete.Valor.ToString( "0.00" ).PadLeft( 11 );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    }

                    montarLinhaTotalCategoria( ref sb, larguraLinhas, cartasFrete.Count, Math.Round( cartasFrete.Sum( np => np.Valor ), 2 ), tituloGrupo );
                }

                if ( !Util.IsNullOrEmpty( notasCrediarios ) )
                {

                    if ( !iniciouBlocoMovimentacaoCaixa )
                    {
                        incluirCabecalhoBlocoMovCaixa( ref sb, larguraLinhas );
                        iniciouBlocoMovimentacaoCaixa = true;
                    }


                    string tituloGrupo = "CREDIARIOS";
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    textoEsquerda = tituloGrupo;
                    textoDireita = "PARCELAS" + "VALOR R$".PadLeft( 12 );
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    foreach ( Requisicao crediario in notasCrediarios )
                    {
                        textoEsquerda = montarLinhaDadosPgto( crediario.DetalhePagamentoNotaPrazo.Pagamento, crediario.Cliente, larguraLinhas );
                        // The installment count prints as two digits, followed by the value padded
                        // to 12.
                        textoDireita = crediario.Parcelas.Count().ToString( "00" ) + crediario.Valor.ToString( "0.00" ).PadLeft( 12 );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    }
                    montarLinhaTotalCategoria( ref sb, larguraLinhas, notasCrediarios.Count, Math.Round( notasCrediarios.Sum( c => c.Valor ), 2 ), tituloGrupo );
                }
            }

            // Bill payments print only with this profile and only when receipts exist.
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.IMPRIMIR_DETALHE_RECEBIMENTO_CONTA_RELATORIO_FECH_CAIXA ) == "s" && !Util.IsNullOrEmpty( receitas ) )
            {
                List<PagamentoConta> pagamentosConta = RecuperarPagamentosContaVinculadosReceitas( receitas );
                if ( !Util.IsNullOrEmpty( pagamentosConta ) )
                {
                    textoEsquerda = "TIPO DOCUMENTO";
                    textoDireita = "QTD    VALOR R$";

                    sb.AppendLine();
                    sb.AppendLine( new string( '=', larguraLinhas ) );
                    sb.AppendLine( Util.CentralizarTexto( " RECEBIMENTO DE CONTAS ", larguraLinhas ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    double valorTotalRecebimentos = 0;

                    // Only received and paid entries count, grouped by document type. The query is
                    // deferred, so the Count() at the end runs it again, and it counts document
                    // types, not payments.
                    IEnumerable<IGrouping<TipoDocumentoPagamentoConta, PagamentoConta>> documentosPagamento = pagamentosConta
                        .Where( p => p.TipoOperacao == TipoOperacaoCorrespondenteBancario.RECEBIMENTO && p.Situacao == SituacaoPagamentoConta.PAGO ).GroupBy( r => r.TipoDocumento );
                    foreach ( IGrouping<TipoDocumentoPagamentoConta, PagamentoConta> documentoPagamento in documentosPagamento )
                    {
                        // The enum's description text, upper-cased, names each group.
                        textoEsquerda = Util.SubstringEx( Util.GetDescription( documentoPagamento.Key ).ToUpper(), larguraLinhas - 28 );
                        textoDireita = String.Format( "{0}{1}", documentoPagamento.Count(), Math.Round( documentoPagamento.Sum( p => p.ValorPago ), 2 ).ToString( "0.00" ).PadLeft( 12 ) );

                        sb.AppendLine( string.Format( "{0}{1}{2}", textoEsquerda, new string( ' ', larguraLinhas - textoEsquerda.Length - textoDireita.Length ), textoDireita ) );

                        // The running total is rounded at each step, while each line's value is
                        // rounded once.
                        valorTotalRecebimentos = Math.Round ( valorTotalRecebimentos + documentoPagamento.Sum( p => p.ValorPago ), 2);
                    }

                    montarLinhaTotalCategoria( ref sb, larguraLinhas, documentosPagamento.Count(), valorTotalRecebimentos, "GERAL RECEB CONTAS" );
                }
            }

            //*************************************************************************************************** 
            // BLOCO 12 - Relação de Cheques Troco Pendentes   
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 12 - Relação de Cheques Troco Pendentes" );
            // Never printed in an attendant closing; the list itself comes from block 3.
            if ( !fechamentoCaixaPorAtendente && LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_CHEQUES_TROCO_RELATORIO_FECH_CAIXA ) == "s" )
            {
                if ( !Util.IsNullOrEmpty( todosTodosChequesProprios ) )
                {
                    sb.AppendLine();
                    sb.AppendLine( new string( '=', larguraLinhas ) );
                    sb.AppendLine( Util.CentralizarTexto( " RELACAO DE CHEQUES TROCO PENDENTES ", larguraLinhas ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    // With more than one cheque, two are printed per line. The header for that
                    // changes with the width.
                    if ( todosTodosChequesProprios.Count > 1 )
                    {
                        if ( larguraLinhas >= 48 )
                            sb.AppendLine( "N.CHEQUE   VALOR (R$)  N.CHEQUE   VALOR (R$)" );
                        else
                            sb.AppendLine( "N.CHEQUE  VALOR(R$)  N.CHEQUE  VALOR(R$)" );
                    }
                    else
                    {
                        sb.AppendLine( "N.CHEQUE   VALOR (R$)" );
                    }

                    int contaCheques = 0;
                    string linhaChequesAuxiliar = string.Empty;
                    // The list stops after 100 cheques with a note giving the full count. The
                    // "mais recentes" wording assumes the order in which the list was returned.
                    int limiteImpressaoRelacaoChequesPendentes = 100;

                    foreach ( DocumentoQuitacaoPostoFacil cheque in todosTodosChequesProprios )
                    {
                        contaCheques += 1;

                        string linhaCheque;
                        // The wide form is 8 digits, 2 spaces and 11 of value, 21 characters; two
                        // per line with a 2-space joiner make 44, the width of the wide header.
                        // The narrow form is 19, giving 40.
                        if ( larguraLinhas >= 48 || todosTodosChequesProprios.Count == 1 )
                            linhaCheque = Util.ToInt64( cheque.NumeroDocumento ).ToString( "00000000" ) + "  " + cheque.ValorTotal.ToString( "0.00" ).PadLeft( 11 );
                        else
                            linhaCheque = Util.ToInt64( cheque.NumeroDocumento ).ToString( "00000000" ) + " " + cheque.ValorTotal.ToString( "0.00" ).PadLeft( 10 );

                        // imprimindo os cheques de dois em dois por linha
                        if ( contaCheques % 2 == 0 )
                        {
                            // Even counts complete a pair and print it; odd counts hold the cheque
                            // until the next one.
                            linhaChequesAuxiliar = linhaChequesAuxiliar + "  " + linhaCheque;
                            sb.AppendLine( linhaChequesAuxiliar );
                            linhaChequesAuxiliar = string.Empty;
                        }
                        else
                        {
                            linhaChequesAuxiliar = linhaCheque;
                        }

                        // The limit is 100, an even count, so the last pair is already printed
                        // before the note and nothing is left over.
                        if ( contaCheques >= limiteImpressaoRelacaoChequesPendentes )
                        {
                            sb.AppendLine( "" );
                            if ( larguraLinhas >= 48 )
                            {
                                sb.AppendLine( "Existem " + qtdeRegistrosCheques.ToString() + " cheques pendentes, estao sendo" );
                                sb.AppendLine( "apresentados aqui apenas os " + limiteImpressaoRelacaoChequesPendentes.ToString() + " mais recentes." );
                            }
                            else
                            {
                                sb.AppendLine( "Existem " + qtdeRegistrosCheques.ToString() + " cheques pendentes," );
                                sb.AppendLine( "estao sendo apresentados aqui" );
                                sb.AppendLine( "apenas os " + limiteImpressaoRelacaoChequesPendentes.ToString() + " mais recentes." );
                            }
                            break;
                        }
                    }

                    // An odd final cheque prints alone on the last line.
                    if ( !Util.IsNullOrTrimEmpty( linhaChequesAuxiliar ) )
                        sb.AppendLine( linhaChequesAuxiliar );
                }
            }

            //*************************************************************************************************** 
            // BLOCO 13 - Leitura dos Totalizadores das Bombas/Bicos           
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 13 - Leitura dos Totalizadores das Bombas/Bicos" );
            // Pump totals print only on the terminal that closes the pump totals, and never for an
            // attendant closing.
            if ( !fechamentoCaixaPorAtendente && LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_TOTALIZADORES_ENCERRANTE_RELATORIO_FECH_CAIXA ) == "s" &&
                PDV.VerificarPDVResponsavelFechamentoEncerrantes() )
            {
                sb.AppendLine();
                sb.AppendLine( new string( '=', larguraLinhas ) );
                sb.AppendLine( Util.CentralizarTexto( " LEITURA DOS TOTALIZADORES DAS BOMBAS/BICOS ", larguraLinhas ) );
                sb.AppendLine( new string( '-', larguraLinhas ) );
                // Below 48 columns a shorter header with abbreviated labels is used.
                if ( larguraLinhas < 48 )
                    sb.AppendLine( string.Format( "BIC COMBUST {0}FECHAMENTO   AFER.      QTDE", new string( ' ', larguraLinhas - 40 ) ) );
                else
                    sb.AppendLine( string.Format( "BIC COMBUSTIVEL{0}FECHAMENTO   AFER.     QTDE", new string( ' ', larguraLinhas - 43 ) ) );
                sb.AppendLine( new string( '-', larguraLinhas ) );

                List<Data.Afericao> afericoes;
                if ( consolidarDadosPDVsGeny )
                {
                    afericoes = afericoesPDV;
                }
                else
                {
                    // Without consolidation, calibrations are still read for the whole shift
                    // across all terminals, because the pump totals span every terminal.
                    afericoes = Afericao.RecuperarAfericoesTurnoPDVsConsolidados( caixa.DataMovimento, caixa.Turno );
                }
                obterTotaisAfericaoPorBico( afericoes );

                // Per-fuel counters reset when the fuel changes; the Tot pair runs across all
                // nozzles. The Coleta totals add the calibration column.
                int contaPorQtde = 0;
                double qtdeTotalCombColeta = 0;
                double qtdeTotalCombQtdeCalculada = 0;
                double qtdeTotalTotCombColeta = 0;
                double qtdeTotalTotCombQtdeCalculada = 0;

                bool apresentouImpressaoSeparadorNesteBloco = false;
                int qtdeImpressaoSeparadores = 0;

                // The subtotal logic compares neighbouring nozzles by fuel Id, so it expects
                // nozzles of the same fuel to come back next to each other; otherwise a fuel would
                // print several partial subtotals.
                List<Data.Bico> bicos = Bico.RecuperarTodos( false, false, true );
                for ( int i = 0; i <= bicos.Count - 1; i++ )
                {
                    Data.Bico bico = bicos[ i ];
                    apresentouImpressaoSeparadorNesteBloco = false;

                    double fechamentoBico = 0;
                    double quantidadeCalculada = 0;
                    double afericao = 0;
                    if ( !Util.IsNullOrEmpty( encerrantesTurno ) )
                    {
                        // A nozzle with no pump-total entry prints zeros and still counts toward
                        // the subtotals.
                        foreach ( EncerranteTurno encerranteTurno in encerrantesTurno )
                        {
                            // Only the first pump-total entry for the nozzle is used.
                            if ( encerranteTurno.Bico.Id == bico.Id )
                            {
                                fechamentoBico = encerranteTurno.EncerranteFinal;
                                quantidadeCalculada = encerranteTurno.QuantidadeCalculada;
                                afericao = encerranteTurno.Afericao;
                                break;
                            }
                        }
                    }

                    // limpa o totalizador se o combustível de uma determinada posição da matriz for diferente do anterior
                    if ( i > 0 && ( bicos[ i - 1 ].Tanque.Combustivel.Id != bico.Tanque.Combustivel.Id ) )
                    {
                        contaPorQtde = 0;
                        qtdeTotalCombColeta = 0;
                        qtdeTotalCombQtdeCalculada = 0;
                    }

                    contaPorQtde += 1;
                    qtdeTotalCombColeta = Math.Round( qtdeTotalCombColeta + afericao, 3 );
                    qtdeTotalCombQtdeCalculada = Math.Round( qtdeTotalCombQtdeCalculada + quantidadeCalculada, 3 );
                    qtdeTotalTotCombColeta = Math.Round( qtdeTotalTotCombColeta + afericao, 3 );
                    qtdeTotalTotCombQtdeCalculada = Math.Round( qtdeTotalTotCombQtdeCalculada + quantidadeCalculada, 3 );

                    // "B", two digits, fuel larguraLinhas - 34, closing reading 11, calibration 7,
                    // volume 9 and four spaces make exactly larguraLinhas.
                    sb.AppendLine( String.Format( "B{0:00} {1} {2} {3} {4}", bico.Id, Util.SubstringEx( bico.Tanque.Combustivel.Descricao,
                        larguraLinhas - 34 ).PadRight( larguraLinhas - 34 ), fechamentoBico.ToString( "0.000" ).PadLeft( 11 ),
                        afericao.ToString( "0.000" ).PadLeft( 7 ), quantidadeCalculada.ToString( "0.000" ).PadLeft( 9 ) ) );

                    if ( contaPorQtde > 1 )
                    {
                        if ( i == bicos.Count - 1 || bico.Tanque.Combustivel.Id != bicos[ i + 1 ].Tanque.Combustivel.Id )
                        {
                            sb.AppendLine( String.Format( "SUB-TOTAL  " + qtdeTotalCombColeta.ToString( "0.000" ).PadLeft( 8 ) + " "
                                + qtdeTotalCombQtdeCalculada.ToString( "0.000" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                            apresentouImpressaoSeparadorNesteBloco = true;
                            qtdeImpressaoSeparadores += 1;
                        }
                    }
                }

                // Same grand-total rule as block 9.
                if ( bicos.Count > 1 )
                {
                    if ( !apresentouImpressaoSeparadorNesteBloco || qtdeImpressaoSeparadores > 1 )
                    {
                        sb.AppendLine( String.Format( "TOTAL GERAL  " + qtdeTotalTotCombColeta.ToString( "0.000" ).PadLeft( 8 ) + " "
                            + qtdeTotalTotCombQtdeCalculada.ToString( "0.000" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                    }
                }
            }

            //*************************************************************************************************** 
            // BLOCO 14 - Aferições Registradas Neste PDV          
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 14 - Aferições Registradas Neste PDV" );
            if ( !fechamentoCaixaPorAtendente && LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_AFERICOES_REALIZADAS_RELATORIO_FECH_CAIXA ) == "s" )
            {
                // Only calibrations made on this register, with their items, whatever the
                // consolidation setting.
                List<Data.Afericao> afericoesProprias = Afericao.RecuperarAfericoesPorCaixaComItens( caixa );
                if ( !Util.IsNullOrEmpty( afericoesProprias ) )
                {
                    sb.AppendLine();
                    sb.AppendLine( new string( '=', larguraLinhas ) );
                    sb.AppendLine( Util.CentralizarTexto( " AFERICOES REGISTRADAS NESTE PDV ", larguraLinhas ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    sb.AppendLine( string.Format( "BIC COMBUSTIVEL{0}HORA         QTD", new string( ' ', larguraLinhas - 33 ) ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    foreach ( Data.Afericao afericao in afericoesProprias )
                    {
                        // One time per calibration, repeated on each of its item lines.
                        DateTime dataHoraAfericao = afericao.DataHoraCPU;

                        foreach ( ItemAfericao itemAfericao in afericao.ItensAfericao )
                        {
                            sb.AppendLine( String.Format( "B{0:00} {1} {2} {3}", itemAfericao.Bico.Id, Util.SubstringEx( itemAfericao.Combustivel.Descricao,
                                larguraLinhas - 23 ).PadRight( larguraLinhas - 23 ), dataHoraAfericao.ToString( "HH:mm" ),
                                Util.SubstringEx( itemAfericao.Quantidade.ToString( "0.000" ), larguraLinhas - 36 ).PadLeft( larguraLinhas - 36 ) ) );
                        }
                    }
                }
            }

            //*************************************************************************************************** 
            // Bloco 14.5 - Consumo Próprio de produtos/combustíveis       
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 14.5 - Consumo Próprio de produtos/combustíveis" );
            if ( LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_BLOCO_CONSUMO_PROPRIO_RELATORIO_FECH_CAIXA ) == "s" &&
                ( !Util.IsNullOrEmpty( resumosVendasPerdasProdutos ) || !Util.IsNullOrEmpty( resumosVendasPerdasCombustiveis ) ) )
            {
                sb.AppendLine();
                sb.AppendLine( new string( '=', larguraLinhas ) );
                sb.AppendLine( Util.CentralizarTexto( "CONSUMO PRÓPRIO DE PRODUTOS/COMBUSTÍVEIS", larguraLinhas ) );

                // Product consumption total, also used in the combined total at the end.
                double valorTotalConsumoProprio = 0;

                if ( !Util.IsNullOrEmpty( resumosVendasPerdasProdutos ) )
                {
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    sb.AppendLine( Util.CentralizarTexto( "PRODUTOS", larguraLinhas ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    sb.AppendLine( String.Format( "CODIGO DESCRICAO {0} QTDE  VALOR R$", new string( ' ', larguraLinhas - 32 ) ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    double qtdeTotalConsumoProprio = 0;
                    // Entries are sorted by key.
                    foreach ( KeyValuePair<int, ResumoVendas> r in resumosVendasPerdasProdutos.OrderBy( x => x.Key ) )
                    {
                        ResumoVendas rv = r.Value;
                        // Every field is cut and padded to a fixed width, so long values cannot
                        // push the columns.
                        sb.AppendLine( String.Format( "{0} {1} {2} {3}", Util.SubstringEx( rv.IdEntidadeItemVenda.ToString(), 6 ).PadLeft( 6 ),
                            Util.SubstringEx( rv.DescricaoEntidadeItemVenda, larguraLinhas - 25 ).PadRight( larguraLinhas - 25 ),
                            Util.SubstringEx( rv.TotalQuantidadeVendida.ToString( "0.00" ), 7 ).PadLeft( 7 ),
                            Util.SubstringEx( rv.TotalValorVendido.ToString( "0.00" ), 9 ).PadLeft( 9 ) ) );

                        qtdeTotalConsumoProprio = Math.Round( qtdeTotalConsumoProprio + rv.TotalQuantidadeVendida, 3 );
                        // Money here is rounded to 3 places, while the rest of the report uses 2.
                        valorTotalConsumoProprio = Math.Round( valorTotalConsumoProprio + rv.TotalValorVendido, 3 );
                    }

                    // The products total prints only with two or more entries.
                    if ( resumosVendasPerdasProdutos.Count > 1 )
                    {
                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        sb.AppendLine( String.Format( "TOTAL CONSUMO PRODUTOS " + qtdeTotalConsumoProprio.ToString( "0.00" ).PadLeft( 8 ) + " " +
                            valorTotalConsumoProprio.ToString( "0.00" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                    }
                }

                double valorTotalConsumoCombustiveis = 0;

                if ( !Util.IsNullOrEmpty( resumosVendasPerdasCombustiveis ) )
                {
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    sb.AppendLine( Util.CentralizarTexto( "COMBUSTÍVEIS", larguraLinhas ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    sb.AppendLine( String.Format( "BIC COMBUSTIVEL {0} QTDE  VALOR R$", new string( ' ', larguraLinhas - 31 ) ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    double qtdeTotalConsumoProprio = 0;
                    foreach ( KeyValuePair<int, ResumoVendaCombustiveisPorCombustivelBicoPreco> r in resumosVendasPerdasCombustiveis.OrderBy( x => x.Key ) )
                    {
                        ResumoVendaCombustiveisPorCombustivelBicoPreco rv = r.Value;

                        sb.AppendLine( String.Format( "B{0:00} {1} {2} {3}", rv.IdBico, Util.SubstringEx( rv.DescricaoCombustivel, larguraLinhas - 23 ).PadRight( larguraLinhas - 23 ),
                            rv.TotalQuantidadeVendida.ToString( "0.000" ).PadLeft( 8 ), rv.TotalValorVendido.ToString( "0.00" ).PadLeft( 9 ) ) );

                        qtdeTotalConsumoProprio = Math.Round( qtdeTotalConsumoProprio + rv.TotalQuantidadeVendida, 3 );
                        // Rounded to 3 decimals like the products value above.
                        valorTotalConsumoCombustiveis = Math.Round( valorTotalConsumoCombustiveis + rv.TotalValorVendido, 3 );

                    }

                    if ( resumosVendasPerdasCombustiveis.Count > 1 )
                    {
                        sb.AppendLine( new string( '-', larguraLinhas ) );
                        sb.AppendLine( String.Format( "TOTAL CONSUMO COMBUSTÍVEIS " + qtdeTotalConsumoProprio.ToString( "0.000" ).PadLeft( 8 ) + " " +
                            valorTotalConsumoCombustiveis.ToString( "0.00" ).PadLeft( 9 ) ).PadLeft( larguraLinhas ) );
                    }
                }

                // The combined total prints only when both products and fuels have own-consumption
                // entries.
                if ( resumosVendasPerdasCombustiveis.Count > 0 && resumosVendasPerdasProdutos.Count > 0 )
                {
                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    // For example, 12.50 of products and 30.00 of fuel print 42.50.
                    sb.AppendLine( String.Format( "TOTAL GERAL CONSUMO PRÓPRIO   " + ( valorTotalConsumoProprio + valorTotalConsumoCombustiveis ).ToString( "0.00" ).PadLeft( 10 ) ).PadLeft( larguraLinhas ) );
                }
            }

            //*************************************************************************************************** 
            // BLOCO 15 - Saldo Remanescente           
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 15 - Saldo Remanescente" );
            // The remaining balance compares sales by pump total with sales by fiscal document. It
            // appears only on the terminal that closes the pump totals, and only when pump totals
            // were supplied.
            if ( !fechamentoCaixaPorAtendente && LeituraPerfis.LerValorPerfilGenerico( PerfisLogicos.APRESENTAR_SALDO_REMANESCENTE_RELATORIO_FECH_CAIXA ) == "s" &&
                PDV.VerificarPDVResponsavelFechamentoEncerrantes() )
            {
                // recuperar dados de encerrante comerciais
                if ( !Util.IsNullOrEmpty( encerrantesTurno ) )
                {
                    // Filled by ObterSaldosRemanescentesCalculados from the pump totals passed in.
                    List<ItemSaldoCupomRemanescente> saldosCupomRemanescente;
                    Abastecimento.ObterSaldosRemanescentesCalculados( encerrantesTurno, out saldosCupomRemanescente );

                    sb.AppendLine();
                    sb.AppendLine( new string( '=', larguraLinhas ) );

                    if ( larguraLinhas < 48 )
                        sb.AppendLine( Util.CentralizarTexto( "SALDO REMANESCENTE (VENDA ENCERR. x ECF)", larguraLinhas ) );
                    else
                        sb.AppendLine( Util.CentralizarTexto( "SALDO REMANESCENTE (VENDA ENCERR. x VENDA ECF)", larguraLinhas ) );

                    sb.AppendLine( new string( '-', larguraLinhas ) );
                    if ( larguraLinhas < 48 )
                        sb.AppendLine( string.Format( "BIC COMBUST {0}PRECO  ENCER+    ECF-  SALDO=", new string( ' ', larguraLinhas - 41 ) ) );
                    else
                        sb.AppendLine( string.Format( "BIC COMBUSTIVEL{0}PRECO  ENCER+    ECF-  SALDO=", new string( ' ', larguraLinhas - 44 ) ) );
                    sb.AppendLine( new string( '-', larguraLinhas ) );

                    // The order is fuel, then price, then nozzle, so that the fuel-and-price
                    // subtotal check below sees equal keys next to each other.
                    saldosCupomRemanescente = saldosCupomRemanescente.OrderBy( s => s.ItemVendaResumido.ItemVenda.Combustivel.Id )
                        .ThenBy( s => s.ItemVendaResumido.PrecoUnitario ).ThenBy( s => s.NumeroBico ).ToList();

                    // Columns 1, 2 and 3 are the pump-total volume, the fiscal-document volume and
                    // the balance; subtotals reset after each fuel-and-price group, and totals
                    // never do.
                    double subtotal1 = 0;
                    double subtotal2 = 0;
                    double subtotal3 = 0;
                    double total1 = 0;
                    double total2 = 0;
                    double total3 = 0;

                    for ( int i = 0; i <= saldosCupomRemanescente.Count - 1; i++ )
                    {
                        ItemSaldoCupomRemanescente isc = saldosCupomRemanescente[ i ];

                        sb.AppendLine( String.Format( "B{0:00} {1}{2}{3}{4}{5}", isc.NumeroBico, Util.SubstringEx( isc.ItemVendaResumido.ItemVenda.Combustivel.Descricao,
                            larguraLinhas - 34 ).PadRight( larguraLinhas - 34 ), isc.ItemVendaResumido.PrecoUnitario.ToString( "0.000" ).PadLeft( 6 ),
                            isc.QtdVendasEncerrante.ToString( "0.00" ).PadLeft( 8 ), isc.QtdVendasECF.ToString( "0.00" ).PadLeft( 8 ),
                            isc.QtdSaldo.ToString( "0.00" ).PadLeft( 8 ) ) );

                        subtotal1 = Math.Round( subtotal1 + isc.QtdVendasEncerrante, 2 );
                        subtotal2 = Math.Round( subtotal2 + isc.QtdVendasECF, 2 );
                        subtotal3 = Math.Round( subtotal3 + isc.QtdSaldo, 2 );
                        total1 = Math.Round( total1 + isc.QtdVendasEncerrante, 2 );
                        total2 = Math.Round( total2 + isc.QtdVendasECF, 2 );
                        total3 = Math.Round( total3 + isc.QtdSaldo, 2 );

                        bool deveApresentarSubTotal = false;

                        // condição de subtotal quando acaba último registro da lista de saldo remanescente
                        if ( i == saldosCupomRemanescente.Count - 1 )
                        {
                            // The last row always closes its group.
                            deveApresentarSubTotal = true;
                        }
                        // condição de subtotal quando o próximo item é produto diferente do atual
                        else
                        {
                            ItemSaldoCupomRemanescente iscProximo = saldosCupomRemanescente[ i + 1 ];

                            // The key uses the price formatted to 3 decimals, so prices that
                            // differ only beyond the third decimal are treated as one group.
                            string chaveAtual = string.Format( "{0}|{1:0.000}", isc.ItemVendaResumido.ItemVenda.Combustivel.Id, isc.ItemVendaResumido.PrecoUnitario );
                            string chaveProximo = string.Format( "{0}|{1:0.000}", iscProximo.ItemVendaResumido.ItemVenda.Combustivel.Id, iscProximo.ItemVendaResumido.PrecoUnitario );

                            if ( chaveAtual != chaveProximo )
                            {
                                deveApresentarSubTotal = true;
                            }
                        }

                        if ( deveApresentarSubTotal )
                        {
                            sb.AppendLine( String.Format( "SUB-TOTAL{0}{1}{2}", subtotal1.ToString( "0.00" ).PadLeft( 8 ),
                                subtotal2.ToString( "0.00" ).PadLeft( 8 ), subtotal3.ToString( "0.00" ).PadLeft( 8 ) ).PadLeft( larguraLinhas ) );

                            subtotal1 = 0;
                            subtotal2 = 0;
                            subtotal3 = 0;
                        }
                    }
                    // The grand total prints even for a single row.
                    sb.AppendLine( String.Format( "TOTAL GERAL{0}{1}{2}", total1.ToString( "0.00" ).PadLeft( 8 ),
                        total2.ToString( "0.00" ).PadLeft( 8 ), total3.ToString( "0.00" ).PadLeft( 8 ) ).PadLeft( larguraLinhas ) );
                }
            }

            //*************************************************************************************************** 
            // BLOCO 16 - Indicador de Fechamento Parcial ou Total
            //*************************************************************************************************** 
            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Iniciando Bloco 16 - Indicador de Fechamento Parcial ou Total" );
            // The "not closed" banner is repeated at the end so a partial printout cannot be
            // mistaken for a final closing.
            if ( fechamentoParcial )
            {
                sb.AppendLine();
                sb.AppendLine( Util.CentralizarTexto( ">>>  CAIXA NAO FECHADO  <<<", larguraLinhas ) );
            }

            Util.GerarLog( TiposLog.EXECUCAO, "Relatório de Caixa - Terminou geração do relatório" );
            // The whole report is returned as one string.
            return sb.ToString();
        }
    }
}
