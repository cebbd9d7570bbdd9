/*
 * Holds one database's settings and hands out its connection and NHibernate session according to
 * the two mode flags on DBManager. The connection text given to DadosConexao is split into server,
 * port, database and user, and the password is set apart. ObterStringConexaoFirebird builds the
 * Firebird connection string from those values, and DBManager.AbrirConexao uses that string to
 * open the connection it stores in DbConnection. Depending on the flags, the connection is kept
 * per managed thread or shared, and the session comes from DBManager.SessionThreadSafeManager or
 * from the single field that AbrirConexao assigns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NHibernate;

namespace Melnorel.RenlaZa.DAO
{
    /// <summary>
    /// Classe padrão para armazenar informações de uma conexão com banco de dados e que possibilita
    /// que várias conexões possam ser utilizadas pelo mesmo aplicativo (próxima versão do PDV).
    /// </summary>
    public class ConexaoBancoDados
    {
        /// <summary>
        /// Raw text in the form server[:port];database;user. The password is not part of it.
        /// </summary>
        private string dadosConexao;

        /// <summary>
        /// Como podem existir várias threads gerando algo ao mesmo tempo, e cada uma necessitando de uma SESSION/conexao específica,
        /// estamos armazenando um dicionário de objetos Connection correspondentes a cada Thread, assim cada Thread utilizará a Connection
        /// remanescente de sua criação (princípios de multithread).
        /// </summary>
        private Dictionary<int, IDbConnection> conexoesPorThread = new Dictionary<int, IDbConnection>();
        /// <summary>
        /// Used in place of the per-thread dictionary whenever
        /// DBManager.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread is false.
        /// </summary>
        private IDbConnection conexaoUnicaParaTodasThreads = null;

        /// <summary>
        /// Read and written only while DBManager.UsarControleSessaoThreadSafe is false.
        /// DBManager.AbrirConexao fills it with a session opened over DbConnection.
        /// </summary>
        private ISession sessaoUnicaParaTodasThreads;

        public string Apelido { get; set; }
        public string DadosConexao
        {
            get { return dadosConexao; }
            set
            {
                // Stored before parsing because preencherPropriedades reads the property back.
                // Setting null or blank text leaves the parsed fields as they were.
                dadosConexao = value;
                preencherPropriedades();
            }
        }
        public string Senha { get; set; }
        public string Servidor { get; set; }
        public string Porta { get; set; }
        public string Banco { get; set; }
        public string Usuario { get; set; }

        /// <summary>
        /// When set, SessionThreadSafeManager opens and binds sessions on this factory instead of
        /// the shared one in DBManager. That lets this database be reached without touching the
        /// main factory.
        /// </summary>
        public ISessionFactory SessionFactoryExclusiva { get; set; }

        /// <summary>
        /// In thread-safe mode every read goes through GetSessionForCurrentThread, which opens and
        /// binds a new session for this thread when none is bound or the bound one is closed. The
        /// result is null when no session factory exists yet.
        /// </summary>
        public ISession Sessao
        {
            get
            {
                if (DBManager.UsarControleSessaoThreadSafe)
                {
                    ISession sessaoObtida = DBManager.SessionThreadSafeManager.GetSessionForCurrentThread(this);

                    if (DBManager.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                    {
                        // Records the session's connection as this thread's DbConnection when the
                        // thread has none or it is closed, so later reads and FecharConexao on
                        // this thread see the connection the session really uses.
                        if ((DbConnection == null || DbConnection.State == ConnectionState.Closed) && sessaoObtida != null)
                            DbConnection = sessaoObtida.Connection;
                    }
                    return sessaoObtida;
                }
                else
                    return sessaoUnicaParaTodasThreads;
            }
            // Ignored in thread-safe mode, so assigning null here, as FecharConexao does, does not
            // unbind a per-thread session.
            set 
            {
                if (!DBManager.UsarControleSessaoThreadSafe)
                    sessaoUnicaParaTodasThreads = value;
            }
        }

        /// <summary>
        /// Guarda a conexão uma thread específica, assim cada thread mantém sua própria conexão.
        /// Atenção: variável de DbConnection NÃO deve ser utilizada diretamente por comandos no sistema PDV, pois essa propriedade
        /// filtra a conexão específica da Thread atual. Não deve ser chamado diretamente, mas sim utilizado no método DBManager.AbrirConexao.
        /// </summary>
        public IDbConnection DbConnection
        {
            // Lookups are keyed by ManagedThreadId. A thread that never stored a connection gets
            // null, even when other threads hold open ones.
            get
            {
                if (DBManager.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    lock (conexoesPorThread)
                    {
                        if (conexoesPorThread.ContainsKey(threadId))
                            return conexoesPorThread[threadId];
                        else
                            return null;
                    }
                }
                return conexaoUnicaParaTodasThreads;
            }
            set
            {
                // The mode flag is read on each access. Changing it after connections are stored
                // makes later reads look in the other store.
                if (DBManager.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    lock (conexoesPorThread)
                    {
                        if (conexoesPorThread.ContainsKey(threadId))
                            conexoesPorThread[threadId] = value;
                        else
                            conexoesPorThread.Add(threadId, value);
                    }
                }
                else
                    conexaoUnicaParaTodasThreads = value;
            }
        }

        /// <summary>
        /// Retorna a string de conexão no padrão do FirebirdSQL, utilizando as variáveis (propriedades desse objeto) de
        /// Servidor, Porta, Banco, Usuario, Senha. Use a propriedade DadosConexao para inicialização automatica dessas propriedades,
        /// pois DadosConexao recebe a string de conexão no formato do PDV.
        /// </summary>
        /// <returns></returns>
        public string ObterStringConexaoFirebird()
        {
            // Parses again first, so values derived from DadosConexao overwrite any Servidor,
            // Porta, Banco or Usuario assigned by hand. Senha is never touched by the parse.
            preencherPropriedades();
            // Example: DadosConexao "srv:3051;dados.fdb;user" gives
            // Server=srv;Port=3051;User=user;Password=(Senha);Database=dados.fdb.
            string result = String.Format("Server={0};Port={1};User={2};Password={3};Database={4}",
                Servidor, Porta, Usuario, Senha, Banco);
            return result;
        }

        private void preencherPropriedades()
        {
            // With null or blank text nothing is parsed and the properties keep their previous
            // values.
            if (Util.IsNullOrTrimEmpty(DadosConexao))
                return;

            string[] items = DadosConexao.Split(new char[] { ';' });
            Servidor = items[0].Split(new char[] { ':' })[0];
            // Without a colon in the first part, the port defaults to 3050. For "srv" the result
            // is Servidor "srv" and Porta "3050".
            Porta = items[0].Contains(':') ? items[0].Split(new char[] { ':' })[1] : "3050";

            // Missing parts become empty strings rather than raising an index error. "srv" alone
            // gives an empty Banco and Usuario.
            Banco = items.Length > 1 ? items[1] : String.Empty;
            Usuario = items.Length > 2 ? items[2] : String.Empty;
        }

        /// <summary>
        /// Este método deve ser chamado quando uma thread terminar algum processamento e deixará de existir,
        /// como por exemplo o que acontece no serviço de replicação.
        /// </summary>
        public void RemoverConexaoReferenteThreadAtual()
        {
           // Acts only when this thread's connection exists and is not closed. A connection that
           // is already closed keeps its dictionary entry. In shared-connection mode this closes
           // the shared connection, and the removal then finds no entry.
           if (DbConnection != null && DbConnection.State != ConnectionState.Closed)
            {
                DbConnection.Close();
                int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                lock (conexoesPorThread)
                {
                    if (conexoesPorThread != null && conexoesPorThread.ContainsKey(threadId))
                        conexoesPorThread.Remove(threadId);
                }
            }
        }
    }
}
