/*
 * Copies queued changes from a source DataSet into the NHibernate session `Sessao`, in one of two
 * modes. With no task table, every row of every table in the DataSet is inserted, with a commit
 * every 40 rows. With a task table, each task (insert, update or delete on a table and key) is
 * checked, skipped when other tasks make it obsolete, and applied. Successes are committed in
 * groups of 20, and each group commit also moves `ReplicacaoStatus.UltimoIdReplicadoOrigemPF`
 * forward. A failed task rolls back its group, throws the session away and records or updates a
 * `ReplicacaoFalha`, then the same loop goes on with a fresh table of the rest of the queue.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using NHibernate;
using NHibernate.SqlCommand;
using NHibernate.Criterion;
using System.Linq.Expressions;

using ReplicacaoFalhaNegocio = Melnorel.RenlaZa.Business.ReplicacaoFalha;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region Propriedades
        /// <summary>
        /// Can be replaced while a batch runs: after a task fails, the session is closed, set to
        /// null and rebuilt through `Sistema.ConfigurarSessao`, so callers should read it again
        /// after `Processar` rather than keep an earlier reference.
        /// </summary>
        public ISession Sessao { get; set; }
        /// <summary>
        /// Reset to zero at the start of each public `Processar(conexao, ...)` call and raised once
        /// per failed row or task, including failures in recursive batch calls, which do not reset
        /// it.
        /// </summary>
        public Int32 QuantidadeErros { get; private set; }
        #endregion

        #region Métodos Públicos
        /// <summary>
        /// Método que realiza a replicação de um DataSet.
        /// </summary>
        /// <param name="dadosPF">DataSet com os registros a serem replicados.</param>
        /// <param name="dadosReplicacao">Tarefas de replicação a serem processadas.</param>
        /// <param name="replicacaoStatus">Objeto contendo os dados da replicação.</param>
        public void Processar(DataSet dadosPF, DataTable dadosReplicacao, ReplicacaoStatus replicacaoStatus)
        {
            // A null connection is what `Sistema.ConfigurarSessao` receives if the session has to
            // be rebuilt after a task fails.
            Processar(null, dadosPF, dadosReplicacao, replicacaoStatus);
        }

        /// <summary>
        /// `conexao` is only used to rebuild `Sessao` after a failed task. A null `dadosReplicacao`
        /// selects the full-copy mode that inserts every row; otherwise only the listed tasks are
        /// applied.
        /// </summary>
        public void Processar(ConexaoBancoDados conexao, DataSet dadosPF, DataTable dadosReplicacao, ReplicacaoStatus replicacaoStatus)
        {
            // Makes sure the shared static lists on `Replicador` are non-null before any row is
            // processed.
            if (Replicador.ListaIdsClientesRecalcularPosicaoCredito == null)
                Replicador.ListaIdsClientesRecalcularPosicaoCredito = new List<int>();

            if (Replicador.RecalculosEstoqueTanquePendentes == null)
                Replicador.RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>();

            // Counts errors for this call only; the recursive batch calls below keep adding to the
            // same counter.
            QuantidadeErros = 0;

            if (dadosReplicacao == null)
            {
                // Full-copy mode: each table gets its own sequence of transactions, and a failed
                // row is logged and counted without stopping the rest of the table.
                for (int i = 0; i < dadosPF.Tables.Count; i++)
                {
                    int totalRegistrosTabela = dadosPF.Tables[i].Rows.Count;

                    ITransaction tx = null;

                    // Resets `Fiscal`'s per-thread insert/delete tracking before the first
                    // transaction of the table, so nothing tracked for a previous table carries
                    // over.
                    Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                    string strID = null;
                    for (int j = 0; j < totalRegistrosTabela; j++)
                    {
                        // Progress is the share of rows already handled in this table, e.g. row 20
                        // of 80 reports 25; it resets to 0 for each table.
                        Replicador.InformarProgressoReplicacao((int)(((double)j / (double)totalRegistrosTabela) * 100), null);
                        try
                        {
                            // Every 40th row closes the open transaction. For example, at j = 40
                            // rows 0 to 39 are committed and a new transaction is opened for row
                            // 40. At j = 0, `tx` is still null, so nothing is committed.
                            if (j % 40 == 0)
                            {
                                if (tx != null)
                                {
                                    // `Fiscal.AtualizarControleAlteracaoDados` always runs on the
                                    // session just before a commit, here and in the batch path.
                                    Fiscal.AtualizarControleAlteracaoDados(Sessao);
                                    tx.Commit();
                                }

                                tx = null;
                            }

                            if (tx == null)
                            {
                                // Clearing the session before each transaction drops the entities
                                // loaded by earlier batches, so every batch starts with an empty
                                // first-level cache.
                                Sessao.Clear();

                                tx = Sessao.BeginTransaction();

                                Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                            }

                            // Cleared before each row so that a failure reports this row's key, or
                            // NULL, and not the previous row's key; the called `Processar` fills
                            // it by reference.
                            strID = null;
                            Processar(dadosPF.Tables[i].Rows[j], dadosPF.Tables[i].TableName, ref strID, TiposOperacaoReplicacao.Insert);

                            // The last row commits whatever partial batch remains, e.g. rows 40 to
                            // 57 of a 58-row table.
                            if (j == totalRegistrosTabela - 1)
                            {
                                Fiscal.AtualizarControleAlteracaoDados(Sessao);
                                tx.Commit();
                            }
                        }
                        catch (Exception e)
                        {
                            // Rolling back also discards the earlier rows of the same 40-row
                            // batch, which are not retried. Setting `tx` to null makes the next
                            // row open a new transaction even when it is not at a multiple of 40.
                            tx.Rollback();
                            tx = null;
                            Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();

                            string msg = String.Format("{0} ({1}) -> {2}", dadosPF.Tables[i].TableName, strID ?? "NULL", Util.GetExceptionDetails(e));
                            Sistema.RegistrarEvento(TipoRegistroEvento.Erro, msg);
                            Util.GerarLog(TiposLog.ReplicadorNFPaulista, "ERRO NA REPLICAÇÃO INICIAL: " + msg);

                            QuantidadeErros++;
                        }
                    }
                }
            }
            else
            {
                processarLoteReplicacao(conexao, dadosPF, dadosReplicacao, replicacaoStatus);
            }
        }

        /// <summary>
        /// Applies the rows of `dadosReplicacao` in their order. Each row has REPLICACAO_CFWIN_ID,
        /// TABELA, CHAVE_PRIMARIA and OPERACAO. When a task fails, the method handles the failure
        /// and then its loop starts again on a copy of the remaining rows.
        /// </summary>
        private void processarLoteReplicacao(ConexaoBancoDados conexao, DataSet dadosPF, DataTable dadosReplicacao, ReplicacaoStatus replicacaoStatus)
        {
            ITransaction tx = null;
            TiposOperacaoReplicacao tipo = TiposOperacaoReplicacao.Insert;
            string id = string.Empty;
            string nomeTabela = string.Empty;
            int quantidadeRegistros = dadosReplicacao.Rows.Count;
            int idReplicacaoCfWin = 0;

            List<int> idsTarefasReplicacaoSucesso = new List<int>();
            int ultimoIdReplicacao = replicacaoStatus.UltimoIdReplicadoOrigemPF;

            for (int indexRow = 0; indexRow < quantidadeRegistros; indexRow++)
            {
                // Set only while `efetivarLoteReplicacao` commits, so the catch block can tell a
                // failed commit from a failed task.
                bool falhouPorTransacao = false;
                string mensagemErroGravacao = string.Empty;
                bool tratarErro = false;

                try
                {
                    // A transaction is opened lazily on the first row and again after each commit;
                    // a session clear and a `Fiscal` reset go with each new one.
                    if (tx == null)
                    {
                        Sessao.Clear();

                        tx = Sessao.BeginTransaction();

                        Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                    }

                    // Single quotes are doubled only where the key is placed inside quoted
                    // `DataTable.Select` filter strings below. A null CHAVE_PRIMARIA throws here
                    // and is handled as a failed task.
                    id = dadosReplicacao.Rows[indexRow].Field<string>("CHAVE_PRIMARIA").ToString();

                    // Any OPERACAO other than "I" or "U" is treated as a delete.
                    tipo = (dadosReplicacao.Rows[indexRow].Field<string>("OPERACAO") == "I" ? TiposOperacaoReplicacao.Insert :
                            dadosReplicacao.Rows[indexRow].Field<string>("OPERACAO") == "U" ? TiposOperacaoReplicacao.Update : TiposOperacaoReplicacao.Delete);
                    nomeTabela = dadosReplicacao.Rows[indexRow].Field<string>("TABELA");
                    // `Field<int>` requires a non-null integer task id; this id drives ordering,
                    // skip checks and the resume point.
                    idReplicacaoCfWin = dadosReplicacao.Rows[indexRow].Field<int>("REPLICACAO_CFWIN_ID");

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.ReplicadorNFPaulista, String.Format("Vai processar a tarefa com ID {0}, tabela {1}, chave {2}", idReplicacaoCfWin, nomeTabela, id));

                    bool pularTarefaReplicacao = false;
                    bool processouTarefaReplicacao = false;
                    int tipoMotivoPular = 0;

                    #region Verificações para identificar se a tarefa deve/pode ser processada
                    // Tabela não existe no DataSet
                    if (!pularTarefaReplicacao)
                    {
                        // Deletes need no source row, so only inserts and updates require the
                        // table to be present in the DataSet.
                        if (tipo != TiposOperacaoReplicacao.Delete && !dadosPF.Tables.Contains(nomeTabela))
                        {
                            // Não encontrado no DataSet, verificar se existe a tabela no PFWin, neste caso só colocar para replicar na próxima parcela.
                            // Se não existir a tabela pode ser que já foi excluída...
                            if (SQLUtil.VerificarExistenciaTabelaPFWin(nomeTabela))
                                throw new Exception("Não foi encontrada a tabela " + nomeTabela + " do PFWin no DataSet (ou houve Deadlock)");
                            else
                            {
                                pularTarefaReplicacao = true;
                                tipoMotivoPular = 1;
                            }
                        }
                    }

                    // Verificar se há tarefa de exclusão para o registro (Incluir/Atualizar)
                    if (!pularTarefaReplicacao)
                    {
                        // Reason 2: an insert or update is obsolete when the same batch has a
                        // later delete of the same table and key, e.g. task 50 updating key 7 is
                        // skipped if task 63 deletes key 7.
                        pularTarefaReplicacao = (tipo == TiposOperacaoReplicacao.Insert || tipo == TiposOperacaoReplicacao.Update) &&
                            !Util.IsNullOrEmpty(dadosReplicacao.Select(string.Format("OPERACAO = 'D' AND TABELA = '{0}' AND CHAVE_PRIMARIA = '{1}' AND REPLICACAO_CFWIN_ID > {2}", nomeTabela, id.Replace("'", "''"), idReplicacaoCfWin)));

                        if (pularTarefaReplicacao)
                            tipoMotivoPular = 2;
                    }

                    // Verificar se há tarefa de inserção para o registro (Atualizar)
                    if (!pularTarefaReplicacao)
                    {
                        // Reason 3: an update is skipped when an earlier insert or update for the
                        // same key is in this batch. That earlier task copies the current source
                        // row, which already holds this change.
                        pularTarefaReplicacao = tipo == TiposOperacaoReplicacao.Update &&
                            !Util.IsNullOrEmpty(dadosReplicacao.Select(string.Format("(OPERACAO = 'I' OR OPERACAO = 'U') AND TABELA = '{0}' AND REPLICACAO_CFWIN_ID < {1} AND CHAVE_PRIMARIA = '{2}'", nomeTabela, idReplicacaoCfWin, id.Replace("'", "''"))));

                        if (pularTarefaReplicacao)
                            tipoMotivoPular = 3;
                    }
                    #endregion

                    if (!pularTarefaReplicacao)
                    {
                        // Operação de Delete
                        if (tipo == TiposOperacaoReplicacao.Delete)
                        {
                            // Deletes pass a null row; after the delete, older open failures for
                            // the same item are marked resolved in the same transaction.
                            Processar(null, nomeTabela, id, tipo);
                            descartarFalhasReplicacaoReferenteItemDeletado(nomeTabela, id, idReplicacaoCfWin);
                            processouTarefaReplicacao = true;
                        }
                        else
                        {
                            DataRow[] linhasProcessar = null;
                            
                            // Returns true only for the two legacy key formats it recognises. In
                            // that case its row selection is used as is, even when it found
                            // nothing.
                            bool realizouTratamentoEspecial = realizarTratamentoEspecialTarefasReplicacaoAntigas(dadosPF, nomeTabela, id.Replace("'", "''"), ref linhasProcessar);
                            
                            if (!realizouTratamentoEspecial)
                            {
                                // Composite keys are matched by position, so key part n compares
                                // with column n of the DataSet table. The table's leading columns
                                // must follow the key order.
                                if (id.Contains("|"))
                                {
                                    // Vai procurar por campos compostos. Ex: ID parcela recebida: 42023|2|1|BOLETO, procura no DataSet pelos campos: ID_RECEB='42023' AND PARCELA='2' AND COD_FORMA_PG='1' AND FORMA_PAGAMENTO='BOLETO'
                                    string[] chaves = id.Split('|');
                                    string campos = string.Empty;
                                    for (int indexChaves = 0; indexChaves < chaves.Length; indexChaves++)
                                    {
                                        if (!Util.IsNullOrTrimEmpty(campos))
                                            campos += " AND ";

                                        campos += dadosPF.Tables[nomeTabela].Columns[indexChaves].ColumnName + "=" + Util.Quoted(chaves[indexChaves].Replace("'", "''"));
                                    }

                                    linhasProcessar = dadosPF.Tables[nomeTabela].Select(campos);
                                }
                                else
                                    linhasProcessar = dadosPF.Tables[nomeTabela].Select(dadosPF.Tables[nomeTabela].Columns[0].ColumnName + "=" + Util.Quoted(id.Replace("'", "''")));
                            }

                            // With no source row, the task is only skipped (reason 4) if a later
                            // delete for the key is queued. Otherwise it fails, so the missing row
                            // is recorded rather than silently dropped.
                            if (Util.IsNullOrEmpty(linhasProcessar))
                            {
                                if (verificarExistenciaTarefaDelecaoItemFilaReplicacao(nomeTabela, id, idReplicacaoCfWin))
                                {
                                    pularTarefaReplicacao = true;
                                    tipoMotivoPular = 4;
                                }
                                else
                                    throw new Exception("Não foi encontrado o ID = " + id + " na tabela " + nomeTabela + " do PFWin (ou ocorreu deadlock)");
                            }
                            else
                            {
                                // Only the first matching row is applied, even if the filter
                                // matches more than one.
                                Processar(linhasProcessar[0], nomeTabela, id, tipo);
                                processouTarefaReplicacao = true;
                            }
                        }
                    }

                    // Skipped tasks count as successes too, so they are committed with the batch
                    // and the resume point moves past them.
                    if (pularTarefaReplicacao || processouTarefaReplicacao)
                    {
                        idsTarefasReplicacaoSucesso.Add(idReplicacaoCfWin);

                        if (pularTarefaReplicacao)
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.ReplicadorNFPaulista, String.Format("Pulou a tarefa com ID {0}, tabela {1}, chave {2} - motivo: {3}", idReplicacaoCfWin, nomeTabela, id, tipoMotivoPular));
                        }
                        else if (processouTarefaReplicacao)
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.ReplicadorNFPaulista, String.Format("Processou a tarefa com ID {0}, tabela {1}, chave {2}", idReplicacaoCfWin, nomeTabela, id));
                        }
                    }

                    // De 20 em 20 tarefas realiza o commit
                    if (idsTarefasReplicacaoSucesso.Count >= 20 || indexRow == quantidadeRegistros - 1)
                    {
                        if (tx != null)
                        {
                            // Raised around the commit only. If `efetivarLoteReplicacao` throws,
                            // the flag stays true and the catch block leaves the task blamed for
                            // the failed commit out of the replay.
                            falhouPorTransacao = true;

                            // The current task id is passed as the new resume point. This relies
                            // on the rows being in ascending id order, as the copies made after
                            // a failure hold them.
                            efetivarLoteReplicacao(tx, replicacaoStatus, idReplicacaoCfWin, idsTarefasReplicacaoSucesso);

                            falhouPorTransacao = false;

                            // Cleared only after a successful commit, so on a failure the list
                            // still holds the tasks whose work was rolled back.
                            idsTarefasReplicacaoSucesso.Clear();
                        }

                        // The group is closed after 20 successes or at the last row. A later row
                        // then opens a fresh transaction and clears the session.
                        tx.Dispose();
                        tx = null;
                    }
                }
                catch (Exception e)
                {
                    // Any failure, whether in a task or in the commit, rolls back the whole
                    // uncommitted group. The NHibernate session is then closed and discarded,
                    // because it should not be reused after an exception. The handling continues
                    // below, outside the try.
                    tratarErro = true;
                    mensagemErroGravacao = e.GetType().ToString() + " - " + Util.GetExceptionDetails(e);

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.ReplicadorNFPaulista, String.Format("Erro na tarefa com ID {0}, tabela {1}, chave {2}", idReplicacaoCfWin, nomeTabela, id) + ": " + mensagemErroGravacao);

                    // Faz o rollback de todos os ids processados até o momento
                    tx.Rollback();

                    // Deu falha
                    Sessao.Clear();
                    Sessao.Close();
                    Sessao.Dispose();
                    tx.Dispose();
                    tx = null;

                    Sessao = null;
                    Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();

                    QuantidadeErros++;
                }

                if (tratarErro)
                {
                    try
                    {
                        // The session was set to null in the catch block, so it is rebuilt from
                        // `conexao` and `Sistema.Sessao` is used from then on.
                        if (Sessao == null)
                        {
                            // A sessão foi descartada na falha e precisa ser inicializada novamente
                            Sistema.ConfigurarSessao(conexao);
                            Sessao = Sistema.Sessao;
                        }
                        
                        if (falhouPorTransacao)
                            idsTarefasReplicacaoSucesso.Remove(idReplicacaoCfWin);

                        // É preciso processar os itens que deram sucesso mas que acarretaram em um commit
                        if (!Util.IsNullOrEmpty(idsTarefasReplicacaoSucesso))
                        {
                            // Tasks that succeeded before the failure were rolled back with it.
                            // Their rows are copied into an empty clone of the task table, in
                            // ascending id order, and replayed by a recursive call. For example,
                            // if tasks 10 to 14 succeed and 15 fails, 10 to 14 are replayed before
                            // 15 is recorded.
                            DataRow[] linhasJaProcessadas = dadosReplicacao.Select(string.Format("REPLICACAO_CFWIN_ID IN ({0})", string.Join(",", idsTarefasReplicacaoSucesso)), "REPLICACAO_CFWIN_ID ASC");
                            DataTable dtJaProcessadas = dadosReplicacao.Clone();
                            foreach (DataRow dr in linhasJaProcessadas)
                                dtJaProcessadas.ImportRow(dr);

                            processarLoteReplicacao(conexao, dadosPF, dtJaProcessadas, replicacaoStatus);
                        }

                        // At most one unresolved failure is looked up per task id: a new one is
                        // registered, or the existing one is updated or handed to
                        // `Replicador.VerificarDescarteFalhaNaoResolvida`.
                        ReplicacaoFalha falha = ReplicacaoFalhaNegocio.RecuperarFalhaNaoResolvida(Sessao, SentidosReplicacao.Origem_para_Destino, idReplicacaoCfWin);

                        if (falha == null)
                        {
                            // The failure action code is derived from the operation: Insert gives
                            // INCL, Update gives ATUA, anything else gives EXCL.
                            string acao = tipo == TiposOperacaoReplicacao.Insert ? "INCL" : tipo == TiposOperacaoReplicacao.Update ? "ATUA" : "EXCL";

                            ReplicacaoFalhaNegocio.RegistrarFalha(Sessao, SentidosReplicacao.Origem_para_Destino, idReplicacaoCfWin, nomeTabela, id, acao, mensagemErroGravacao);
                        }
                        else
                        {
                            // The stored message is compared with the new one cut to 500
                            // characters, ignoring case and outer spaces. A different message
                            // replaces the stored one, and a failure that only logs is not allowed
                            // to stop the rest of the recovery.
                            if (falha.MensagemErro.ToLower().Trim() != Util.SubstringEx(mensagemErroGravacao.ToLower().Trim(), 500))
                            {
                                // Se a mensagem de erro for diferente da já existente, atualiza a mensagem com a nova falha
                                try
                                {
                                    ReplicacaoFalhaNegocio.AtualizarFalhaRegistrada(Sessao, falha, Util.SubstringEx(mensagemErroGravacao, 500));
                                }
                                catch (Exception ex)
                                {
                                    string erroTexto = "ERRO: " + Util.GetExceptionDetails(ex);
                                    Util.GerarLog(TiposLog.ReplicadorNFPaulista, "Erro na atualização do registro de falha de replicação (R->C): " + erroTexto + " - Motivo da falha na replicação: " + mensagemErroGravacao);
                                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, String.Format("{0} ({1}) -> {2}", "REPLICACAO_FALHA", idReplicacaoCfWin, erroTexto));
                                }
                            }
                            else
                            {
                                //Tenta descartar a falha caso a exceção se repita
                                Replicador.VerificarDescarteFalhaNaoResolvida(falha);
                            }
                        }

                        // Moves the resume point past the failed task, so the normal queue does
                        // not pick it up again; only its failure record keeps it pending.
                        if (replicacaoStatus.UltimoIdReplicadoOrigemPF < idReplicacaoCfWin)
                            Replicacao.AtualizarUltimoIdReplicado(Sessao, replicacaoStatus, SentidosReplicacao.Origem_para_Destino, idReplicacaoCfWin);

                        // Necessário realizar o processamento dos demais registros
                        DataRow[] linhasNaoProcessadas = dadosReplicacao.Select(string.Format("REPLICACAO_CFWIN_ID > {0}", idReplicacaoCfWin), "REPLICACAO_CFWIN_ID ASC");
                        DataTable dtNaoProcessados = dadosReplicacao.Clone();
                        foreach (DataRow dr in linhasNaoProcessadas)
                            dtNaoProcessados.ImportRow(dr);

                        // This loop goes on with the copy from its first row, so a failure adds
                        // no level of recursion.
                        dadosReplicacao = dtNaoProcessados;
                        quantidadeRegistros = dadosReplicacao.Rows.Count;
                        idsTarefasReplicacaoSucesso.Clear();
                        indexRow = -1;
                    }
                    catch (Exception e)
                    {
                        string erroTexto = Util.GetExceptionDetails(e);
                        string msgErro = "ERRO no tratamento de falha de replicação (R->C): " + erroTexto + " - Erro original: " + mensagemErroGravacao + " - ID Replicação: " + idReplicacaoCfWin.ToString();
                        Util.GerarLog(TiposLog.ReplicadorNFPaulista, msgErro);
                        Sistema.RegistrarEvento(TipoRegistroEvento.Erro, String.Format("{0} ({1}) -> {2}", "FALHA NO TRATAMENTO DE ERRO DO REPLICADOR", idReplicacaoCfWin, msgErro));

                        // Any error during recovery stops replication by throwing a new exception
                        // that carries only the combined message text, so the caller sees the
                        // original failure and the recovery error together.
                        throw new Exception(msgErro);
                    }
                }
            }
        }

        /// <summary>
        /// Verifica se existe situações específicas de erro em tarefas antigas geradas que não tinham ID/chave primária e precisam de tratamento especial
        /// </summary>
        private bool realizarTratamentoEspecialTarefasReplicacaoAntigas(DataSet dadosPF, string tabela, string id, ref DataRow[] registros)
        {
            // Returns false for every other table, so the caller falls back to the generic key
            // lookup.
            bool realizou = false;

            // Tratamento para tarefas de replicação antigas para as tabelas PERFIL_IBPT e ALIQUOTAS_IBPT que tem erro de sincronização
            if (tabela == "PERFIL_IBPT")
            {
                // A PERFIL_IBPT key that is not made only of digits is treated as a VERSAO value
                // instead of the key column.
                if (id != Util.ObterApenasNumeros(id)) // Se não for apenas números se trata do ID VERSAO
                {
                    registros = dadosPF.Tables[tabela].Select("VERSAO=" + Util.Quoted(id));
                    realizou = true;
                }
            }
            else if (tabela == "ALIQUOTAS_IBPT")
            {
                // Only four-part ALIQUOTAS_IBPT keys are handled here. UF is quoted as text while
                // TIPO, CODIGO and EX are placed in the filter unquoted, so those parts are
                // compared as values, not strings.
                if (id.Contains("|"))
                {
                    string[] partes = id.Split('|');
                    if (partes.Length == 4) // Chave primária na tabela ALIQUOTAS_IBPT agora é: UF|TIPO|CODIGO|EX
                    {
                        registros = dadosPF.Tables[tabela].Select(string.Format("UF={0} AND TIPO={1} AND CODIGO={2} AND EX={3}", Util.Quoted(partes[0]), partes[1], partes[2], partes[3]));
                        realizou = true;
                    }
                }
            }

            return realizou;
        }

        private static void replicarNoArquivoTXT(Melnorel.RenlaZa.Data.Enum.TiposOperacaoReplicacao tipo, string id, DataRow registro, string caminhoDoArquivo, string tabela)
        {
            // Tabela normal
            if (!File.Exists(Path.Combine(caminhoDoArquivo, tabela + ".txt")))
            {
                StreamWriter arquivo = new StreamWriter(Path.Combine(caminhoDoArquivo, tabela + ".txt"), true);
                arquivo.Flush();
                arquivo.Close();
            }
            List<String> tabelaListString = Replicacao.ObterListStringDoArquivoTXT(tabela, caminhoDoArquivo);

            // Tabela de exclusões
            if (!File.Exists(Path.Combine(caminhoDoArquivo, "EXCLUSAO.txt")))
            {
                StreamWriter arquivo = new StreamWriter(Path.Combine(caminhoDoArquivo, "EXCLUSAO_TEMP.txt"), true);
                arquivo.Flush();
                arquivo.Close();
            }
            List<String> tabelaExclusaoListString = Replicacao.ObterListStringDoArquivoTXT("EXCLUSAO", caminhoDoArquivo);

            Replicacao.ReplicarRegistroParaArquivoTXT(registro, caminhoDoArquivo, tipo, id, 
                tabelaListString, tabela, tabelaExclusaoListString);

        }

        /// <summary>
        /// Verifica se existe alguma tarefa de deleção na fila de replicação posterior ao ID de referência que tenha o mesmo ID do registro para replicar
        /// </summary>
        private bool verificarExistenciaTarefaDelecaoItemFilaReplicacao(string nomeTabelaPFWin, string chavePrimaria, int idTarefaReplicacao)
        {
            // An open failure already recorded for this task means the row must eventually be
            // copied. The method then returns false without looking for deletes, so the caller
            // fails the task again.
            ReplicacaoFalha falha = ReplicacaoFalhaNegocio.RecuperarFalhaNaoResolvida(Sessao, SentidosReplicacao.Origem_para_Destino, idTarefaReplicacao);
            bool encontrou = false;

            // Se já existe um controle de falha pendente então precisará inserir o registro para resolver o mesmo, neste caso não deve ser
            // considerado que fora apagado, pois roda o risco de não replicar as inclusões/atualizações e também as exclusões/atualizações posteriormente
            if (falha == null)
            {
                try
                {
                    // The delete list is loaded from the source queue on first use and kept in
                    // `Replicador.TarefasReplicacaoDelecaoPendentes`. Later calls reuse it even
                    // with a different task id. An empty result is not cached, so the query runs
                    // again next time.
                    if (Replicador.TarefasReplicacaoDelecaoPendentes == null)
                    {
                        DataSet dados = Replicador.ComunicacaoRetaguarda.ObterDados(
                            String.Format("SELECT r.tabela, r.chave_primaria FROM replicacao_cfwin r WHERE r.replicacao_cfwin_id > {0} AND r.operacao = 'D'", idTarefaReplicacao));

                        if (dados != null && !Util.IsEmpty(dados) && !Util.IsNullOrEmpty(dados.Tables) && !Util.IsNullOrEmpty(dados.Tables[0].Rows))
                            Replicador.TarefasReplicacaoDelecaoPendentes = dados.Tables[0];
                    }

                    if (Replicador.TarefasReplicacaoDelecaoPendentes != null && !Util.IsNullOrEmpty(Replicador.TarefasReplicacaoDelecaoPendentes.Rows))
                    {
                        foreach (DataRow row in Replicador.TarefasReplicacaoDelecaoPendentes.Rows)
                        {
                            // Table names compare case-insensitively, keys exactly, as they
                            // are stored in the queue.
                            if (row.Field<string>(0).ToUpper() == nomeTabelaPFWin.ToUpper() && row.Field<string>(1) == chavePrimaria)
                            {
                                encontrou = true;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed lookup is only logged and returns false, so the caller treats the
                    // missing row as an error.
                    Util.GerarLog(TiposLog.ReplicadorNFPaulista, "ERRO consultando existência de tarefas de deleção na fila de replicação: " + Util.GetExceptionDetails(ex));
                }
            }

            return encontrou;
        }

        /// <summary>
        /// Efetiva algumas tarefas de replicação (grava na Retaguarda e comita transação)
        /// </summary>
        /// <param name="transaction">Transação do banco de dados</param>
        /// <param name="replicacaoStatus">Status de replicação</param>
        /// <param name="ultimoIdReplicado">Último ID de replicação processado</param>
        /// <param name="idsReplicacaoSucesso">IDs de replicação com sucesso</param>
        private void efetivarLoteReplicacao(ITransaction transaction, ReplicacaoStatus replicacaoStatus, int ultimoIdReplicado, List<int> idsReplicacaoSucesso)
        {
            // This uses the resume point from before the batch, because the status is only
            // advanced further down. Only tasks replayed from an earlier failure can then have
            // their failures marked resolved.
            List<int> idsReplicacaoFalhaResolvida = obterIdsReplicacoesFalhaResolvida(idsReplicacaoSucesso, replicacaoStatus.UltimoIdReplicadoOrigemPF);
            bool atualizarReplicacaoStatus = false;

            // Atualizar falhas anteriores que foram resolvidas
            if (!Util.IsNullOrEmpty(idsReplicacaoFalhaResolvida))
            {
                List<ReplicacaoFalha> falhasExistentes = ReplicacaoFalhaNegocio.RecuperarFalhasNaoResolvidas(Sessao, SentidosReplicacao.Origem_para_Destino, idsReplicacaoFalhaResolvida);
                int maiorId = 0;

                foreach (ReplicacaoFalha falha in falhasExistentes)
                {
                    falha.Resolvida = true;
                    falha.DataHoraResolucao = DateTime.Now;

                    Sessao.Update(falha);

                    // `maiorId` ends as the Id of the last failure returned, and it is stored in
                    // the status only when that Id is above zero.
                    maiorId = falha.Id;
                }

                if (maiorId > 0)
                {
                    replicacaoStatus.IdUltimaFalhaResolvida = maiorId;
                    atualizarReplicacaoStatus = true;
                }
            }

            // Atualizar o último ID de replicação lido
            if (replicacaoStatus.UltimoIdReplicadoOrigemPF < ultimoIdReplicado)
            {
                // The status object is changed in memory and saved in the same transaction as the
                // copied data. The resume point and the data are therefore committed or rolled
                // back together.
                replicacaoStatus.UltimoIdReplicadoOrigemPF = ultimoIdReplicado;
                atualizarReplicacaoStatus = true;
            }

            if (atualizarReplicacaoStatus)
                Sessao.Update(replicacaoStatus);

            Fiscal.AtualizarControleAlteracaoDados(Sessao);

            // Flushes pending updates (failures, status, the `Fiscal` changes) before committing,
            // so that any errors from writing them are raised before the commit.
            Sessao.Flush();
            transaction.Commit();

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.ReplicadorNFPaulista, String.Format("Efetivou lote de replicação (R->C)"));
        }

        /// <summary>
        /// Obtem os IDs de replicação que se refere as falhas que foram resolvidas
        /// </summary>
        /// <param name="idsReplicacaoSucesso">Lista com os IDs de replicação que foram com sucesso</param>
        /// <param name="ultimoIdProcessado">Último ID processado na replicação</param>        
        private List<int> obterIdsReplicacoesFalhaResolvida(List<int> idsReplicacaoSucesso, int ultimoIdProcessado)
        {
            // No caso do resolvido ID Falha, precisa ser guardado o maior ID de replicação que deu sucesso e resolveu o problema e for menor ou igual que o Último ID Processado,
            // pois se o próximo registro falhar não pode contar que como resolvido o que fora executado depois do evento da falha
            // Ex: O caixa realiza uma venda e gera 2 avisos de replicação, o primeiro não tem problema de duplicidade, mas o segundo é duplicado.
            // Se o segundo registro for resolvido sem que o primeiro não tenha sido replicado, então não deve desconsiderar o evento
            // Quando isto ocorre não deve-se guardar o ID da falha resolvida, para fazer isto precisa ter um controle no Status de Replicação do último ID de replicação que foi processado
            // para poder comparar e atualizar o Resolvido ID Falha somente no último ^^ processado
            return idsReplicacaoSucesso.Where(id => id <= ultimoIdProcessado).ToList();
        }

        /// <summary>
        /// Descarta todas as falhas de replicação (em aberto) que se referem ao item com o qual foi tratada a tarefa de replicação de exclusão que está sendo realizada no momento
        /// </summary>
        /// <param name="nomeTabela">Nome da tabela</param>
        /// <param name="chavePrimaria">Chave primária do registro</param>
        /// <param name="idTarefaReplicacaoExclusao">ID da tarefa de replicação</param>
        private void descartarFalhasReplicacaoReferenteItemDeletado(string nomeTabela, string chavePrimaria, int idTarefaReplicacaoExclusao)
        {
            // Every unresolved failure for the same table and key is marked resolved by the
            // delete, except a failure recorded for this delete task itself. The updates are
            // written by the caller's commit.
            List<ReplicacaoFalha> falhasExistentes = ReplicacaoFalhaNegocio.RecuperarFalhasNaoResolvidasItemEspecifico(Sessao, SentidosReplicacao.Origem_para_Destino, nomeTabela, chavePrimaria);
            foreach (ReplicacaoFalha falha in falhasExistentes)
            {
                if(falha.IdTarefaReplicacao != idTarefaReplicacaoExclusao) // Deve marcar como resolvida as falhas de todos os IDs de tarefa de replicação, mas não da tarefa de exclusão
                {
                    falha.Resolvida = true;
                    falha.DataHoraResolucao = DateTime.Now; // Considera como se tivesse sido resolvido por causa da deleção do registro

                    Sessao.Update(falha);
                }
            }
        }

        /// <summary>
        /// Adequa os detalhes para realizar a replicação.
        /// </summary>
        /// <param name="dadosPF">Registros a serem replicados.</param>
        /// <param name="nomeTabela">Nome da tabela.</param>
        /// <param name="id">Identificador do registro.</param>
        /// <param name="tipo">Tipo de operação da tarefa (inserção, atualização ou deleção).</param>
        public void Processar(DataRow dadosPF, string nomeTabela, string id, TiposOperacaoReplicacao tipo)
        {
            // The key is passed by reference to the other overload. Any change it makes stays in
            // this method's copy of `id`, so the caller's string is never altered.
            Processar(dadosPF, nomeTabela, ref id, tipo);
        }
        #endregion
    }
}
