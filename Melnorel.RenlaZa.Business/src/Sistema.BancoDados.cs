/*
 * Acesso ao banco de dados de Sistema: a conexão registrada por thread, a sessão do NHibernate
 * dessa conexão e a fábrica de sessões única, montada como a do DBManager e a do Update (Firebird,
 * substituição de true/false, mapas e convenções do assembly Data). Os dois indicadores de modo
 * são os mesmos do DBManager, para que o processo inteiro tenha uma só configuração.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Mapping.Conventions;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        #region Atributos

        private static ISessionFactory sessionFactory;
        private static readonly object lockAbrirConexao = new object();

        /// <summary>
        /// Conexão de cada thread gerenciada; uma thread que nunca abriu conexão enxerga a última
        /// conexão definida para o sistema (DefinirConexaoBancoDados).
        /// </summary>
        private static readonly Dictionary<int, ConexaoBancoDados> conexoesPorThread = new Dictionary<int, ConexaoBancoDados>();
        private static ConexaoBancoDados conexaoPadrao;

        #endregion

        #region Propriedades

        /// <summary>
        /// Sessões por thread (contexto thread_static). Deve ser definido antes da primeira conexão.
        /// </summary>
        public static bool UsarControleSessaoThreadSafe
        {
            get { return DBManager.UsarControleSessaoThreadSafe; }
            set { DBManager.UsarControleSessaoThreadSafe = value; }
        }

        /// <summary>
        /// Uma conexão ao banco de dados diferente para cada thread.
        /// </summary>
        public static bool UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread
        {
            get { return DBManager.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread; }
            set { DBManager.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = value; }
        }

        /// <summary>
        /// Conexão da thread atual (ou a conexão padrão do sistema).
        /// </summary>
        public static ConexaoBancoDados Conexao
        {
            get
            {
                lock (conexoesPorThread)
                {
                    ConexaoBancoDados conexao;
                    if (conexoesPorThread.TryGetValue(Thread.CurrentThread.ManagedThreadId, out conexao))
                        return conexao;
                }
                return conexaoPadrao;
            }
            private set
            {
                lock (conexoesPorThread)
                    conexoesPorThread[Thread.CurrentThread.ManagedThreadId] = value;
            }
        }

        /// <summary>
        /// Sessão do NHibernate da conexão atual; null enquanto nenhuma conexão foi aberta.
        /// </summary>
        public static ISession Sessao
        {
            get
            {
                var conexao = Conexao;
                return conexao == null ? null : conexao.Sessao;
            }
        }

        #endregion

        #region Métodos

        /// <summary>
        /// Define a conexão padrão do sistema, usada pelas threads que não abriram a sua.
        /// </summary>
        public static void DefinirConexaoBancoDados(ConexaoBancoDados conexao)
        {
            conexaoPadrao = conexao;
            Conexao = conexao;
        }

        /// <summary>
        /// Abre (ou reaproveita) a conexão com o Firebird, monta a fábrica de sessões na primeira
        /// vez e abre a sessão da conexão.
        /// </summary>
        public static void AbrirConexao(ConexaoBancoDados conexao)
        {
            lock (lockAbrirConexao)
            {
                Conexao = conexao;
                if (conexaoPadrao == null)
                    conexaoPadrao = conexao;

                if (conexao.DbConnection == null || conexao.DbConnection.State == ConnectionState.Closed)
                {
                    conexao.DbConnection = new FbConnection(conexao.ObterStringConexaoFirebird());
                    conexao.DbConnection.Open();
                }

                if (sessionFactory == null)
                    sessionFactory = ObterSessionFactory(conexao);

                if (!UsarControleSessaoThreadSafe)
                {
                    if (conexao.Sessao == null || !conexao.Sessao.IsOpen)
                        conexao.Sessao = sessionFactory.OpenSession(conexao.DbConnection);
                }

                conexao.Sessao.FlushMode = FlushMode.Commit;
            }
        }

        /// <summary>
        /// Monta a fábrica de sessões a partir da conexão informada.
        /// </summary>
        private static ISessionFactory ObterSessionFactory(ConexaoBancoDados conexao)
        {
            Util.GerarLog(TiposLog.BancoInicializacao, "Iniciou criação da sessão de acesso ao banco de dados");

            FluentConfiguration fluentConfig = Fluently.Configure()
                            .Database(new FirebirdConfiguration()
                                .QuerySubstitutions("true 1, false 0, True 1, False 0")  // Problema com Boolean no Firebird
                                .ConnectionString(conexao.ObterStringConexaoFirebird()))
                            .Mappings(x => x.FluentMappings.AddFromAssemblyOf<Data.Venda>().Conventions.AddFromAssemblyOf<ForeignKey>());
            if (UsarControleSessaoThreadSafe)
                fluentConfig.ExposeConfiguration(cfg => cfg.SetProperty("current_session_context_class", "thread_static"));

            ISessionFactory fabrica = fluentConfig.BuildSessionFactory();

            Util.GerarLog(TiposLog.BancoInicializacao, "Terminou criação da sessão de acesso ao banco de dados");
            return fabrica;
        }

        /// <summary>
        /// Configura a sessão do sistema para a conexão informada; null reaproveita a conexão atual.
        /// </summary>
        public static void ConfigurarSessao(ConexaoBancoDados conexao)
        {
            conexao = conexao ?? Conexao;
            if (conexao == null)
                throw new Exception("Nenhuma conexão com o banco de dados foi definida.");

            AbrirConexao(conexao);
            conexaoPadrao = conexao;
        }

        /// <summary>
        /// Configura a sessão do sistema para a conexão do cfwin.ini com o apelido informado.
        /// </summary>
        public static void ConfigurarSessao(string apelido)
        {
            if (Configuracao.ConexoesBancoDados == null)
                Configuracao.Carregar();

            ConexaoBancoDados conexao = Configuracao.ConexoesBancoDados.FirstOrDefault(c => string.Equals(c.Apelido, apelido, StringComparison.OrdinalIgnoreCase));
            if (conexao == null)
                throw new Exception(string.Format("Conexão com o banco de dados \"{0}\" não encontrada na configuração.", apelido));

            ConfigurarSessao(conexao);
        }

        /// <summary>
        /// Abre a conexão padrão do sistema; reconectar descarta antes a conexão e a sessão atuais.
        /// </summary>
        public static void IniciarConexaoBD()
        {
            IniciarConexaoBD(false);
        }

        public static void IniciarConexaoBD(bool reconectar)
        {
            if (reconectar)
                ResetConexaoBancoDados();

            ConfigurarSessao(conexaoPadrao ?? Conexao ?? Configuracao.ConexaoPadrao);
        }

        /// <summary>
        /// Fecha a sessão e a conexão da thread atual, para que a próxima configuração as abra de novo.
        /// </summary>
        public static void ResetConexaoBancoDados()
        {
            var conexao = Conexao;
            if (conexao == null)
                return;

            try
            {
                if (!UsarControleSessaoThreadSafe && conexao.Sessao != null)
                {
                    conexao.Sessao.Dispose();
                    conexao.Sessao = null;
                }
                else if (UsarControleSessaoThreadSafe && sessionFactory != null && NHibernate.Context.CurrentSessionContext.HasBind(sessionFactory))
                    SessionThreadSafeManager.DisposeSessionForCurrentThread(conexao);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.ThreadsControl, "Erro no fechamento da sessão com o BD: " + Util.GetExceptionDetails(ex));
            }

            if (conexao.DbConnection != null)
            {
                try { conexao.DbConnection.Close(); } catch { }
                conexao.RemoverConexaoReferenteThreadAtual();
                conexao.DbConnection = null;
            }
        }

        /// <summary>
        /// Executa uma consulta simples; a exceção do banco de dados chega a quem chamou.
        /// </summary>
        public static void TestarConexaoBD()
        {
            ObterDataHoraAtualServidorFirebird();
        }

        /// <summary>
        /// Indica se a conexão atual responde.
        /// </summary>
        public static bool ValidaConexaoBancoDados()
        {
            try
            {
                if (Sessao == null)
                    return false;
                TestarConexaoBD();
                return true;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "Conexão com o banco de dados indisponível: " + Util.GetExceptionDetails(ex));
                return false;
            }
        }

        /// <summary>
        /// Data e hora do servidor de banco de dados.
        /// </summary>
        public static DateTime ObterDataHoraAtualServidorFirebird()
        {
            return Sessao.CreateSQLQuery("select current_timestamp from rdb$database").UniqueResult<DateTime>();
        }

        #endregion

        /// <summary>
        /// Sessões por thread sobre a fábrica única (contexto thread_static).
        /// </summary>
        public static class SessionThreadSafeManager
        {
            public static ISession GetSessionForCurrentThread(ConexaoBancoDados conexaoBD)
            {
                ISessionFactory fabrica = conexaoBD.SessionFactoryExclusiva ?? sessionFactory;
                if (fabrica == null)
                    return null;

                if (!NHibernate.Context.CurrentSessionContext.HasBind(fabrica) || !fabrica.GetCurrentSession().IsOpen)
                {
                    ISession sessao = conexaoBD.DbConnection != null ? fabrica.OpenSession(conexaoBD.DbConnection) : fabrica.OpenSession();
                    sessao.FlushMode = FlushMode.Commit;
                    NHibernate.Context.CurrentSessionContext.Bind(sessao);
                }

                return fabrica.GetCurrentSession();
            }

            public static void DisposeSessionForCurrentThread(ConexaoBancoDados conexaoBD)
            {
                ISessionFactory fabrica = conexaoBD.SessionFactoryExclusiva ?? sessionFactory;
                ISession sessao = NHibernate.Context.CurrentSessionContext.Unbind(fabrica);
                if (sessao != null)
                {
                    sessao.Close();
                    sessao.Dispose();
                }
            }
        }
    }
}
