/*
 * Exposes Firebird database work as web methods: a connectivity probe, running batches of SQL
 * commands in one transaction, running parsed scripts with per-script status rows in SCRIPT_CFWIN,
 * and running queries into a DataSet. The two command methods take a compressed string that may
 * start with "|C|" (encrypted payload) and then "|SYSDBA|" (admin-credential connection). They
 * return null on success, or the compressed error text, encrypted when the request was. Each call
 * either opens its own connection or borrows one from a static pool of up to ten entries,
 * depending on the ReutilizarConexao setting, which is read once. A borrowed connection goes back
 * to the pool after success and is closed and dropped after an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Services;
using System.Configuration;
using Melnorel.RenlaZa.Data;
using System.Net;
using Iesi.Collections.Generic;
using FirebirdSql.Data.Isql;
using FirebirdSql.Data.FirebirdClient;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Instance methods hold no instance state, so every request shares the static pool, flags and
    /// log manager declared here.
    /// </summary>
    public class OperacoesWS
    {
        /// <summary>
        /// In ObterDadosPFWin, a command written as "Clientes|&lt;#&gt;|SELECT ..." fills a
        /// DataTable named Clientes, and commands that share a name add their rows to the same
        /// table.
        /// </summary>
        private static string separadorNomeTabela = "|<#>|";
        /// <summary>
        /// When a command text contains this separator, the text is split on it and empty pieces
        /// are dropped; otherwise it is split on ';'. A statement with ';' inside a literal
        /// therefore has to be joined with this separator.
        /// </summary>
        private static string separadorComandosSQL = "|<;>|";
        /// <summary>
        /// ExecutarComandosComplexos appends this separator to the failure record it sends through
        /// ExecutarComando, so that statement is not split at any ';' inside the error text.
        /// </summary>
        public static string SeparadorComandosSQL
        {
            get { return OperacoesWS.separadorComandosSQL; }
        }
        /// <summary>
        /// Created on first use by ObterGerenciadorOperacoesPFWin; gerarLog sends every log line
        /// through it.
        /// </summary>
        private static OperacoesPFWin operacoesPFWin = null;

        /// <summary>
        /// Pool entry: Livre is false while a request holds the connection and is set back to true
        /// when that request ends without error.
        /// </summary>
        private class controleConexaoBD
        {
            public bool Livre { get; set; }
            public FbConnection Conexao { get; set; }
        }
        /// <summary>
        /// Shared by all requests and capped at 10 entries by obterConexaoBD; searches, additions
        /// and removals happen under lockObject.
        /// </summary>
        private static List<controleConexaoBD> conexoesBD = new List<controleConexaoBD>();
        private static object lockObject = new object();
        /// <summary>
        /// Set from AppSettings["ReutilizarConexao"]; only a value that equals TRUE after trimming,
        /// in any case, turns it on, e.g. " true " gives true and "yes" gives false.
        /// </summary>
        private static bool reutilizarConexao = false;
        /// <summary>
        /// Once set, later calls skip reading the setting, so the mode chosen by the first request
        /// holds for as long as the static state lives.
        /// </summary>
        private static bool leuParametroReutilizarConexao = false;
        /// <summary>
        /// Returns the cached manager, creating it with true on the first call.
        /// </summary>
        public static OperacoesPFWin ObterGerenciadorOperacoesPFWin()
        {
            if (operacoesPFWin != null)
            {
                return operacoesPFWin;
            }
            operacoesPFWin = new OperacoesPFWin(true);
            return operacoesPFWin;
        }
        #region Métodos do Serviço 

        [WebMethod]
        public string TestarComunicacao()
        {
            // Random tag in 0..9998 used only to group this request's log lines; two concurrent
            // requests can draw the same number.
            int idRequisicao = new Random().Next(0, 9999);

            string retorno = string.Empty;

            gerarLog(string.Format("Inicio do metodo de teste de comunicacao - processo {0}", idRequisicao));

            // Each web method repeats this block, so whichever method runs first fixes the pooling
            // mode.
            if (!OperacoesWS.leuParametroReutilizarConexao)
            {
                string conf = ConfigurationManager.AppSettings["ReutilizarConexao"];
                OperacoesWS.reutilizarConexao = conf != null && conf.ToUpper().Trim() == "TRUE";
                OperacoesWS.leuParametroReutilizarConexao = true;
            }

            IDbCommand cmd = null;
            IDataReader dr = null;
            FbConnection connection = null;
            controleConexaoBD controleConexao = null;

            bool houveErro = false;
            string descricaoErro = string.Empty;

            // Pooled mode borrows an already opened connection; otherwise criarNovaConexaoBD opens
            // a new one for this call alone.
            if (OperacoesWS.reutilizarConexao)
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

                cmd = connection.CreateCommand();
                // The reader is opened but never read; success only shows that the query executed
                // on this connection.
                cmd.CommandText = "SELECT FIRST 1 USUARIO_ID FROM USUARIO";

                dr = cmd.ExecuteReader();
            }
            catch (Exception ex)
            {
                houveErro = true;
                descricaoErro = Util.GetExceptionDetails(ex);
                retorno = descricaoErro;
            }
            finally
            {
                // The reader and command are released before the connection is returned or closed.
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                    dr = null;
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                if (OperacoesWS.reutilizarConexao)
                {
                    if (controleConexao != null)
                    {
                        // After an error, the pooled connection is treated as unusable: it is
                        // closed and removed under the lock, so a later request opens a new one
                        // instead of receiving it again.
                        if (houveErro)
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
                                gerarLog(string.Format("Fechou conexao devido a erro: {0} - processo {1}", descricaoErro, idRequisicao));
                            }
                            catch
                            {
                                gerarLog(string.Format("ERRO no fechamento de conexao devido a erro - processo {0}", idRequisicao));
                            }
                        }
                        else
                        {
                            // Setting Livre makes the entry available to the next obterConexaoBD
                            // search.
                            controleConexao.Livre = true;
                        }
                    }
                }
                else
                {
                    // Non-pooled connections are closed on every outcome.
                    connection.Close();
                    connection.Dispose();
                    connection = null;
                }
            }

            // An empty result is logged as VAZIO.
            gerarLog(string.Format("Fim do metodo de teste de comunicacao. Retorno: {0} - processo {1}",
                Util.IsNullOrTrimEmpty(retorno) ? "VAZIO" : retorno, idRequisicao));

            return retorno;
        }

        [WebMethod]
        public byte[] ExecutarComandosComplexos(byte[] comandos)
        {
            int idRequisicao = new Random().Next(0, 9999);

            gerarLog(string.Format("Inicio do metodo ExecutarComandosComplexos - processo {0}", idRequisicao));

            Compactacao cp = new Compactacao();

            byte[] retorno = null;

            bool criptografar = false;

            if (!OperacoesWS.leuParametroReutilizarConexao)
            {
                string conf = ConfigurationManager.AppSettings["ReutilizarConexao"];
                OperacoesWS.reutilizarConexao = conf != null && conf.ToUpper().Trim() == "TRUE";
                OperacoesWS.leuParametroReutilizarConexao = true;
            }

            FbConnection connection = null;
            controleConexaoBD controleConexao = null;

            bool houveErro = false;
            string descricaoErro = string.Empty;

            bool usuarioSYSDBA = false;

            try
            {
                gerarLog(string.Format("Metodo ExecutarComandosComplexos - CP 1 - processo {0}", idRequisicao));

                // Every step from here to the end of the loop sits inside the outer try, so a bad
                // compression, decryption or JSON payload is reported as an error reply.
                string s = cp.DescompactarString(comandos);

                // "|C|" is three characters long. Stripping it and decrypting also sets
                // criptografar, so any error reply is encrypted with the same key.
                if (s.StartsWith("|C|"))
                {
                    criptografar = true;
                    s = s.Substring(3);
                    s = Util.Descriptografar(Constantes.ChaveCriptografiaDados, s);
                }

                // The check follows decryption, so in an encrypted request the "|SYSDBA|" marker
                // (eight characters) sits inside the encrypted text, e.g. "|C|<cipher>" decrypts
                // to "|SYSDBA|[...]" and leaves "[...]".
                if (s.StartsWith("|SYSDBA|"))
                {
                    usuarioSYSDBA = true;
                    s = s.Substring(8);
                }

                gerarLog(string.Format("Metodo ExecutarComandosComplexos - CP 1A - processo {0}", idRequisicao));

                // Admin requests never use the pool: they get a dedicated connection, which the
                // finally block closes under the same condition.
                if (OperacoesWS.reutilizarConexao && !usuarioSYSDBA)
                {
                    controleConexao = obterConexaoBD(idRequisicao);
                    connection = controleConexao.Conexao;
                }
                else
                {
                    connection = criarNovaConexaoBD(usuarioSYSDBA);
                }

                List<ScriptPFWin> listaScripts = Util.ToObjectFromJson<List<ScriptPFWin>>(s);

                foreach (ScriptPFWin itemScript in listaScripts)
                {
                    gerarLog(string.Format("Vai executar o Script de ID {0} - processo {1}", itemScript.Id, idRequisicao));

                    try
                    {
                        FbScript script = new FbScript(itemScript.Script);
                        script.Parse();

                        // A script that parses to no statements is skipped entirely: nothing runs
                        // and no SCRIPT_CFWIN row is written.
                        if (script.Results.Count > 0)
                        {
                            // The success row (STATUS 1) is the batch's last statement, so it runs
                            // only if every earlier statement ran. The UPDATE sits in a literal
                            // that execute statement runs inside EXECUTE BLOCK, which needs two
                            // levels of quoting. Finalidade is therefore escaped twice, e.g.
                            // O'Brien becomes O''''Brien, and the format's ''{1}'' doubles the
                            // quotes around it.
                            script.Results.Add("EXECUTE BLOCK AS BEGIN\r\n" +
                                 "execute statement '" +
                                 string.Format("UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) VALUES ({0}, ''{1}'', CURRENT_TIMESTAMP, 1, NULL) MATCHING (SCRIPT_CFWIN_ID)",
                                     itemScript.Id, escaparAspasSQL(escaparAspasSQL(Util.SubstringEx(Util.RemoverAcentos(itemScript.Finalidade), 100)))) + ";';\r\n" +
                                 "END");

                            // Reopens a connection that is closed at this point, e.g. a pooled one
                            // closed since it was created.
                            if (connection.State == ConnectionState.Closed)
                            {
                                connection.Open();
                            }

                            // FirebirdClient 10's batch opens its own transaction on the connection (committed
                            // after each DDL statement and at the end) and refuses a second one opened beside it.
                            FbBatchExecution fbBatch = new FbBatchExecution(connection); fbBatch.AppendSqlStatements(script);
                            fbBatch.Execute(true);

                            gerarLog(string.Format("Executou o Script de ID {0} - processo {1}", itemScript.Id, idRequisicao));
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Overwritten by each failing script, so the reply carries the last
                        // failure only.
                        descricaoErro = Util.GetExceptionDetails(ex1);

                        gerarLog(string.Format("ERRO na execução do Script de ID {0}: {1}", itemScript.Id, descricaoErro) + " - processo " + idRequisicao);

                        try
                        {
                            // This statement is sent as plain SQL, so one level of escaping is
                            // enough. Finalidade skips Util.RemoverAcentos here, and the error
                            // text goes through Util.SubstringEx with 300.
                            string cmdGravarConfirmacaoNaRetaguarda =
                                string.Format("UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) VALUES ({0}, '{1}', CURRENT_TIMESTAMP, 2, '{2}') MATCHING (SCRIPT_CFWIN_ID);",
                                    itemScript.Id, escaparAspasSQL(Util.SubstringEx(itemScript.Finalidade, 100)), escaparAspasSQL(Util.SubstringEx(descricaoErro, 300)));
                            // Runs through a separate ExecutarComando call with its own connection
                            // and transaction, so in pooled mode it borrows a second pool entry
                            // while this request still holds one. Its reply is ignored.
                            this.ExecutarComando(cp.CompactarString(cmdGravarConfirmacaoNaRetaguarda + OperacoesWS.separadorComandosSQL));
                        }
                        catch (Exception ex2)
                        {
                            gerarLog("ERRO ao tentar gravar na tabela SCRIPT_PFWIN: " + Util.GetExceptionDetails(ex2) + " - processo " + idRequisicao);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-script try, such as decoding, JSON or
                // opening the connection. houveErro makes the finally block discard a pooled
                // connection.
                gerarLog(string.Format("Metodo ExecutarComandosComplexos - ERRO - processo {0} - {1}", idRequisicao, Util.GetExceptionDetails(ex)));
                houveErro = true;
                descricaoErro = Util.GetExceptionDetails(ex);
            }
            finally
            {
                gerarLog(string.Format("Metodo ExecutarComandosComplexos - CP 8 - processo {0}", idRequisicao));

                // Uses the same test as acquisition, so an admin connection is always closed
                // rather than put back in the pool.
                if (OperacoesWS.reutilizarConexao && !usuarioSYSDBA)
                {
                    if (controleConexao != null)
                    {
                        if (houveErro)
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
                                gerarLog("Fechou conexao devido a erro: " + descricaoErro);
                            }
                            catch
                            {
                                gerarLog("ERRO no fechamento de conexao devido a erro");
                            }
                        }
                        else
                        {
                            controleConexao.Livre = true;
                        }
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

                gerarLog(string.Format("Metodo ExecutarComandosComplexos - CP 9 - processo {0}", idRequisicao));
            }

            // The reply is null when descricaoErro is empty; otherwise the text is encrypted if
            // the request was, then compressed, so the caller decodes it the same way it encoded
            // its request.
            if (!Util.IsNullOrTrimEmpty(descricaoErro))
            {
                if (criptografar)
                {
                    descricaoErro = Util.Criptografar(Constantes.ChaveCriptografiaDados, descricaoErro);
                }

                retorno = cp.CompactarString(descricaoErro);
            }

            return retorno;
        }

        [WebMethod]
        public byte[] ExecutarComando(byte[] comando)
        {
            int idRequisicao = new Random().Next(0, 9999);

            gerarLog("Inicio do metodo ExecutarComando - processo " + idRequisicao);

            Compactacao cp = new Compactacao();

            byte[] retorno = null;

            bool criptografar = false;

            if (!OperacoesWS.leuParametroReutilizarConexao)
            {
                string conf = ConfigurationManager.AppSettings["ReutilizarConexao"];
                OperacoesWS.reutilizarConexao = conf != null && conf.ToUpper().Trim() == "TRUE";
                OperacoesWS.leuParametroReutilizarConexao = true;
            }

            FbConnection connection = null;
            FbTransaction fbTransaction = null;
            FbCommand cmd = null;
            controleConexaoBD controleConexao = null;

            bool houveErro = false;
            string descricaoErro = string.Empty;

            bool usuarioSYSDBA = false;

            try
            {
                gerarLog("Metodo ExecutarComando - CP 1 - processo " + idRequisicao);

                string s = cp.DescompactarString(comando);

                if (s.StartsWith("|C|"))
                {
                    criptografar = true;
                    s = s.Substring(3);
                    s = Util.Descriptografar(Constantes.ChaveCriptografiaDados, s);
                }

                if (s.StartsWith("|SYSDBA|"))
                {
                    usuarioSYSDBA = true;
                    s = s.Substring(8);
                }

                gerarLog("Metodo ExecutarComando - CP 1A - processo " + idRequisicao);

                if (OperacoesWS.reutilizarConexao && !usuarioSYSDBA)
                {
                    controleConexao = obterConexaoBD(idRequisicao);
                    connection = controleConexao.Conexao;
                }
                else
                {
                    connection = criarNovaConexaoBD(usuarioSYSDBA);
                }

                gerarLog("Metodo ExecutarComando - CP 2 - processo " + idRequisicao);

                FbTransactionOptions fbTransactionOptions = new FbTransactionOptions
                {
                    TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted
                };
                fbTransaction = connection.BeginTransaction(fbTransactionOptions);

                gerarLog("Metodo ExecutarComando - CP 2A - processo " + idRequisicao);

                //Separa os comandos SQL em uma lista
                string[] listaSQL;

                // E.g. "A;B;" without the separator splits into "A", "B" and "", and the blank
                // piece is skipped by the check inside the loop.
                if (s.IndexOf(OperacoesWS.separadorComandosSQL) > -1)
                {
                    listaSQL = s.Split(new string[] { OperacoesWS.separadorComandosSQL }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    listaSQL = s.Split(';');
                }

                // One command object is reused for every statement and bound to the transaction.
                cmd = connection.CreateCommand();
                cmd.Transaction = fbTransaction;

                gerarLog("Metodo ExecutarComando - CP 3 - processo " + idRequisicao);

                //Executa cada comando SQL
                for (int i = 0; i < listaSQL.Length; i++)
                {
                    if (!Util.IsNullOrTrimEmpty(listaSQL[i]))
                    {
                        gerarLog("Metodo ExecutarComando - CP 4 - processo " + idRequisicao + " - comando: " + listaSQL[i]);

                        cmd.CommandText = listaSQL[i];

                        cmd.ExecuteNonQuery();

                        gerarLog("Metodo ExecutarComando - CP 5 - processo " + idRequisicao);
                    }
                }

                gerarLog("Metodo ExecutarComando - CP 6 - processo " + idRequisicao);

                fbTransaction.Commit();

                gerarLog("Metodo ExecutarComando - CP 7 - processo " + idRequisicao);
            }
            catch (Exception ex)
            {
                gerarLog("Metodo ExecutarComando - ERRO - processo " + idRequisicao + " - " + Util.GetExceptionDetails(ex));
                // A rollback failure is swallowed so the reply still carries the original error.
                if (fbTransaction != null)
                {
                    try
                    {
                        fbTransaction.Rollback();
                    }
                    catch
                    {
                    }
                }
                houveErro = true;
                descricaoErro = Util.GetExceptionDetails(ex);
            }
            finally
            {
                gerarLog("Metodo ExecutarComando - CP 8 - processo " + idRequisicao);

                // The transaction and command are released before the connection goes back to the
                // pool, so a borrowed connection is never returned with them still attached.
                if (fbTransaction != null)
                {
                    fbTransaction.Dispose();
                    fbTransaction = null;
                }

                if (cmd != null)
                {
                    cmd.Dispose();
                    cmd = null;
                }

                if (OperacoesWS.reutilizarConexao && !usuarioSYSDBA)
                {
                    if (controleConexao != null)
                    {
                        if (houveErro)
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
                                gerarLog("Fechou conexao devido a erro: " + descricaoErro);
                            }
                            catch
                            {
                                gerarLog("ERRO no fechamento de conexao devido a erro");
                            }
                        }
                        else
                        {
                            controleConexao.Livre = true;
                        }
                    }
                }
                else if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                    connection = null;
                }

                gerarLog("Metodo ExecutarComando - CP 9 - processo " + idRequisicao);
            }

            if (!Util.IsNullOrTrimEmpty(descricaoErro))
            {
                if (criptografar)
                {
                    descricaoErro = Util.Criptografar(Constantes.ChaveCriptografiaDados, descricaoErro);
                }

                retorno = cp.CompactarString(descricaoErro);
            }

            return retorno;
        }

        #endregion
        #region Métodos da classe

        /// <summary>
        /// Holds the lock for the whole search, sleeps included. When the pool has entries, it
        /// scans for a free one up to six times (k = 0..5), sleeping 200 ms before each rescan, so
        /// it waits about 1 s at most. Only then does it add a new connection while the pool is
        /// below 10, e.g. three busy entries wait about 1 s before a fourth is opened. An empty
        /// pool skips the wait. With ten busy entries, it throws a WebException.
        /// </summary>
        private static controleConexaoBD obterConexaoBD(int idRequisicao)
        {
            controleConexaoBD c = null;

            lock (lockObject)
            {
                if (conexoesBD.Count > 0)
                {
                    for (int k = 0; k <= 5; k++)
                    {
                        if (k > 0)
                        {
                            gerarLog(string.Format("Aguardando liberacao de uma conexao aberta - tentativa {0} - processo {1}", k, idRequisicao));
                            System.Threading.Thread.Sleep(200);
                        }

                        int j = 0;
                        foreach (controleConexaoBD item in conexoesBD)
                        {
                            // j is the entry's 1-based position, used only in the log.
                            j++;
                            if (item.Livre)
                            {
                                gerarLog(string.Format("Encontrou conexao livre: {0} - processo {1}", j, idRequisicao));
                                c = item;
                                break;
                            }
                        }

                        if (c != null)
                        {
                            // The entry is claimed inside the lock, so two requests cannot take
                            // the same free entry.
                            c.Livre = false;
                            break;
                        }
                    }
                }

                if (c == null && conexoesBD.Count < 10)
                {
                    c = new controleConexaoBD();
                    c.Livre = false;
                    // The connection is opened while the lock is held, so other requests wait for
                    // this login.
                    c.Conexao = criarNovaConexaoBD();
                    conexoesBD.Add(c);

                    gerarLog(string.Format("Criou nova conexao. Numero de conexoes: {0} - processo {1}", conexoesBD.Count, idRequisicao));
                }
            }

            if (c != null)
            {
                return c;
            }

            gerarLog(string.Format("ERRO: O numero maximo de conexoes com o banco de dados PFWin foi atingido. - processo {0}", idRequisicao));

            throw new WebException("O número máximo de conexões com o banco de dados PFWin foi atingido.");
        }

        /// <summary>
        /// Overload for a connection with the default credentials.
        /// </summary>
        private static FbConnection criarNovaConexaoBD()
        {
            return criarNovaConexaoBD(false);
        }

        /// <summary>
        /// Rebuilds the configured connection string with the chosen credentials and opens it. If a
        /// default-credential attempt fails with an FbException, the loop runs once more with admin
        /// credentials. An admin attempt that fails, or any other exception, is rethrown. So even a
        /// request without the marker, including a pooled one, can end up on an admin connection.
        /// </summary>
        private static FbConnection criarNovaConexaoBD(bool usuarioSYSDBA)
        {
            string connectionString = ConfigurationManager.AppSettings["ConnectionString"];

            // Without a ConnectionString setting no connection can be built, so every web method
            // fails here.
            if (Util.IsNullOrTrimEmpty(connectionString))
            {
                gerarLog("ERRO: Conexao nao configurada");
                throw new Exception("Conexao nao configurada.");
            }

            FbConnection connection = null;
            bool tentarUsuarioSYSDBA = usuarioSYSDBA;

            do
            {
                try
                {
                    string nomeUsuario;
                    // The rebuilt string replaces the original; a second pass parses it again, and
                    // it still carries Server, Port and Database.
                    connectionString = OperacoesWS.trocarUsuarioSenhaConnectionString(connectionString, tentarUsuarioSYSDBA, out nomeUsuario);

                    gerarLog(string.Format("Vai tentar conexão com o BD com usuário {0} (WS)", nomeUsuario));

                    connection = new FbConnection(connectionString);
                    connection.Open();

                    gerarLog(string.Format("Abriu conexão com o BD com usuário {0} (WS)", nomeUsuario));

                    // Clearing the flag after a successful open ends the loop; it is reached only
                    // when Open did not throw.
                    tentarUsuarioSYSDBA = false;
                }
                catch (Exception ex)
                {
                    gerarLog("ERRO na conexão com o BD: " + Util.GetExceptionDetails(ex));
                    // Only a default-credential FbException leads to a retry; anything else ends
                    // the loop by throwing.
                    if (tentarUsuarioSYSDBA == false && ex is FbException)
                    {
                        tentarUsuarioSYSDBA = true;
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
            while (tentarUsuarioSYSDBA);

            return connection;
        }

        /// <summary>
        /// Keeps only the Server, Port and Database values from "key=value" segments. Keys match in
        /// any case but are not trimmed. A segment without exactly one '=' is ignored. Every other
        /// key, user and password included, is dropped. e.g.
        /// "server=db;port=;database=dados.fdb;charset=X" gives
        /// "Server=db;Port=3050;User=…;Password=…;Database=dados.fdb".
        /// </summary>
        private static string trocarUsuarioSenhaConnectionString(string connectionString, bool usuarioSYSDBA,
            out string nomeUsuario)
        {
            string servidor = null;
            string porta = null;
            string arquivo = null;

            string[] arraySegsConnectionString = connectionString.Split(new char[] { ';' });
            foreach (string segmentoConnString in arraySegsConnectionString)
            {
                string[] arraySubSegmentoConnString = segmentoConnString.Split(new char[] { '=' });
                if (arraySubSegmentoConnString.Length == 2)
                {
                    switch (arraySubSegmentoConnString[0].ToLower())
                    {
                        case "server":
                            servidor = arraySubSegmentoConnString[1];
                            break;
                        case "port":
                            porta = arraySubSegmentoConnString[1];
                            break;
                        case "database":
                            arquivo = arraySubSegmentoConnString[1];
                            break;
                    }
                }
            }

            string senhaUsuario;

            if (usuarioSYSDBA)
            {
                // Both settings hold hex text, which is turned back into characters and then
                // decrypted. If either setting is missing, both values come from CacheDados
                // instead.
                string usuarioSYSDBAHex = ConfigurationManager.AppSettings["NomeUsuarioAdmBD"];
                string senhaUsuarioHex = ConfigurationManager.AppSettings["SenhaUsuarioAdmBD"];

                if (!Util.IsNullOrTrimEmpty(usuarioSYSDBAHex) && !Util.IsNullOrTrimEmpty(senhaUsuarioHex))
                {
                    nomeUsuario = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(usuarioSYSDBAHex));
                    senhaUsuario = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(senhaUsuarioHex));
                }
                else
                {
                    nomeUsuario = CacheDados.UsuarioSYSDBAAcessoPFWin;
                    senhaUsuario = CacheDados.SenhaSYSDBAAcessoPFWin;
                }
            }
            else
            {
                nomeUsuario = CacheDados.UsuarioPadraoAcessoPFWin;
                senhaUsuario = CacheDados.SenhaPadraoAcessoPFWin;
            }

            if (Util.IsNullOrTrimEmpty(porta))
            {
                // 3050 is the standard Firebird port, used when Port is missing or blank.
                porta = "3050";
            }

            string connectionStringFinal = string.Format("Server={0};Port={1};User={2};Password={3};Database={4}",
                servidor, porta, nomeUsuario, senhaUsuario, arquivo);

            return connectionStringFinal;
        }

        /// <summary>
        /// Doubles each single quote for use inside an SQL string literal; null stays null.
        /// </summary>
        private static string escaparAspasSQL(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Every log line in this class goes through the shared manager, which is created on first
        /// use.
        /// </summary>
        private static void gerarLog(string texto)
        {
            ObterGerenciadorOperacoesPFWin().GerarLogOperacaoPFWin(texto);
        }
        #endregion
        #region Métodos para o Rotório Técnico
        [WebMethod]
        public DataSet ObterDadosPFWin(out string descricaoErro, string comando, bool commit, bool readCommitted, bool wait)
        {
            descricaoErro = string.Empty;

            int idRequisicao = new Random().Next(0, 9999);

            gerarLog("Inicio do metodo ObterDados - processo " + idRequisicao);

            if (!OperacoesWS.leuParametroReutilizarConexao)
            {
                string conf = ConfigurationManager.AppSettings["ReutilizarConexao"];
                OperacoesWS.reutilizarConexao = conf != null && conf.ToUpper().Trim() == "TRUE";
                OperacoesWS.leuParametroReutilizarConexao = true;
            }

            DataSet retorno = null;
            DataTable tabela = null;
            FbDataAdapter adapter = null;
            FbConnection connection = null;
            controleConexaoBD controleConexao = null;
            FbTransaction fbTransaction = null;

            bool houveErro = false;

            if (OperacoesWS.reutilizarConexao)
            {
                controleConexao = obterConexaoBD(idRequisicao);
                connection = controleConexao.Conexao;
            }
            else
            {
                connection = criarNovaConexaoBD();
            }

            try
            {
                gerarLog("Metodo ObterDados - CP 1 - processo " + idRequisicao);

                // Line breaks are removed without replacement before the text is split into
                // commands.
                string s = comando.Replace("\r", "").Replace("\n", "");

                //Separa os comandos SQL em uma lista
                string[] listaSQL;

                if (s.IndexOf(OperacoesWS.separadorComandosSQL) > -1)
                {
                    listaSQL = s.Split(new string[] { OperacoesWS.separadorComandosSQL }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    listaSQL = s.Split(';');
                }

                gerarLog("Metodo ObterDados - CP 2 - processo " + idRequisicao);

                FbTransactionOptions fbTransactionOptions = new FbTransactionOptions();
                if (wait)
                {
                    fbTransactionOptions.WaitTimeout = new TimeSpan(0, 0, 5);
                }
                fbTransactionOptions.TransactionBehavior = FbTransactionBehavior.Shared | (wait ? FbTransactionBehavior.Wait : FbTransactionBehavior.NoWait) | (commit ? FbTransactionBehavior.Write : FbTransactionBehavior.Read);

                if (readCommitted)
                {
                    fbTransactionOptions.TransactionBehavior = fbTransactionOptions.TransactionBehavior | FbTransactionBehavior.ReadCommitted;
                }

                fbTransaction = connection.BeginTransaction(fbTransactionOptions);

                retorno = new DataSet();

                //Executa cada comando SQL
                for (int i = 0; i < listaSQL.Length; i++)
                {
                    if (!Util.IsNullOrTrimEmpty(listaSQL[i]))
                    {
                        string nomeTabela = null;

                        if (listaSQL[i].IndexOf(OperacoesWS.separadorNomeTabela) > -1)
                        {
                            // Only the text before the first separator and the text after it are
                            // used; anything after a second separator is ignored.
                            string[] comandoComNomeTabela = listaSQL[i].Split(new string[] { OperacoesWS.separadorNomeTabela }, StringSplitOptions.None);
                            nomeTabela = comandoComNomeTabela[0].Trim();
                            listaSQL[i] = comandoComNomeTabela[1].Trim();
                        }

                        if (!Util.IsNullOrTrimEmpty(listaSQL[i]))
                        {
                            gerarLog("Metodo ObterDados - CP 3 - processo " + idRequisicao + " - comando: " + listaSQL[i]);

                            bool novaTabela = false;
                            // A command without a name, or with a name not yet in the DataSet,
                            // gets a new table; a known name reuses that table, and its rows are
                            // appended.
                            if (Util.IsNullOrTrimEmpty(nomeTabela) ||
                                Util.IsNullOrEmpty(retorno.Tables) || !retorno.Tables.Contains(nomeTabela))
                            {
                                tabela = new DataTable();
                                novaTabela = true;
                            }
                            else
                            {
                                tabela = retorno.Tables[nomeTabela];
                            }
                            gerarLog("Metodo ObterDados - CP 3.1 - processo " + idRequisicao);

                            FbCommand command = new FbCommand(listaSQL[i], connection, fbTransaction);
                            // The previous command's adapter is released before a new one is made;
                            // the last adapter and its command are released in the finally block.
                            if (adapter != null)
                            {
                                adapter.Dispose();
                            }
                            adapter = new FbDataAdapter(command);
                            // The handler throws, so a row that fails to convert aborts Fill
                            // instead of being skipped.
                            adapter.FillError += new FillErrorEventHandler(adapter_FillError);

                            gerarLog("Metodo ObterDados - CP 3.2 - processo " + idRequisicao);

                            // Fill is tried up to three times with 500 ms between attempts, e.g.
                            // fail, fail, succeed costs 1 s of pauses. A third failure is rethrown
                            // and fails the whole request.
                            int tentativa = 0;
                            bool reexecutarFill;
                            do
                            {
                                reexecutarFill = false;
                                tentativa++;

                                try
                                {
                                    if (tentativa > 1)
                                    {
                                        gerarLog("Metodo ObterDados - CP 3.2.1 - processo " + idRequisicao + " - tentativa " + tentativa);
                                    }

                                    adapter.Fill(tabela);

                                    if (tentativa > 1)
                                    {
                                        gerarLog("Metodo ObterDados - CP 3.2.2 - processo " + idRequisicao + " - tentativa " + tentativa + " foi bem sucedida");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    gerarLog("Metodo ObterDados - processo " + idRequisicao + " - ERRO: " + ex.GetType() + " - " + Util.GetExceptionDetails(ex));

                                    if (tentativa >= 3)
                                    {
                                        throw ex;
                                    }

                                    System.Threading.Thread.Sleep(500);

                                    reexecutarFill = true;
                                }
                            }
                            while (reexecutarFill);

                            gerarLog("Metodo ObterDados - CP 3.3 - processo " + idRequisicao);

                            // A new table is added only after its first Fill succeeds, then given
                            // its name; reused tables are already in the DataSet.
                            if (novaTabela)
                            {
                                retorno.Tables.Add(tabela);
                                if (!Util.IsNullOrTrimEmpty(nomeTabela))
                                {
                                    tabela.TableName = nomeTabela;
                                }
                            }

                            command.Dispose();
                            command = null;

                            gerarLog("Metodo ObterDados - CP 4 - processo " + idRequisicao);
                        }
                    }
                }

                // A read-only request ends with a rollback because it has nothing to keep.
                if (commit)
                {
                    fbTransaction.Commit();
                }
                else
                {
                    fbTransaction.Rollback();
                }

                retorno = OperacoesWS.retirarEspecificacaoFusoHorarioCamposDataHora(retorno);

                gerarLog("Metodo ObterDados - CP 5 - processo " + idRequisicao);
            }
            catch (Exception ex)
            {
                gerarLog("Metodo ObterDados - ERRO - processo " + idRequisicao + " - " + Util.GetExceptionDetails(ex));
                try
                {
                    if (fbTransaction != null)
                    {
                        fbTransaction.Rollback();
                        gerarLog("Metodo ObterDados - processo " + idRequisicao + " - FEZ ROLLBACK");
                    }
                }
                catch (Exception ex2)
                {
                    gerarLog("Metodo ObterDados - processo " + idRequisicao + " - ERRO NO ROLLBACK: " + Util.GetExceptionDetails(ex2));
                }
                houveErro = true;
                descricaoErro = Util.GetExceptionDetails(ex);
                // The caller gets null and reads the cause from descricaoErro.
                retorno = null;
            }
            finally
            {
                gerarLog("Metodo ObterDados - CP 6 - processo " + idRequisicao);

                if (adapter != null)
                {
                    if (adapter.SelectCommand != null)
                    {
                        adapter.SelectCommand.Dispose();
                    }
                    adapter.Dispose();
                    adapter = null;
                }
                if (tabela != null)
                {
                    tabela.Dispose();
                    tabela = null;
                }
                if (fbTransaction != null)
                {
                    fbTransaction.Dispose();
                    fbTransaction = null;
                }

                // Releases the connection just as the other methods do: back to the pool after
                // success, closed and removed after an error, always closed in non-pooled mode.
                if (OperacoesWS.reutilizarConexao)
                {
                    if (controleConexao != null)
                    {
                        if (houveErro)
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
                                gerarLog("Fechou conexao devido a erro: " + descricaoErro + " - processo " + idRequisicao);
                            }
                            catch
                            {
                                gerarLog("ERRO no fechamento de conexao devido a erro - processo " + idRequisicao);
                            }
                        }
                        else
                        {
                            controleConexao.Livre = true;
                        }
                    }
                }
                else
                {
                    connection.Close();
                    connection.Dispose();
                    connection = null;
                }

                gerarLog("Metodo ObterDados - CP 7 - processo " + idRequisicao);
            }

            return retorno;
        }

        /// <summary>
        /// Sets every DateTime column to Unspecified, so serialized values carry no time-zone
        /// offset and are not shifted when a client in another zone reads the DataSet. A failure is
        /// only logged, and the DataSet is returned as it is.
        /// </summary>
        private static DataSet retirarEspecificacaoFusoHorarioCamposDataHora(DataSet dataSet)
        {
            if (dataSet == null)
            {
                return null;
            }

            try
            {
                if (dataSet.Tables != null)
                {
                    foreach (DataTable itemTabela in dataSet.Tables)
                    {
                        if (itemTabela.Columns != null)
                        {
                            foreach (DataColumn itemColuna in itemTabela.Columns)
                            {
                                if (itemColuna.DataType == typeof(DateTime))
                                {
                                    itemColuna.DateTimeMode = DataSetDateTime.Unspecified;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                gerarLog("ERRO ao tentar retirar a especificação de fuso-horário dos campos DateTime: " +
                    Util.GetExceptionDetails(ex));
            }

            return dataSet;
        }

        /// <summary>
        /// Logs the row error, stops the fill and throws, so the failure reaches the retry loop in
        /// ObterDadosPFWin as an exception.
        /// </summary>
        private void adapter_FillError(object sender, FillErrorEventArgs e)
        {
            string err = e == null || e.Errors == null ? "erro desconhecido" : Util.GetExceptionDetails(e.Errors);
            gerarLog("ERRO no Adapter.Fill: " + err);
            e.Continue = false;
            throw new Exception("Erro na recuperação de dados do PFWin: " + err);
        }
        #endregion
    }
}
