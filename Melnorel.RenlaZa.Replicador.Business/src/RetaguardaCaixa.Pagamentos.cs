/*
 * Turns the payments of one cash operation (a sale, a receipt, a settlement or a payment swap)
 * into back-office SQL command strings. processarPagamentos takes the operation from the first
 * non-null of venda, receita, quitacao and troca, in that order. It totals the payments and throws
 * when the total does not match the operation. Then, for cheques, freight letters, card
 * instalments and credit notes in turn, it either builds DELETE commands when a cancellation of an
 * existing sale is being replicated, or reserves a block of back-office ids and builds insert
 * commands. The local-to-back-office id pairs go into the out dictionaries. The write commands are
 * only appended to the caller's list, not run here.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Exceptions;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Caixa = Melnorel.RenlaZa.Data.Caixa;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
	{
		/// <summary>
		/// Only one of venda, receita, quitacao or troca is read for the operation data, checked in
		/// that order. With processarSomenteCartao set, only card payments are counted and emitted,
		/// and the total check is skipped. With replicandoCancelamentoVendaExistentePFWin set, each
		/// payment kind yields DELETE commands instead of inserts, and the matching dictionary
		/// stays empty. itensVendaValidos is used only as the items of each credit note.
		/// </summary>
		private void processarPagamentos(bool replicandoVendaCanceladaNaoExistentePFWin, bool replicandoCancelamentoVendaExistentePFWin, int idECFConsumidor, Venda venda, List<ItemVenda> itensVendaValidos, Receita receita, Quitacao quitacao, TrocaFormasPagamento troca, ref List<string> comandos, out Dictionary<int, int> associacaoIdsNotasPrazoReplicadasVenda, out Dictionary<int, int> associacaoIdsChequesReplicadosVenda, out Dictionary<int, int> associacaoIdsCartasFreteReplicadasVenda, bool processarSomenteCartao = false)
        {
            // The out dictionaries start as null so every early exit leaves them null. That covers
            // the cancelled-sale flag, a settlement with a non-positive total, an unknown
            // operation and a total mismatch. Callers must expect null in those cases and empty
            // dictionaries otherwise.
            associacaoIdsNotasPrazoReplicadasVenda = null;
            associacaoIdsChequesReplicadosVenda = null;
            associacaoIdsCartasFreteReplicadasVenda = null;

            // A cancelled sale that was never replicated has nothing in the back office to insert
            // or delete, so nothing is built.
            if (replicandoVendaCanceladaNaoExistentePFWin)
                return;

            // Every addition is rounded to 2 decimals so that the later exact equality test
            // against the operation total is not thrown off by binary fractions. For example, 0.1
            // + 0.2 becomes 0.30 rather than 0.30000000000000004.
            double somaPagamentos = 0;

            // These counts size the id blocks reserved per table. For cards the count is
            // instalments, not payments, because each instalment becomes its own MOVIMENTO_CARTAO
            // row.
            int qtdeCheques = 0,
                qtdeCartasFrete = 0,
                qtdeParcelasCartao = 0,
                qtdeNotasPrazo = 0;

            // These ids are collected only for the IN lists of the cancellation DELETE commands.
            // Cheques and freight letters use their own ids, cards use the card detail id, and
            // notes use the requisition id.
            List<int> idsChequesVenda = new List<int>();
            List<int> idsCartasFreteVenda = new List<int>();
            List<int> idsMovimentoCartaoVenda = new List<int>();
            List<int> idsNotasPrazoVenda = new List<int>();

            string tabela;
            // A single field list is reused for every command built below, so each command clears
            // it before adding fields.
            List<CampoInstrucaoSQL> camposComandoReplicacao = new List<CampoInstrucaoSQL>();

            List<Pagamento> pagamentos;
            Caixa caixaDoMovimento;
            // The attendant and the CPU time default to null and MinValue. The CPU time is later
            // the fallback when a card transaction time is unset.
            Funcionario atendenteDoMovimento = null;
            DateTime movimentoDataHoraCPU = DateTime.MinValue;

            if (venda != null)
            {
                // For a sale, the attendant is the one tied to its first item, as
                // Business.Venda.ObterAtendenteReferentePrimeiroItemVenda returns, and the
                // operation time is the CPU start time of the sale.
                pagamentos = venda.Pagamentos.ToList();
                caixaDoMovimento = venda.Caixa;
                atendenteDoMovimento = Melnorel.RenlaZa.Business.Venda.ObterAtendenteReferentePrimeiroItemVenda(venda);
                movimentoDataHoraCPU = venda.DataHoraInicioOperacaoCPU;
            }
            else if (receita != null)
            {
                pagamentos = receita.Pagamentos.ToList();
                caixaDoMovimento = receita.Caixa;
                atendenteDoMovimento = receita.Funcionario;
                movimentoDataHoraCPU = receita.DataHoraCPU;
            }
            else if (quitacao != null)
            {
                // A settlement with a zero or negative total replicates no payments, and all out
                // dictionaries stay null.
                if (quitacao.ValorTotal <= 0)
                    return;
                atendenteDoMovimento = quitacao.Funcionario;
                pagamentos = quitacao.Pagamentos.ToList();
                caixaDoMovimento = quitacao.Caixa;
                movimentoDataHoraCPU = quitacao.DataHoraCPU;
            }
            else if (troca != null)
            {
                atendenteDoMovimento = troca.Funcionario;
                pagamentos = troca.Pagamentos.ToList();
                caixaDoMovimento = troca.Caixa;
                movimentoDataHoraCPU = troca.DataHoraCPU;
            }
            else
                throw new Exception("Operação não reconhecida na replicação dos pagamentos!");

            // With no payments, all counts stay zero and somaPagamentos stays 0. The total check
            // below then fails for any operation whose total is not 0, except for a suspended
            // sale.
            if (!Util.IsNullOrEmpty(pagamentos))
            {
                foreach (Pagamento pagamento in pagamentos)
                {
                    // A swap adds each payment's full value. The other operations subtract the
                    // change given, so a 50.00 cash payment with 7.35 change counts as 42.65.
                    if (troca != null)
                        somaPagamentos = Math.Round(somaPagamentos + Math.Round(pagamento.Valor, 2), 2);
                    else
                        somaPagamentos = Math.Round(somaPagamentos + Math.Round((pagamento.Valor - pagamento.ValorTroco), 2), 2);

                    // The else-if chain puts each payment under at most one kind, tested as
                    // cheque, card, note, then freight letter. In card-only mode only the card
                    // branch can match. A cheque payment that also has card details then falls
                    // through to the card branch.
                    if (pagamento.DetalhePgtoCheques != null && !processarSomenteCartao)
                    {
                        qtdeCheques += pagamento.DetalhePgtoCheques.Cheques.Count;
                        foreach (Cheque cheque in pagamento.DetalhePgtoCheques.Cheques)
                            idsChequesVenda.Add(cheque.Id);
                    }
                    else if (pagamento.DetalhePgtoCartao != null)
                    {
                        // Zero or negative instalment counts are treated as a single instalment.
                        // This is the same rule the emission loop uses, so the reserved block fits
                        // the rows written: a 3x card adds 3, a cash-like card with 0 adds 1.
                        qtdeParcelasCartao += (pagamento.DetalhePgtoCartao.NumeroParcelas > 0 ? pagamento.DetalhePgtoCartao.NumeroParcelas : 1);
                        idsMovimentoCartaoVenda.Add(pagamento.DetalhePgtoCartao.Id);
                    }
                    else if (pagamento.DetalhePgtoNotaPrazo != null && !processarSomenteCartao)
                    {
                        qtdeNotasPrazo++;
                        // The note is identified by its requisition id. The cancellation path
                        // looks this id up in REQUISICAO.CFWIN_ID, and the insert path writes it
                        // there.
                        idsNotasPrazoVenda.Add(pagamento.DetalhePgtoNotaPrazo.Requisicao.Id);
                    }
                    else if (pagamento.DetalhePgtoCartasFrete != null && pagamento.DetalhePgtoCartasFrete.CartasFrete != null && !processarSomenteCartao)
                    {
                        qtdeCartasFrete += pagamento.DetalhePgtoCartasFrete.CartasFrete.Count;
                        foreach (CartaFrete cartaFrete in pagamento.DetalhePgtoCartasFrete.CartasFrete)
                            idsCartasFreteVenda.Add(cartaFrete.Id);
                    }
                }
            }

            string erroASerRegistrado = null;

            // In card-only mode no total check is done. For a sale, a mismatch fails unless the
            // sale is suspended (SuspensaParcial or SuspensaTotal) and no payments add up above
            // zero. A suspended sale with sum 0 passes, while a suspended sale with a partial sum
            // fails. Receipt, settlement and swap are compared with their own totals in the
            // else-if branches.
            if (!processarSomenteCartao)
                if (venda != null && somaPagamentos != venda.ValorTotalLiquido)
                {
                    bool vendaEmAberto = ((venda.Situacao.Equals(SituacoesVenda.SuspensaParcial)) || (venda.Situacao.Equals(SituacoesVenda.SuspensaTotal)));
                    if (vendaEmAberto && somaPagamentos > 0)
                    {
                        erroASerRegistrado = string.Format("ERRO na replicação da venda (Id = {0}): a soma das formas de pagamento não confere com o valor total da venda", venda.Id);
                    }

                    if (!vendaEmAberto)
                    {
                        erroASerRegistrado = string.Format("ERRO na replicação da venda (Id = {0}): a soma das formas de pagamento não confere com o valor total da venda", venda.Id);
                    }
                }
                else if (receita != null && somaPagamentos != receita.Valor)
                    erroASerRegistrado = string.Format("ERRO na replicação da receita (Id = {0}): a soma das formas de pagamento não confere com o valor total da receita", receita.Id);
                else if (quitacao != null && somaPagamentos != quitacao.ValorTotal)
                    erroASerRegistrado = string.Format("ERRO na replicação dos pagamentos da quitação (Id = {0}): a soma das formas de pagamento não confere com o valor total da quitação", quitacao.Id);
                else if (troca != null && somaPagamentos != troca.ValorTotal)
                    erroASerRegistrado = string.Format("ERRO na replicação dos pagamentos da troca de formas de pagamento (Id = {0}): a soma das formas de pagamento não confere com o valor total da troca", troca.Id);

            // The detailed message with the operation id is logged as an unexpected error, and the
            // caller gets only a generic exception. No command has been added to comandos at this
            // point.
            if (erroASerRegistrado != null)
            {
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, erroASerRegistrado);
                throw new Exception("A soma das formas de pagamento não confere com o valor total da operação");
            }

            // Each dictionary is created just before its section, so after a passed check it is
            // non-null even when there are no rows of that kind.
            associacaoIdsChequesReplicadosVenda = new Dictionary<int, int>();

            #region Cheques
            if (qtdeCheques > 0)
            {
                tabela = "CHEQUE_PRE_AVISTA";

                #region Item ou venda cancelada
                // qtdeCheques > 0 guarantees at least one id in the IN list. The DELETE matches
                // the connection's company, the PDV number, the local cheque ids in CFWIN_ID and
                // the movement date as a 'yyyy-MM-dd' literal.
                if (replicandoCancelamentoVendaExistentePFWin)
                {
                    #region Deleta itens da venda na retaguarda
                    string sqlItemVendaCanceladaNaRetaguarda = string.Format("DELETE FROM {0} WHERE EMPRESA_ID = {1} ", tabela, RegistroConexaoAtual.IdEmpresa);
                    sqlItemVendaCanceladaNaRetaguarda += string.Format("AND PDV_ID = {0} AND CFWIN_ID IN ({1}) AND DAT_MOVIMENTO = '{2:yyyy-MM-dd}'",
                                                                        caixaDoMovimento.NumeroPDV, string.Join(",", idsChequesVenda), caixaDoMovimento.DataMovimento);
                    comandos.Add(sqlItemVendaCanceladaNaRetaguarda);
                    #endregion
                }
                #endregion
                else
                {
                    // The value returned is treated as the last id of a block of qtdeCheques ids,
                    // so the start is found by stepping back qtdeCheques - 1. For example, 3
                    // cheques and a return of 120 give ids 118, 119 and 120.
                    int sequenciaIdentificadorTabela = ComunicacaoRetaguarda.ObterProximoIdTabela(tabela, qtdeCheques);
                    sequenciaIdentificadorTabela -= qtdeCheques - 1;
                    // Payments are walked in the same order as in the counting loop, so the ids
                    // assigned here line up with the block reserved for the counted cheques.
                    foreach (Pagamento pagamento in pagamentos)
                    {
                        if (pagamento.DetalhePgtoCheques == null)
                            continue;

                        foreach (Cheque cheque in pagamento.DetalhePgtoCheques.Cheques)
                        {
                            // Only the sale and the settlement are passed through to the cheque
                            // command builder. A receipt or swap reaches it as nulls in those
                            // slots.
                            comandos.Add(obterComandoReplicacaoCheque(cheque, sequenciaIdentificadorTabela, caixaDoMovimento, venda, quitacao, null, idECFConsumidor, atendenteDoMovimento));
                            // Dictionary.Add throws if the same cheque id appears twice across the
                            // payments, so duplicate cheques stop the replication here.
                            associacaoIdsChequesReplicadosVenda.Add(cheque.Id, sequenciaIdentificadorTabela);
                            ++sequenciaIdentificadorTabela;
                        }
                    }
                }
            }
            #endregion

            associacaoIdsCartasFreteReplicadasVenda = new Dictionary<int, int>();

            #region Cartas Frete
            if (qtdeCartasFrete > 0)
            {
                tabela = "CARTA_FRETE";

                #region Item ou venda cancelada
                if (replicandoCancelamentoVendaExistentePFWin)
                {
                    #region Deleta itens da venda na retaguarda
                    // Same DELETE shape as for cheques, matched on CFWIN_ID with the local freight
                    // letter ids. qtdeCartasFrete > 0 keeps the IN list non-empty.
                    string sqlItemVendaCanceladaNaRetaguarda = string.Format("DELETE FROM {0} WHERE EMPRESA_ID = {1} ", tabela, RegistroConexaoAtual.IdEmpresa);
                    sqlItemVendaCanceladaNaRetaguarda += string.Format("AND PDV_ID = {0} AND CFWIN_ID IN ({1}) AND DAT_MOVIMENTO = '{2:yyyy-MM-dd}'",
                                                                        caixaDoMovimento.NumeroPDV,
                                                                        string.Join(",", idsCartasFreteVenda),
                                                                        caixaDoMovimento.DataMovimento);
                    comandos.Add(sqlItemVendaCanceladaNaRetaguarda);
                    #endregion
                }
                #endregion
                else
                {

                    // The block start is found the same way as for cheques: the returned id minus
                    // (count - 1).
                    int sequenciaIdentificadorTabela = ComunicacaoRetaguarda.ObterProximoIdTabela(tabela, qtdeCartasFrete);
                    sequenciaIdentificadorTabela -= qtdeCartasFrete - 1;
                    foreach (Pagamento pagamento in pagamentos)
                    {
                        // The skip test matches the counting condition, including a null
                        // CartasFrete list, so every counted letter gets exactly one id from the
                        // block.
                        if (pagamento.DetalhePgtoCartasFrete == null || pagamento.DetalhePgtoCartasFrete.CartasFrete == null)
                            continue;

                        foreach (CartaFrete cartaFrete in pagamento.DetalhePgtoCartasFrete.CartasFrete)
                        {
                            // As with cheques, only the sale and the settlement are passed to the
                            // builder, with each letter's reserved id.
                            comandos.Add(obterComandoReplicacaoCartaFrete(cartaFrete, sequenciaIdentificadorTabela, caixaDoMovimento, venda, quitacao, null, idECFConsumidor, atendenteDoMovimento));
                            associacaoIdsCartasFreteReplicadasVenda.Add(cartaFrete.Id, sequenciaIdentificadorTabela);
                            ++sequenciaIdentificadorTabela;
                        }
                    }
                }
            }
            #endregion

            #region Movimento Cartao
            if (qtdeParcelasCartao > 0)
            {
                tabela = "MOVIMENTO_CARTAO";

                #region Item ou venda cancelada
                if (replicandoCancelamentoVendaExistentePFWin)
                {
                    #region Deleta itens da venda na retaguarda
                    string sqlItemVendaCanceladaNaRetaguarda = string.Format("DELETE FROM {0} WHERE EMPRESA_ID = {1} ", tabela, RegistroConexaoAtual.IdEmpresa);
                    // Card rows are found by CFWIN_ID_ORIGEM, which holds the card detail id. One
                    // DELETE per payment therefore removes all its instalment rows.
                    sqlItemVendaCanceladaNaRetaguarda += string.Format("AND PDV_ID = {0} AND CFWIN_ID_ORIGEM IN ({1}) AND DAT_MOVIMENTO = '{2:yyyy-MM-dd}'",
                                                                       caixaDoMovimento.NumeroPDV,
                                                                       string.Join(",", idsMovimentoCartaoVenda),
                                                                       caixaDoMovimento.DataMovimento);
                    comandos.Add(sqlItemVendaCanceladaNaRetaguarda);
                    #endregion
                }
                #endregion
                else
                {

                    // The block is sized from every counted card payment. When payments are
                    // skipped below, the ids at the end of the block are left unused, and ids
                    // already written stay consecutive.
                    int sequenciaIdentificadorTabela = ComunicacaoRetaguarda.ObterProximoIdTabela(tabela, qtdeParcelasCartao);
                    sequenciaIdentificadorTabela -= qtdeParcelasCartao - 1;
                    // incluirData is read from the company profile only once per call, and only
                    // for a sale with a card of more than one instalment. campoParaConsiderarNSU
                    // only marks that this read has already been done.
                    bool incluirData = false;
                    bool campoParaConsiderarNSU = false;
                    foreach (Pagamento pagamento in pagamentos)
                    {
                        // Undone TEF transactions and card details without a Cartao write no rows.
                        if (pagamento.DetalhePgtoCartao == null || pagamento.DetalhePgtoCartao.TransacaoTEFDesfeita)
                            continue;

                        if (pagamento.DetalhePgtoCartao.Cartao == null)
                            continue;

                        int codigoRede = pagamento.DetalhePgtoCartao.CodigoRede;
                        // Same 0-or-less-means-1 rule as in the counting loop, so the rows written
                        // match the ids reserved.
                        short numeroParcelas = (pagamento.DetalhePgtoCartao.NumeroParcelas > 0 ? pagamento.DetalhePgtoCartao.NumeroParcelas : (short)1);
                        List<DateTime> datasDepositos = null;
                        List<double> valoresPorParcela = null;
                        double somaValoresPorParcela = 0d;
                        // Only cards with more than one instalment get per-instalment values and
                        // deposit dates. A single-instalment card writes its whole value and no
                        // DAT_DEPOSITO.
                        if (numeroParcelas > 1)
                        {
                            datasDepositos = new List<DateTime>();
                            valoresPorParcela = new List<double>();
                            // Each instalment gets the rounded even share, and the rounding
                            // remainder is moved into the first instalment after the loop.
                            double valorPorParcela = Math.Round(pagamento.Valor / numeroParcelas, 2);

                            if (venda != null)
                            {
                                if (!campoParaConsiderarNSU)
                                {
                                    // The profile value comes from sp_perfil_empresa_rede for the
                                    // connection's company. A missing table, no rows or a null
                                    // value all give 0, so incluirData stays false.
                                    DataSet dataSetUsarDataReferenciaAbertura = Replicador.ComunicacaoRetaguarda.ObterDados($"SELECT valor_integer FROM sp_perfil_empresa_rede ({RegistroConexaoAtual.IdEmpresa}, 126)");
                                    if (dataSetUsarDataReferenciaAbertura != null && !Util.IsNullOrEmpty(dataSetUsarDataReferenciaAbertura.Tables) && !Util.IsNullOrEmpty(dataSetUsarDataReferenciaAbertura.Tables[0].Rows))
                                        incluirData = ((dataSetUsarDataReferenciaAbertura.Tables[0].Rows[0]).Field<int?>(0).GetValueOrDefault() == 1);

                                    campoParaConsiderarNSU = true;
                                }
                            }

                            // Dates by term: the first instalment starts from its base date, and
                            // each later one starts the day after the previous computed date.
                            // Grace days are added only to the stored date, not to the chain, so
                            // they never add up across instalments.
                            if (pagamento.DetalhePgtoCartao.Cartao.TipoCalculoDataDeposito == Melnorel.RenlaZa.Data.Enum.TiposCalculoDataDepositoCartao.ComPrazo)
                            {
                                // A missing term id or grace count becomes 0.
                                int prazoCartao = pagamento.DetalhePgtoCartao.Cartao.IdPrazo.GetValueOrDefault();
                                int numeroDiasCarencia = pagamento.DetalhePgtoCartao.Cartao.NumeroDiasCarenciaVencimentoLote.GetValueOrDefault();
                                DateTime dataParaCalcularDeposito = DateTime.MinValue;
                                for (short parcela = 1; parcela <= numeroParcelas; ++parcela)
                                {
                                    DateTime dataBaseParcela;
                                    if (parcela > 1)
                                        dataBaseParcela = dataParaCalcularDeposito.AddDays(1);
                                    else
                                    {
                                        // The ECF start time of the sale is used only when the
                                        // profile asks for it and the time is after 2000-01-01.
                                        // Unset times fall back to the cash register's movement
                                        // date.
                                        if (incluirData && venda != null && venda.DataHoraInicioOperacaoECF > new DateTime(2000, 1, 1))
                                            dataBaseParcela = venda.DataHoraInicioOperacaoECF.Date;
                                        else
                                            dataBaseParcela = caixaDoMovimento.DataMovimento.Date;
                                    }
                                    // Business.Cartao.CalcularDataDepositoCartao_PorPrazo gives
                                    // the deposit date for the term from the base date. That
                                    // result also becomes the base for the next instalment.
                                    dataParaCalcularDeposito = Melnorel.RenlaZa.Business.Cartao.CalcularDataDepositoCartao_PorPrazo(prazoCartao, dataBaseParcela, false);
                                    DateTime dataDepositoCalculada = dataParaCalcularDeposito.AddDays(numeroDiasCarencia);
                                    datasDepositos.Add(dataDepositoCalculada);
                                    somaValoresPorParcela = Math.Round(somaValoresPorParcela + valorPorParcela, 2);
                                    valoresPorParcela.Add(valorPorParcela);
                                }
                            }
                            else
                            {
                                // Without a term, instalments are spaced by a fixed number of
                                // days, 30 unless the card sets a positive NumeroDiasReceber.
                                int numeroDiasReceber = 30;
                                if (pagamento.DetalhePgtoCartao.Cartao != null && pagamento.DetalhePgtoCartao.Cartao.NumeroDiasReceber.GetValueOrDefault() > 0)
                                    numeroDiasReceber = pagamento.DetalhePgtoCartao.Cartao.NumeroDiasReceber.GetValueOrDefault();

                                // Each date is the previous one plus numeroDiasReceber. With 30
                                // days and 3 instalments, the deposits fall 30, 60 and 90 days
                                // after the base date.
                                for (short parcela = 1; parcela <= numeroParcelas; ++parcela)
                                {
                                    if (parcela > 1)
                                        datasDepositos.Add(datasDepositos[datasDepositos.Count - 1].AddDays(numeroDiasReceber));
                                    else
                                    {
                                        if (incluirData && venda != null && venda.DataHoraInicioOperacaoECF > new DateTime(2000, 1, 1))
                                            datasDepositos.Add(venda.DataHoraInicioOperacaoECF.Date.AddDays(numeroDiasReceber));
                                        else
                                            datasDepositos.Add(caixaDoMovimento.DataMovimento.Date.AddDays(numeroDiasReceber));
                                    }

                                    somaValoresPorParcela = Math.Round(somaValoresPorParcela + valorPorParcela, 2);
                                    valoresPorParcela.Add(valorPorParcela);
                                }
                            }
                            // The remainder goes to the first instalment. For example, 100.00 in 3
                            // gives 33.33 each, summing 99.99, and the 0.01 left over makes the
                            // values 33.34, 33.33 and 33.33.
                            double diferencaParaSomarNaPrimeiraParcela = Math.Round(pagamento.Valor - somaValoresPorParcela, 2);
                            if (diferencaParaSomarNaPrimeiraParcela != 0)
                                valoresPorParcela[0] = Math.Round(valoresPorParcela[0] + diferencaParaSomarNaPrimeiraParcela, 2);
                        }

                        // The back-office schema is checked for the NSU and AUTORIZACAO columns
                        // and their sizes. A column larger than 15 takes the full value. Otherwise
                        // the value goes through Util.SubstringEx with a length of 15.
                        bool campoNSUExistente = SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_CARTAO", "NSU");
                        bool campoAutorizacaoExistente = SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_CARTAO", "AUTORIZACAO");
                        int tamanhoCampoNSU = SQLUtil.VerificarTamanhoCampoTabelaPFWin("MOVIMENTO_CARTAO", "NSU");
                        int tamanhoCampoAutorizacao = SQLUtil.VerificarTamanhoCampoTabelaPFWin("MOVIMENTO_CARTAO", "AUTORIZACAO");

                        double valorParaUtilizarNoCampo = 0;
                        // One row per instalment, each taking the next id of the shared block
                        // through the post-increment below. A 3x card therefore uses three
                        // consecutive ids.
                        for (short parcela = 1; parcela <= numeroParcelas; ++parcela)
                        {
                            camposComandoReplicacao.Clear();
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("EMPRESA_ID", RegistroConexaoAtual.IdEmpresa));
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("MOVIMENTO_CARTAO_ID", sequenciaIdentificadorTabela++));
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixaDoMovimento.DataMovimento, true));
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("TURNO_ID", (int)caixaDoMovimento.Turno));
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("PDV_ID", (int)caixaDoMovimento.NumeroPDV));
                            // CFWIN_ID_ORIGEM ties every instalment row to its card detail. The
                            // cancellation DELETE relies on it to find the rows.
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("CFWIN_ID_ORIGEM", pagamento.DetalhePgtoCartao.Id));

                            if (numeroParcelas > 1)
                                valorParaUtilizarNoCampo = valoresPorParcela[parcela - 1];
                            else
                                valorParaUtilizarNoCampo = pagamento.Valor;

                            // The admin fee is worked out per row from the row's own value, so
                            // each instalment carries its share. A missing percentage becomes 0.
                            if (pagamento.DetalhePgtoCartao.Cartao != null && pagamento.DetalhePgtoCartao.Cartao.Id > 0)
                            {
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("CARTAO_ID", pagamento.DetalhePgtoCartao.Cartao.Id));

                                double valorTaxaAdministrativaCartao = Melnorel.RenlaZa.Business.Cartao.CalcularValorTaxaAdministrativaCartao(pagamento.DetalhePgtoCartao.Cartao.PercentualTaxaAdministradora.GetValueOrDefault(), valorParaUtilizarNoCampo);

                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("TAXAADM", valorTaxaAdministrativaCartao));
                            }

                            // The non-short-circuit & evaluates both sides, but the result is the
                            // same as &&. Authorization is written only when present and the
                            // column exists.
                            if (!Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.CodigoAutorizacao) & campoAutorizacaoExistente)
                            {
                                string codigoAutorizacao = (tamanhoCampoAutorizacao > 15 ? pagamento.DetalhePgtoCartao.CodigoAutorizacao : Util.SubstringEx(pagamento.DetalhePgtoCartao.CodigoAutorizacao, 15));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("AUTORIZACAO", codigoAutorizacao, true));
                            }

                            // A transaction time before year 2000 counts as unset and is replaced
                            // by the operation's CPU time.
                            DateTime dataHoraTransacao = pagamento.DetalhePgtoCartao.DataHoraTransacao;
                            if (dataHoraTransacao.Year < 2000)
                                dataHoraTransacao = movimentoDataHoraCPU;
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("DATAEMISSAO", dataHoraTransacao, true, true));
                            // TIPO is 2 for Cartao_PinPad and 1 for every other TEF type.
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("TIPO", (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao_PinPad ? 2 : 1)));
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("VAL_CARTAO", valorParaUtilizarNoCampo));

                            if (numeroParcelas > 1)
                            {
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("DAT_DEPOSITO", datasDepositos[parcela - 1], true));
                            }

                            // The NSU column acts as the marker for the extended layout:
                            // instalment counters, NSU, brand, network, emission date, employee,
                            // TEF function and OBS with time. Without it, the shorter OBS texts in
                            // the else branch are used.
                            if (campoNSUExistente)
                            {
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("TOT_PARCELAS", numeroParcelas));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("NUM_PARCELAS", parcela));

                                // The host NSU is preferred. When it is empty, there is an
                                // authorization code and no AUTORIZACAO column, NSU takes the TEF
                                // system NSU, so the transaction still carries an identifier.
                                if (!Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.NSUHost))
                                {
                                    string nsuHost = (tamanhoCampoNSU > 15 ? pagamento.DetalhePgtoCartao.NSUHost : Util.SubstringEx(pagamento.DetalhePgtoCartao.NSUHost, 15));
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("NSU", nsuHost, true));
                                }
                                else if (!Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.CodigoAutorizacao) && !campoAutorizacaoExistente)
                                {
                                    string nsuSistemaTEF = (tamanhoCampoNSU > 15 ? pagamento.DetalhePgtoCartao.NSUSistemaTEF : Util.SubstringEx(pagamento.DetalhePgtoCartao.NSUSistemaTEF, 15));
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("NSU", nsuSistemaTEF, true));
                                }

                                // Brand and network ids are written only when the column exists
                                // and the id is found by DAO.VerificarExistenciaID, so a row is
                                // never written that points to an unknown brand or network.
                                if (pagamento.DetalhePgtoCartao.CodigoBandeira > 0)
                                {
                                    if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_CARTAO", "BANDEIRA_ID"))
                                    {
                                        bool bandeiraExiste = DAO.VerificarExistenciaID<BandeiraCartao>(pagamento.DetalhePgtoCartao.CodigoBandeira);
                                        if (bandeiraExiste)
                                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("BANDEIRA_ID", pagamento.DetalhePgtoCartao.CodigoBandeira));
                                    }
                                }
                                if (codigoRede > 0)
                                {
                                    if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_CARTAO", "REDE_ID"))
                                    {
                                        bool redeExiste = DAO.VerificarExistenciaID<RedeAdministradoraCartao>(codigoRede);
                                        if (redeExiste)
                                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("REDE_ID", codigoRede));
                                    }
                                }
                                if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_CARTAO", "DAT_EMISSAO"))
                                {
                                    // DAT_EMISSAO uses the raw transaction time, not the pre-2000
                                    // fallback above, and only when it is after 2016-01-01.
                                    if (pagamento.DetalhePgtoCartao.DataHoraTransacao > new DateTime(2016, 1, 1))
                                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("DAT_EMISSAO", pagamento.DetalhePgtoCartao.DataHoraTransacao, true, true));
                                }
                                if (atendenteDoMovimento != null && atendenteDoMovimento.Id > 0)
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", atendenteDoMovimento.Id));
                                if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("MOVIMENTO_CARTAO", "FUNCAO_TEF"))
                                {
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("FUNCAO_TEF", (short)pagamento.DetalhePgtoCartao.FuncaoEspecificaTEF));
                                }

                                // OBS text depends on the TEF type and the operation, and is
                                // limited to 50 characters through Util.SubstringEx. For a sale
                                // cupom on ECF 2, COO 1234, network 5, brand 3 at 14:05, it is
                                // "ECF:002 COO:001234 TEF Rede:5 Band:3 14:05".
                                if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao_PinPad_Integrado_POS)
                                {
                                    string redeBandeira = string.Empty;
                                    if (codigoRede > 0)
                                        redeBandeira += string.Format(" Rede:{0}", codigoRede);
                                    if (pagamento.DetalhePgtoCartao.CodigoBandeira > 0)
                                        redeBandeira += string.Format(" Band:{0}", pagamento.DetalhePgtoCartao.CodigoBandeira);
                                    string obs = string.Empty;
                                    if (venda != null)
                                    {
                                        // A cupom is identified by ECF and COO. Any other fiscal
                                        // document is prefixed with its type name and number, and
                                        // a sale with NaoUsarDocumentoFiscal has no prefix.
                                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.Cupom)
                                            obs = string.Format("ECF:{0:000} COO:{1:000000} TEF{2} {3:HH:mm}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, redeBandeira, venda.DataHoraInicioOperacaoCPU);
                                        else
                                        {
                                            string descTipoDocFiscal = string.Empty;
                                            if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.NaoUsarDocumentoFiscal)
                                                descTipoDocFiscal = string.Format("{0}:{1} ", venda.NomeTipoDocumentoFiscal, venda.DocumentoFiscal != null ? venda.DocumentoFiscal.NumeroIdentificacaoDocumento : 0);
                                            obs = string.Format("{0}TEF{1} {2:HH:mm}", descTipoDocFiscal, redeBandeira, venda.DataHoraInicioOperacaoCPU);
                                        }
                                    }
                                    else if (receita != null)
                                        obs = string.Format("Receita Cód:{0} TEF{1} {2:HH:mm}", receita.TipoReceita != null ? receita.TipoReceita.Id : 0, redeBandeira, receita.DataHoraCPU);
                                    else if (quitacao != null)
                                        obs = string.Format("Quitação Cli:{0} TEF{1} {2:HH:mm}", quitacao.Cliente != null ? quitacao.Cliente.Codigo : 0, redeBandeira, quitacao.DataHoraCPU);
                                    else if (troca != null)
                                        obs = string.Format("Troca Pgto{0} TEF{1} {2:HH:mm}", troca.Cliente != null && troca.Cliente.Id > 0 ? " Cli:" + troca.Cliente.Codigo : string.Empty, redeBandeira, troca.DataHoraCPU);

                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(obs, 50)));
                                }
                                else if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao_PinPad_PagSeguroPOS)
                                {
                                    string obs = string.Empty;
                                    if (venda != null)
                                    {
                                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.Cupom)
                                            obs = string.Format("ECF:{0:000} COO:{1:000000} TEF {2} {3:HH:mm}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, pagamento.DetalhePgtoCartao.NomeRede, venda.DataHoraInicioOperacaoCPU);
                                        else
                                        {
                                            string descTipoDocFiscal = string.Empty;
                                            if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.NaoUsarDocumentoFiscal)
                                                descTipoDocFiscal = string.Format("{0}:{1} ", venda.NomeTipoDocumentoFiscal, venda.DocumentoFiscal != null ? venda.DocumentoFiscal.NumeroIdentificacaoDocumento : 0);
                                            obs = string.Format("{0}TEF {1} {2:HH:mm}", descTipoDocFiscal, pagamento.DetalhePgtoCartao.NomeRede, venda.DataHoraInicioOperacaoCPU);
                                        }
                                    }
                                    else if (receita != null)
                                        obs = string.Format("Receita Cód:{0} TEF {1} {2:HH:mm}", receita.TipoReceita != null ? receita.TipoReceita.Id : 0, pagamento.DetalhePgtoCartao.NomeRede, receita.DataHoraCPU);
                                    else if (quitacao != null)
                                        obs = string.Format("Quitação Cli:{0} TEF {1} {2:HH:mm}", quitacao.Cliente != null ? quitacao.Cliente.Codigo : 0, pagamento.DetalhePgtoCartao.NomeRede, quitacao.DataHoraCPU);
                                    else if (troca != null)
                                        obs = string.Format("Troca Pgto{0} TEF {1} {2:HH:mm}", troca.Cliente != null && troca.Cliente.Id > 0 ? " Cli:" + troca.Cliente.Codigo : string.Empty, pagamento.DetalhePgtoCartao.NomeRede, troca.DataHoraCPU);

                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(obs, 50)));
                                }
                                else if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao_PinPad)
                                {
                                    string obs = string.Empty;
                                    if (venda != null)
                                    {
                                        if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.Cupom)
                                            obs = string.Format("ECF:{0:000} COO:{1:000000} POS {2:HH:mm}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, venda.DataHoraInicioOperacaoCPU);
                                        else
                                        {
                                            string descTipoDocFiscal = string.Empty;
                                            if (venda.TipoDocumentoFiscal != TiposDocumentoFiscal.NaoUsarDocumentoFiscal)
                                                descTipoDocFiscal = string.Format("{0}:{1} ", venda.NomeTipoDocumentoFiscal, venda.DocumentoFiscal != null ? venda.DocumentoFiscal.NumeroIdentificacaoDocumento : 0);
                                            obs = string.Format("{0}POS {1:HH:mm}", descTipoDocFiscal, venda.DataHoraInicioOperacaoCPU);
                                        }
                                    }
                                    else if (receita != null)
                                        obs = string.Format("Receita Cód:{0} POS {1:HH:mm}", receita.TipoReceita != null ? receita.TipoReceita.Id : 0, receita.DataHoraCPU);
                                    else if (quitacao != null)
                                        obs = string.Format("Quitação Cli:{0} POS {1:HH:mm}", quitacao.Cliente != null ? quitacao.Cliente.Codigo : 0, quitacao.DataHoraCPU);
                                    else if (troca != null)
                                        obs = string.Format("Troca Pgto{0} POS {1:HH:mm}", troca.Cliente != null && troca.Cliente.Id > 0 ? " Cli:" + troca.Cliente.Codigo : string.Empty, troca.DataHoraCPU);

                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(obs, 50)));
                                }
                            }
                            else
                            {
                                // Without the NSU column, the host NSU is put into OBS instead,
                                // since there is no column to hold it.
                                if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao_PinPad_Integrado_POS)
                                {
                                    string redeBandeira = string.Empty;
                                    if (codigoRede > 0)
                                        redeBandeira += string.Format(" Rede:{0}", codigoRede);
                                    if (pagamento.DetalhePgtoCartao.CodigoBandeira > 0)
                                        redeBandeira += string.Format(" Band:{0}", pagamento.DetalhePgtoCartao.CodigoBandeira);
                                    string obs = string.Empty;
                                    if (venda != null)
                                        obs = string.Format("ECF:{0:000} COO:{1:000000} NSU:{2}{3}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, pagamento.DetalhePgtoCartao.NSUHost, redeBandeira);
                                    else if (receita != null)
                                        obs = string.Format("Receita - NSU:{0}{1}", pagamento.DetalhePgtoCartao.NSUHost, redeBandeira);
                                    else if (quitacao != null)
                                        obs = string.Format("Quitação - NSU:{0}{1}", pagamento.DetalhePgtoCartao.NSUHost, redeBandeira);
                                    else if (troca != null)
                                        obs = string.Format("Troca - NSU:{0}{1}", pagamento.DetalhePgtoCartao.NSUHost, redeBandeira);
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(obs, 50)));
                                }
                                else if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao_PinPad_PagSeguroPOS)
                                {
                                    string obs = string.Empty;
                                    if (venda != null)
                                        obs = string.Format("ECF:{0:000} COO:{1:000000} NSU:{2} {3}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, pagamento.DetalhePgtoCartao.NSUHost, pagamento.DetalhePgtoCartao.NomeRede);
                                    else if (receita != null)
                                        obs = string.Format("Receita - NSU:{0}{1}", pagamento.DetalhePgtoCartao.NSUHost, pagamento.DetalhePgtoCartao.NomeRede);
                                    else if (quitacao != null)
                                        obs = string.Format("Quitação - NSU:{0}{1}", pagamento.DetalhePgtoCartao.NSUHost, pagamento.DetalhePgtoCartao.NomeRede);
                                    else if (troca != null)
                                        obs = string.Format("Troca - NSU:{0}{1}", pagamento.DetalhePgtoCartao.NSUHost, pagamento.DetalhePgtoCartao.NomeRede);
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(obs, 50)));
                                }
                                else if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao_PinPad)
                                {
                                    // The authorization code is put into OBS with an "AUT:" prefix
                                    // only when present. For a sale on ECF 1, COO 55,
                                    // authorization 987 at 09:30, OBS is "ECF:001 COO:000055
                                    // AUT:987 Hora:09:30".
                                    string aut = string.Empty;
                                    if (!Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.CodigoAutorizacao))
                                        aut = string.Format("AUT:{0} ", pagamento.DetalhePgtoCartao.CodigoAutorizacao);
                                    string obs = string.Empty;
                                    if (venda != null)
                                        obs = string.Format("ECF:{0:000} COO:{1:000000} {2}Hora:{3:HH:mm}", venda.ECF != null ? venda.ECF.NumeroECF : 0, venda.NumeroCOO, aut, venda.DataHoraInicioOperacaoCPU);
                                    else if (receita != null)
                                        obs = string.Format("Receita - {0}Hora:{1:HH:mm}", aut, receita.DataHoraCPU);
                                    else if (quitacao != null)
                                        obs = string.Format("Quitação - {0}Hora:{1:HH:mm}", aut, quitacao.DataHoraCPU);
                                    else if (troca != null)
                                        obs = string.Format("Troca - {0}Hora:{1:HH:mm}", aut, troca.DataHoraCPU);
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(obs, 50)));
                                }
                            }
                            if (idECFConsumidor > 0)
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idECFConsumidor));
                            // The row is linked to the settlement's receipt only when a receipt id
                            // exists and the settlement is not a cheque settlement.
                            if (quitacao != null && quitacao.IdRecibo > 0 && !quitacao.QuitacaoCheques)
                            {
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("QUITACAO_EMPRESA_REC_PGTO_ID", RegistroConexaoAtual.IdEmpresa));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("QUITACAO_REC_PGTO_ID", quitacao.IdRecibo));
                            }
                            if (pagamento.DetalhePgtoCartao.MaquinaCartao != null && pagamento.DetalhePgtoCartao.MaquinaCartao.Id > 0)
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("MAQUINA_CARTAO_ID", pagamento.DetalhePgtoCartao.MaquinaCartao.Id));
                            // Card rows are written as UPDATE_OR_INSERT, unlike the plain INSERT
                            // used for credit notes.
                            comandos.Add(SQLUtil.ObterComandoSQL(tabela, camposComandoReplicacao, TiposComandoSQL.UPDATE_OR_INSERT, string.Empty));
                        }
                    }
                }
            }
            #endregion

            associacaoIdsNotasPrazoReplicadasVenda = new Dictionary<int, int>();

            #region Notas a prazo
            if (qtdeNotasPrazo > 0)
            {
                #region Item ou venda cancelada
                if (replicandoCancelamentoVendaExistentePFWin)
                {
                    // The back-office requisition ids are read first because the children are
                    // keyed by REQUISICAO_ID, not by the local CFWIN_ID.
                    DataSet requisicoes = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT REQUISICAO_ID FROM REQUISICAO WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID IN ({2}) AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                        RegistroConexaoAtual.IdEmpresa, caixaDoMovimento.NumeroPDV, string.Join(",", idsNotasPrazoVenda), caixaDoMovimento.DataMovimento));

                    List<int> idsNotasPrazoCanceladasNaRetaguarda = new List<int>();
                    // Rows are collected only when the first returned id is positive.
                    if (!Util.IsEmpty(requisicoes) && !Util.IsEmpty(requisicoes.Tables[0]) && (requisicoes.Tables[0].Rows[0]).Field<int>(0) > 0)
                    {
                        foreach (DataRow requisicao in requisicoes.Tables[0].Rows)
                            idsNotasPrazoCanceladasNaRetaguarda.Add((requisicao).Field<int>(0));
                    }

                    // Items and instalments are queued before the requisition itself, so when the
                    // list runs in order the children are gone before their parent.
                    if (idsNotasPrazoCanceladasNaRetaguarda.Count > 0)
                    {
                        string sqlDeleteItensNota = string.Format("DELETE FROM ITEM_REQUISICAO WHERE EMPRESA_ID = {0} AND REQUISICAO_ID IN ({1})",
                            RegistroConexaoAtual.IdEmpresa, string.Join(",", idsNotasPrazoCanceladasNaRetaguarda));
                        comandos.Add(sqlDeleteItensNota);

                        string sqlDeleteParcelasNota = string.Format("DELETE FROM PARCELA_CREDIARIO WHERE EMPRESA_ID = {0} AND REQUISICAO_ID IN ({1})",
                            RegistroConexaoAtual.IdEmpresa, string.Join(",", idsNotasPrazoCanceladasNaRetaguarda));
                        comandos.Add(sqlDeleteParcelasNota);

                        string sqlDeleteNota = string.Format("DELETE FROM REQUISICAO WHERE EMPRESA_ID = {0} AND REQUISICAO_ID IN ({1})",
                            RegistroConexaoAtual.IdEmpresa, string.Join(",", idsNotasPrazoCanceladasNaRetaguarda));
                        comandos.Add(sqlDeleteNota);
                    }
                }
                #endregion
                else
                {
                    tabela = "REQUISICAO";

                    // Same block arithmetic as for cheques. Each note uses one id for its
                    // REQUISICAO row, and its instalments and items reuse that id.
                    int sequenciaIdentificadorTabela = ComunicacaoRetaguarda.ObterProximoIdTabela(tabela, qtdeNotasPrazo);
                    sequenciaIdentificadorTabela -= qtdeNotasPrazo - 1;
                    foreach (Pagamento pagamento in pagamentos)
                    {
                        if (pagamento.DetalhePgtoNotaPrazo == null)
                            continue;
                        // The table name is reset on every payment because the instalment and item
                        // blocks below change it. Without this, the next note's header would be
                        // built for the wrong table.
                        tabela = "REQUISICAO";

                        camposComandoReplicacao.Clear();
                        // The company comes from the requisition itself here, while the customer's
                        // company id comes from RegistroConexaoAtual.ObterIdEmpresaClientes.
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("EMPRESA_ID", pagamento.DetalhePgtoNotaPrazo.Requisicao.EmpresaId));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("REQUISICAO_ID", sequenciaIdentificadorTabela));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixaDoMovimento.DataMovimento, true));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("TURNO_ID", (int)caixaDoMovimento.Turno));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("PDV_ID", (int)caixaDoMovimento.NumeroPDV));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("DAT_FECHAMENTO", pagamento.DetalhePgtoNotaPrazo.Requisicao.DataFechamento, true));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("TIPO", 0));

                        // A customer without a term stops the whole replication. Commands already
                        // appended for earlier payments stay in the caller's list.
                        if (pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Prazo == null || pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Prazo.Id <= 0)
                            throw new Exception(string.Format("O cliente com ID={0} (código {1}) atualmente não está vinculado a um 'Prazo', mas já foram emitidas Notas a Prazo para ele. Por favor, vincule-o ao prazo adequado.", pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id, pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Codigo));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("PRAZO_ID", pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Prazo.Id));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", RegistroConexaoAtual.ObterIdEmpresaClientes()));
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("PESSOA_ID", pagamento.DetalhePgtoNotaPrazo.Requisicao.Cliente.Id));
                        if (pagamento.DetalhePgtoNotaPrazo.Requisicao.Conveniado != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Conveniado.Id > 0)
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("CONVENIADO_PESSOA_ID", pagamento.DetalhePgtoNotaPrazo.Requisicao.Conveniado.Id));
                        // preencherVinculoNFRequisicao receives the sale and the same field list
                        // by ref, so it can add its fields to this REQUISICAO row.
                        preencherVinculoNFRequisicao(venda, ref camposComandoReplicacao);
                        if (idECFConsumidor > 0)
                            camposComandoReplicacao.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idECFConsumidor));
                        // The document number is the COO with 6 digits when present, else the
                        // NFC-e number with 6 digits, else the NF-e or NF-e SAT number with 9
                        // digits. For example, COO 482 becomes "000482" and NF-e 1234 becomes
                        // "000001234".
                        if (venda != null)
                        {
                            if (venda.NumeroCOO > 0)
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", venda.NumeroCOO.ToString("000000"), true));
                            else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString("000000"), true));
                            else if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFeSAT)
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString("000000000"), true));
                        }
                        else if (receita != null)
                        {
                            if (receita.NumeroCOO > 0)
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", receita.NumeroCOO.ToString("000000"), true));
                        }
                        if (venda != null)
                        {
                            // Hyphens are removed from the plate, so "ABC-1234" is sent as
                            // "ABC1234". Make is limited to 10 characters and driver to 20.
                            if (!Util.IsNullOrTrimEmpty(venda.PlacaVeiculo))
                            {
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("PLACA_ID", venda.PlacaVeiculo.Replace("-", ""), true));
                            }
                            if (!Util.IsNullOrTrimEmpty(venda.MarcaVeiculo))
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("MARCA", Util.SubstringEx(venda.MarcaVeiculo, 10), true));
                            if (venda.Kilometragem > 0)
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("KM", venda.Kilometragem));
                            if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("MOTORISTA", Util.SubstringEx(venda.Motorista, 20), true));
                            // HORIMETRO is sent only when the REQUISICAO table has that column.
                            if (SQLUtil.VerificarExistenciaCampoTabelaPFWin(tabela, "HORIMETRO"))
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("HORIMETRO", venda.Horimetro));
                        }
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("VAL_TOTAL", pagamento.DetalhePgtoNotaPrazo.Requisicao.Valor));
                        // CFWIN_ID keeps the local requisition id. The cancellation path later
                        // uses it to find this row.
                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("CFWIN_ID", pagamento.DetalhePgtoNotaPrazo.Requisicao.Id));
                        comandos.Add(SQLUtil.ObterComandoSQL(tabela, camposComandoReplicacao, TiposComandoSQL.INSERT, string.Empty));


                        // Instalments are written only for sales. All of them share the note's
                        // reserved REQUISICAO_ID and are numbered by their own instalment number.
                        if (venda != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas.Count > 0)
                        {
                            tabela = "PARCELA_CREDIARIO";
                            foreach (ParcelaCrediario parcela in pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                            {
                                camposComandoReplicacao.Clear();
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("EMPRESA_ID", pagamento.DetalhePgtoNotaPrazo.Requisicao.EmpresaId));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("REQUISICAO_ID", sequenciaIdentificadorTabela));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("PARCELA_CREDIARIO_ID", parcela.NumeroParcela));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("DAT_VENCIMENTO", parcela.DataVencimento));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", parcela.NumeroDocumento));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("VAL_TOTAL", Math.Round(parcela.Valor, 2)));

                                comandos.Add(SQLUtil.ObterComandoSQL(tabela, camposComandoReplicacao, TiposComandoSQL.INSERT, string.Empty));
                            }
                        }

                        // The same list of valid items is attached to every note payment of the
                        // operation, under that note's REQUISICAO_ID.
                        if (!Util.IsNullOrEmpty(itensVendaValidos))
                        {
                            tabela = "ITEM_REQUISICAO";
                            foreach (ItemVenda item in itensVendaValidos)
                            {
                                camposComandoReplicacao.Clear();
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("EMPRESA_ID", pagamento.DetalhePgtoNotaPrazo.Requisicao.EmpresaId));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("REQUISICAO_ID", sequenciaIdentificadorTabela));
                                // Only one reference is written, with product, service and fuel
                                // tried in that order. An item with none of them gets no reference
                                // column.
                                if (item.Produto != null && item.Produto.Id > 0)
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("PRODUTO_ID", item.Produto.Id));
                                else if (item.Servico != null && item.Servico.Id > 0)
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("SERVICO_ID", item.Servico.Id));
                                else if (item.Combustivel != null && item.Combustivel.Id > 0)
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", item.Combustivel.Id));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("TIPO_VENDA_ID", 2));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("QTDE", item.Quantidade));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("PRC_UNITARIO", item.PrecoUnitario));
                                if (item.PrecoEspecial > 0)
                                {
                                    // When a subtotal discount or surcharge was spread onto the
                                    // item, the effective unit price is sent if it differs from
                                    // the special price. For example, a total of 45.00 for 10
                                    // units gives 4.50, which replaces a special price of 4.60.
                                    if (item.ValorRateadoDescontoAcrescimoSubtotal > 0 && Math.Round(item.ValorTotal / item.Quantidade, 2) != item.PrecoEspecial)
                                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("PRC_ESPECIAL", Math.Round(item.ValorTotal / item.Quantidade, 2)));
                                    else
                                        camposComandoReplicacao.Add(new CampoInstrucaoSQL("PRC_ESPECIAL", item.PrecoEspecial));
                                }
                                if (item.PrecoFaturamento > 0)
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("PRC_FATURAMENTO", item.PrecoFaturamento));
                                camposComandoReplicacao.Add(new CampoInstrucaoSQL("VAL_ITEM", item.ValorTotal));

                                // Discount and gross values are sent only when
                                // ValidaDescAcresReadOnlyPFwin returns false. A surcharge is
                                // stored negative. With ValorTotal 100, a discount of 5 gives
                                // VAL_DESC_ACRES 5 and VAL_BRUTO 95, and a surcharge of 5 gives -5
                                // and 105.
                                double valorDescontoAcrescimo = item.ValorDescontoAcrescimo;
                                if (!ValidaDescAcresReadOnlyPFwin())
                                {
                                    if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                    {
                                        valorDescontoAcrescimo = -valorDescontoAcrescimo;
                                    }
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("VAL_DESC_ACRES", valorDescontoAcrescimo));
                                    camposComandoReplicacao.Add(new CampoInstrucaoSQL("VAL_BRUTO", (item.ValorTotal - valorDescontoAcrescimo)));
                                }

                                comandos.Add(SQLUtil.ObterComandoSQL(tabela, camposComandoReplicacao, TiposComandoSQL.INSERT, string.Empty));
                            }
                        }
                        // The local-to-back-office mapping is recorded once per note, and Add
                        // throws on a repeated requisition id. The shared id only moves on after
                        // the note's instalments and items have used it.
                        associacaoIdsNotasPrazoReplicadasVenda.Add(pagamento.DetalhePgtoNotaPrazo.Requisicao.Id, sequenciaIdentificadorTabela);
                        ++sequenciaIdentificadorTabela;
                    }
                }
            }
            #endregion
        }
    }
}
