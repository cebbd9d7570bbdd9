/*
 * Static entry point for database access. It keeps one ConexaoBancoDados per managed thread, opens
 * its Firebird connection and checks the engine version, builds a single shared NHibernate session
 * factory, and exposes the current thread's session as Sessao. AbrirConexao must run on a thread
 * before Sessao or any DAO method works there. The two mode flags must be set before that call,
 * since they decide how the factory and the sessions are created. It also writes the application
 * log through log4net, which is configured lazily on the first event, with SQL logging decided
 * once by configurarLogComandosSQL.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Cfg;
using log4net;
using FirebirdSql.Data.FirebirdClient;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using System.Text;

namespace Melnorel.RenlaZa.DAO
{
    public class DBManager
    {
        #region Atributtos

        /// <summary>
        /// Decided once by configurarLogComandosSQL. It affects the log only if it is set before
        /// the first RegistrarEvento call builds the log4net configuration.
        /// </summary>
        private static bool gerarLogComandosSQL;
        /// <summary>
        /// Created on the first RegistrarEvento call and reused for every later one.
        /// </summary>
        private static ILog log;
        /// <summary>
        /// Shared by every thread and connection, and built at most once. It takes its connection
        /// string from the Conexao of the thread that builds it, but sessions are opened over each
        /// connection object's own DbConnection.
        /// </summary>
        private static ISessionFactory sessionFactory;
        /// <summary>
        /// Filled by the preLoad path of ObterSessionFactory. That path leaves sessionFactory null.
        /// </summary>
        private static Configuration nhibernateConfiguration;

        /// <summary>
        /// Objeto estático guardará todas as conexões. Assim, quando um aplicativo fica obtendo informações de várias conexões
        /// eles são recriados utilizando apenas uma vez a mesma conexão previamente obtida a partir do dicionário.
        /// </summary>
        private static Dictionary<int, ConexaoBancoDados> conexaoBancoDados_PorThread;

        /// <summary>
        /// Also adds the thread_static session context when the factory is built, so it must be set
        /// before the first AbrirConexao or ObterSessionFactory call.
        /// </summary>
        public static bool UsarControleSessaoThreadSafe { get; set; }

        /// <summary>
        /// Controla se deve ser utilizada uma mesma conexão para todos as Sessions utilizadas no sistema PDV,
        /// independente de serem threads diferentes. Se este parâmetro for TRUE, então será utilizado uma conexão
        /// ao banco de dados diferente para cada Thread.
        /// </summary>
        public static bool UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread { get; set; }

        #endregion

        #region Propriedades

        /// <summary>
        /// Este objeto possui as definições de conexão do NHibernate com o BD Firebird
        /// </summary>
        public static ConexaoBancoDados Conexao
        {
            get
            {
                // Each managed thread sees only the object it registered itself. A thread that
                // never called AbrirConexao gets null.
                int threadId = Thread.CurrentThread.ManagedThreadId;
                if (Util.IsNullOrEmpty(conexaoBancoDados_PorThread) || !conexaoBancoDados_PorThread.ContainsKey(threadId))
                    return null;
                return conexaoBancoDados_PorThread[threadId];
            }
            private set
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                if (conexaoBancoDados_PorThread != null)
                {
                    if (conexaoBancoDados_PorThread.ContainsKey(threadId))
                        conexaoBancoDados_PorThread[threadId] = value;
                    else
                        conexaoBancoDados_PorThread.Add(threadId, value);
                }
                else
                {
                    // The dictionary is created lazily on the first registration.
                    conexaoBancoDados_PorThread = new Dictionary<int, ConexaoBancoDados>();
                    conexaoBancoDados_PorThread.Add(threadId, value);
                }
            }
        }

        /// <summary>
        /// Este objeto sempre estará aberto, e assim que um comando for executado poderá ser salvo as informações no Banco.
        /// </summary>
        public static ISession Sessao
        {
            get
            {
                // Null when this thread has no connection object. In thread-safe mode, reading it
                // may open and bind a new session.
                if (Conexao == null)
                    return null;
                return Conexao.Sessao;
            }
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Método que abre uma conexão com o BD do NHibernate
        /// </summary>
        /// <param name="conexao"></param>
        public static void AbrirConexao(ConexaoBancoDados conexao)
        {
            // The SQL log then depends on the Log.cfg files.
            AbrirConexao(conexao, false);
        }

        /// <summary>
        /// Método que abre uma conexão com o BD do NHibernate
        /// </summary>
        /// <param name="conexao"></param>
        /// <param name="gerarLogSQL"></param>
        private static object lockObjectMetodoAbrirConexao = new object();
        /// <summary>
        /// One-shot flag. The first configurarLogComandosSQL call that gets past the application
        /// check fixes the SQL log setting for the whole process.
        /// </summary>
        private static bool configurouLogComandosSQL = false;
        public static void AbrirConexao(ConexaoBancoDados conexao, bool gerarLogSQL)
        {
            // Serializes opens, so concurrent threads do not both build the shared session
            // factory.
            lock (lockObjectMetodoAbrirConexao)
            {
                // Registered for this thread first, because every following step reads it back
                // through Conexao.
                Conexao = conexao;

                // Runs before the factory is built, so the later configurarLogComandosSQL(true)
                // inside ObterSessionFactory has no effect when reached from here.
                configurarLogComandosSQL(gerarLogSQL);

                // An open connection for this thread is reused. A new one is created and opened
                // only when it is missing or closed, and the password must already be in Senha.
                if (Conexao.DbConnection == null || Conexao.DbConnection.State == ConnectionState.Closed)
                {
                    Conexao.DbConnection = new FbConnection(Conexao.ObterStringConexaoFirebird());
                    Conexao.DbConnection.Open();

                    IDbCommand cmd = Conexao.DbConnection.CreateCommand();
                    // Reads the server engine version through the rdb$get_context system function.
                    cmd.CommandText = "SELECT rdb$get_context('SYSTEM', 'ENGINE_VERSION') from rdb$database";
                    IDataReader dr = cmd.ExecuteReader();
                    dr.Read();
                    string versao = dr.GetString(0);
                    dr.Close();

                    Version minVersion = new Version("2.5.2");
                    // Version comparison goes component by component. "3.0.7" passes, while
                    // "2.5.1" raises and aborts the open, with the connection left open.
                    if (minVersion > new Version(versao))
                        throw new Exception("Versão do Firebird incompatível.");
                }

                // Only the first open in the process builds the factory, using that thread's
                // connection string.
                if (sessionFactory == null)
                    ObterSessionFactory(false);

                /// Objeto Sessao não precisa ser mais atributo desse objeto, que passa a ser efetivamente static
                /// Ela é criada apenas quando o sistema precisa de uma sessao, assim para cada Thread existirá uma
                /// Sessao separada, logo para manter o funcionamento atual, verificamos se é thread-safe, caso contrário,
                /// inicia a session apontando para conexão do objeto.
                if (!UsarControleSessaoThreadSafe)
                    Conexao.Sessao = sessionFactory.OpenSession(Conexao.DbConnection);

                // Changes are then written only on transaction commit or an explicit Flush. In
                // thread-safe mode this read also opens and binds the thread's session.
                Conexao.Sessao.FlushMode = FlushMode.Commit;
            }
        }

        /// <summary>
        /// Método que fecha a conexão com o BD do NHibernate. No caso, quando fechamos a aplicação, este serviço é chamado
        /// </summary>
        public static void FecharConexao(ConexaoBancoDados conexao)
        {
            // In thread-safe mode the Sessao getter can open and bind a session just to close it
            // here, and the null assignment is ignored. The closed session stays bound, so the
            // next read opens a new one.
            if (conexao != null && conexao.Sessao != null)
            {
                try
                {
                    conexao.Sessao.Close();
                    conexao.Sessao.Dispose();
                    conexao.Sessao = null;
                    Util.GerarLog(TiposLog.ThreadsControl, "Encerrou sessão de acesso ao BD");
                }
                catch
                {
                    // Failures are only logged, using the nickname when there is one, and closing
                    // goes on to the connection.
                    Util.GerarLog(TiposLog.ThreadsControl, "Erro no fechamento da sessão com o BD: " + (conexao != null && !Util.IsNullOrTrimEmpty(conexao.Apelido) ? conexao.Apelido : "** Sem apelido **"));
                }
            }

            if (conexao != null && conexao.DbConnection != null)
            {
                try
                {
                    // Closed only when not already closed, but disposed in every case.
                    if (conexao.DbConnection.State != ConnectionState.Closed)
                    {
                        conexao.DbConnection.Close();
                        Util.GerarLog(TiposLog.ThreadsControl, "Fechou a conexão com o BD");
                    }
                    conexao.DbConnection.Dispose();
                    // Clearing the reference makes the next AbrirConexao on this thread open a new
                    // connection.
                    conexao.DbConnection = null;
                    Util.GerarLog(TiposLog.ThreadsControl, "Removeu da memória a conexão com o BD");
                }
                catch
                {
                    Util.GerarLog(TiposLog.ThreadsControl, "Erro no fechamento da conexão com o BD: " + (conexao != null && !Util.IsNullOrTrimEmpty(conexao.Apelido) ? conexao.Apelido : "** Sem apelido **"));
                }
            }
        }

        public static int ObterUltimoIdFilaReplicacaoComum()
        {
            // Highest TarefaReplicacao id, or 0 when the table is empty, since the nullable
            // projection yields null there. This needs an open session on the current thread.
            return Sessao.QueryOver<TarefaReplicacao>().Select(t => t.Id).OrderBy(t => t.Id).Desc.Take(1).SingleOrDefault<int?>() ?? 0;
        }

        /// <summary>
        /// Método que obtêm o session factory que interliga o NHibernate com o Banco de Dados
        /// </summary>
        /// <param name="preLoad"></param>
        /// <returns></returns>
        public static ISessionFactory ObterSessionFactory(bool preLoad)
        {
            // Both paths are skipped once the factory exists, and a preLoad call does not count as
            // having built it.
            if (sessionFactory == null)
            {
                // The substitutions turn true and false literals in queries into 1 and 0 for
                // Firebird. The mappings are every Fluent mapping in the assembly that contains
                // Venda.
                FluentConfiguration fluentConfig = Fluently.Configure()
                                .Database(new FirebirdConfiguration()
                                    .QuerySubstitutions("true 1, false 0, True 1, False 0")  // Problem handling Boolean in Firebird
                                    .ConnectionString(Conexao.ObterStringConexaoFirebird())
                                    .UseReflectionOptimizer())
                                .Mappings(x => x.FluentMappings.AddFromAssemblyOf<Venda>());
                // The thread_static context gives each thread its own bound session, which
                // SessionThreadSafeManager needs for Bind and GetCurrentSession.
                if (DBManager.UsarControleSessaoThreadSafe)
                    fluentConfig.ExposeConfiguration(cfg => cfg.SetProperty("current_session_context_class", "thread_static"));

                // The preLoad path builds only the configuration and returns null. The factory is
                // built by a later call with preLoad false.
                if (preLoad)
                {
                    Util.GerarLog(TiposLog.BancoInicializacao, "Iniciou mapeamento das tabelas");
                    nhibernateConfiguration = fluentConfig.BuildConfiguration();
                    Util.GerarLog(TiposLog.BancoInicializacao, "Terminou mapeamento das tabelas");

                    // Turns SQL logging on only when no earlier call has fixed the setting.
                    configurarLogComandosSQL(true);
                }
                else
                {
                    Util.GerarLog(TiposLog.BancoInicializacao, "Iniciou criação da sessão de acesso ao banco de dados");

                    sessionFactory = fluentConfig.BuildSessionFactory();

                    Util.GerarLog(TiposLog.BancoInicializacao, "Terminou criação da sessão de acesso ao banco de dados");

                    configurarLogComandosSQL(true);
                }
            }

            return sessionFactory;
        }

        /// <summary>
        /// Applications flagged in CacheDados never get the setting fixed. Elsewhere the first call
        /// decides it: SQL logging is on when requested or when Log.cfg or Log.cfg.txt exists in
        /// the executable folder.
        /// </summary>
        private static void configurarLogComandosSQL(bool gerarLogSQL)
        {
            // Os aplicativos Gerenciador de Tarefas e Queue Publisher não podem ter o log de comandos SQL ativo,
            // o que seria desnecessário e prejudicial para as tarefas a serem realizadas nesses aplicativos.
            if (CacheDados.ExecutandoAplicativoGerenciadorTarefas || CacheDados.ExecutandoAplicativoQueuePublisher)
                return;

            if (configurouLogComandosSQL)
                return;

            // Assigned before RegistrarEvento below, so a log4net configuration built by that call
            // already raises NHibernate.SQL to DEBUG.
            gerarLogComandosSQL = gerarLogSQL || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg")) || File.Exists(Path.Combine(Util.PastaExecutavel, "Log.cfg.txt"));
            if (gerarLogComandosSQL)
                RegistrarEvento("Ativando log dos comandos SQL");
            configurouLogComandosSQL = true;
        }

        /// <summary>
        /// Método que limpa a Sessão atual (provavelmente manipula a cache do NHibernate, deixando-o pronto para novas instruções do banco de dados)
        /// </summary>
        public static void LimparSessao()
        {
            // Needs an open session on this thread. Otherwise the call is made on null.
            LimparSessao(Sessao);
        }

        /// <summary>
        /// Limpa a sessão informada, permitindo que cada thread utilize sua própria sessão e contexto.
        /// </summary>
        public static void LimparSessao(ISession sessao)
        {
            // Clear evicts every loaded entity and drops pending changes that were not flushed,
            // without writing them.
            sessao.Clear();
        }

        /// <summary>
        /// Método que registra uma informação genérica no arquivo de log do Posto PDV
        /// </summary>
        /// <param name="mensagem"></param>
        public static void RegistrarEvento(string mensagem)
        {
            RegistrarEvento(TipoRegistroEvento.Informacao, mensagem);
        }

        /// <summary>
        /// Método que registra um informação de acordo como o parâmetro especificado no arquivo de log do PDV
        /// </summary>
        /// <param name="tipo"></param>
        /// <param name="mensagem"></param>
        public static void RegistrarEvento(TipoRegistroEvento tipo, string mensagem)
        {
            try
            {
                // Configured once per process from the XML below. The log goes to a file named
                // after the entry assembly inside Util.PastaLogs and rolls at 10MB, keeping 9
                // backups.
                if (log == null)
                {
                    // The doubled braces survive String.Format as the single braces log4net needs
                    // in the date pattern. Placeholder 2 sets NHibernate.SQL to DEBUG or ERROR.
                    string configLog = string.Format(@"<?xml version=""1.0""?>
                        <log4net>		
                          <appender name=""RollingLogFileAppender"" type=""log4net.Appender.RollingFileAppender"">
                            <file value=""{0}\{1}.log"" />
                            <appendToFile value=""true"" />
                            <rollingStyle value=""Size"" />
                            <maxSizeRollBackups value=""9"" />
                            <maximumFileSize value=""10MB"" />
                            <staticLogFileName value=""true"" />
                            <layout type=""log4net.Layout.PatternLayout"">
                                <conversionPattern value=""%date{{dd/MM/yyyy HH:mm:ss,fff}} - %message%newline"" />
                            </layout>
                          </appender>

                          <root>
                            <level value=""ALL"" />
                            <appender-ref ref=""RollingLogFileAppender"" />
                          </root>
                          <logger name=""NHibernate"">
                                <level value=""ERROR"" />
                                <appender-ref ref=""NHibernateAppender""/>
                          </logger>
                          <logger name=""NHibernate.SQL"">
                                <level value=""{2}"" />
                                <appender-ref ref=""NHibernateAppender""/>
                          </logger>
                        </log4net>", Util.PastaLogs, Assembly.GetEntryAssembly().GetName().Name, gerarLogComandosSQL ? "DEBUG" : "ERROR");

                    using (MemoryStream originalStream = new MemoryStream(Encoding.Default.GetBytes(configLog)))
                    {
                        originalStream.Seek(0, SeekOrigin.Begin);
                        log4net.Config.XmlConfigurator.Configure(originalStream);
                    }
                    // The logger is named after the DBManager type.
                    log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                }

                // Any type value other than these three writes nothing.
                switch (tipo)
                {
                    case TipoRegistroEvento.Erro:
                        log.Error(mensagem);
                        break;
                    case TipoRegistroEvento.Aviso:
                        log.Warn(mensagem);
                        break;
                    case TipoRegistroEvento.Informacao:
                        log.Info(mensagem);
                        break;
                }
            }
            catch (Exception ex)
            {
                // When logging itself fails, the error is appended to log.err relative to the
                // current working directory. Failures in this fallback propagate to the caller.
                using (StreamWriter sw = new StreamWriter("log.err", true))
                {
                    sw.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss} - {1}", DateTime.Now, Util.GetExceptionDetails(ex)));
                    sw.Flush();
                    sw.Close();
                }
            }
        }

        #endregion

        #region Objetos internos

        /// <summary>
        /// Controla múltiplas Threads do Posto PDV
        /// </summary>
        public class SessionThreadSafeManager
        {
            /// <summary>
            /// Opens a session per thread over that thread's connection object and binds it in
            /// NHibernate's current-session context, reusing it while it stays open. This needs the
            /// factory built with the thread_static context.
            /// </summary>
            public static ISession GetSessionForCurrentThread(ConexaoBancoDados conexaoBD)
            {
                int threadId = Thread.CurrentThread.ManagedThreadId;
                // May be null when the thread has no connection yet.
                System.Data.IDbConnection conexao = conexaoBD.DbConnection;

                /// Recuperar a sessionFactory que controla a sessão do NHibernate para a thread informada
                /// O objeto SessionFactoryExclusiva deve ser populado quando estamos tratando de sistemas com conexões independentes, como no caso
                /// do Inicializador Caixa.Exe e Central. Para esses casos, usamos sessionFactories independentes para cada thread, paralelo ao objeto
                /// que é utilizando para o sistema de conexão única, pois nesse caso sempre a o objeto SessionFactoryExclusiva é null, e retorna a 
                /// conexão principal.
                ISessionFactory sessionFactory = conexaoBD.SessionFactoryExclusiva ?? DBManager.sessionFactory;
                
                // Null when neither an exclusive nor a shared factory exists yet.
                if (sessionFactory == null)
                    return null;

                // Estamos passando para cada thread uma propria sessão, ou contexto particular de cada sessão para que quando houver multithread
                // o aplicativo não valide o GetCurrentSession de thread dentro de outra, ou seja, teremos uma mesma sessionFactory com diversas sessions em paralelo
                // controladas conforme cada Thread em pleno funcionamento. NÃO FECHE A SESSÃO SEM SE ASSEGURAR DE QUE ELA IRÁ ENCERRAR O CICLO NO SERVIÇO DE REPLICAÇÃO.
                if (!NHibernate.Context.CurrentSessionContext.HasBind(sessionFactory) || sessionFactory.GetCurrentSession() == null || !sessionFactory.GetCurrentSession().IsOpen)
                {
                    // A new session is opened when none is bound for this factory on this thread,
                    // or when the bound one is closed. It gets the same FlushMode.Commit as
                    // sessions opened by AbrirConexao, and binding makes GetCurrentSession return
                    // it.
                    ISession session = sessionFactory.OpenSession(conexao);
                    session.FlushMode = FlushMode.Commit;
                    NHibernate.Context.CurrentSessionContext.Bind(session);
                }
                    
                return sessionFactory.GetCurrentSession();                
            }

            /// <summary>
            /// Expects a session bound on this thread. Unbind returns null otherwise, and the Close
            /// call would then fail.
            /// </summary>
            public static void DisposeSessionForCurrentThread(ConexaoBancoDados conexaoBD)
            {
                ISessionFactory sessionFactory = conexaoBD.SessionFactoryExclusiva ?? DBManager.sessionFactory;
                ISession sessao = NHibernate.Context.CurrentSessionContext.Unbind(sessionFactory);
                sessao.Close();
                sessao.Dispose();
            }
        }
        #endregion
    }
}
