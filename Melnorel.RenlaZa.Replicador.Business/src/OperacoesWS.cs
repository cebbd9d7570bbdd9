/*
 * Runs database work for a web-service host against a Firebird database: a connectivity probe,
 * transactional batches of write commands, multi-statement scripts that record per-script status
 * rows, and queries loaded into a DataSet. Each public method reads the ReutilizarConexao setting
 * once into static flags. It then either borrows an entry from a static pool of up to 10 open
 * connections guarded by lockObject, or opens a dedicated connection. In finally it hands a pooled
 * entry back by setting Livre, or, after an outer exception, closes it and removes it from the
 * pool. Write payloads arrive compressed, may be encrypted (prefix |C|) and may ask for the
 * administrator user (prefix |SYSDBA|), which skips the pool. Failures come back as text or
 * compressed bytes instead of being thrown, and all logging goes through one lazily created
 * OperacoesPFWin.
 */
namespace Melnorel.RenlaZa.Replicador.Business
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using FirebirdSql.Data.Isql;
    using FirebirdSql.Data.FirebirdClient;
    using System.Net;
    using Melnorel.RenlaZa.Data;
    using System.Configuration;

    /// <summary>
    /// Classe de operações de Web Services
    /// </summary>
    public class OperacoesWS
    {
        /// <summary>
        /// Shared pool; each entry pairs an open connection with a Livre flag. Entries are added
        /// only by obterConexaoBD, which caps the list at 10. They are removed only when a method
        /// that borrowed one ends with an outer exception, so a healthy connection stays open
        /// across requests.
        /// </summary>
        private static List<controleConexaoBD> conexoesBD = new List<controleConexaoBD>();
        /// <summary>
        /// Guards additions, removals and the free-entry search on conexoesBD. obterConexaoBD holds
        /// it for its whole search, including the sleeps between retries.
        /// </summary>
        private static object lockObject = new object();
        /// <summary>
        /// Holds the ReutilizarConexao setting once read. True routes non-SYSDBA requests through
        /// the pool; false gives every request its own connection, closed at the end.
        /// </summary>
        private static bool reutilizarConexao = false;
        /// <summary>
        /// Set after the first read, so the setting is read once by whichever public method runs
        /// first and kept for the life of the process.
        /// </summary>
        private static bool leuParametroReutilizarConexao = false;
        /// <summary>
        /// Separates an optional table name from its query inside one ObterDadosPFWin command. For
        /// example "CLIENTES|&lt;#&gt;|SELECT ..." fills a table named CLIENTES.
        /// </summary>
        private static string separadorNomeTabela = "|<#>|";
        /// <summary>
        /// Splits ExecutarComando and ObterDadosPFWin payloads into commands. When it is absent,
        /// those methods split on ';' instead. It is exposed through SeparadorComandosSQL so
        /// callers can build payloads with it.
        /// </summary>
        private static string separadorComandosSQL = "|<;>|";
        /// <summary>
        /// Created on first use by ObterGerenciadorOperacoesPFWin and shared by every instance.
        /// This class uses it only for logging.
        /// </summary>
        private static OperacoesPFWin operacoesPFWin = null;

        /// <summary>
        /// Separador de comandos SQL
        /// </summary>
        public static string SeparadorComandosSQL
        {
            get { return separadorComandosSQL;  }
        }

        /// <summary>
        /// Retorna o gerenciador de operações do PFWin
        /// </summary>
        public static OperacoesPFWin ObterGerenciadorOperacoesPFWin()
        {
            // Later calls return the instance built by the first call.
            if (operacoesPFWin != null)
                return operacoesPFWin;

            operacoesPFWin = new OperacoesPFWin(true);

            return operacoesPFWin;
        }

        /// <summary>
        /// Método dedicado a testar se a comunicação com o Web Service está
        /// funcionando.
        /// </summary>
        /// <returns>Se retornar vazio indica que tudo funcionou, se retornar qualquer
        /// outra coisa indica que houve problemas no acesso do Web Service ao banco de dados.
        /// </returns>
        public string TestarComunicacao()
        {
            // Random.Next excludes its upper bound, so ids range from 0 to 9998. They only tag
            // this request's log lines and can repeat between requests.
            var random = new Random();
            var idRequisicao = random.Next(0, 9999);
            var erro = string.Empty;

            gerarLog(string.Format("Inicio do metodo de teste de comunicacao - processo {0}", idRequisicao));

            // Only the text TRUE, in any letter case and with surrounding spaces ignored, turns
            // reuse on. A missing key or any other value leaves it off.
            if (!leuParametroReutilizarConexao)
            {
                string reutilizar = ConfigurationManager.AppSettings["ReutilizarConexao"];
                reutilizarConexao = (reutilizar != null && reutilizar.ToUpper().Trim() == "TRUE");
                leuParametroReutilizarConexao = true;
            }

            IDbCommand command = null;
            IDataReader reader = null;
            FbConnection connection = null;
            controleConexaoBD controleConexao = null;
            bool gerouExcecao = false;
            string msgExcecao = string.Empty;

            // The connection is obtained before the try. If the pool is exhausted or opening
            // fails, the exception reaches the caller instead of being returned as text.
            if (reutilizarConexao)
            {
                controleConexao = obterConexaoBD(idRequisicao);
                connection = controleConexao.Conexao;
            }
            else
            {
                gerarLog(string.Format("Metodo de teste de comunicacao - CP 0A - processo {0}", idRequisicao));
                connection = criarNovaConexaoBD();
                gerarLog(string.Format("Metodo de teste de comunicacao - CP 0B - processo {0}", idRequisicao));
            }

            try
            {
                gerarLog(string.Format("Metodo de teste de comunicacao - CP 1 - processo {0}", idRequisicao));

                command = connection.CreateCommand();
                // Probe query. Only whether it executes matters; the row is never read.
                command.CommandText = "SELECT FIRST 1 USUARIO_ID FROM USUARIO";

                reader = command.ExecuteReader();
            }
            catch (Exception e)
            {
                gerouExcecao = true;
                msgExcecao = Util.GetExceptionDetails(e);
                erro = msgExcecao;
            }
            finally
            {
                // Reader and command are released first, so the connection can then be closed or
                // handed back with nothing still open on it.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }

                // After a failure a pooled connection is closed and dropped, so the next request
                // gets a fresh one. On success it only becomes free again and stays open.
                if (reutilizarConexao)
                {
                    if (controleConexao != null)
                    {
                        if (gerouExcecao)
                        {
                            try
                            {
                                connection.Close();
                                connection.Dispose();
                                connection = null;
                                lock (lockObject)
                                {
                                    conexoesBD.Remove(controleConexao);
                                }
    
                                gerarLog("Fechou conexao devido a erro: " + msgExcecao + " - processo " + idRequisicao);
                            }
                            catch
                            {
                                gerarLog("ERRO no fechamento de conexao devido a erro - processo " + idRequisicao);
                            }
                        }
                        else
                            controleConexao.Livre = true;
                    }
                }
                else
                {
                    connection.Close();
                    connection.Dispose();
                    connection = null;
                }
            }

            // Logs VAZIO when the probe succeeded.
            gerarLog("Fim do metodo de teste de comunicacao. Retorno: " + (Util.IsNullOrTrimEmpty(erro) ? "VAZIO" : erro) + " - processo " + idRequisicao);

            // Empty string means success. Otherwise it carries the exception details from the
            // probe.
            return erro;
        }

        /// <summary>
        /// Método dedicado a executar scripts que podem ter mais que um comando em texto
        /// </summary>
        /// <param name="comandos">Scripts SQL (compactados)</param>
        /// <returns>Mensagem de erro (compactada), caso ocorra qualquer erro na execução de algum script;
        /// se não ocorrer erro algum na execução de todos os scripts, retorna nulo</returns>
        public byte[] ExecutarComandosComplexos(byte[] comandos)
        {
            var random = new Random();
            var idRequisicao = random.Next(0, 9999);
            gerarLog("Inicio do metodo ExecutarComandosComplexos - processo " + idRequisicao.ToString());

            // Compresses and decompresses both the incoming payload and any error text returned.
            var compactacao = new Compactacao();
            byte[] retorno = null;

            if (!leuParametroReutilizarConexao)
            {
                string reutilizar = ConfigurationManager.AppSettings["ReutilizarConexao"];
                reutilizarConexao = (reutilizar != null && reutilizar.ToUpper().Trim() == "TRUE");
                leuParametroReutilizarConexao = true;
            }

            var criptografado = false;
            FbConnection connection = null;
            controleConexaoBD controleConexao = null;
            bool gerouExcecao = false;
            string msgExcecao = string.Empty;
            bool usarUsuarioSYSDBA = false;

            try
            {
                gerarLog("Metodo ExecutarComandosComplexos - CP 1 - processo " + idRequisicao.ToString());

                // Prefixes are checked in order: |C| is removed (3 characters) and the rest
                // decrypted with the fixed key first. A |SYSDBA| marker is therefore recognised
                // only when it sits inside the decrypted text.
                var comandosSQL = compactacao.DescompactarString(comandos);

                if (comandosSQL.StartsWith("|C|"))
                {
                    criptografado = true;
                    comandosSQL = comandosSQL.Substring(3);
                    comandosSQL = Util.Descriptografar(Constantes.ChaveCriptografiaDados, comandosSQL);
                }

                if (comandosSQL.StartsWith("|SYSDBA|"))
                {
                    usarUsuarioSYSDBA = true;
                    // Removes the 8 characters of "|SYSDBA|".
                    comandosSQL = comandosSQL.Substring(8);
                }
                
                gerarLog("Metodo ExecutarComandosComplexos - CP 1A - processo " + idRequisicao.ToString());

                // Administrator requests always get a dedicated connection, because pooled
                // connections are opened with the default user.
                if (reutilizarConexao && !usarUsuarioSYSDBA)
                {
                    controleConexao = obterConexaoBD(idRequisicao);
                    connection = controleConexao.Conexao;
                }
                else
                {
                    connection = criarNovaConexaoBD(usarUsuarioSYSDBA);
                }

                // After the prefixes are removed, the text must be a JSON list of ScriptPFWin
                // items, each with Id, Script and Finalidade.
                List<ScriptPFWin> scripts = Util.ToObjectFromJson<List<ScriptPFWin>>(comandosSQL);
                foreach (var script in scripts)
                {
                    gerarLog("Vai executar o Script de ID " + script.Id + " - processo " + idRequisicao.ToString());

                    // Each script has its own try, so a failing script is recorded and the loop
                    // goes on. These failures set msgExcecao but not gerouExcecao: the pooled
                    // connection is handed back as free, and the returned message is that of the
                    // last failing script.
                    try
                    {
                        var scriptCmd = script.Script;
                        var fbScript = new FbScript(scriptCmd);
                        // Parse splits the script text into its individual statements in Results.
                        // A script with no statements is skipped, and no status row is written for
                        // it.
                        fbScript.Parse();

                        if (fbScript.Results.Count > 0)
                        {
                            // Appends a statement that writes status 1 for this script id into
                            // SCRIPT_CFWIN. It runs after the script's own statements, so it is
                            // reached only if none of them threw. Finalidade is stripped of
                            // accents, cut to 100 characters, and has ' replaced by ". It is then
                            // wrapped in doubled quotes because the statement is nested inside an
                            // execute statement string literal.
                            fbScript.Results.Add("EXECUTE BLOCK AS BEGIN\r\n" +
                                "execute statement '" + string.Format("UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) VALUES ({0}, ''{1}'', CURRENT_TIMESTAMP, 1, NULL) MATCHING (SCRIPT_CFWIN_ID)", script.Id, (Util.SubstringEx(Util.RemoverAcentos(script.Finalidade), 100) ?? string.Empty).Replace("'", "\"")) + ";';\r\n" +
                                "END");

                            // Connections from criarNovaConexaoBD come back already open. This
                            // reopens only one found closed.
                            if (connection.State == ConnectionState.Closed)
                                connection.Open();

                            var fbTransactionOptions = new FbTransactionOptions();
                            // A lock conflict waits up to 10 seconds before failing the script.
                            fbTransactionOptions.WaitTimeout = new TimeSpan(0, 0, 10);
                            fbTransactionOptions.TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Shared | FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.Autocommit;

                            // The block has no explicit Commit. Execute is called with true, and
                            // the options include Autocommit; the transaction is disposed when the
                            // block ends.
                            using (var fbTransaction = connection.BeginTransaction(fbTransactionOptions))
                            {
                                var fbBatchExecution = new FbBatchExecution(connection, fbScript);
                                // FbBatchExecution creates its own commands. The handler attaches
                                // each one to fbTransaction, so every statement runs under the
                                // options above.
                                fbBatchExecution.CommandExecuting += (object sender, CommandExecutingEventArgs args) => {
                                    args.SqlCommand.Transaction = fbTransaction;
                                };
                                fbBatchExecution.Execute(true);
                            }

                            gerarLog("Executou o Script de ID " + script.Id + " - processo " + idRequisicao.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Records status 2 with the error text cut to 300 characters. The write
                        // goes through ExecutarComando, which uses its own connection and
                        // transaction. The statement is not nested here, so quotes are only
                        // replaced, not doubled.
                        msgExcecao = Util.GetExceptionDetails(ex);
                        gerarLog(string.Format("ERRO na execução do Script de ID {0}: {1}", script.Id, msgExcecao) + " - processo " + idRequisicao.ToString());

                        try
                        {
                            var comandoErro = string.Format("UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) VALUES ({0}, '{1}', CURRENT_TIMESTAMP, 2, '{2}') MATCHING (SCRIPT_CFWIN_ID);", script.Id, (Util.SubstringEx(script.Finalidade, 100) ?? string.Empty).Replace("'", "\""), (Util.SubstringEx(msgExcecao, 300) ?? string.Empty).Replace("'", "\""));
                            // The separator is appended so ExecutarComando splits on it and not on
                            // ';', which could also appear in the error text. ExecutarComando's
                            // returned error bytes are not inspected; this catch only sees
                            // exceptions that escape it.
                            ExecutarComando(compactacao.CompactarString(comandoErro + separadorComandosSQL));
                        }
                        catch (Exception ex2)
                        {
                            gerarLog("ERRO ao tentar gravar na tabela SCRIPT_PFWIN: " + Util.GetExceptionDetails(ex2) + " - processo " + idRequisicao.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures outside the per-script loop: decompression, decryption, JSON
                // parsing and getting the connection. gerouExcecao makes a pooled connection be
                // discarded.
                gerarLog("Metodo ExecutarComandosComplexos - ERRO - processo " + idRequisicao.ToString() + " - " + Util.GetExceptionDetails(e));
                gerouExcecao = true;
                msgExcecao = Util.GetExceptionDetails(e);
            }
            finally
            {
                gerarLog("Metodo ExecutarComandosComplexos - CP 8 - processo " + idRequisicao.ToString());

                // Uses the same test as the acquisition, so the connection is released the way it
                // was obtained.
                if (reutilizarConexao && !usarUsuarioSYSDBA)
                {
                    if (controleConexao != null)
                    {
                        if (gerouExcecao)
                        {
                            try
                            {
                                if (connection != null)
                                {
                                    connection.Close();
                                    connection.Dispose();
                                    connection = null;
                                }
                                lock (lockObject)
                                {
                                    conexoesBD.Remove(controleConexao);
                                }
                                gerarLog("Fechou conexao devido a erro: " + msgExcecao);
                            }
                            catch
                            {
                                gerarLog("ERRO no fechamento de conexao devido a erro");
                            }
                        }
                        else
                            controleConexao.Livre = true;
                    }
                }
                else
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                        connection = null;
                    }
                }

                gerarLog("Metodo ExecutarComandosComplexos - CP 9 - processo " + idRequisicao.ToString());
            }

            // Returns null on success. Otherwise the message is re-encrypted with the same key
            // when the request was encrypted, then compressed, so the caller reads it the way it
            // wrote the request.
            if (!Util.IsNullOrTrimEmpty(msgExcecao))
            {
                if (criptografado)
                    msgExcecao = Util.Criptografar(Constantes.ChaveCriptografiaDados, msgExcecao);
                retorno = compactacao.CompactarString(msgExcecao);
            }

            return retorno;
        }

        /// <summary>
        /// Método dedicado a executar comandos que alteram o banco de dados
        /// </summary>
        /// <param name="comando">Comandos SQL (compactados)</param>
        /// <returns>Se retornar NULL indica que a operação foi realizada com
        /// sucesso, se retornar qualquer outra coisa indica que houve problemas
        /// na execução de algum dos comandos SQL recebidos.
        /// </returns>
        public byte[] ExecutarComando(byte[] comando)
        {
            var random = new Random();
            var idRequisicao = random.Next(0, 9999);
            gerarLog("Inicio do metodo ExecutarComando - processo " + idRequisicao.ToString());

            var compactacao = new Compactacao();
            byte[] retorno = null;

            if (!leuParametroReutilizarConexao)
            {
                string reutilizar = ConfigurationManager.AppSettings["ReutilizarConexao"];
                reutilizarConexao = (reutilizar != null && reutilizar.ToUpper().Trim() == "TRUE");
                leuParametroReutilizarConexao = true;
            }

            var criptografado = false;
            FbConnection connection = null;
            FbTransaction transaction = null;
            FbCommand command = null;
            controleConexaoBD controleConexao = null;
            bool gerouExcecao = false;
            string msgExcecao = string.Empty;

            bool usarUsuarioSYSDBA = false;

            try
            {
                gerarLog("Metodo ExecutarComando - CP 1 - processo " + idRequisicao.ToString());

                // Prefix handling matches ExecutarComandosComplexos: |C| is removed and the text
                // decrypted, then |SYSDBA| is removed.
                var comandosSQL = compactacao.DescompactarString(comando);

                if (comandosSQL.StartsWith("|C|"))
                {
                    criptografado = true;
                    comandosSQL = comandosSQL.Substring(3);
                    comandosSQL = Util.Descriptografar(Constantes.ChaveCriptografiaDados, comandosSQL);
                }

                if (comandosSQL.StartsWith("|SYSDBA|"))
                {
                    usarUsuarioSYSDBA = true;
                    comandosSQL = comandosSQL.Substring(8);
                }
                
                gerarLog("Metodo ExecutarComando - CP 1A - processo " + idRequisicao.ToString());

                // Administrator requests always use a dedicated connection opened with those
                // credentials, outside the pool.
                if (reutilizarConexao && !usarUsuarioSYSDBA)
                {
                    controleConexao = obterConexaoBD(idRequisicao);
                    connection = controleConexao.Conexao;
                }
                else
                {
                    connection = criarNovaConexaoBD(usarUsuarioSYSDBA);
                }
                gerarLog("Metodo ExecutarComando - CP 2 - processo " + idRequisicao.ToString());

                var fbTransactionOptions = new FbTransactionOptions();
                // NoWait makes any lock conflict fail at once instead of waiting, which rolls back
                // the whole batch.
                fbTransactionOptions.TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Shared | FbTransactionBehavior.NoWait | FbTransactionBehavior.ReadCommitted;

                // One transaction covers every command: either all of them commit, or the first
                // failure rolls back the ones already run.
                transaction = connection.BeginTransaction(fbTransactionOptions);

                gerarLog("Metodo ExecutarComando - CP 2A - processo " + idRequisicao.ToString());

                string[] comandos;
                // With the separator, "A|<;>|B" yields A and B, and empty pieces are dropped.
                // Without it the text is split on ';' and empty pieces are kept, so statements
                // that themselves contain ';' must be sent with the separator.
                if (comandosSQL.IndexOf(separadorComandosSQL) > -1)
                    comandos = comandosSQL.Split(new String[] { separadorComandosSQL }, StringSplitOptions.RemoveEmptyEntries);
                else
                    comandos = comandosSQL.Split(';');

                // One command object is reused, with its text replaced on each iteration.
                command = connection.CreateCommand();
                command.Transaction = transaction;

                gerarLog("Metodo ExecutarComando - CP 3 - processo " + idRequisicao.ToString());

                for (int i = 0; i < comandos.Length; i++)
                {
                    // Skips the empty or blank pieces a ';' split leaves, such as after a trailing
                    // semicolon.
                    if (Util.IsNullOrTrimEmpty(comandos[i]))
                        continue;

                    gerarLog("Metodo ExecutarComando - CP 4 - processo " + idRequisicao.ToString() + " - comando: " + comandos[i]);
                    command.CommandText = comandos[i];
                    command.ExecuteNonQuery();
                    gerarLog("Metodo ExecutarComando - CP 5 - processo " + idRequisicao.ToString());
                }
                gerarLog("Metodo ExecutarComando - CP 6 - processo " + idRequisicao.ToString());

                transaction.Commit();

                gerarLog("Metodo ExecutarComando - CP 7 - processo " + idRequisicao.ToString());
            }
            catch (Exception e)
            {
                gerarLog("Metodo ExecutarComando - ERRO - processo " + idRequisicao.ToString() + " - " + Util.GetExceptionDetails(e));
                
                // A rollback failure is swallowed, so the reported error is the one that stopped
                // the batch.
                if (transaction != null)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }

                gerouExcecao = true;
                msgExcecao = Util.GetExceptionDetails(e);
            }
            finally
            {
                gerarLog("Metodo ExecutarComando - CP 8 - processo " + idRequisicao.ToString());
                
                // Transaction and command are disposed before the connection is closed or handed
                // back to the pool.
                if (transaction != null) 
                {
                    transaction.Dispose();
                    transaction = null; 
                }

                if (command != null) 
                {
                    command.Dispose();
                    command = null; 
                }

                // Pooled connections that failed are closed and dropped. Healthy ones are marked
                // free again.
                if (reutilizarConexao && !usarUsuarioSYSDBA)
                {
                    if (controleConexao != null)
                    {
                        if (gerouExcecao)
                        {
                            try
                            {
                                connection.Close();
                                connection.Dispose();
                                connection = null;
                                lock (lockObject)
                                {
                                    conexoesBD.Remove(controleConexao);
                                }
                                gerarLog("Fechou conexao devido a erro: " + msgExcecao);
                            }
                            catch
                            {
                                gerarLog("ERRO no fechamento de conexao devido a erro");
                            }
                        }
                        else
                            controleConexao.Livre = true;
                    }
                }
                else if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                    connection = null;
                }

                gerarLog("Metodo ExecutarComando - CP 9 - processo " + idRequisicao.ToString());
            }
            
            // Returns null on success, or the error text, re-encrypted if the request was
            // encrypted and then compressed.
            if (!Util.IsNullOrTrimEmpty(msgExcecao))
            {
                if (criptografado)
                    msgExcecao = Util.Criptografar(Constantes.ChaveCriptografiaDados, msgExcecao);
                retorno = compactacao.CompactarString(msgExcecao);
            }

            return retorno;
        }

        /// <summary>
        /// Obtém uma conexão com o banco de dados dentre as conexões abertas já existentes
        /// ou, se nenhuma estiver livre e o limite não tiver sido atingido, uma nova conexão.
        /// </summary>
        private static controleConexaoBD obterConexaoBD(int idRequisicao)
        {
            // Stays null when neither a free entry is found nor a new one fits under the cap,
            // which leads to the exception below.
            controleConexaoBD controleConexao = null;

            lock (lockObject)
            {
                if (conexoesBD.Count > 0)
                {
                    // Up to 6 scans (tentativa 0 to 5), with a 200 ms pause before each retry, so
                    // about 1 second of waiting in all. Borrowers hand entries back by setting
                    // Livre without this lock, so an entry can free up during the pauses. An empty
                    // pool skips the wait.
                    for (int tentativa = 0; tentativa <= 5; tentativa++)
                    {
                        if (tentativa > 0)
                        {
                            gerarLog(string.Format("Aguardando liberacao de uma conexao aberta - tentativa {0} - processo {1}", tentativa, idRequisicao));
                            System.Threading.Thread.Sleep(200);
                        }

                        // 1-based position of the entry, used only in the log.
                        var i = 0;
                        foreach (var cc in conexoesBD)
                        {
                            i++;
                            if (cc.Livre)
                            {
                                gerarLog(string.Format("Encontrou conexao livre: {0} - processo {1}", i, idRequisicao));
                                controleConexao = cc;
                                break;
                            }
                        }

                        if (controleConexao != null)
                        {
                            // Marked busy while the lock is still held, so no concurrent request
                            // can take the same entry.
                            controleConexao.Livre = false;
                            break;
                        }
                    }
                }

                // A new entry is added only when no free one was found and fewer than 10 exist. It
                // is opened while the lock is held and starts busy. For example, 10 busy entries
                // give 6 failed scans followed by the exception below.
                if (controleConexao == null && conexoesBD.Count < 10)
                {
                    controleConexao = new controleConexaoBD();
                    controleConexao.Livre = false;
                    controleConexao.Conexao = criarNovaConexaoBD();
                    conexoesBD.Add(controleConexao);
                    gerarLog(string.Format("Criou nova conexao. Numero de conexoes: {0} - processo {1}", conexoesBD.Count, idRequisicao));
                }
            }

            if (controleConexao != null)
                return controleConexao;

            gerarLog(string.Format("ERRO: O numero maximo de conexoes com o banco de dados PFWin foi atingido. - processo {0}", idRequisicao));
            // Pool exhausted. The caller's catch handles this, except in TestarComunicacao and
            // ObterDadosPFWin, where the connection is taken outside the try.
            throw new WebException("O número máximo de conexões com o banco de dados PFWin foi atingido.");
        }

        private static FbConnection criarNovaConexaoBD()
        {
            // Opens with the default user first.
            return criarNovaConexaoBD(false);
        }

        private static FbConnection criarNovaConexaoBD(bool usuarioSYSDBA)
        {
            // Only Server, Port and Database are taken from this setting. The user and password
            // are always rebuilt by trocarUsuarioSenhaConnectionString.
            var connectionString = ConfigurationManager.AppSettings["ConnectionString"];
            if (Util.IsNullOrTrimEmpty(connectionString))
            {
                gerarLog("ERRO: Conexao nao configurada");
                throw new Exception("Conexao nao configurada.");
            }

            FbConnection connection = null;
            // Loop flag that also selects the administrator user. When a default-user attempt
            // fails with FbException, the flag turns on and one more attempt is made as
            // administrator. If that attempt fails too, the flag is already on, so the error is
            // rethrown. Non-Firebird errors, and failures of an attempt that started as
            // administrator, are rethrown at once.
            var proximaTentativaUsuarioPadrao = usuarioSYSDBA;

            do
            {
                try
                {
                    String nomeUsuario;
                    // The rebuilt string replaces the variable. A retry parses it again, and it
                    // still holds Server, Port and Database.
                    connectionString = trocarUsuarioSenhaConnectionString(connectionString, proximaTentativaUsuarioPadrao, out nomeUsuario);

                    gerarLog(string.Format("Vai tentar conexão com o BD com usuário {0} (WS)", nomeUsuario));
                    connection = new FbConnection(connectionString);
                    connection.Open();
                    gerarLog(string.Format("Abriu conexão com o BD com usuário {0} (WS)", nomeUsuario));

                    // Clearing the flag after a successful open ends the loop.
                    proximaTentativaUsuarioPadrao = false;
                }
                catch (Exception ex)
                {
                    gerarLog("ERRO na conexão com o BD: " + Util.GetExceptionDetails(ex));
                    if (!proximaTentativaUsuarioPadrao && ex is FbException)
                    {
                        proximaTentativaUsuarioPadrao = true;
                    }
                    else
                    {
                        throw ex;
                    }
                }
            } while (proximaTentativaUsuarioPadrao);

            return connection;
        }

        /// <summary>
        /// Método dedicado a retornar um conjunto de dados a partir de um comando SQL (em geral o comando é um SELECT).
        /// </summary>
        /// <param name="comando">Comandos para recuperar os dados</param>
        /// <returns>Dados recuperados ou nulo, em caso de erro</returns>
        public DataSet ObterDadosPFWin(out string descricaoErro, string comando, bool commit, bool readCommitted, bool wait)
        {
            // Stays empty on success. On failure it holds the exception details, and the method
            // returns null.
            descricaoErro = string.Empty;

            var random = new Random();
            var idRequisicao = random.Next(0, 9999);
            gerarLog("Inicio do metodo ObterDados - processo " + idRequisicao.ToString());

            DataSet ds = null;
            DataTable dt = null;
            FbDataAdapter adapter = null;
            FbConnection conn = null;
            controleConexaoBD controleConexao = null;
            FbTransaction transaction = null;
            bool gerouExcecao = false;

            if (!leuParametroReutilizarConexao)
            {
                string reutilizar = ConfigurationManager.AppSettings["ReutilizarConexao"];
                reutilizarConexao = (reutilizar != null && reutilizar.ToUpper().Trim() == "TRUE");
                leuParametroReutilizarConexao = true;
            }

            // The connection is obtained outside the try, so pool exhaustion or a failed open
            // reaches the caller as an exception.
            if (reutilizarConexao)
            {
                controleConexao = obterConexaoBD(idRequisicao);
                conn = controleConexao.Conexao;
            }
            else
            {
                conn = criarNovaConexaoBD();
            }

            try
            {
                gerarLog("Metodo ObterDados - CP 1 - processo " + idRequisicao.ToString());
                
                // CR and LF are removed, not replaced by spaces. Tokens split across lines
                // therefore need other whitespace between them.
                var comandosSQL = comando.Replace("\r", "").Replace("\n", "");

                string[] comandos;
                if (comandosSQL.IndexOf(separadorComandosSQL) > -1)
                    comandos = comandosSQL.Split(new String[] { separadorComandosSQL }, StringSplitOptions.RemoveEmptyEntries);
                else
                    comandos = comandosSQL.Split(';');

                gerarLog("Metodo ObterDados - CP 2 - processo " + idRequisicao.ToString());

                FbTransactionOptions fbTransactionOptions;
                fbTransactionOptions = new FbTransactionOptions();
                // A 5-second lock timeout is set only in wait mode.
                if (wait)
                    fbTransactionOptions.WaitTimeout = new TimeSpan(0, 0, 5);

                // Built from the flags. For example, commit=false, wait=true, readCommitted=true
                // gives Read|Wait|Shared|ReadCommitted with the 5-second timeout.
                fbTransactionOptions.TransactionBehavior = (commit ? FbTransactionBehavior.Write : FbTransactionBehavior.Read) |
                                                           (wait ? FbTransactionBehavior.Wait : FbTransactionBehavior.NoWait) |
                                                           FbTransactionBehavior.Shared;
                if (readCommitted)
                    fbTransactionOptions.TransactionBehavior = fbTransactionOptions.TransactionBehavior | FbTransactionBehavior.ReadCommitted;

                transaction = conn.BeginTransaction(fbTransactionOptions);
                ds = new DataSet();
                
                for (int i = 0; i < comandos.Length; i++)
                {
                    if (Util.IsNullOrTrimEmpty(comandos[i]))
                        continue;

                    string nomeTabela = null;
                    // "T|<#>|SELECT ..." gives the table name T and the query SELECT .... Any text
                    // after a second separator is ignored.
                    if (comandos[i].IndexOf(separadorNomeTabela) > -1)
                    {
                        var tComando = comandos[i].Split(new string[] { separadorNomeTabela }, StringSplitOptions.None);
                        nomeTabela = tComando[0].Trim();
                        comandos[i] = tComando[1].Trim();
                    }

                    if (Util.IsNullOrTrimEmpty(comandos[i]))
                        continue;

                    gerarLog("Metodo ObterDados - CP 3 - processo " + idRequisicao.ToString() + " - comando: " + comandos[i]);
                    
                    bool novaTabela = false;
                    // Unnamed queries, and names not yet in the DataSet, get a new table. A name
                    // already present has its rows filled into the existing table, so several
                    // queries can feed one table.
                    if (Util.IsNullOrTrimEmpty(nomeTabela) || Util.IsNullOrEmpty(ds.Tables) || !ds.Tables.Contains(nomeTabela))
                    {
                        dt = new DataTable();
                        novaTabela = true;
                    }
                    else
                        dt = ds.Tables[nomeTabela];

                    gerarLog("Metodo ObterDados - CP 3.1 - processo " + idRequisicao.ToString());

                    var command = new FbCommand(comandos[i], conn, transaction);
                    // The previous statement's adapter is disposed before a new one is built for
                    // this query.
                    if (adapter != null)
                        adapter.Dispose();
                    adapter = new FbDataAdapter(command);
                    // adapter_FillError throws, so row-conversion errors become exceptions that
                    // the retry loop below catches.
                    adapter.FillError += new FillErrorEventHandler(adapter_FillError);

                    gerarLog("Metodo ObterDados - CP 3.2 - processo " + idRequisicao.ToString());

                    var tentarNovamente = false;
                    int contTentativa = 0;
                    // Up to 3 attempts in the same transaction, with a 500 ms pause between them.
                    // The third failure is rethrown to the outer catch.
                    do
                    {
                        tentarNovamente = false;
                        contTentativa++;

                        try
                        {
                            if (contTentativa > 1)
                                gerarLog("Metodo ObterDados - CP 3.2.1 - processo " + idRequisicao.ToString() + " - tentativa " + contTentativa.ToString());
                            adapter.Fill(dt);
                            if (contTentativa > 1)
                                gerarLog("Metodo ObterDados - CP 3.2.2 - processo " + idRequisicao.ToString() + " - tentativa " + contTentativa.ToString() + " foi bem sucedida");
                        }
                        catch (Exception e)
                        {
                            gerarLog("Metodo ObterDados - processo " + idRequisicao.ToString() + " - ERRO: " + e.GetType().ToString() + " - " + Util.GetExceptionDetails(e));

                            if (contTentativa >= 3)
                                throw e;
                            else
                            {
                                System.Threading.Thread.Sleep(500);
                                tentarNovamente = true;
                            }
                        }
                    } while (tentarNovamente);

                    gerarLog("Metodo ObterDados - CP 3.3 - processo " + idRequisicao.ToString());
                    
                    // New tables are added only after they are filled, and named once they are in
                    // the DataSet.
                    if (novaTabela)
                    {
                        ds.Tables.Add(dt);
                        if (!Util.IsNullOrTrimEmpty(nomeTabela))
                            dt.TableName = nomeTabela;
                    }
                    
                    command.Dispose();
                    command = null;

                    gerarLog("Metodo ObterDados - CP 4 - processo " + idRequisicao.ToString());
                }

                // Without commit the transaction is rolled back, so nothing the statements changed
                // is kept. Writes persist only when commit is true.
                if (commit)
                    transaction.Commit();
                else
                    transaction.Rollback();

                // Clears the time-zone mode of DateTime columns before the DataSet is returned.
                ds = retirarEspecificacaoFusoHorarioCamposDataHora(ds);
                
                gerarLog("Metodo ObterDados - CP 5 - processo " + idRequisicao.ToString());
            }
            catch (Exception e)
            {
                gerarLog("Metodo ObterDados - ERRO - processo " + idRequisicao.ToString() + " - " + Util.GetExceptionDetails(e));
                
                try
                {
                    // The rollback is attempted after a failure even when commit was requested; an
                    // error in it is only logged.
                    if (transaction != null)
                    {
                        transaction.Rollback();
                        gerarLog("Metodo ObterDados - processo " + idRequisicao.ToString() + " - FEZ ROLLBACK");
                    }
                }
                catch (Exception e2)
                {
                    gerarLog("Metodo ObterDados - processo " + idRequisicao.ToString() + " - ERRO NO ROLLBACK: " + Util.GetExceptionDetails(e2));
                }
                
                gerouExcecao = true;
                descricaoErro = Util.GetExceptionDetails(e);
                // A failed call returns null in place of partial data.
                ds = null;
            }
            finally
            {
                gerarLog("Metodo ObterDados - CP 6 - processo " + idRequisicao.ToString());
                if (adapter != null)
                {
                    if (adapter.SelectCommand != null)
                        adapter.SelectCommand.Dispose();
                    adapter.Dispose();
                    adapter = null;
                }
                
                if (dt != null)
                {
                    dt.Dispose();
                    dt = null;
                }

                if (transaction != null)
                {
                    transaction.Dispose();
                    transaction = null;
                }

                // Handing a pooled connection back, or closing a dedicated one, follows the same
                // pattern as the write methods.
                if (reutilizarConexao)
                {
                    if (controleConexao != null)
                    {
                        if (gerouExcecao)
                        {
                            try
                            {
                                conn.Close();
                                conn.Dispose();
                                conn = null;
                                lock (lockObject)
                                {
                                    conexoesBD.Remove(controleConexao);
                                }
                                gerarLog("Fechou conexao devido a erro: " + descricaoErro + " - processo " + idRequisicao.ToString());
                            }
                            catch
                            {
                                gerarLog("ERRO no fechamento de conexao devido a erro - processo " + idRequisicao.ToString());
                            }
                        }
                        else
                            controleConexao.Livre = true;
                    }
                }
                else
                {
                    conn.Close();
                    conn.Dispose();
                    conn = null;
                }

                gerarLog("Metodo ObterDados - CP 7 - processo " + idRequisicao.ToString());
            }
            
            return ds;
        }

        private static DataSet retirarEspecificacaoFusoHorarioCamposDataHora(DataSet dataSet)
        {
            // A null DataSet stays null.
            if (dataSet == null)
                return null;

            try
            {
                if (dataSet.Tables != null)
                {
                    foreach (DataTable table in dataSet.Tables)
                    {
                        if (table.Columns != null)
                        {
                            foreach (DataColumn column in table.Columns)
                            {
                                // With DataSetDateTime.Unspecified, serialized DateTime values
                                // carry no offset, so they are not shifted when the reader is in
                                // another time zone.
                                if (column.DataType == typeof(DateTime))
                                    column.DateTimeMode = DataSetDateTime.Unspecified;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here is only logged, and the DataSet is returned as it is.
                gerarLog("ERRO ao tentar retirar a especificação de fuso-horário dos campos DateTime: " + Util.GetExceptionDetails(e)); 
            }

            return dataSet;
        }

        private void adapter_FillError(object sender, FillErrorEventArgs e)
        {
            // Uses the error from the event arguments, or "erro desconhecido" when none is given.
            var msgErro = e != null && e.Errors != null ? Util.GetExceptionDetails(e.Errors) : "erro desconhecido";
            gerarLog("ERRO no Adapter.Fill: " + msgErro);
            // Stops the fill and throws, so the error leaves adapter.Fill as an exception.
            e.Continue = false;
            throw new Exception("Erro na recuperação de dados do PFWin: " + msgErro);
        }

        private static string trocarUsuarioSenhaConnectionString(string connectionString, bool usuarioSYSDBA, out string nomeUsuario)
        {
            string server = null;
            string port = null;
            string dbName = null;
            // Reads key=value pairs separated by ';'. Keys are matched without regard to case, and
            // only pieces with exactly one '=' are used, so a value that contains '=' is ignored.
            // All keys other than the three below are dropped from the rebuilt string.
            string[] partes = connectionString.Split(new char[] { ';' });
            foreach (string parte in partes)
            {
                string[] chaveValor = parte.Split(new char[] { '=' });
                if (chaveValor.Length == 2)
                {
                    switch (chaveValor[0].ToLower())
                    {
                        case "server":
                            server = chaveValor[1];
                            break;
                        case "port":
                            port = chaveValor[1];
                            break;
                        case "database":
                            dbName = chaveValor[1];
                            break;
                    }
                }
            }

            string senha;

            if (usuarioSYSDBA)
            {
                // Se a solução pediu para conectar como SYSDBA, então verifica se existe alguma chave de segurança para o SYSDBA específica
                // para esta solução.

                string userCript = System.Configuration.ConfigurationManager.AppSettings["NomeUsuarioAdmBD"];
                // Both settings are stored as hex text of encrypted values. Each is turned back
                // into text by HEXtoASCII and then decrypted. Both must be non-empty, or the
                // CacheDados values are used.
                string senhaCript = System.Configuration.ConfigurationManager.AppSettings["SenhaUsuarioAdmBD"];
                
                if (!Util.IsNullOrTrimEmpty(userCript) && !Util.IsNullOrTrimEmpty(senhaCript))
                {
                    nomeUsuario = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(userCript));
                    senha = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(senhaCript));
                }
                else
                {
                    // Se não existir nenhuma chave específica para esta solução, então usa as chaves padrão
                    nomeUsuario = CacheDados.UsuarioSYSDBAAcessoPFWin;
                    senha = CacheDados.SenhaSYSDBAAcessoPFWin;
                }
            }
            else
            {
                // Default-user credentials come from CacheDados.
                nomeUsuario = CacheDados.UsuarioPadraoAcessoPFWin;
                senha = CacheDados.SenhaPadraoAcessoPFWin;
            }
            
            if (Util.IsNullOrTrimEmpty(port))
                port = "3050";

            // Rebuilt with exactly these five keys, in this order.
            return String.Format("Server={0};Port={1};User={2};Password={3};Database={4}",
                    server, port, nomeUsuario, senha, dbName);
        }

        /// <summary>
        /// Método dedicado a escrever um texto em um arquivo de log.
        /// </summary>
        /// <param name="texto">Texto a ser escrito.</param>
        private static void gerarLog(string texto)
        {
            // Creates the shared OperacoesPFWin on first use.
            ObterGerenciadorOperacoesPFWin().GerarLogOperacaoPFWin(texto);
        }

        /// <summary>
        /// Pool entry. Livre is set false under lockObject when the entry is handed out, and set
        /// true again by the borrower after a call that had no outer exception.
        /// </summary>
        private class controleConexaoBD
        {
            /// <summary>
            /// Indica quando a conexão, com o banco de dados, está livre para ser usada.
            /// </summary>
            public bool Livre
            {
                get;
                set;
            }

            /// <summary>
            /// Conexão com o banco de dados
            /// </summary>
            public FbConnection Conexao
            {
                get;
                set;
            }
        }
    }
}
