/*
 * Gives the replicator direct access to a Firebird database through FirebirdClient, with queries,
 * single and batched commands, generator reads, connection tests and multi-statement scripts. Most
 * calls share one cached FbConnection in the connection field. obterConexao opens it lazily, and a
 * failing call closes, disposes and nulls it so the next call reopens it. Work with admin
 * credentials either reuses that connection, when the admin user already opened it, or opens a
 * separate one that the calling method closes itself. Opening a connection with the replicator
 * user falls back to the admin credentials on an FbException, and transaction wait timeouts come
 * from external parameters read once per instance.
 */
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public class ComunicacaoConexaoDireta : IComunicacaoRetaguarda
    {
        #region Atributos

        /// <summary>
        /// Cached connection shared by the methods below. It is replaced when found null or not
        /// open, and set to null after any failed call so the next call opens a fresh one.
        /// </summary>
        private FbConnection connection = null;
        /// <summary>
        /// User name that actually opened the cached connection. It can be the admin name even for
        /// a non-admin request, because abrirConexaoBancoPFWin falls back to admin credentials.
        /// </summary>
        private string connectedUser;
        /// <summary>
        /// Lazy cache of the admin user name; null means it has not been resolved yet.
        /// </summary>
        private string nomeUsuarioAdministradorBD;
        private string senhaUsuarioAdministradorBD;
        /// <summary>
        /// Created on first use by obterGerenciadorOperacoesPFWin and reused for every later
        /// delegation.
        /// </summary>
        private OperacoesPFWin operacoesPFWin;

        /// <summary>
        /// Set once obterSegundosTimeoutAcessoBDPFWin has loaded the two timeouts below, so the
        /// external parameters are read only once per instance.
        /// </summary>
        private bool jaVerificouParametrosArquivoCfg;
        /// <summary>
        /// Zero or negative means no explicit WaitTimeout is set on read transactions. The write
        /// value plays the same role for command transactions.
        /// </summary>
        private int segundosTimeoutAcessoBDPFWinLeitura;
        private int segundosTimeoutAcessoBDPFWinGravacao;

        #endregion

        #region Métodos Auxiliares

        /// <summary>
        /// Returns the single OperacoesPFWin kept by this instance, constructing it on the first
        /// call.
        /// </summary>
        private OperacoesPFWin obterGerenciadorOperacoesPFWin()
        {
            if (operacoesPFWin != null)
            {
                return operacoesPFWin;
            }

            operacoesPFWin = new OperacoesPFWin(false);

            return operacoesPFWin;
        }

        /// <summary>
        /// Resolves the admin user name once. A blank value from Util.LerCFG falls back to
        /// CacheDados.UsuarioSYSDBAAcessoPFWin. Otherwise the trimmed value goes through
        /// Util.HEXtoASCII and then Util.Descriptografar with Constantes.ChaveCriptografiaDados. If
        /// the fallback is null, the lookup repeats on the next call.
        /// </summary>
        private string obterNomeUsuarioAdministradorBD()
        {
            if (nomeUsuarioAdministradorBD == null)
            {
                nomeUsuarioAdministradorBD = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "NomeUsuarioAdmBD");

                // Caso não exista no cfwin.cfg vai para o padrão
                if (Util.IsNullOrTrimEmpty(nomeUsuarioAdministradorBD))
                {
                    nomeUsuarioAdministradorBD = CacheDados.UsuarioSYSDBAAcessoPFWin;
                }
                else
                {
                    // Descriptografa
                    nomeUsuarioAdministradorBD = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(nomeUsuarioAdministradorBD.Trim()));
                }
            }

            return nomeUsuarioAdministradorBD;
        }

        /// <summary>
        /// Same lazy resolution as the admin user name, using the SenhaUsuarioAdmBD key and the
        /// CacheDados.SenhaSYSDBAAcessoPFWin fallback.
        /// </summary>
        private string obterSenhaUsuarioAdministradorBD()
        {
            if (senhaUsuarioAdministradorBD == null)
            {
                senhaUsuarioAdministradorBD = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "SenhaUsuarioAdmBD");

                // Caso não exista no cfwin.cfg vai para o padrão
                if (Util.IsNullOrTrimEmpty(senhaUsuarioAdministradorBD))
                {
                    senhaUsuarioAdministradorBD = CacheDados.SenhaSYSDBAAcessoPFWin;
                }
                else
                {
                    // Descriptografa
                    senhaUsuarioAdministradorBD = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(senhaUsuarioAdministradorBD.Trim()));
                }
            }

            return senhaUsuarioAdministradorBD;
        }

        /// <summary>
        /// Shortcut for a regular, non-admin connection when the caller does not need to know
        /// whether a new one was opened.
        /// </summary>
        private FbConnection obterConexao()
        {
            return obterConexao(false, out var _);
        }

        /// <summary>
        /// Returns the cached connection or opens a new one. abriuNovaConexao is true only when a
        /// new connection was opened. With usuarioSYSDBA the new admin connection is returned
        /// without being cached, so the caller owns it and must close it. When the cached
        /// connection was already opened by the admin user, that cached connection is returned
        /// instead.
        /// </summary>
        private FbConnection obterConexao(bool usuarioSYSDBA, out bool abriuNovaConexao)
        {
            abriuNovaConexao = false;

            // A new connection is opened when there is no usable cached one, or when admin access
            // is asked for and the cached connection belongs to another user.
            if (connection == null || connection.State != ConnectionState.Open || (usuarioSYSDBA && connectedUser != this.obterNomeUsuarioAdministradorBD()))
            {
                // Replicador.Servidor may carry a port after a colon: "srv:3051" gives server
                // "srv" and port "3051", while plain "srv" gives port "3050", the Firebird
                // default.
                string servidor = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[0] : Replicador.Servidor;
                string porta = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[1] : "3050";

                // This is set before opening, and out parameters are passed by reference, so the
                // caller's flag is already true if the open below throws.
                abriuNovaConexao = true;

                if (usuarioSYSDBA)
                {
                    // The admin connection is deliberately left out of the connection field, so
                    // the cached regular connection stays untouched.
                    return abrirConexaoBancoPFWin(servidor, porta, Replicador.Banco, true, out var resultUsuarioConectado);
                }
                else
                {
                    connection = abrirConexaoBancoPFWin(servidor, porta, Replicador.Banco, false, out var resultUsuarioConectado);

                    // connectedUser is updated only after a successful open, keeping it in step
                    // with the connection actually cached.
                    if (connection != null && connection.State == ConnectionState.Open)
                    {
                        connectedUser = resultUsuarioConectado;
                    }
                }
            }

            return connection;
        }

        #endregion


        #region IComunicacaoRetaguarda

        /// <summary>
        /// Exposes the cached connection and opens it on demand, which can also replace a closed
        /// one.
        /// </summary>
        public IDbConnection Conexao
        {
            get { return obterConexao(); }
        }

        /// <summary>
        /// Separator that ObterDados uses to split one string into several queries.
        /// </summary>
        public string SeparadorComandos
        {
            get { return "|<;>|"; }
        }

        /// <summary>
        /// Checks the database with a trivial query and returns an empty string on success, or the
        /// error details of the last attempt. With abrirNovaConexaoBD a throwaway connection is
        /// opened and closed. Otherwise the shared connection is probed, and a failure on a reused
        /// connection triggers one retry with a fresh connection.
        /// </summary>
        public string Testar(bool abrirNovaConexaoBD)
        {
            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Início método Testar (CD) - Nova Conexão: " + (abrirNovaConexaoBD ? "SIM" : "NÃO"));
            }

            var msg = string.Empty;

            bool repetirTeste = false;
            int qtdTentativas = 0;

            do
            {
                // At most two passes are made: the retry condition below requires qtdTentativas <
                // 2.
                qtdTentativas++;

                repetirTeste = false;
                msg = string.Empty;

                FbConnection conexao = null;
                bool jaTinhaConexao = false;

                bool temErro = false;

                try
                {
                    if (abrirNovaConexaoBD)
                    {
                        // Este bloco é para quando o usuário está executando o teste de conexão em Configurações - Conexão

                        string servidor = Replicador.Servidor;
                        servidor = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[0] : servidor;
                        string porta = Replicador.Servidor.Contains(':') ? Replicador.Servidor.Split(':')[1] : "3050";

                        string resultUsuarioConectado;
                        conexao = abrirConexaoBancoPFWin(servidor, porta, Replicador.Banco, out resultUsuarioConectado);
                        // In this branch the flag is set to true. The retry condition also
                        // excludes abrirNovaConexaoBD, so a throwaway test connection is never
                        // retried.
                        jaTinhaConexao = true;
                    }
                    else
                    {
                        // Este bloco é para TODO O RESTO e antes deste modo de teste estava deixando o aplicativo de replicação inoperante nos SPT. Quando o computador sofria uma queda de energia inesperada.
                        // Erro esperado depois de uma queda de energia que este comando resolve: -902 - I/O error during notify call - (errno = 4)
                        conexao = obterConexao(false, out jaTinhaConexao);
                    }

                    // The reader is only opened and closed; no rows are read. Executing the query
                    // against USUARIO is enough to surface connection errors. In the else branch
                    // above, jaTinhaConexao receives abriuNovaConexao, so it is true only when
                    // that branch had to open a new connection.
                    var cmd = conexao.CreateCommand();
                    cmd.CommandText = "SELECT FIRST 1 USUARIO_ID FROM USUARIO";
                    var reader = cmd.ExecuteReader();

                    // Para fazer aparecer os erros também na hora do teste de conexão
                    reader.Close();

                    // Se abriu conexão só para fazer o teste, fecha a conexão
                    if (abrirNovaConexaoBD)
                    {
                        conexao.Close();
                        conexao.Dispose();
                        conexao = null;
                    }
                }
                catch (Exception ex)
                {
                    temErro = true;
                    msg = Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Replicador, "ERRO no método Testar (CD): " + msg);

                    // Se abriu conexão só para fazer o teste, fecha a conexão
                    if (abrirNovaConexaoBD && conexao != null)
                    {
                        try
                        {
                            conexao.Close();
                            conexao.Dispose();
                        }
                        catch
                        {
                        }

                        conexao = null;
                    }
                }

                // A retry happens only when the shared path failed on a reused cached connection.
                // If the connection had just been opened, or its opening threw, the flag is
                // already true and a second attempt is skipped.
                if (temErro && !abrirNovaConexaoBD && !jaTinhaConexao && qtdTentativas < 2)
                {
                    // Se não é acessado a partir da tela de teste de conexão, e fecha a conexão existente e abre uma nova.
                    // Isso porque foi verificado que depois de queda de energia, ele não mudava o status da conexão existente.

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

                    // Nulling the field makes obterConexao on the next pass open a new connection
                    // instead of returning the stale one.
                    connection = null;

                    repetirTeste = true;

                    Util.GerarLog(TiposLog.Replicador, "Vai refazer o teste de conexão, dessa vez fechando a conexão atual e abrindo uma nova (CD).");
                }
            }
            while (repetirTeste);

            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Fim método Testar (CD).");
            }

            return msg;
        }

        /// <summary>
        /// Read-only shortcut: the transaction is rolled back instead of committed.
        /// </summary>
        public DataSet ObterDados(string comando)
        {
            return ObterDados(comando, false);
        }

        /// <summary>
        /// Runs with read committed isolation and waiting on locks; commit decides between a write
        /// transaction that is committed and a read transaction that is rolled back.
        /// </summary>
        public DataSet ObterDados(string comando, bool commit)
        {
            return this.ObterDados(comando, commit, true, true);
        }

        /// <summary>
        /// Delegates to OperacoesPFWin, passing this object for database access. A null result is
        /// turned into an exception carrying the error text reported by that call.
        /// </summary>
        public DataSet ObterItensReplicacao(string query, string filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento, int idUltimoItemProcessado, List<int> listaIdsTarefasComFalhasAProcessar, List<int> listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, List<int> listaIdsTarefasComFalhasDeadlockTarefaConhecida, out List<int> idsItensNovasFalhasDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<ReplicacaoFalha> dadosTarefasDeadlockResolvido)
        {
            string msgErro;

            // Para não quebrar o chamado da DLL ao código Back, colocamos o método de replicação na classe OperacoesPFWin
            var retorno = obterGerenciadorOperacoesPFWin().ObterItensReplicacao(this, out msgErro, query, filtroEmpresa, qtdMaximaItensReplicacaoProcessamento, idUltimoItemProcessado, listaIdsTarefasComFalhasAProcessar, listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, listaIdsTarefasComFalhasDeadlockTarefaConhecida, out idsItensNovasFalhasDeadlock, out idsItensFalhasDeadlockReferentesTarefasInexistentes, out dadosTarefasDeadlockResolvido);

            if (retorno != null)
            {
                return retorno;
            }

            throw new Exception(msgErro);
        }

        #region ObterDados

        /// <summary>
        /// Runs one or more queries inside a single transaction and collects the results into one
        /// DataSet. A null, empty or blank comando returns null without touching the database. Any
        /// failure rolls back, drops the cached connection and rethrows the error details as a new
        /// exception.
        /// </summary>
        internal DataSet ObterDados(string comando, bool commit, bool readCommitted, bool wait)
        {
            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Início método ObterDados (CD). Comando: " + comando);
            }

            DataSet retorno = null;

            if (!Util.IsNullOrTrimEmpty(comando))
            {
                retorno = new DataSet();

                var comandoAtual = string.Empty;

                DataTable dt = null;
                FbDataAdapter da = null;
                FbTransaction tran = null;

                try
                {
                    connection = obterConexao();

                    FbTransactionOptions fbTransactionOptions = new FbTransactionOptions();

                    // The read timeout applies only to waiting transactions; NoWait transactions
                    // get no WaitTimeout.
                    if (wait)
                    {
                        this.obterSegundosTimeoutAcessoBDPFWin();

                        if (segundosTimeoutAcessoBDPFWinLeitura > 0)
                        {
                            fbTransactionOptions.WaitTimeout = new TimeSpan(0, 0, segundosTimeoutAcessoBDPFWinLeitura);
                        }
                    }

                    // Example: commit=false, wait=true gives Shared|Wait|Read, a read-only
                    // transaction, so the rollback at the end discards nothing.
                    fbTransactionOptions.TransactionBehavior = FbTransactionBehavior.Shared | (wait ? FbTransactionBehavior.Wait : FbTransactionBehavior.NoWait) | (commit ? FbTransactionBehavior.Write : FbTransactionBehavior.Read);

                    if (readCommitted)
                    {
                        fbTransactionOptions.TransactionBehavior = fbTransactionOptions.TransactionBehavior | FbTransactionBehavior.ReadCommitted;
                    }

                    tran = connection.BeginTransaction(fbTransactionOptions);

                    // Tem que tirar os Enters para o NHibernate não quebrar depois ao tentar executar o comando de obter dados pelo banco no Back. Limitação do NHibernate
                    comando = comando.Replace("\r", "").Replace("\n", "");

                    // Empty pieces between separators are skipped. A string made only of
                    // separators yields an empty DataSet rather than null.
                    foreach (string comandoAtualFor in comando.Split(new string[] { Replicador.ComunicacaoRetaguarda.SeparadorComandos }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        comandoAtual = comandoAtualFor;

                        if (!Util.IsNullOrTrimEmpty(comandoAtual))
                        {
                            string nomeTabela = null;

                            // A piece may be "table name, SeparadorNomeTabela, query". Only an
                            // exact split into two parts is treated that way. Any other piece is
                            // run whole as SQL with no table name.
                            string[] propriedadesComando = comandoAtual.Split(new string[] { Replicador.SeparadorNomeTabela }, StringSplitOptions.None);

                            if (propriedadesComando.Length == 2)
                            {
                                nomeTabela = propriedadesComando[0];
                                comandoAtual = propriedadesComando[1];
                            }

                            if (!Util.IsNullOrTrimEmpty(comandoAtual))
                            {
                                FbCommand comandoBanco = new FbCommand(comandoAtual, connection, tran);
                                da = new FbDataAdapter(comandoBanco);

                                // Unnamed results always get their own new table. A named result
                                // creates its table the first time that name appears.
                                if (Util.IsNullOrTrimEmpty(nomeTabela) || Util.IsNullOrEmpty(retorno.Tables) || (!retorno.Tables.Contains(nomeTabela)))
                                {
                                    dt = new DataTable();
                                    da.Fill(dt);

                                    if (!Util.IsNullOrTrimEmpty(nomeTabela))
                                    {
                                        dt.TableName = nomeTabela;
                                    }

                                    retorno.Tables.Add(dt);
                                }
                                else
                                {
                                    // A later query with a table name already present fills the
                                    // same DataTable, so the rows of both queries end up in one
                                    // table under that name.
                                    dt = retorno.Tables[nomeTabela];
                                    da.Fill(dt);
                                }

                                comandoBanco.Dispose();
                            }
                        }
                    }

                    // All queries share tran; commit makes their effects permanent together,
                    // otherwise the transaction is simply ended.
                    if (commit)
                    {
                        tran.Commit();
                    }
                    else
                    {
                        tran.Rollback();
                    }
                }
                catch (Exception ex)
                {
                    // comandoAtual still holds the last piece that was started, so the log below
                    // names the statement that failed.
                    if (tran != null)
                    {
                        try
                        {
                            tran.Rollback();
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

                    // Nulling the field forces the next call to open a new connection.
                    connection = null;

                    var msgErro = Util.GetExceptionDetails(ex);

                    if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(TiposLog.Replicador, "ERRO ObterDados (CD): " + msgErro + "\r\nO comando que estava sendo executado era: " + comandoAtual);
                    }

                    throw new Exception(msgErro);
                }
            }

            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Fim método ObterDados (CD).");
            }

            return retorno;
        }
        #endregion

        /// <summary>
        /// Runs the command on the shared connection with the regular user.
        /// </summary>
        public void ExecutarComando(string comando)
        {
            this.ExecutarComando(comando, false);
        }

        /// <summary>
        /// Executes comando as a single statement in its own write transaction, then commits. The
        /// transaction is NoWait and read committed, with the write timeout from the external
        /// parameters when it is positive.
        /// </summary>
        public void ExecutarComando(string comando, bool usuarioSYSDBA)
        {
            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Início método ExecutarComando (CD). Comando(s): " + comando);
            }

            FbTransaction tran = null;
            bool abriuNovaConexao = false;
            FbConnection conexao = null;

            try
            {
                // With usuarioSYSDBA, conexao is either the cached connection already owned by the
                // admin user or a separate admin connection that this method must close.
                conexao = this.obterConexao(usuarioSYSDBA, out abriuNovaConexao);

                var fbTransactionOptions = new FbTransactionOptions();
                fbTransactionOptions.TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted;

                this.obterSegundosTimeoutAcessoBDPFWin();

                if (segundosTimeoutAcessoBDPFWinGravacao > 0)
                {
                    fbTransactionOptions.WaitTimeout = new TimeSpan(0, 0, segundosTimeoutAcessoBDPFWinGravacao);
                }

                tran = conexao.BeginTransaction(fbTransactionOptions);

                var cmd = conexao.CreateCommand();
                cmd.Transaction = tran;
                cmd.CommandText = comando;
                cmd.ExecuteNonQuery();

                tran.Commit();

                // Only the separate admin connection is closed after success; the cached
                // connection stays open for later calls.
                if (usuarioSYSDBA && abriuNovaConexao)
                {
                    conexao.Close();
                    conexao.Dispose();
                    conexao = null;
                }
            }
            catch (Exception ex)
            {
                if (tran != null)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch
                    {
                    }
                }

                // A separate admin connection is closed here when the command ran on one;
                // otherwise the cached field is closed.
                bool conexaoAdministradorSeparada = usuarioSYSDBA && abriuNovaConexao;

                // If obterConexao itself threw, conexao is still null and nothing is closed for
                // the separate case; the flag may already be true because out is passed by
                // reference.
                try
                {
                    if (conexaoAdministradorSeparada)
                    {
                        if (conexao != null)
                        {
                            conexao.Close();
                            conexao.Dispose();
                        }
                    }
                    else if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                }
                catch
                {
                }

                // The cached field is cleared only when the failure happened on it. A separate
                // admin connection never lived in the field.
                if (!conexaoAdministradorSeparada)
                {
                    connection = null;
                }

                if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.Replicador, "ERRO ExecutarComando (CD): " + Util.GetExceptionDetails(ex));
                }

                throw ex;
            }

            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Fim método ExecutarComando (CD).");
            }
        }

        /// <summary>
        /// Runs every command in comandos, in list order, inside one write transaction committed
        /// once at the end. One failure rolls back all of them, closes the cached connection and
        /// rethrows. An empty list commits an empty transaction.
        /// </summary>
        public void ExecutarComandosTransacionados(List<string> comandos)
        {
            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Início método ExecutarComandosTransacionados (CD). Qtd Comandos: " + (Util.IsNullOrEmpty(comandos) ? "0" : comandos.Count.ToString()));
            }

            FbCommand command = null;
            FbTransaction tran = null;

            string comandoAtual = string.Empty;

            try
            {
                FbConnection conexaoBanco = obterConexao();

                var fbTransactionOptions = new FbTransactionOptions();
                fbTransactionOptions.TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted;

                this.obterSegundosTimeoutAcessoBDPFWin();

                if (segundosTimeoutAcessoBDPFWinGravacao > 0)
                {
                    fbTransactionOptions.WaitTimeout = new TimeSpan(0, 0, segundosTimeoutAcessoBDPFWinGravacao);
                }

                tran = conexaoBanco.BeginTransaction(fbTransactionOptions);

                // A single FbCommand is reused for every statement, only its CommandText changing,
                // so all of them stay bound to tran.
                command = conexaoBanco.CreateCommand();
                command.Transaction = tran;

                foreach (var comando in comandos)
                {
                    if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(TiposLog.Replicador, "Executando comando no método ExecutarComandosTransacionados (CD). Comando: " + comando);
                    }

                    comandoAtual = comando;
                    command.CommandText = comando;
                    command.ExecuteNonQuery();
                }

                tran.Commit();
            }
            catch (Exception ex)
            {
                // This error log is written regardless of GerarLogsAdicionais and includes the
                // statement that failed.
                Util.GerarLog(TiposLog.Replicador, "ERRO em comando executado no PFWin (CD): " + Util.GetExceptionDetails(ex) + "\r\nComando: " + comandoAtual);

                if (tran != null)
                {
                    try
                    {
                        tran.Rollback();
                    }
                    catch
                    {
                    }
                }

                // Closing happens inside try, so a null or already broken cached connection does
                // not mask the original exception; the field is cleared afterwards either way.
                try
                {
                    connection.Close();
                    connection.Dispose();
                }
                catch
                {
                }

                connection = null;

                throw ex;
            }

            if (global::Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicador, "Fim método ExecutarComandosTransacionados (CD).");
            }
        }

        /// <summary>
        /// Advances the generator by one and returns its new value.
        /// </summary>
        public int ObterProximoIdTabela(string nomeTabela)
        {
            return ObterProximoIdTabela(nomeTabela, 1);
        }

        /// <summary>
        /// Reads the Firebird generator GEN_&lt;nomeTabela&gt;_ID after advancing it by quantidade.
        /// Example: "CLIENTE" with 5 runs SELECT GEN_ID(GEN_CLIENTE_ID, 5) FROM RDB$DATABASE; if
        /// the generator stood at 100 it returns 105, and that generator will not hand out 101 to
        /// 105 again. Generators are not undone by the rollback that ObterDados performs without
        /// commit.
        /// </summary>
        public int ObterProximoIdTabela(string nomeTabela, int quantidade)
        {
            DataSet data = ObterDados(string.Format("SELECT GEN_ID(GEN_{0}_ID, {1}) FROM RDB$DATABASE", nomeTabela, quantidade));

            // An empty DataSet or first table, as judged by Util.IsEmpty, yields 0 instead of an
            // exception.
            if (Util.IsEmpty(data) || Util.IsEmpty(data.Tables[0]))
            {
                return 0;
            }
            else
            {
                // GEN_ID returns a 64-bit value, read as long and then cast to int.
                var retorno = (int)data.Tables[0].Rows[0].Field<long>(0);

                // A result of zero or below is rejected, so callers only ever receive 0 from the
                // empty case above.
                if (retorno <= 0)
                {
                    throw new Exception("Não foi possível obter o próximo ID da tabela " + nomeTabela + "(retorno: " + retorno.ToString() + ").");
                }

                return retorno;
            }
        }

        /// <summary>
        /// Closes the cached connection only when it is open; a connection in any other state stays
        /// referenced.
        /// </summary>
        public void Finalizar()
        {
            if (connection != null && connection.State == ConnectionState.Open)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>
        /// Takes a JSON list of ScriptPFWin and runs each script with admin credentials, recording
        /// its outcome in SCRIPT_CFWIN. A failing script is logged, stored with status 2 and its
        /// error, and the loop moves on. The method still returns true then, with msgErro holding
        /// the last script error. False is returned only when something outside the per-script
        /// handling throws, such as JSON parsing or opening the connection.
        /// </summary>
        public bool ExecutarComandosComplexos(string comandos, out string msgErro)
        {
            msgErro = String.Empty;

            try
            {
                var listaPFWin = Util.ToObjectFromJson<List<ScriptPFWin>>(comandos);

                if (!Util.IsNullOrEmpty(listaPFWin))
                {
                    bool abriuNovaConexao;
                    // The admin connection is obtained once and shared by all scripts. It is
                    // closed at the end only if it was opened here.
                    var conexao = obterConexao(true, out abriuNovaConexao);

                    foreach (var scriptPFWin in listaPFWin)
                    {
                        Util.GerarLog(TiposLog.Replicador, "Vai executar o Script de ID " + scriptPFWin.Id.ToString());

                        try
                        {
                            comandos = scriptPFWin.Script;

                            // FbScript.Parse splits the script into statements in Results. A
                            // script with no statements is skipped without writing any status row.
                            FbScript fbScript = new FbScript(comandos.ToString());
                            fbScript.Parse();

                            if (fbScript.Results.Count > 0)
                            {
                                // The success record becomes the script's last statement, so it
                                // runs after all the others within the batch. In the outer literal
                                // each pair of quotes stands for one, so Finalidade's quotes are
                                // quadrupled. Example: "d'agua" becomes d''''agua here, EXECUTE
                                // STATEMENT receives d''agua, and the row stores d'agua.
                                fbScript.Results.Add("EXECUTE BLOCK AS BEGIN\r\nexecute statement '" +  string.Format("UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) VALUES ({0}, ''{1}'', CURRENT_TIMESTAMP, 1, NULL) MATCHING (SCRIPT_CFWIN_ID)", scriptPFWin.Id, Util.SubstringEx(Util.RemoverAcentos(scriptPFWin.Finalidade), 100)?.Replace("'", "''''")) + ";';\r\nEND");

                                // The same conexao object serves every script, so one found closed
                                // at this point is reopened rather than failing each later script.
                                if (conexao.State == ConnectionState.Closed)
                                {
                                    conexao.Open();
                                }

                                // Scripts wait up to 10 seconds for locks, unlike the NoWait
                                // transactions used by ExecutarComando.
                                FbTransactionOptions fbTransactionOptions = new FbTransactionOptions();
                                fbTransactionOptions.WaitTimeout = new TimeSpan(0, 0, 10);
                                fbTransactionOptions.TransactionBehavior = FbTransactionBehavior.Shared | FbTransactionBehavior.Wait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.Autocommit;

                                using (FbTransaction tran = conexao.BeginTransaction(fbTransactionOptions))
                                {
                                    var fbBatchExecution = new FbBatchExecution(conexao, fbScript);
                                    // Each statement the batch is about to run is attached to
                                    // tran, so the whole script runs inside this transaction.
                                    fbBatchExecution.CommandExecuting += (sender, args) =>
                                    {
                                        args.SqlCommand.Transaction = tran;
                                    };

                                    fbBatchExecution.Execute(true);
                                }

                                Util.GerarLog(TiposLog.Replicador, "Executou o Script de ID " + scriptPFWin.Id.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            msgErro = Util.GetExceptionDetails(ex);

                            Util.GerarLog(TiposLog.Replicador, $"ERRO na execução do Script de ID {scriptPFWin.Id}: {msgErro}");

                            try
                            {
                                // The failure record goes through ExecutarComando on the regular
                                // shared connection. Here quotes are doubled only once because the
                                // text is a plain literal, and the error text is cut to 300
                                // characters.
                                this.ExecutarComando($"UPDATE OR INSERT INTO SCRIPT_CFWIN (SCRIPT_CFWIN_ID, FINALIDADE, DATA_HORA_EXECUCAO, STATUS, MSG_ERRO) VALUES ({scriptPFWin.Id}, '{Util.SubstringEx(Util.RemoverAcentos(scriptPFWin.Finalidade), 100)?.Replace("'", "''")}', CURRENT_TIMESTAMP, 2, '{Util.SubstringEx(msgErro, 300)?.Replace("'", "''")}') MATCHING (SCRIPT_CFWIN_ID);");
                            }
                            catch (Exception exSCRIPT_PFWIN)
                            {
                                Util.GerarLog(TiposLog.Replicador, "ERRO ao tentar gravar na tabela SCRIPT_PFWIN: " + Util.GetExceptionDetails(exSCRIPT_PFWIN));
                            }
                        }
                    }

                    // A connection opened here was never cached by obterConexao, so it has to be
                    // closed here.
                    if (abriuNovaConexao)
                    {
                        conexao.Close();
                        conexao.Dispose();
                        conexao = null;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                msgErro = Util.GetExceptionDetails(ex);

                return false;
            }
        }

        #endregion

        /// <summary>
        /// Loads the read and write timeouts on the first call only. The flag is set only after
        /// EfetuarLeituraParametrosExternos returns, so if that call throws, the next call tries
        /// again.
        /// </summary>
        private void obterSegundosTimeoutAcessoBDPFWin()
        {
            if (jaVerificouParametrosArquivoCfg)
            {
                return;
            }

            global::Melnorel.RenlaZa.Business.PDV.EfetuarLeituraParametrosExternos();

            jaVerificouParametrosArquivoCfg = true;

            segundosTimeoutAcessoBDPFWinLeitura = global::Melnorel.RenlaZa.Business.Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeitura;
            segundosTimeoutAcessoBDPFWinGravacao = global::Melnorel.RenlaZa.Business.Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacao;
        }

        #region Conexão Com Banco do PFWin

        /// <summary>
        /// Opens with the regular replicator user, still allowing the admin fallback.
        /// </summary>
        private FbConnection abrirConexaoBancoPFWin(string servidor, string porta, string banco, out string usuarioConectado)
        {
            return abrirConexaoBancoPFWin(servidor, porta, banco, false, out usuarioConectado);
        }

        /// <summary>
        /// Opens a new connection with the replicator user, or straight away with admin credentials
        /// when usuarioSYSDBA is set. At most two attempts are made. An FbException with the
        /// replicator user switches executarCodigo to true and the loop retries once with admin
        /// credentials. Any other exception, or any failure with admin credentials, is rethrown.
        /// usuarioConectado receives the user that succeeded.
        /// </summary>
        private FbConnection abrirConexaoBancoPFWin(string servidor, string porta, string banco, bool usuarioSYSDBA, out string usuarioConectado)
        {
            var executarCodigo = usuarioSYSDBA;
            FbConnection retorno = null;

            usuarioConectado = null;

            do
            {
                string usuario;
                string senha;

                // Esse bloco tem que vir antes do usuarioSYSDBA = false (senão fica em loop infinito)
                if (executarCodigo)
                {
                    usuario = this.obterNomeUsuarioAdministradorBD();
                    senha = this.obterSenhaUsuarioAdministradorBD();
                }
                else
                {
                    usuario = Replicador.Usuario;
                    senha = Replicador.Senha;
                }

                retorno = new FbConnection();
                // The Database value comes from Replicador.Banco. The connection string is built
                // from the plain values, so a value containing ";" would change its meaning.
                retorno.ConnectionString = string.Format("Server={0};Port={1};User={2};Password={3};Database={4}", servidor, porta, usuario, senha, Replicador.Banco);

                if (Replicador.DesativarConnectionPool_ConexaoPFWin)
                {
                    retorno.ConnectionString += ";Pooling=false";
                }

                try
                {
                    // The application name appears only in the log lines, which tell which user
                    // each attempt used.
                    var nomeAplicativo = "PDV";
                    if (CacheDados.ExecutandoAplicativoReplicador)
                    {
                        nomeAplicativo = "Replicador";
                    }
                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        nomeAplicativo = "PDA";
                    }

                    Util.GerarLog(TiposLog.Replicador, string.Format("{0}: Vai tentar abrir conexão com o PFWin usando o usuário {1} (CD)", nomeAplicativo, usuario));

                    retorno.Open();
                    usuarioConectado = usuario;
                    // Clearing the flag after a successful Open is what ends the loop.
                    executarCodigo = false;

                    Util.GerarLog(TiposLog.Replicador, string.Format("{0}: Abriu conexão com o PFWin usando o usuário {1} (CD)", nomeAplicativo, usuario));
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Replicador, "ERRO na abertura do banco de dados do PFWin: " + Util.GetExceptionDetails(ex));

                    // Only a Firebird error on the regular-user attempt leads to the admin retry;
                    // executarCodigo already true means the admin attempt itself failed.
                    if (!executarCodigo && ex is FbException)
                    {
                        executarCodigo = true;
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
            while (executarCodigo);

            return retorno;
        }

        /// <summary>
        /// Runs the command with admin credentials; a separate connection opened for it is closed
        /// afterwards.
        /// </summary>
        public void ExecutarComandoComUsuarioSYSDBA(string comando)
        {
            this.ExecutarComando(comando, true);
        }

        /// <summary>
        /// Delegates the deadlock-tested reads to OperacoesPFWin, passing this object for database
        /// access and returning its DataSet as is.
        /// </summary>
        public DataSet ObterDados(string script, string queriesParaExecucaoComTesteDeadlock)
        {
            string msgErro;

            // Para não quebrar o chamado da DLL ao código Back, colocamos o método de replicação na classe OperacoesPFWin
            return obterGerenciadorOperacoesPFWin().ObterDadosPFWinComTesteDeadlock(this, out msgErro, script, queriesParaExecucaoComTesteDeadlock);
        }

        #endregion
    }
}
