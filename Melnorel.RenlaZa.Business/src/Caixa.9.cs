/*
 * Totals a till shift's payments into per-class change sums and into cheque, credit-note, freight
 * and store-credit totals, with card sums and counts kept per card id and split by POS or TEF and
 * by credit, debit or other. Lookups use NHibernate criteria or LINQ on the shared Sistema.Sessao
 * and return closed sales, losses, advances, freight vouchers and till transaction types. Most
 * come in two scopes: one till, or every till of a movement date and shift whose PDV belongs to
 * the coverage in Sistema.NumeroCobertura, narrowed to one employee when an id above zero is
 * passed. SalvarQuitacaoCaixa queues ordered save commands and hands them to
 * DAO.ExecutarComandosTransacionados in a single call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Linq = System.Linq;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Data.Comparer;
using Interop.GrFingerXLib;
using log4net;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.Gaveta;
using NHIc = NHibernate.Criterion;
using Melnorel.RenlaZa.TEFDedicado.TEF;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe com regras de negócios para a entidade <see cref="Data.Caixa"/>.
    /// </summary>
    public partial class Caixa
    {
        #region Métodos

        /// <summary>
        /// The caller owns every dictionary and list passed in, and they are only appended to or
        /// updated, never replaced or cleared. Running this twice over the same payments doubles
        /// every total. The change dictionary must already hold the DINHEIRO, CARTOES, CHEQUES and
        /// CHEQUES_PRE keys, because it is read by indexer and a missing key throws. Payment
        /// classes with no branch below are skipped without being counted.
        /// </summary>
        private static void obterDetalhesPagamentos(Dictionary<ClassesFormaPagamentoOrigemTroco, double> totaisTrocoParaCadaClassePgto,
            ref double valorTotalPgtoChequeAVista, ref double valorTotalPgtoChequePre, ref double valorTotalPgtoNotaPrazo,
            ref double valorTotalPagtoCartaFrete, Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFDebito,
            Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFCredito, Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFOutros,
            Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSDebito, Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSCredito,
            Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSOutros, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFDebito,
            ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFCredito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFOutros,
            ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSDebito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSCredito,
            ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSOutros,
            List<Data.Cheque> chequesAVista, List<Data.Cheque> chequesPre, List<Data.DetalhePagamentoCartao> pgtosCartao,
            List<Data.Requisicao> notasPrazo, List<Data.CartaFrete> cartasFrete, List<Data.Pagamento> pagamentos,
            Melnorel.RenlaZa.Data.Caixa caixa, ref double valorTotalPgtoCrediario, List<Data.Requisicao> crediarios)
        {
            // Every sum is rounded to two decimals after each addition, so drift cannot build up.
            // For example, a change of 0.10 followed by a change of 0.20 is stored as 0.30 rather
            // than 0.30000000000000004.
            foreach (Data.Pagamento pgto in pagamentos)
            {
                // Cash payments add only their change to the DINHEIRO bucket. Their received value
                // is not totalled here.
                if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro)
                {
                    totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.DINHEIRO] = Math.Round(totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.DINHEIRO] + pgto.ValorTroco, 2);
                }
                else
                {
                    // A payment is treated as a card payment whenever it has a saved card detail.
                    // This test runs before the form's class is checked, so the cheque,
                    // credit-note, freight and store-credit branches are reached only by payments
                    // without such a detail.
                    if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Id > 0)
                    {
                        // An undone TEF transaction is skipped completely: its change, card list
                        // entry, totals and count are all left out.
                        if (pgto.DetalhePgtoCartao.TransacaoTEFDesfeita)
                            continue;//TEF cancelado, ignora
                        // The card-details list receives only payments with a saved card. The
                        // change on the next line is added even when no card is linked.
                        if (pgto.DetalhePgtoCartao.Cartao != null && pgto.DetalhePgtoCartao.Cartao.Id > 0)
                            pgtosCartao.Add(pgto.DetalhePgtoCartao);
                        totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.CARTOES] = Math.Round(
                            totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.CARTOES] + pgto.ValorTroco, 2);

                        // Card sums use pgto.Valor and are keyed by IdCartao. Each payment adds 1
                        // to the matching count dictionary, so sums and counts stay in step for
                        // each key.
                        if (pgto.DetalhePgtoCartao.Cartao != null && pgto.DetalhePgtoCartao.Cartao.Id > 0)
                        {
                            // Any TipoTEF other than POS falls into the TEF dictionaries below.
                            if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.POS)
                            {
                                // A payment type that is neither credit nor debit is totalled in
                                // the matching "Outros" dictionaries, so it is never dropped.
                                if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                                {
                                    //Totalizadores crédito POS
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSCredito,
                                        pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSCredito,
                                       pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                                else if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                                {
                                    //Totalizadores débito POS
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSDebito,
                                        pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSDebito,
                                       pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                                else
                                {
                                    //Totalizadores tipos não identificados
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSOutros,
                                         pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSOutros,
                                        pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                            }
                            else
                            {
                                if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                                {
                                    //Totalizadores crédito TEF
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoTEFCredito,
                                        pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoTEFCredito,
                                        pgto.DetalhePgtoCartao.IdCartao, 1);

                                }
                                else if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                                {
                                    //Totalizadores débito TEF
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoTEFDebito,
                                        pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoTEFDebito,
                                        pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                                else
                                {
                                    //Totalizadores tipos não identificados
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoTEFOutros,
                                        pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoTEFOutros,
                                        pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                            }
                        }
                    }
                    else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque
                        && pgto.DetalhePgtoCheques != null)
                    {
                        // A payment with a null or empty cheque list stays in the à vista totals
                        // because this flag starts true.
                        bool cheqAVista = true;
                        if (!Util.IsNullOrEmpty(pgto.DetalhePgtoCheques.Cheques))
                        {
                            foreach (Data.Cheque cheq in pgto.DetalhePgtoCheques.Cheques)
                            {
                                // A cheque dated after the till's movement date is post-dated. A
                                // cheque dated on the movement date or earlier is à vista.
                                if (cheq.DataDeposito > caixa.DataMovimento)
                                {
                                    cheqAVista = false;
                                    // The cheques of one payment are listed one by one, but a
                                    // single post-dated cheque moves the whole payment's value and
                                    // change to the post-dated totals. For example, with cheques
                                    // of 50 and 30 where only the 30 is post-dated, the 50 is
                                    // listed as à vista while all 80 is added to the post-dated
                                    // total.
                                    chequesPre.Add(cheq);
                                }
                                else
                                {
                                    chequesAVista.Add(cheq);
                                }
                            }
                        }
                        if (cheqAVista)
                        {
                            totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.CHEQUES] = Math.Round(
                                totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.CHEQUES] + pgto.ValorTroco, 2);
                            valorTotalPgtoChequeAVista = Math.Round(valorTotalPgtoChequeAVista + pgto.Valor, 2);
                        }
                        else
                        {
                            totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.CHEQUES_PRE] = Math.Round(
                                totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.CHEQUES_PRE] + pgto.ValorTroco, 2);
                            valorTotalPgtoChequePre = Math.Round(valorTotalPgtoChequePre + pgto.Valor, 2);
                        }
                    }
                    else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Prazo)
                    {
                        // The credit note's requisition is listed only if it is saved, but its
                        // value is totalled either way.
                        if (pgto.DetalhePgtoNotaPrazo != null && pgto.DetalhePgtoNotaPrazo.Requisicao != null
                            && pgto.DetalhePgtoNotaPrazo.Requisicao.Id > 0)
                            notasPrazo.Add(pgto.DetalhePgtoNotaPrazo.Requisicao);
                        valorTotalPgtoNotaPrazo = Math.Round(valorTotalPgtoNotaPrazo + pgto.Valor, 2);
                    }
                    else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.CartaDeFrete)
                    {
                        // Every freight voucher of the payment is listed, while only the payment's
                        // single value goes into the freight total.
                        if (pgto.DetalhePgtoCartasFrete != null && pgto.DetalhePgtoCartasFrete.CartasFrete != null
                            && pgto.DetalhePgtoCartasFrete.CartasFrete.Count > 0)
                        {
                            foreach (Data.CartaFrete cFrete in pgto.DetalhePgtoCartasFrete.CartasFrete)
                                cartasFrete.Add(cFrete);
                        }
                        valorTotalPagtoCartaFrete = Math.Round(valorTotalPagtoCartaFrete + pgto.Valor, 2);
                    }
                    else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Crediario)
                    {
                        // A store-credit requisition is listed only if it is saved and has
                        // instalments. The value is totalled regardless, so the list and the total
                        // can disagree.
                        if (pgto.DetalhePgtoNotaPrazo != null && pgto.DetalhePgtoNotaPrazo.Requisicao != null
                            && pgto.DetalhePgtoNotaPrazo.Requisicao.Id > 0 && !Util.IsNullOrEmpty(pgto.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
                            crediarios.Add(pgto.DetalhePgtoNotaPrazo.Requisicao);
                        valorTotalPgtoCrediario = Math.Round(valorTotalPgtoCrediario + pgto.Valor, 2);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a card's sum at zero on first sight and then adds the value rounded to two
        /// decimals. For example, an existing 12.50 plus 7.25 for card 3 stores 19.75 under key 3.
        /// </summary>
        private static void alimentarDicionarioTotaisCartao(Dictionary<int, double> totaisPgtoCartao, int idCartao, double valorCartao)
        {
            if (!totaisPgtoCartao.ContainsKey(idCartao))
                totaisPgtoCartao.Add(idCartao, 0);
            totaisPgtoCartao[idCartao] = Math.Round(totaisPgtoCartao[idCartao] + valorCartao, 2);
        }

        /// <summary>
        /// Works the same way for counts, with no rounding: a new card id starts at 0 and goes to
        /// qtd.
        /// </summary>
        private static void alimentarDicionarioQtdsPgtosCartao(Dictionary<int, int> qtdPgtosCartao, int idCartao, int qtd)
        {
            if (!qtdPgtosCartao.ContainsKey(idCartao))
                qtdPgtosCartao.Add(idCartao, 0);
            qtdPgtosCartao[idCartao] = qtdPgtosCartao[idCartao] + qtd;
        }

        /// <summary>
        /// Returns 0 for a null or empty list. Otherwise it returns the sum of the net totals
        /// rounded to two decimals, so 10.005 and 20 give 30.01 under Math.Round's default banker's
        /// rounding at the exact midpoint only.
        /// </summary>
        private static double obterSomaValorVendas(List<Data.Venda> vendas)
        {
            if (Util.IsNullOrEmpty(vendas))
                return 0;
            return Math.Round(vendas.Sum(v => v.ValorTotalLiquido), 2);
        }

        /// <summary>
        /// Passing 0 as the employee id skips the employee filter, so all of the till's advances
        /// are returned.
        /// </summary>
        internal static List<Data.HaverAdiantamento> RecuperarHaveresAdiantamentosCaixa(Data.Caixa caixa)
        {
            return RecuperarHaveresAdiantamentosCaixa(caixa, 0);
        }

        internal static List<Data.HaverAdiantamento> RecuperarHaveresAdiantamentosCaixa(Data.Caixa caixa, int idFuncionario)
        {
            // Matches by the till entity itself and sorts by DataHoraCPU ascending, so the oldest
            // entry comes first.
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.HaverAdiantamento>()
                     .Add(NHIc.Restrictions.Eq("Caixa", caixa));
            if (idFuncionario > 0)
                crit.Add(NHIc.Restrictions.Eq("Funcionario.Id", idFuncionario));
            crit.AddOrder(new NHIc.Order("DataHoraCPU", true));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HaverAdiantamento>(Sistema.Sessao, crit, 4);
        }

        /// <summary>
        /// Matches the exact movement date, shift and PDV number. The date is compared with the
        /// time of day included, so a stored time differing from the argument's excludes the
        /// voucher. Results are sorted by inclusion time, oldest first.
        /// </summary>
        private static List<Data.CartaFrete> RecuperarCartasFreteTurnoPDVsConsolidados(System.DateTime dataMovimento, int turno, int numeroPDV)
        {
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.CartaFrete>()
                     .Add(NHIc.Restrictions.Eq("DataMovimento", dataMovimento))
                     .Add(NHIc.Restrictions.Eq("Turno", turno))
                     .Add(NHIc.Restrictions.Eq("NumeroPDV", numeroPDV));
            crit.AddOrder(new NHIc.Order("DataInclusao", true));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.CartaFrete>(Sistema.Sessao, crit, 4);
        }

        /// <summary>
        /// An employee id of 0 returns the advances of every employee in the shift.
        /// </summary>
        private static List<Data.HaverAdiantamento> RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(System.DateTime dataMovimento, short turno)
        {
            return RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }

        private static List<Data.HaverAdiantamento> RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(System.DateTime dataMovimento, short turno, int idFuncionario)
        {
            // The aliases join the till and its PDV, and they are inner joins. Advances whose till
            // has no PDV therefore drop out. Only tills of the current coverage on the given date
            // and shift are kept.
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.HaverAdiantamento>()
                     .CreateAlias("Caixa", "Caixa")
                        .Add(NHIc.Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                        .Add(NHIc.Restrictions.Eq("Caixa.Turno", turno))
                     .CreateAlias("Caixa.PDV", "PDV")
                        .Add(NHIc.Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));
            if (idFuncionario > 0)
                crit.Add(NHIc.Restrictions.Eq("Funcionario.Id", idFuncionario));
            crit.AddOrder(new NHIc.Order("DataHoraCPU", true));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HaverAdiantamento>(Sistema.Sessao, crit, 4);
        }

        /// <summary>
        /// Returns only closed sales of the given till, oldest start first.
        /// </summary>
        private static List<Data.Venda> RecuperarVendasCaixa(Data.Caixa caixa)
        {
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.Venda>()
                     .Add(NHIc.Restrictions.Eq("Caixa", caixa))
                     .CreateAlias("DocumentoFiscal", "DocumentoFiscal", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            crit.Add(NHIc.Restrictions.Eq("SituacaoNumerica", Convert.ToInt16(Situacoes.Fechada)));
            crit.AddOrder(new NHIc.Order("DataHoraInicioOperacaoCPU", true));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, crit, 5);
        }

        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosCaixa(Data.Caixa caixa)
        {
            return recuperarPerdasConsumosCaixa(caixa, 0);
        }

        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosCaixa(Data.Caixa caixa, int idFuncionario)
        {
            // Losses reach the till only through the sale they were registered on. Because this
            // alias is an inner join, losses without a linked sale are never returned.
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.PerdaConsumoProprio>()
                     .CreateAlias("RegistroVendaRespectivo", "Venda")
                     .Add(NHIc.Restrictions.Eq("Venda.Caixa", caixa));
            if (idFuncionario > 0)
                crit.Add(NHIc.Restrictions.Eq("FuncionarioResponsavel.Id", idFuncionario));
            // The closed-state filter applies to the loss record itself, not to its sale. Sorting
            // uses the linked sale's start time.
            crit.Add(NHIc.Restrictions.Eq("SituacaoNumerica", Convert.ToInt16(Situacoes.Fechada)));
            crit.AddOrder(new NHIc.Order("Venda.DataHoraInicioOperacaoCPU", true));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PerdaConsumoProprio>(Sistema.Sessao, crit, 6);
        }

        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosTurnoPDVsConsolidados(System.DateTime dataMovimento, short turno)
        {
            return recuperarPerdasConsumosTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }

        /// <summary>
        /// Uses the same joins as the single-till version and widens them to every till of the date
        /// and shift within the current coverage. An employee id above zero narrows the result to
        /// losses with that employee as responsible.
        /// </summary>
        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosTurnoPDVsConsolidados(System.DateTime dataMovimento, short turno, int idFuncionario)
        {
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.PerdaConsumoProprio>()
                     .CreateAlias("RegistroVendaRespectivo", "Venda")
                     .CreateAlias("Venda.Caixa", "Caixa")
                        .Add(NHIc.Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                        .Add(NHIc.Restrictions.Eq("Caixa.Turno", turno))
                     .CreateAlias("Caixa.PDV", "PDV")
                        .Add(NHIc.Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));
            if (idFuncionario > 0)
                crit.Add(NHIc.Restrictions.Eq("FuncionarioResponsavel.Id", idFuncionario));
            crit.Add(NHIc.Restrictions.Eq("SituacaoNumerica", Convert.ToInt16(Situacoes.Fechada)));
            crit.AddOrder(new NHIc.Order("Venda.DataHoraInicioOperacaoCPU", true));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PerdaConsumoProprio>(Sistema.Sessao, crit, 6);
        }

        private static List<Data.Venda> RecuperarVendasTurnoPDVsConsolidados(System.DateTime dataMovimento, short turno)
        {
            // Gathers closed sales across all tills of the coverage for one date and shift. The
            // fiscal document is again outer-joined so sales without one stay in the result.
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.Venda>()
                     .CreateAlias("Caixa", "Caixa")
                        .Add(NHIc.Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                        .Add(NHIc.Restrictions.Eq("Caixa.Turno", turno))
                     .CreateAlias("Caixa.PDV", "PDV")
                        .Add(NHIc.Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura))
                     .CreateAlias("DocumentoFiscal", "DocumentoFiscal", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
            crit.Add(NHIc.Restrictions.Eq("SituacaoNumerica", Convert.ToInt16(Situacoes.Fechada)));
            crit.AddOrder(new NHIc.Order("DataHoraInicioOperacaoCPU", true));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, crit, 5);
        }

        private static List<Data.Venda> RecuperarVendasCaixaFuncionario(Data.Caixa caixa, int idFuncionario)
        {
            // A sale qualifies when at least one of its closed items was attended by the given
            // employee. The whole sale is returned, with its full value, and not only that
            // employee's items.
            List<Data.Venda> vendas = DAO.Query<Data.Venda>(Sistema.Sessao)
                .Where(v => v.Itens.Any(i => i.Atendente != null && i.Atendente.Id == idFuncionario
                    && i.SituacaoNumerica == Convert.ToInt16(Situacoes.Fechada))
                    && v.SituacaoNumerica == Convert.ToInt16(Situacoes.Fechada)
                    && v.Caixa == caixa).OrderBy(v => v.DataHoraInicioOperacaoCPU).ToList();

            return vendas;
        }

        private static List<Data.Venda> RecuperarVendasTurnoPDVsConsolidadosFuncionario(System.DateTime dataMovimento, short turno, int idFuncionario)
        {
            // Applies the same item test as the single-till query, with the till filter replaced
            // by date, shift and coverage, and the results ordered by sale start time.
            List<Data.Venda> vendas = DAO.Query<Data.Venda>(Sistema.Sessao)
                .Where(v => v.Itens.Any(i => i.Atendente != null && i.Atendente.Id == idFuncionario
                    && i.SituacaoNumerica == Convert.ToInt16(Situacoes.Fechada))
                    && v.SituacaoNumerica == Convert.ToInt16(Situacoes.Fechada)
                    && v.Caixa.DataMovimento == dataMovimento && v.Caixa.Turno == turno && v.Caixa.PDV.Cobertura.Id == Sistema.NumeroCobertura)
                .OrderBy(v => v.DataHoraInicioOperacaoCPU).ToList();

            return vendas;
        }

        /// <summary>
        /// Recupera uma lista com os vários tipos de operações que podem ser agrupadas em um caixa.
        /// </summary>
        /// <param name="recuperarDesativados">Informa se a lista deverá vir com os tipos que estão desativados</param>
        /// <param name="ordenarPorNatureza">Informa se a lista deverá ser ordenada por natureza financeira. Se falso, 
        /// ordena por identificador</param>
        /// <returns>Lista de objetos alocados.</returns>
        public static List<Data.TipoModalidadeCaixa> RecuperarListaTiposModalidadeCaixa(Boolean recuperarDesativados, Boolean ordenarPorNatureza)
        {
            // With no filters, returns every type ordered by Id.
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.TipoModalidadeCaixa>();
            if (!recuperarDesativados)
                crit.Add(NHIc.Restrictions.Eq("Utilizado", true));
            if (ordenarPorNatureza)
                crit.AddOrder(new NHIc.Order("NaturezaFinanceiraNumerica", false));
            crit.AddOrder(new NHIc.Order("Id", true));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.TipoModalidadeCaixa>(Sistema.Sessao, crit, 2);
        }

        /// <summary>
        /// Recupera um tipo de operação de caixa pelo identificador.
        /// </summary>
        /// <param name="id">Identificador do tipo de modalidade</param>
        /// <param name="recuperarDesativado">Indica se o método deverá recuperar um tipo de modalidade desativado.</param>
        /// <returns>Tipo de modalidade do caixa.</returns>
        public static Data.TipoModalidadeCaixa RecuperarTipoModalidadeCaixaPorId(int id, Boolean recuperarDesativado)
        {
            // When recuperarDesativado is false, a type whose Utilizado flag is false matches no
            // row even if the id exists.
            NHibernate.ICriteria crit = Sistema.Sessao.CreateCriteria<Data.TipoModalidadeCaixa>()
                .Add(NHIc.Restrictions.IdEq(id));
            if (!recuperarDesativado)
                crit.Add(NHIc.Restrictions.Eq("Utilizado", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.TipoModalidadeCaixa>(Sistema.Sessao, crit, 2);
        }

        /// <summary>
        /// Builds one ordered command list and runs it once, so nothing is written until every
        /// object has been prepared.
        /// </summary>
        public static void SalvarQuitacaoCaixa(Data.Quitacao quitacao)
        {
            //Seta dados externos da quitacao
            quitacao.ECF = Melnorel.RenlaZa.ECF.ControleECF.DadosECF;
            // The ECF data and the ECF movement date are set on the settlement before it is
            // queued, so the saved row carries them.
            quitacao.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();

            List<Data.ComandoBD> comandos = new List<Data.ComandoBD>();
            //atualiza contagem de dinheiro
            double valorRecebDinheiro = PDV.ObterValorRecebidoDinheiroLiquido(quitacao.Pagamentos, quitacao.ItensTroco);
            // When the net cash received is not zero, it is added to the till's counted cash. Only
            // when that amount is zero and the settlement is a return does the else branch pass
            // the negated total in Subtrair mode. A return that also moves cash therefore uses
            // only the first branch.
            if (valorRecebDinheiro != 0)
            {
                quitacao.Caixa = AtualizarDinheiroContabilCaixa(quitacao.Caixa, valorRecebDinheiro,
                    TiposAtualizacaoDinheiroContabilCaixa.Somar);
                // The updated till is queued before the settlement.
                comandos.Add(new Data.ComandoBD() { TipoComando = Data.TipoComandoBD.Salvar, Objeto = quitacao.Caixa });
            }
            else if (quitacao.Devolucao)
            {
                quitacao.Caixa = AtualizarDinheiroContabilCaixa(quitacao.Caixa, quitacao.ValorTotal * -1,
                    TiposAtualizacaoDinheiroContabilCaixa.Subtrair);
                comandos.Add(new Data.ComandoBD() { TipoComando = Data.TipoComandoBD.Salvar, Objeto = quitacao.Caixa });
            }

            // The settlement is queued after the till and before everything that points to it: the
            // TEF pending set, payments, change items and cheques.
            comandos.Add(new Data.ComandoBD() { TipoComando = Data.TipoComandoBD.Salvar, Objeto = quitacao });

            //vincula a pendência de transações TEF à quitação
            if (PDV.ConjuntoTransacoesCliSiTef != null && PDV.ConjuntoTransacoesCliSiTef.Pendencia != null)
            {
                // The current CliSiTef pending set is linked to this settlement and saved with it
                // whenever one exists.
                PDV.ConjuntoTransacoesCliSiTef.Pendencia.Quitacao = quitacao;
                comandos.Add(new Data.ComandoBD() { TipoComando = Data.TipoComandoBD.Salvar, Objeto = PDV.ConjuntoTransacoesCliSiTef.Pendencia });
            }

            //Insere pagamentos e troco
            foreach (Data.Pagamento pagto in quitacao.Pagamentos)
                comandos.Add(new Data.ComandoBD() { TipoComando = Data.TipoComandoBD.Salvar, Objeto = pagto });

            // Each change item is queued before its issued cheques, and each cheque is linked to
            // that item before being queued.
            foreach (Data.ItemTrocoOperacao itemTroco in quitacao.ItensTroco)
            {
                comandos.Add(new Data.ComandoBD() { TipoComando = Data.TipoComandoBD.Salvar, Objeto = itemTroco });
                foreach (Data.ChequeEmitido chequeEmit in itemTroco.ChequesEmitidos)
                {
                    // Cheque numbers are stored as six zero-padded digits, so "1234" becomes
                    // "001234".
                    chequeEmit.NumeroCheque = Util.ToInt32(chequeEmit.NumeroCheque).ToString("000000");
                    chequeEmit.ItemTrocoOperacao = itemTroco;
                    comandos.Add(new Data.ComandoBD() { TipoComando = Data.TipoComandoBD.Salvar, Objeto = chequeEmit });
                }
            }

            // All queued commands run through a single call. If any save fails there, none of the
            // earlier objects are left partly written as part of this settlement.
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Salva um movimento de caixa.
        /// </summary>
        /// <param name="movCaixa">Movimento de caixa.</param>
        /// <param name="tratarTransferenciaPDV">Informa se o sistema deverá tratar a validação de transferência para retaguarda no caso de ser
        /// uma inclusão de um movimento de sangria ou reforço.</param>
        public static void SalvarMovimentoCaixa(Data.MovimentoCaixa movCaixa, bool tratarTransferenciaPDV)
        {
            // Forwards to the three-argument overload with null as the last argument.
            SalvarMovimentoCaixa(movCaixa, tratarTransferenciaPDV, null);
        }

        #endregion
    }
}
