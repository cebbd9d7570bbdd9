/*
 * Part of the cash-register class. It sorts a register's payments into per-class change totals,
 * per-card totals and counts, and lists of cheques, card details, term notes, freight letters and
 * credit sales. The caller supplies the lists and dictionaries and reads them back afterwards. It
 * also builds NHibernate criteria or LINQ queries that load finished sales, losses and own
 * consumption, credits and advances, freight letters and register modality types. Each of these
 * queries works either for one register or for every register of the same movement date and shift
 * whose PDV shares the system's coverage number. Finally, it records a settlement by collecting
 * every insert-or-update command into one list and executing that list in a single call.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Walks the payments once and routes each one into exactly one branch. The order of the
        /// tests matters: Dinheiro is checked first, then any payment with a saved card detail (Id
        /// &gt; 0), then cheque, term note, freight letter and crediário. A non-cash payment
        /// carrying a card detail is therefore counted as card whatever its payment class says. The
        /// change dictionary is read by indexer, so the caller must pre-load every
        /// ClassesFormaPagamentoOrigemTroco key used here, or a KeyNotFoundException is thrown.
        /// Every running total is rounded to two decimals after each addition.
        /// </summary>
        private static void obterDetalhesPagamentos(Dictionary<Data.Enum.ClassesFormaPagamentoOrigemTroco, double> totaisTrocoParaCadaClassePgto,
            ref double valorTotalPgtoChequeAVista, ref double valorTotalPgtoChequePre, ref double valorTotalPgtoNotaPrazo, ref double valorTotalPagtoCartaFrete,
            Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFDebito, Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFCredito, Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFOutros,
            Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSDebito, Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSCredito, Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSOutros,
            ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFDebito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFCredito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFOutros,
            ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSDebito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSCredito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSOutros,
            List<Data.Cheque> chequesAVista, List<Data.Cheque> chequesPre, List<Data.DetalhePagamentoCartao> pgtosCartao,
            List<Data.Requisicao> notasPrazo, List<Data.CartaFrete> cartasFrete, List<Data.Pagamento> pagamentos, Data.Caixa caixa,
            ref double valorTotalPgtoCrediario, List<Data.Requisicao> crediarios)
        {
            // Empty payment list leaves every accumulator exactly as the caller passed it.
            foreach (var pgto in pagamentos)
            {
                if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro)
                    totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.Dinheiro] = Math.Round(totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.Dinheiro] + pgto.ValorTroco, 2);
                else if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Id > 0)
                {
                    // Undone TEF transactions are skipped entirely: no change, no totals, no count
                    // and no card detail in the list.
                    if (!pgto.DetalhePgtoCartao.TransacaoTEFDesfeita)
                    {
                        if (pgto.DetalhePgtoCartao.Cartao != null && pgto.DetalhePgtoCartao.Cartao.Id > 0)
                            pgtosCartao.Add(pgto.DetalhePgtoCartao);

                        // Change is added even when the card detail has no linked card, while the
                        // list, totals and counts below need a card with Id > 0.
                        totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.Cartao] = Math.Round(totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.Cartao] + pgto.ValorTroco, 2);

                        if (pgto.DetalhePgtoCartao.Cartao != null && pgto.DetalhePgtoCartao.Cartao.Id > 0)
                        {
                            // POS payments go to the POS dictionaries and every other TipoTEF goes
                            // to the TEF ones. Within each group, anything that is neither credit
                            // nor debit falls into the "Outros" dictionaries.
                            if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.POS)
                            {
                                if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                                {
                                    // Totals are keyed by IdCartao while the guard above tests
                                    // Cartao.Id. Each matching payment adds its Valor to the total
                                    // and exactly 1 to the count.
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSCredito, pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSCredito, pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                                else if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                                {
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSDebito, pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSDebito, pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                                else
                                {
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSOutros, pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSOutros, pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                            }
                            else
                            {
                                if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                                {
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoTEFCredito, pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoTEFCredito, pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                                else if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                                {
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoTEFDebito, pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoTEFDebito, pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                                else
                                {
                                    alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoTEFOutros, pgto.DetalhePgtoCartao.IdCartao, pgto.Valor);
                                    alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoTEFOutros, pgto.DetalhePgtoCartao.IdCartao, 1);
                                }
                            }
                        }
                    }
                }
                else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque && pgto.DetalhePgtoCheques != null)
                {
                    // Starts as true so that a cheque payment with no cheques listed is treated as
                    // à vista.
                    bool avista = true;

                    if (!Util.IsNullOrEmpty(pgto.DetalhePgtoCheques.Cheques))
                    {
                        //classificar os cheques avistas vendidos a parte
                        //ao final irei considerar os valores de troco do cheque
                        //levarei o valor de venda à vista para a conta dinheiro e somarei com o valor de troco à vista de cheque
                        //farei isso mesmo que o cheque seja uma venda à vista de um cheque pré-datado (considerando o troco à vista)
                        //farei o mesmo no caso do cheque pré (o valor da venda irá para outra conta e o troco pré será relativo ao pré)
                        foreach (var cheque in pgto.DetalhePgtoCheques.Cheques)
                        {
                            // A cheque is pre-dated only when its deposit date is strictly later
                            // than the register's movement date. A deposit on the movement date
                            // itself counts as à vista.
                            if (cheque.DataDeposito > caixa.DataMovimento)
                            {
                                // Each cheque still goes to its own list, but one pre-dated cheque
                                // moves the whole payment's value and change to the pre-dated
                                // totals. For example, a 300 payment with one cheque dated the
                                // same day and one dated later adds one cheque to each list and
                                // 300 to valorTotalPgtoChequePre.
                                avista = false;
                                chequesPre.Add(cheque);
                            }
                            else
                            {
                                chequesAVista.Add(cheque);
                            }
                        }
                    }

                    if (avista)
                    {
                        totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.ChequeAVista] = Math.Round(totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.ChequeAVista] + pgto.ValorTroco, 2);
                        valorTotalPgtoChequeAVista = Math.Round(valorTotalPgtoChequeAVista + pgto.Valor, 2);
                    }
                    else
                    {
                        totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.ChequePre] = Math.Round(totaisTrocoParaCadaClassePgto[ClassesFormaPagamentoOrigemTroco.ChequePre] + pgto.ValorTroco, 2);
                        valorTotalPgtoChequePre = Math.Round(valorTotalPgtoChequePre + pgto.Valor, 2);
                    }
                }
                else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.NotaPrazo)
                {
                    // The requisition is listed only when it exists and is saved, but the payment
                    // value is always added to the term-note total.
                    if (pgto.DetalhePgtoNotaPrazo != null && pgto.DetalhePgtoNotaPrazo.Requisicao != null && pgto.DetalhePgtoNotaPrazo.Requisicao.Id > 0)
                        notasPrazo.Add(pgto.DetalhePgtoNotaPrazo.Requisicao);

                    valorTotalPgtoNotaPrazo = Math.Round(valorTotalPgtoNotaPrazo + pgto.Valor, 2);
                }
                else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.CartaFrete)
                {
                    // All freight letters of the payment are copied into the shared list, and the
                    // payment value is summed once regardless of how many letters it carries.
                    if (pgto.DetalhePgtoCartasFrete != null && pgto.DetalhePgtoCartasFrete.CartasFrete != null && pgto.DetalhePgtoCartasFrete.CartasFrete.Count > 0)
                    {
                        foreach (var cartaFrete in pgto.DetalhePgtoCartasFrete.CartasFrete)
                        {
                            cartasFrete.Add(cartaFrete);
                        }
                    }
                    
                    valorTotalPagtoCartaFrete = Math.Round(valorTotalPagtoCartaFrete + pgto.Valor, 2);
                }

                else if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.Crediario)
                {
                    // Crediário reads the same DetalhePgtoNotaPrazo detail as term notes. The
                    // requisition is listed only if it has at least one installment, while the
                    // value is always summed.
                    if (pgto.DetalhePgtoNotaPrazo != null && pgto.DetalhePgtoNotaPrazo.Requisicao != null && pgto.DetalhePgtoNotaPrazo.Requisicao.Id > 0 && !Util.IsNullOrEmpty(pgto.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
                        crediarios.Add(pgto.DetalhePgtoNotaPrazo.Requisicao); //alimenta a lista de crediarios para apurar o total depois

                    valorTotalPgtoCrediario = Math.Round(valorTotalPgtoCrediario + pgto.Valor, 2);
                }
            }
        }

        /// <summary>
        /// Creates the key with 0 on first use, then adds and rounds to two decimals. For example,
        /// an existing 10.10 plus 5.25 stores 15.35.
        /// </summary>
        private static void alimentarDicionarioTotaisCartao(Dictionary<int, double> totaisPgtoCartao, int idCartao, double valorCartao)
        {
            if (!totaisPgtoCartao.ContainsKey(idCartao))
                totaisPgtoCartao.Add(idCartao, 0);

            totaisPgtoCartao[idCartao] = Math.Round(totaisPgtoCartao[idCartao] + valorCartao, 2);
        }

        /// <summary>
        /// Same first-use pattern as the totals helper, but without rounding because the counts are
        /// integers.
        /// </summary>
        private static void alimentarDicionarioQtdsPgtosCartao(Dictionary<int, int> qtdPgtosCartao, int idCartao, int qtd)
        {
            if (!qtdPgtosCartao.ContainsKey(idCartao))
                qtdPgtosCartao.Add(idCartao, 0);

            qtdPgtosCartao[idCartao] = qtdPgtosCartao[idCartao] + qtd;
        }

        /// <summary>
        /// Null or empty input yields 0. Otherwise it sums ValorTotalLiquido and rounds the result
        /// once, at the end.
        /// </summary>
        private static double obterSomaValorVendas(List<Data.Venda> vendas)
        {
            if (Util.IsNullOrEmpty(vendas))
                return 0d;

            return Math.Round(vendas.Sum(v => v.ValorTotalLiquido), 2);
        }

        /// <summary>
        /// Passing 0 as the employee id disables the employee filter, because the overload only
        /// filters when the id is greater than 0.
        /// </summary>
        internal static List<HaverAdiantamento> RecuperarHaveresAdiantamentosCaixa(Data.Caixa caixa)
        {
            return RecuperarHaveresAdiantamentosCaixa(caixa, 0);
        }

        /// <summary>
        /// Loads the credits and advances of one register, ordered by CPU timestamp, optionally
        /// restricted to one employee.
        /// </summary>
        internal static List<HaverAdiantamento> RecuperarHaveresAdiantamentosCaixa(Data.Caixa caixa, int idFuncionario)
        {
            var criteria = Sistema.Sessao.CreateCriteria<Data.HaverAdiantamento>();
            criteria.Add(Restrictions.Eq("Caixa", caixa));

            if(idFuncionario > 0)
            {
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
            }

            criteria.AddOrder(Order.Asc("DataHoraCPU"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HaverAdiantamento>(Sistema.Sessao, criteria, 4);
        }

        /// <summary>
        /// Filters freight letters by movement date, shift and the exact PDV number passed, oldest
        /// inclusion first. It does not filter by coverage number.
        /// </summary>
        private static List<Data.CartaFrete> RecuperarCartasFreteTurnoPDVsConsolidados(DateTime dataMovimento, int turno, int numeroPDV)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.CartaFrete>();

            criteria.Add(Restrictions.Eq("DataMovimento", dataMovimento))
                    .Add(Restrictions.Eq("Turno", turno))
                    .Add(Restrictions.Eq("NumeroPDV", numeroPDV));

            criteria.AddOrder(Order.Asc("DataInclusao"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.CartaFrete>(Sistema.Sessao, criteria, 4);
        }

        /// <summary>
        /// Uses 0 for the employee id, which means all employees.
        /// </summary>
        private static List<HaverAdiantamento> RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            return RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }

        /// <summary>
        /// Inner joins to the register and its PDV restrict results to registers with the given
        /// movement date and shift on PDVs of the current coverage number. Records whose register
        /// or PDV is missing are excluded by those joins.
        /// </summary>
        private static List<HaverAdiantamento> RecuperarHaveresAdiantamentosTurnoPDVsConsolidados(DateTime dataMovimento, short turno, int idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.HaverAdiantamento>()
                                                .CreateAlias("Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento)).Add(Restrictions.Eq("Caixa.Turno", turno))
                                                .CreateAlias("Caixa.PDV", "PDV", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            if(idFuncionario > 0)
            {
                criteria.Add(Restrictions.Eq("Funcionario.Id", idFuncionario));
            }

            criteria.AddOrder(Order.Asc("DataHoraCPU"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HaverAdiantamento>(Sistema.Sessao, criteria, 4);
        }

        /// <summary>
        /// The left outer join on DocumentoFiscal keeps sales that have no fiscal document. Only
        /// finished sales are returned, ordered by operation start time.
        /// </summary>
        private static List<Data.Venda> RecuperarVendasCaixa(Data.Caixa caixa)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>().Add(Restrictions.Eq("Caixa", caixa)).CreateAlias("DocumentoFiscal", "DocumentoFiscal", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            criteria.Add(Restrictions.Eq("SituacaoNumerica", (short)SituacaoRegistroAtendimento.OperacaoFinalizada));

            criteria.AddOrder(Order.Asc("DataHoraInicioOperacaoCPU"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// Uses 0 for the employee id, which means no employee filter.
        /// </summary>
        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosCaixa(Data.Caixa caixa)
        {
            return recuperarPerdasConsumosCaixa(caixa, 0);
        }

        /// <summary>
        /// The inner join to the related sale means losses without a sale are never returned. The
        /// register filter is applied through that sale, and ordering follows the sale's start
        /// time.
        /// </summary>
        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosCaixa(Data.Caixa caixa, int idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.PerdaConsumoProprio>().CreateAlias("RegistroVendaRespectivo", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("Venda.Caixa", caixa));

            if(idFuncionario > 0)
            {
                criteria.Add(Restrictions.Eq("FuncionarioResponsavel.Id", idFuncionario));
            }

            criteria.Add(Restrictions.Eq("SituacaoNumerica", (short)Data.Enum.SituacaoRegistroAtendimento.OperacaoFinalizada));

            criteria.AddOrder(Order.Asc("Venda.DataHoraInicioOperacaoCPU"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PerdaConsumoProprio>(Sistema.Sessao, criteria, 6);
        }

        /// <summary>
        /// Uses 0 for the employee id, which means all employees.
        /// </summary>
        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            return recuperarPerdasConsumosTurnoPDVsConsolidados(dataMovimento, turno, 0);
        }

        /// <summary>
        /// Chains the sale, register and PDV joins so that losses are matched by their sale's
        /// register date, shift and coverage. Only finished records are returned.
        /// </summary>
        private static List<Data.PerdaConsumoProprio> recuperarPerdasConsumosTurnoPDVsConsolidados(DateTime dataMovimento, short turno, int idFuncionario)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.PerdaConsumoProprio>().CreateAlias("RegistroVendaRespectivo", "Venda", NHibernate.SqlCommand.JoinType.InnerJoin).CreateAlias("Venda.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento)).Add(Restrictions.Eq("Caixa.Turno", turno)).CreateAlias("Caixa.PDV", "PDV", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));

            if(idFuncionario > 0)
            {
                criteria.Add(Restrictions.Eq("FuncionarioResponsavel.Id", idFuncionario));
            }

            criteria.Add(Restrictions.Eq("SituacaoNumerica", (short)Data.Enum.SituacaoRegistroAtendimento.OperacaoFinalizada));

            criteria.AddOrder(Order.Asc("Venda.DataHoraInicioOperacaoCPU"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PerdaConsumoProprio>(Sistema.Sessao, criteria, 6);
        }

        /// <summary>
        /// Combines the shift and coverage joins with the same optional fiscal-document join and
        /// finished-status filter used for a single register.
        /// </summary>
        private static List<Data.Venda> RecuperarVendasTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>().CreateAlias("Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento)).Add(Restrictions.Eq("Caixa.Turno", turno)).CreateAlias("Caixa.PDV", "PDV", NHibernate.SqlCommand.JoinType.InnerJoin).Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura)).CreateAlias("DocumentoFiscal", "DocumentoFiscal", NHibernate.SqlCommand.JoinType.LeftOuterJoin);

            criteria.Add(Restrictions.Eq("SituacaoNumerica", (short)SituacaoRegistroAtendimento.OperacaoFinalizada));

            criteria.AddOrder(Order.Asc("DataHoraInicioOperacaoCPU"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 5);
        }

        /// <summary>
        /// A sale qualifies when it is finished, belongs to the register and has at least one
        /// finished item attended by the employee. The whole sale is returned, including items
        /// attended by others.
        /// </summary>
        private static List<Data.Venda> RecuperarVendasCaixaFuncionario(Data.Caixa caixa, int idFuncionario)
        {
            var vendas = DAO.Query<Data.Venda>(Sistema.Sessao).Where(v => v.Itens.Any(i => i.Atendente != null && i.Atendente.Id == idFuncionario && i.SituacaoNumerica == (short)SituacaoRegistroAtendimento.OperacaoFinalizada)
                                                                       && v.SituacaoNumerica == (short)SituacaoRegistroAtendimento.OperacaoFinalizada && v.Caixa == caixa).OrderBy(v => v.DataHoraInicioOperacaoCPU).ToList();

            return vendas;
        }

        /// <summary>
        /// Applies the same employee-item rule as the single-register version, but across every
        /// register of the date and shift whose PDV has the current coverage number.
        /// </summary>
        private static List<Data.Venda> RecuperarVendasTurnoPDVsConsolidadosFuncionario(DateTime dataMovimento, short turno, int idFuncionario)
        {
            var vendas = DAO.Query<Data.Venda>(Sistema.Sessao).Where(v => v.Itens.Any(i => i.Atendente != null && i.Atendente.Id == idFuncionario && i.SituacaoNumerica == (short)SituacaoRegistroAtendimento.OperacaoFinalizada)
                                                                       && v.SituacaoNumerica == (short)SituacaoRegistroAtendimento.OperacaoFinalizada && v.Caixa.DataMovimento == dataMovimento && v.Caixa.Turno == turno
                                                                       && v.Caixa.PDV.Cobertura.Id == Sistema.NumeroCobertura).OrderBy(v => v.DataHoraInicioOperacaoCPU).ToList();

            return vendas;
        }
        
        #region MODALIDADES DE CAIXA
        /// <summary>
        /// Unless disabled types are requested, only those with Utilizado true are loaded. Optional
        /// descending ordering by financial nature comes first, and Id ascending always breaks
        /// ties.
        /// </summary>
        public static List<TipoModalidadeCaixa> RecuperarListaTiposModalidadeCaixa(bool recuperarDesativados, bool ordenarPorNatureza)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoModalidadeCaixa>();

            if (!recuperarDesativados)
                criteria.Add(Restrictions.Eq("Utilizado", true));

            if(ordenarPorNatureza)
                criteria.AddOrder(Order.Desc("NaturezaFinanceiraNumerica"));

            criteria.AddOrder(Order.Asc("Id"));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<TipoModalidadeCaixa>(Sistema.Sessao, criteria, 2);
        }

        /// <summary>
        /// Returns the single type with this id, or whatever the DAO returns when none matches,
        /// including when the type is disabled and disabled types were not requested.
        /// </summary>
        public static TipoModalidadeCaixa RecuperarTipoModalidadeCaixaPorId(int id, bool recuperarDesativado)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoModalidadeCaixa>().Add(Restrictions.IdEq(id));

            if (!recuperarDesativado) //Recupera do PDV Master, que pode recuperar desativados porque o centralizador deve identificar o tipo de modalidade
                criteria.Add(Restrictions.Eq("Utilizado", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TipoModalidadeCaixa>(Sistema.Sessao, criteria, 2);
        }
        #endregion

        #region QUITAÇÃO DE CAIXA
        /// <summary>
        /// Stamps the settlement with the current ECF data and movement date before any command is
        /// built. Commands are queued in this order: register cash update, settlement, pending
        /// SiTef set, payments, change items, then their issued cheques. The whole list is executed
        /// in one call at the end, and nothing is written before that call.
        /// </summary>
        public static void SalvarQuitacaoCaixa(Data.Quitacao quitacao)
        {
            quitacao.ECF = Melnorel.RenlaZa.ECF.ControleECF.DadosECF;
            quitacao.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();

            List<ComandoBD> comandosTransacao = new List<ComandoBD>();

            // Net cash received is computed from the payments and the change items together. The
            // register's accounting cash is adjusted only when this net value is nonzero, or when
            // the settlement is a return.
            double valorLiquidoDinheiroRecebido = PDV.ObterValorRecebidoDinheiroLiquido(quitacao.Pagamentos, quitacao.ItensTroco);
            if (valorLiquidoDinheiroRecebido != 0) //se o valor for 0, não tem que subtrair do dinheiro físico do caixa (pode ser o caso de devoluções com dinheiro por exemplo)
            {
                //Atualizar valor de dinheiro na Caixa.
                quitacao.Caixa = Caixa.AtualizarDinheiroContabilCaixa(quitacao.Caixa, valorLiquidoDinheiroRecebido, TiposAtualizacaoDinheiroContabilCaixa.Somar);
                comandosTransacao.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = quitacao.Caixa });
            }
            else if (quitacao.Devolucao)
            {
                // This branch is reached only for returns whose net cash is zero, and it adjusts
                // the register by the settlement's total value.
                quitacao.Caixa = Caixa.AtualizarDinheiroContabilCaixa(quitacao.Caixa, quitacao.ValorTotal * -1, TiposAtualizacaoDinheiroContabilCaixa.Subtrair);
                comandosTransacao.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = quitacao.Caixa });
            }

            comandosTransacao.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = quitacao });

            // Links any pending CliSiTef transaction set to this settlement so that both are saved
            // in the same batch.
            if (PDV.ConjuntoTransacoesCliSiTef != null && PDV.ConjuntoTransacoesCliSiTef.Pendencia != null)
            {
                PDV.ConjuntoTransacoesCliSiTef.Pendencia.Quitacao = quitacao;
                comandosTransacao.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = PDV.ConjuntoTransacoesCliSiTef.Pendencia });
            }

            //Salvar pagamentos.
            foreach (Data.Pagamento pgto in quitacao.Pagamentos)
                comandosTransacao.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = pgto });

            //Salvar troco.
            foreach (ItemTrocoOperacao itemTroco in quitacao.ItensTroco)
            {
                comandosTransacao.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = itemTroco });

                // Each issued cheque gets its back-reference to its change item before it is
                // queued.
                foreach (ChequeEmitido chequeEmitido in itemTroco.ChequesEmitidos)
                {
                    // Normalizes the cheque number to six zero-padded digits, so "123" becomes
                    // "000123". The value must be convertible by Util.ToInt32.
                    chequeEmitido.NumeroCheque = Util.ToInt32(chequeEmitido.NumeroCheque).ToString("000000");
                    chequeEmitido.ItemTrocoOperacao = itemTroco;
                    comandosTransacao.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = chequeEmitido });
                }
            }

            DAO.ExecutarComandosTransacionados(comandosTransacao);
        }

        /// <summary>
        /// Forwards to the three-argument overload with null as the last argument.
        /// </summary>
        public static void SalvarMovimentoCaixa(MovimentoCaixa movCaixa, bool tratarTransferenciaPDV)
        {
            SalvarMovimentoCaixa(movCaixa, tratarTransferenciaPDV, null);
        }
        #endregion
    }
}
