/*
 * Connects the replication service straight to the back-office Firebird database and implements
 * the IComunicacaoRetaguarda contract with plain ADO.NET transactions. Every public operation gets
 * its link through obterConexao, which keeps one shared connection in the connection field and
 * reopens it on demand. Admin-credential work either reuses that field or opens a temporary
 * connection that the caller must close. Read and write paths build transaction options from
 * timeouts that are loaded once per instance. On any failure they roll back, then close and clear
 * the stored connection, so the next call starts from a fresh connection. Result-set reads,
 * deadlock-aware queries and replication item lists are handed to a lazily created OperacoesPFWin,
 * which receives this instance back.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using FbConnection = global::FirebirdSql.Data.FirebirdClient.FbConnection;
using FbCommand = global::FirebirdSql.Data.FirebirdClient.FbCommand;
using FbDataAdapter = global::FirebirdSql.Data.FirebirdClient.FbDataAdapter;
using FbTransaction = global::FirebirdSql.Data.FirebirdClient.FbTransaction;
using FbTransactionBehavior = global::FirebirdSql.Data.FirebirdClient.FbTransactionBehavior;
using FbTransactionOptions = global::FirebirdSql.Data.FirebirdClient.FbTransactionOptions;
using FbException = global::FirebirdSql.Data.FirebirdClient.FbException;
using FbBatchExecution = global::FirebirdSql.Data.Isql.FbBatchExecution;
using CommandExecutingEventHandler = System.EventHandler<global::FirebirdSql.Data.Isql.CommandExecutingEventArgs>;
using CommandExecutingEventArgs = global::FirebirdSql.Data.Isql.CommandExecutingEventArgs;
using FbScript = global::FirebirdSql.Data.Isql.FbScript;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Holds per-instance state, so two instances never share a connection, cached credentials or
    /// timeouts.
    /// </summary>
    public class ComunicacaoConexaoDireta : IComunicacaoRetaguarda
    {
        /// <summary>
        /// The long-lived connection reused by most methods; failure paths set it to null so that
        /// obterConexao opens a new one.
        /// </summary>
        private FbConnection connection = null;
        /// <summary>
        /// Login that opened the stored connection. It can equal the admin name when
        /// abrirConexaoBancoPFWin fell back to admin credentials.
        /// </summary>
        private string connectedUser = null;
        /// <summary>
        /// Cached admin name and password; null means they have not been read yet.
        /// </summary>
        private string nomeUsuarioAdministradorBD = null;
        private string senhaUsuarioAdministradorBD = null;

        /// <summary>
        /// Created on first use by obterGerenciadorOperacoesPFWin and then reused.
        /// </summary>
        private OperacoesPFWin operacoesPFWin = null;

        /// <summary>
        /// Set once obterSegundosTimeoutAcessoBDPFWin has loaded the two timeouts below; a timeout
        /// of 0 means no WaitTimeout is applied.
        /// </summary>
        private bool jaVerificouParametrosArquivoCfg = false;
        private int segundosTimeoutAcessoBDPFWinLeitura = 0;
        private int segundosTimeoutAcessoBDPFWinGravacao = 0;

        /// <summary>
        /// Name and value pair consumed by ExecutarComandoComParametros: Descricao becomes the
        /// parameter name passed to AddWithValue and Valor its value.
        /// </summary>
        public class ParametrosExecutarComando
        {
            public string Descricao { get; set; }

            public object Valor { get; set; }
        }

        /// <summary>
        /// Lazily builds a single OperacoesPFWin with the argument false, so later calls reuse the
        /// same object.
        /// </summary>
        private OperacoesPFWin obterGerenciadorOperacoesPFWin()
        {
            if (operacoesPFWin != null) { return operacoesPFWin; }

            operacoesPFWin = new OperacoesPFWin(false);
            return operacoesPFWin;

        }

        /// <summary>
        /// Reads the admin login once and caches it for the lifetime of the instance, so later
        /// edits to the config file are not seen.
        /// </summary>
        private string obterNomeUsuarioAdministradorBD()
        {
            if (nomeUsuarioAdministradorBD == null)
            {
                // The key is read from cfwin.cfg in the executable's folder.
                nomeUsuarioAdministradorBD = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "NomeUsuarioAdmBD");
                // A missing or blank entry falls back to the value held in CacheDados, and that
                // value is stored without further processing.
                if (Util.IsNullOrTrimEmpty(nomeUsuarioAdministradorBD))
                {
                    nomeUsuarioAdministradorBD = CacheDados.UsuarioSYSDBAAcessoPFWin;
                }
                else
                {
                    // A configured value is trimmed, converted with HEXtoASCII and then passed
                    // through Descriptografar with the data key, in that order.
                    nomeUsuarioAdministradorBD = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(nomeUsuarioAdministradorBD.Trim()));
                }
            }

            return nomeUsuarioAdministradorBD;

        }

        /// <summary>
        /// Same lazy read-and-cache as the admin login, using the SenhaUsuarioAdmBD key and the
        /// CacheDados password fallback.
        /// </summary>
        private string obterSenhaUsuarioAdministradorBD()
        {
            if (senhaUsuarioAdministradorBD == null)
            {
                senhaUsuarioAdministradorBD = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "SenhaUsuarioAdmBD");
                if (Util.IsNullOrTrimEmpty(senhaUsuarioAdministradorBD))
                {
                    senhaUsuarioAdministradorBD = CacheDados.SenhaSYSDBAAcessoPFWin;
                }
                else
                {
                    senhaUsuarioAdministradorBD = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(senhaUsuarioAdministradorBD.Trim()));
                }
            }

            return senhaUsuarioAdministradorBD;

        }

        /// <summary>
        /// Shortcut for the shared, non-admin connection; whether a new connection was opened is
        /// discarded.
        /// </summary>
        private FbConnection obterConexao()
        {
            bool abriuNovaConexao = false;
            return obterConexao(false, out abriuNovaConexao);
        }

        /// <summary>
        /// Returns the stored connection when it is open and, for admin requests, when it was
        /// already opened with the admin login. Otherwise it opens a new one. Admin requests that
        /// need a new connection get a temporary one that is never stored; the caller closes it
        /// when abriuNovaConexao is true.
        /// </summary>
        private FbConnection obterConexao(bool usuarioSYSDBA, out bool abriuNovaConexao)
        {
            abriuNovaConexao = false;

            // Reopens when nothing is stored, the stored connection is not Open, or an admin
            // connection is asked for while the stored one uses another login.
            if (connection == null || connection.State != System.Data.ConnectionState.Open ||
                (usuarioSYSDBA && connectedUser != obterNomeUsuarioAdministradorBD()))
            {
                // Servidor may carry a port: "db01:3051" gives server "db01" and port "3051",
                // while plain "db01" gives port "3050". Only the first two colon-separated pieces
                // are used.
                string servidor = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[0] : Replicador.Servidor;
                string porta = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[1] : "3050";

                // Se abriu uma nova conexão é preciso ficar sabendo, pois funções que chamam esta função modificam os parâmetros para tentar reabrir conexão caso tenha ocorrido falha na anterior.
                abriuNovaConexao = true;

                string usuarioConectado;
                // The flag is set before opening, so a caller's variable reads true even if the
                // open below throws.
                if (usuarioSYSDBA)
                {
                    // É para abrir conexão com o usuário SYSDBA (que deve ser o único no Firebird PFWin).
                    // A conexão NÃO deve ser armazenada no objeto da classe, pois deve ser para utilização em caráter temporário.
                    FbConnection conexaoTemp = abrirConexaoBancoPFWin(servidor, porta, Replicador.Banco, true, out usuarioConectado);
                    return conexaoTemp;
                }
                else
                {
                    // Abre conexão com o usuário do PFWin e armazena no objeto da classe o usuário usado para conexão.
                    connection = abrirConexaoBancoPFWin(servidor, porta, Replicador.Banco, out usuarioConectado);
                    // connectedUser is updated only after a successful open; if opening fails, it
                    // keeps the previous login.
                    if (connection != null && connection.State == System.Data.ConnectionState.Open)
                    {
                        connectedUser = usuarioConectado;
                    }
                }
            }

            return connection;

        }

        /// <summary>
        /// Exposes the shared connection, opening or reopening it through obterConexao when needed.
        /// </summary>
        public IDbConnection Conexao
        {
            get { return obterConexao(); }
        }

        /// <summary>
        /// ObterDados splits a multi-statement request on this marker, after deleting line breaks.
        /// </summary>
        public string SeparadorComandos
        {
            get { return "|<;>|"; }
        }

        /// <summary>
        /// Returns an empty string when a trivial SELECT on USUARIO succeeds, or the error details
        /// otherwise. It never throws for database errors.
        /// </summary>
        public string Testar(bool abrirNovaConexaoBD)
        {
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Início método Testar (CD) - Nova Conexão: " + (abrirNovaConexaoBD ? "SIM" : "NÃO"));

            var retorno = string.Empty;

            bool abriuNovaConexao = false;
            int qtdExecucoes = 0;
            bool refazerTesteConexao = false;

            // Runs at most twice. A second pass happens only when the stored connection was reused
            // without being reopened and then failed, which points to a link that dropped.
            do
            {
                qtdExecucoes++;
                refazerTesteConexao = false;
                retorno = string.Empty;

                FbConnection conexacao = null;
                bool novaConexaoEfetivada = false;
                bool ocorreuErro = false;
                try
                {
                    IDbCommand commando;
                    IDataReader readerPFWin;

                    // A forced new connection is tested and closed within this call, so the stored
                    // connection is left untouched.
                    if (abrirNovaConexaoBD)
                    {
                        // Neste caso sempre abre uma nova conexão. A conexão não é armazenada na memória, para reiniciar o Replicador ou trocar a base.
                        string servidor = Replicador.Servidor;
                        servidor = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[0] : servidor;
                        string porta = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[1] : "3050";

                        string userConec;
                        conexacao = abrirConexaoBancoPFWin(servidor, porta, Replicador.Banco, out userConec);

                        novaConexaoEfetivada = true;
                    }
                    else
                    {
                        // If opening fails here, novaConexaoEfetivada is already true because it
                        // is an out argument, so no retry follows an open failure.
                        conexacao = obterConexao(false, out novaConexaoEfetivada);
                    }

                    // Any table would do; the query only has to reach the server and read one row.
                    commando = conexacao.CreateCommand();
                    commando.CommandText = "SELECT FIRST 1 USUARIO_ID FROM USUARIO";

                    readerPFWin = commando.ExecuteReader();
                    readerPFWin.Close();

                    // Only the forced connection is closed. The stored one stays open for later
                    // calls.
                    if (abrirNovaConexaoBD)
                    {
                        conexacao.Close();
                        conexacao.Dispose();
                        conexacao = null;
                    }
                }
                catch (Exception ex)
                {
                    ocorreuErro = true;
                    retorno = Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Replicador, "ERRO no método Testar (CD): " + retorno);

                    if (abrirNovaConexaoBD && conexacao != null)
                    {
                        try
                        {
                            conexacao.Close();
                            conexacao.Dispose();
                        }
                        catch
                        {
                        }
                        conexacao = null;
                    }
                }

                // Example: the first pass reuses the stored connection and the query throws, so
                // qtdExecucoes is 1 and no new connection was opened. The stored connection is
                // then discarded and the loop runs once more, this time opening a new connection.
                if (ocorreuErro && !abrirNovaConexaoBD && !novaConexaoEfetivada && qtdExecucoes < 2)
                {
                    // Ocorreu erro na conexão e nova conexão não foi aberta. Provavelmente a conexão atual foi perdida.
                    // Refaz o processo, dessa vez fechando a conexão e abrindo uma nova.
                    try
                    {
                        if (connection != null)
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }
                    catch
                    {
                    }

                    // Cleared even if Close or Dispose threw, so the next obterConexao call always
                    // opens again.
                    connection = null;


                    refazerTesteConexao = true;
                    Util.GerarLog(TiposLog.Replicador, "Vai refazer o teste de conexão, dessa vez fechando a conexão atual e abrindo uma nova (CD).");
                }
            }
            while (refazerTesteConexao);

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Fim método Testar (CD).");

            return retorno;

        }

        /// <summary>
        /// Read-only path: runs with commit false, so the transaction is rolled back afterwards.
        /// </summary>
        public DataSet ObterDados(string comando)
        {
            return this.ObterDados(comando, false);
        }

        /// <param name="commit">Usado para forçar commit da transação em comandos de SELECT.
        /// Otimiza o uso do recurso Sweep do Firebird: http://www.firebirdfaq.org/faq205/ </param>
        public DataSet ObterDados(string comando, bool commit)
        {
            // Uses a read-committed transaction that waits on locks.
            return this.ObterDados(comando, commit, true, true);
        }

        /// <summary>
        /// Delegates to OperacoesPFWin with this instance as the channel. A null data set is turned
        /// into an exception carrying the error message reported by OperacoesPFWin.
        /// </summary>
        public DataSet ObterItensReplicacao(string query, string filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento, int idUltimoItemProcessado, System.Collections.Generic.List<int> listaIdsTarefasComFalhasAProcessar, System.Collections.Generic.List<int> listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, System.Collections.Generic.List<int> listaIdsTarefasComFalhasDeadlockTarefaConhecida, out System.Collections.Generic.List<int> idsItensNovasFalhasDeadlock, out System.Collections.Generic.List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out System.Collections.Generic.List<ReplicacaoFalha> dadosTarefasDeadlockResolvido)
        {
            string msgErro;
            DataSet dsRetorno = obterGerenciadorOperacoesPFWin().ObterItensReplicacao(this, out msgErro, query, filtroEmpresa, qtdMaximaItensReplicacaoProcessamento, idUltimoItemProcessado, listaIdsTarefasComFalhasAProcessar, listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, listaIdsTarefasComFalhasDeadlockTarefaConhecida, out idsItensNovasFalhasDeadlock, out idsItensFalhasDeadlockReferentesTarefasInexistentes, out dadosTarefasDeadlockResolvido);

            if (dsRetorno != null) { return dsRetorno; }
            else { throw new Exception(msgErro); }

        }

        /// <param name="commit">Usado para forçar commit da transação em comandos de SELECT.
        /// Otimiza o uso do recurso Sweep do Firebird: http://www.firebirdfaq.org/faq205/ </param>
        internal DataSet ObterDados(string comando, bool commit, bool readCommitted, bool wait)
        {
            // Returns null for a null or blank command. Otherwise it returns a DataSet with one
            // table per distinct table name, or per unnamed statement, all read inside one
            // transaction.
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Início método ObterDados (CD). Comando: " + comando);

            DataSet dataSet = null;

            // Nothing is opened and no transaction is started for empty input.
            if (!Util.IsNullOrTrimEmpty(comando))
            {
                dataSet = new DataSet();

                string cmdLike = string.Empty;
                DataTable tabelaRetorno = null;
                FbDataAdapter dataAdapter = null;
                FbTransaction transacao = null;

                try
                {
                    // Stores the connection back into the field, so a reopened connection becomes
                    // the shared one.
                    connection = this.obterConexao();

                    FbTransactionOptions transacOpt = new FbTransactionOptions();

                    // The read timeout is applied only with wait and a positive configured value.
                    // With NoWait, lock conflicts fail at once instead.
                    if (wait)
                    {
                        obterSegundosTimeoutAcessoBDPFWin();
                        if (segundosTimeoutAcessoBDPFWinLeitura > 0) transacOpt.WaitTimeout = new TimeSpan(0, 0, segundosTimeoutAcessoBDPFWinLeitura);
                    }

                    // commit chooses both the access mode and the ending: true gives a Write
                    // transaction that is committed, false gives a Read transaction that is rolled
                    // back at the end.
                    transacOpt.TransactionBehavior = FbTransactionBehavior.Shared | (wait ? FbTransactionBehavior.Wait : FbTransactionBehavior.NoWait) | (commit ? FbTransactionBehavior.Write : FbTransactionBehavior.Read);
                    if (readCommitted) transacOpt.TransactionBehavior = (transacOpt.TransactionBehavior | FbTransactionBehavior.ReadCommitted);
                    transacao = connection.BeginTransaction(transacOpt);

                    // CR and LF are deleted rather than replaced by spaces, so each statement must
                    // not depend on a line break as a word separator.
                    comando = comando.Replace("\r", "").Replace("\n", "");
                    // The separator comes from Replicador.ComunicacaoRetaguarda; empty pieces
                    // between adjacent separators are dropped.
                    string[] arrayComando = comando.Split(new string[] { Replicador.ComunicacaoRetaguarda.SeparadorComandos }, StringSplitOptions.RemoveEmptyEntries);

                    for (int i = 0; i < arrayComando.Length; i++)
                    {
                        cmdLike = arrayComando[i];

                        if (Util.IsNullOrTrimEmpty(cmdLike)) continue;

                        string nomeTabela = null;
                        // A piece of the form name + separator + SQL names its result table.
                        // Anything other than exactly two parts, including a SQL text containing
                        // the separator again, is treated as unnamed SQL.
                        string[] arrayComandoPorTabela = cmdLike.Split(new string[] { Replicador.SeparadorNomeTabela }, StringSplitOptions.None);
                        if (arrayComandoPorTabela.Length == 2)
                        {
                            nomeTabela = arrayComandoPorTabela[0];
                            cmdLike = arrayComandoPorTabela[1];
                        }

                        if (Util.IsNullOrTrimEmpty(cmdLike)) continue;

                        FbCommand cmd = new FbCommand(cmdLike, connection, transacao);
                        dataAdapter = new FbDataAdapter(cmd);

                        // Repeating a table name appends rows: two "CLIENTE"-prefixed SELECTs fill
                        // one CLIENTE table with the rows of both.
                        if (!Util.IsNullOrTrimEmpty(nomeTabela) && !Util.IsNullOrEmpty(dataSet.Tables) && dataSet.Tables.Contains(nomeTabela))
                        {
                            tabelaRetorno = dataSet.Tables[nomeTabela];

                            dataAdapter.Fill(tabelaRetorno);
                        }
                        else
                        {
                            // Unnamed statements always get their own new table, which receives
                            // the DataSet's default name when added.
                            tabelaRetorno = new DataTable();
                            dataAdapter.Fill(tabelaRetorno);

                            if (!Util.IsNullOrTrimEmpty(nomeTabela)) tabelaRetorno.TableName = nomeTabela;
                            dataSet.Tables.Add(tabelaRetorno);
                        }

                        cmd.Dispose();
                        cmd = null;
                    }

                    // Commit is chosen only through the commit flag, so a plain read leaves no
                    // open transaction behind either way.
                    if (commit) transacao.Commit();
                    else transacao.Rollback();
                }
                catch (Exception exc)
                {
                    // The transaction is rolled back and the shared connection dropped, so the
                    // next call reconnects.
                    if (transacao != null)
                    {
                        try { transacao.Rollback(); }
                        catch { }
                    }

                    try
                    {
                        if (connection != null)
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }
                    catch
                    {
                    }

                    // Cleared even if closing failed, so the next obterConexao call reopens.
                    connection = null;

                    string detalhesErro = Util.GetExceptionDetails(exc);
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "ERRO ObterDados (CD): " + detalhesErro + "\r\nO comando que estava sendo executado era: " + cmdLike);

                    // Rethrown as a plain Exception carrying the detail text, so callers do not
                    // receive the original exception type.
                    throw new Exception(detalhesErro);
                }

            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Fim método ObterDados (CD).");

            return dataSet;

        }

        /// <summary>
        /// Runs the text as a single statement on the shared, non-admin connection.
        /// </summary>
        public void ExecutarComando(string comando)
        {
            this.ExecutarComando(comando, false);
        }

        /// <summary>
        /// Executes one statement and commits it in its own write transaction. With usuarioSYSDBA
        /// the admin path of obterConexao is used, and a newly opened temporary connection is
        /// closed afterwards.
        /// </summary>
        public void ExecutarComando(string comando, bool usuarioSYSDBA)
        {
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Início método ExecutarComando (CD). Comando(s): " + comando);

            FbTransaction transacao = null;
            FbConnection conn = null;
            bool usouNovaConexao = false;
            try
            {
                // May return the stored connection when it already runs under the admin login;
                // usouNovaConexao is then false and it stays open.
                conn = obterConexao(usuarioSYSDBA, out usouNovaConexao);

                FbTransactionOptions transacOpt = new FbTransactionOptions();
                // Read-committed write with NoWait; the write timeout is added below only when
                // configured above zero.
                transacOpt.TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted;
                obterSegundosTimeoutAcessoBDPFWin();
                if (segundosTimeoutAcessoBDPFWinGravacao > 0) transacOpt.WaitTimeout = new TimeSpan(0, 0, segundosTimeoutAcessoBDPFWinGravacao);
                transacao = conn.BeginTransaction(transacOpt);

                var commando = conn.CreateCommand();
                commando.Transaction = transacao;
                commando.CommandText = comando;

                commando.ExecuteNonQuery();

                transacao.Commit();

                // Only a connection opened by this call is closed, so a reused stored connection
                // survives.
                if (usuarioSYSDBA & usouNovaConexao)
                {
                    // Conexão SYSDBA usada temporariamente, deve ser fechada. Conexão não será usada o tempo todo.
                    conn.Close();
                    conn.Dispose();
                    conn = null;
                }

            }
            catch (Exception exc)
            {
                // On any failure the stored connection is closed and cleared after the rollback,
                // and the exception is rethrown.
                if (transacao != null)
                {
                    try { transacao.Rollback(); }
                    catch { }
                }

                if (usuarioSYSDBA && usouNovaConexao && conn != null)
                {
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch
                {
                }

                connection = null;

                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "ERRO ExecutarComando (CD): " + Util.GetExceptionDetails(exc));
                throw exc;
            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Fim método ExecutarComando (CD).");

        }

        /// <summary>
        /// Same flow as ExecutarComando, but binds named parameters; it silently does nothing when
        /// the command or the parameter list is null or empty.
        /// </summary>
        public void ExecutarComandoComParametros(string comando, List<object> parametros, bool usuarioSYSDBA)
        {
            // A statement without parameters cannot be run through this method, because an empty
            // list returns early.
            if (Util.IsNullOrEmpty(comando) || Util.IsNullOrEmpty(parametros) || parametros.Count == 0)
            {
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Comando ou parâmetros inválidos. Não é possível continuar com execução.");
                return;
            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Início método ExecutarComando (CD). Comando(s): " + comando);

            FbTransaction transacao = null;
            FbConnection conn = null;
            bool usouNovaConexao = false;
            try
            {
                conn = obterConexao(usuarioSYSDBA, out usouNovaConexao);

                FbTransactionOptions transacOpt = new FbTransactionOptions();
                transacOpt.TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted;
                obterSegundosTimeoutAcessoBDPFWin();
                if (segundosTimeoutAcessoBDPFWinGravacao > 0) transacOpt.WaitTimeout = new TimeSpan(0, 0, segundosTimeoutAcessoBDPFWinGravacao);
                transacao = conn.BeginTransaction(transacOpt);

                var commando = conn.CreateCommand();
                commando.Transaction = transacao;
                commando.CommandText = comando;

                // Each element must be a ParametrosExecutarComando; any other element makes the
                // cast throw, and that error goes through the rollback path below.
                foreach (ParametrosExecutarComando p in parametros)
                {
                    commando.Parameters.AddWithValue(p.Descricao, p.Valor);
                }

                commando.ExecuteNonQuery();

                transacao.Commit();

                if (usuarioSYSDBA & usouNovaConexao)
                {
                    // Conexão SYSDBA usada temporariamente, deve ser fechada. Conexão não será usada o tempo todo.
                    conn.Close();
                    conn.Dispose();
                    conn = null;
                }
            }
            catch (Exception exc)
            {
                if (transacao != null)
                {
                    try { transacao.Rollback(); }
                    catch { }
                }

                if (usuarioSYSDBA && usouNovaConexao && conn != null)
                {
                    try
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch
                {
                }

                connection = null;

                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "ERRO ExecutarComando (CD): " + Util.GetExceptionDetails(exc));
                throw exc;
            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Fim método ExecutarComando (CD).");

        }

        /// <summary>
        /// Runs all commands in one write transaction on the shared connection. Either every
        /// command is committed, or the first failure rolls back all of them, including those that
        /// already ran.
        /// </summary>
        public void ExecutarComandosTransacionados(List<string> comandos)
        {
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Início método ExecutarComandosTransacionados (CD). Qtd Comandos: " + (Util.IsNullOrEmpty(comandos) ? "0" : comandos.Count.ToString()));

            FbConnection conn = null;
            FbCommand cmd = null;
            FbTransaction transacao = null;
            string comando = string.Empty;

            try
            {
                conn = this.obterConexao();

                FbTransactionOptions transacOpt = new FbTransactionOptions();
                transacOpt.TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted;
                obterSegundosTimeoutAcessoBDPFWin();
                if (segundosTimeoutAcessoBDPFWinGravacao > 0) transacOpt.WaitTimeout = new TimeSpan(0, 0, segundosTimeoutAcessoBDPFWinGravacao);
                transacao = conn.BeginTransaction(transacOpt);

                cmd = conn.CreateCommand();
                cmd.Transaction = transacao;

                // One command object is reused, with only its text changed per statement; comando
                // keeps the text of the current statement for the error log.
                foreach (var c in comandos)
                {

                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Executando comando no método ExecutarComandosTransacionados (CD). Comando: " + c);

                    comando = c;
                    cmd.CommandText = c;
                    cmd.ExecuteNonQuery();
                }

                // Reached only when every statement succeeded.
                transacao.Commit();
            }
            catch (Exception exc)
            {
                // This error is always logged, regardless of GerarLogsAdicionais.
                Util.GerarLog(TiposLog.Replicador, "ERRO em comando executado no PFWin (CD): " + Util.GetExceptionDetails(exc) + "\r\nComando: " + comando);

                if (transacao != null)
                {
                    try { transacao.Rollback(); }
                    catch { }
                }

                try
                {
                    connection.Close();
                    connection.Dispose();
                }
                catch
                {
                }

                // Cleared so the next call reconnects.
                connection = null;

                throw exc;
            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicador, "Fim método ExecutarComandosTransacionados (CD).");

        }

        /// <summary>
        /// Reserves a single ID.
        /// </summary>
        public int ObterProximoIdTabela(string nomeTabela)
        {
            return this.ObterProximoIdTabela(nomeTabela, 1);
        }

        /// <summary>
        /// Advances the table's generator by quantidade and returns the new value, so the caller
        /// owns the block that ends at it. Example: generator at 100, quantidade 5 gives 105, and
        /// IDs 101 to 105 are reserved.
        /// </summary>
        public int ObterProximoIdTabela(string nomeTabela, int quantidade)
        {
            // The generator name is built as GEN_<table>_ID. The read path rolls back, but
            // generator increments are not transactional in Firebird, so the reservation survives
            // the rollback.
            DataSet dsGenId = ObterDados(string.Format("SELECT GEN_ID(GEN_{0}_ID, {1}) FROM RDB$DATABASE", nomeTabela, quantidade));
            // An empty result gives 0 rather than an exception.
            if (Util.IsEmpty(dsGenId) || Util.IsEmpty(dsGenId.Tables[0])) { return 0; }

            // GEN_ID returns a 64-bit value, read as long and narrowed to int.
            int idProximo = (int)dsGenId.Tables[0].Rows[0].Field<long>(0);
            // Zero or negative values are rejected with the table name in the message.
            if (idProximo <= 0) { throw new Exception("Não foi possível obter o próximo ID da tabela " + nomeTabela + "(retorno: " + idProximo + ")."); }

            return idProximo;
        }

        /// <summary>
        /// Closes and clears the stored connection only when it is open; a closed connection object
        /// is left in the field.
        /// </summary>
        public void Finalizar()
        {
            if (connection != null && connection.State == System.Data.ConnectionState.Open)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>
        /// Runs a JSON list of scripts on an admin connection and records each outcome in
        /// SCRIPT_CFWIN. It returns false only when the list cannot be read or the connection
        /// fails; individual script failures are logged and recorded, and msgErro then holds the
        /// last one.
        /// </summary>
        public bool ExecutarComandosComplexos(string comandos, out string msgErro)
        {
            msgErro = string.Empty;
            List<ScriptPFWin> listaScriptPFWin = null;

            try
            {
                listaScriptPFWin = Util.ToObjectFromJson<List<ScriptPFWin>>(comandos);
                // An empty list returns true without connecting.
                if (Util.IsNullOrEmpty(listaScriptPFWin)) { return true; }

                // Reuses the stored connection when it is already under the admin login; otherwise
                // it opens a temporary one that is closed at the end.
                FbConnection conexao = obterConexao(true, out var usouNovaConexao);

                foreach (var scriptPFWin in listaScriptPFWin)
                {
                    Util.GerarLog(TiposLog.Replicador, "Vai executar o Script de ID " + scriptPFWin.Id);
                    try
                    {
                        comandos = scriptPFWin.Script;

                        // Parse splits the script into statements; a script that yields none is
                        // skipped and leaves no record.
                        var script = new FbScript(comandos);
                        script.Parse();
                        if (script.Results.Count > 0)
                        {
                            // Appends a status 1 record as the final statement of the batch, so it
                            // runs only after every earlier statement has executed. The purpose
                            // text goes inside a literal within a literal, so each quote becomes
                            // four: "O'Neil" is written as O''''Neil and stored as O'Neil.
                            script.Results.Add("EXECUTE BLOCK AS BEGIN\r\n" +
                                               "execute statement '" +
                                                   string.Format("UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) " +
                                                                 "VALUES ({0}, ''{1}'', CURRENT_TIMESTAMP, 1, NULL) " +
                                                                 "MATCHING (SCRIPT_CFWIN_ID)", scriptPFWin.Id, (Util.SubstringEx(Util.RemoverAcentos(scriptPFWin.Finalidade), 100) ?? string.Empty).Replace("'", "''''")) +
                                               ";';\r\nEND");
                            // The connection is reopened if closed, before each script.
                            if (conexao.State == ConnectionState.Closed) conexao.Open();

                            // FirebirdClient 10's batch opens its own transaction on the connection (committed
                            // after each DDL statement and at the end) and refuses a second one opened beside it.
                            var x = new FbBatchExecution(conexao); x.AppendSqlStatements(script);
                            x.Execute(true);

                            Util.GerarLog(TiposLog.Replicador, "Executou o Script de ID " + scriptPFWin.Id);
                        }
                    }
                    catch (Exception errX)
                    {
                        // msgErro is overwritten by each failing script, so after the loop it
                        // reports only the most recent failure.
                        msgErro = Util.GetExceptionDetails(errX);
                        Util.GerarLog(TiposLog.Replicador, $"ERRO na execução do Script de ID { scriptPFWin.Id }: { msgErro }");
                        try
                        {
                            // Records status 2 on the shared non-admin connection through
                            // ExecutarComando. There the purpose needs only single quote doubling,
                            // and the error text is limited to 300 with SubstringEx.
                            this.ExecutarComando(string.Format("UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) " +
                                                               "VALUES ({0}, '{1}', CURRENT_TIMESTAMP, 2, '{2}') " +
                                                               "MATCHING (SCRIPT_CFWIN_ID);", scriptPFWin.Id, (Util.SubstringEx(Util.RemoverAcentos(scriptPFWin.Finalidade), 100) ?? string.Empty).Replace("'", "''"), (Util.SubstringEx(msgErro, 300) ?? string.Empty).Replace("'", "''")));
                        }
                        catch (Exception errGravarScriptPfWin)
                        {
                            Util.GerarLog(TiposLog.Replicador, "ERRO ao tentar gravar na tabela SCRIPT_PFWIN: " + Util.GetExceptionDetails(errGravarScriptPfWin));
                        }
                    }
                }

                // Only a connection opened by this call is closed; a reused stored connection
                // stays open.
                if (usouNovaConexao)
                {
                    // Conexão SYSDBA usada temporariamente, deve ser fechada. Conexão não será usada o tempo todo.
                    conexao.Close();
                    conexao.Dispose();
                    conexao = null;
                }

                return true;

            }
            catch (Exception exc)
            {
                // Only JSON reading and connection failures reach this point.
                msgErro = Util.GetExceptionDetails(exc);
                return false;
            }
        }

        /// <summary>
        /// Loads the read and write timeouts once per instance; later calls return immediately.
        /// </summary>
        private void obterSegundosTimeoutAcessoBDPFWin()
        {
            if (jaVerificouParametrosArquivoCfg) return;

            // Refreshes the external parameters before the Sistema timeout values are copied into
            // the fields.
            RenlaZa.Business.PDV.EfetuarLeituraParametrosExternos();

            jaVerificouParametrosArquivoCfg = true;

            segundosTimeoutAcessoBDPFWinLeitura = Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeitura;
            segundosTimeoutAcessoBDPFWinGravacao = Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacao;
        }

        /// <summary>
        /// Opens with the replicator login first, falling back to admin credentials.
        /// </summary>
        private FbConnection abrirConexaoBancoPFWin(string servidor, string porta, string banco, out string usuarioConectado)
        {
            return abrirConexaoBancoPFWin(servidor, porta, banco, false, out usuarioConectado);
        }

        /// <summary>
        /// Tries the replicator login unless usuarioSYSDBA is set. A Firebird error on that attempt
        /// triggers one retry with the admin login, while an admin failure or any non-Firebird
        /// error is rethrown. usuarioConectado reports the login that actually opened the
        /// connection.
        /// </summary>
        private FbConnection abrirConexaoBancoPFWin(string servidor, string porta, string banco, bool usuarioSYSDBA, out string usuarioConectado)
        {
            FbConnection fbConnection = null;
            usuarioConectado = null;

            string login;
            string senha;
            // Also serves as the loop condition, so there are at most two attempts.
            bool vaiTentarComSYSDBA = usuarioSYSDBA;
            do
            {
                if (vaiTentarComSYSDBA)
                {
                    login = obterNomeUsuarioAdministradorBD();
                    senha = obterSenhaUsuarioAdministradorBD();
                }
                else
                {
                    login = Replicador.Usuario;
                    senha = Replicador.Senha;
                }

                fbConnection = new FbConnection();
                // The database path comes from Replicador.Banco.
                fbConnection.ConnectionString = String.Format("Server={0};Port={1};User={2};Password={3};Database={4}", servidor, porta, login, senha, Replicador.Banco);
                // When DesativarConnectionPool_ConexaoPFWin is set, pooling is disabled by
                // appending to the connection string.
                if (Replicador.DesativarConnectionPool_ConexaoPFWin) fbConnection.ConnectionString += ";Pooling=false";

                try
                {
                    // The caller label only tags the log lines.
                    string chamador = "PDV";
                    if (CacheDados.ExecutandoAplicativoReplicador) chamador = "Replicador";
                    else if (CacheDados.ExecutandoAplicativoPDA) chamador = "PDA";

                    Util.GerarLog(TiposLog.Replicador, string.Format("{0}: Vai tentar abrir conexão com o PFWin usando o usuário {1} (CD)", chamador, login));

                    fbConnection.Open();

                    // Clearing the flag ends the loop after a successful open.
                    usuarioConectado = login;
                    vaiTentarComSYSDBA = false;

                    Util.GerarLog(TiposLog.Replicador, string.Format("{0}: Abriu conexão com o PFWin usando o usuário {1} (CD)", chamador, login));
                }
                catch (Exception exc)
                {
                    Util.GerarLog(TiposLog.Replicador, "ERRO na abertura do banco de dados do PFWin: " + Util.GetExceptionDetails(exc));

                    // Se usuário da lista ou SYSDBA não tiver acesso, tenta com SYSDBA.
                    if (!vaiTentarComSYSDBA && exc is FbException)
                    {
                        // Switches to admin credentials for the next pass of the loop.
                        vaiTentarComSYSDBA = true;
                    }
                    else
                    {
                        // Reached after a failed admin attempt or a non-Firebird error, so the
                        // loop never runs more than twice.
                        throw exc;
                    }
                }
            } while (vaiTentarComSYSDBA);

            return fbConnection;

        }

        /// <summary>
        /// Runs one statement through the admin branch of ExecutarComando, including the
        /// temporary-connection cleanup.
        /// </summary>
        public void ExecutarComandoComUsuarioSYSDBA(string comando)
        {
            this.ExecutarComando(comando, true);
        }

        /// <summary>
        /// Delegates to OperacoesPFWin's deadlock-testing read with this instance as the channel;
        /// the error message it reports is not used here.
        /// </summary>
        public DataSet ObterDados(string script, string queriesParaExecucaoComTesteDeadlock)
        {
            string msgErro;
            return this.obterGerenciadorOperacoesPFWin().ObterDadosPFWinComTesteDeadlock(this, out msgErro, script, queriesParaExecucaoComTesteDeadlock);
        }
    }
}
