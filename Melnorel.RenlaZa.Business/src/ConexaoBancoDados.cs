/*
 * Keeps the settings for one database connection and hands out the NHibernate session and ADO.NET
 * connection that go with it. Setting DadosConexao parses a "server[:port];database;user" string
 * into Servidor, Porta, Banco and Usuario, and ObterStringConexaoFirebird turns those fields plus
 * Senha into a Firebird connection string. Sessao and DbConnection change behaviour on two Sistema
 * flags: either one session and one connection are shared by every thread, or the session comes
 * from Sistema.SessionThreadSafeManager and each managed thread keeps its own connection in a
 * dictionary. RemoverConexaoReferenteThreadAtual closes the calling thread's connection and drops
 * its entry.
 */
#region Uses

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NHibernate;
using Melnorel.RenlaZa.MID;
using FirebirdSql.Data.FirebirdClient;
using System.Threading;

#endregion

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe para gerenciar a conexão do banco de dados.
    /// </summary>
    public class ConexaoBancoDados
    {
        #region Propriedades

        /// <summary>
        /// Backing field for DadosConexao; the setter re-parses it every time, so it is the source
        /// of truth for the four parsed fields.
        /// </summary>
        private string dadosConexao;
        /// <summary>
        /// String de conexão do banco de dados.
        /// </summary>
        public string DadosConexao
        {
            get { return dadosConexao; }
            set
            {
                dadosConexao = value;
                // Overwrites Servidor, Porta, Banco and Usuario from the new string, so values
                // assigned to them earlier are lost; Senha is never touched by parsing.
                preencherPropriedades();
            }
        }

        /// <summary>
        /// Apelido da conexão do banco de dados.
        /// </summary>
        public string Apelido { get; set; }

        /// <summary>
        /// String da senha.
        /// </summary>
        public string Senha { get; set; }

        /// <summary>
        /// String de nome do servidor
        /// </summary>
        public string Servidor { get; set; }

        /// <summary>
        /// String da porta de conexão com o servidor
        /// </summary>
        public string Porta { get; set; }

        /// <summary>
        /// String de nome do banco de dados
        /// </summary>
        public string Banco { get; set; }

        /// <summary>
        /// String de nome de usuário
        /// </summary>
        public string Usuario { get; set; }

        /// <summary>
        /// Fábrica de sessões exclusiva do Caixa fácil.
        /// </summary>
        public ISessionFactory SessionFactoryExclusiva { get; set; }

        private ISession sessaoUnicaParaTodasThreads;
        /// <summary>
        /// Keyed by Thread.ManagedThreadId; entries are added or replaced by the DbConnection
        /// setter and removed by RemoverConexaoReferenteThreadAtual.
        /// </summary>
        private Dictionary<int, IDbConnection> conexoesPorThread = new Dictionary<int, IDbConnection>();
        private IDbConnection conexaoUnicaParaTodasThreads = null;

        /// <summary>
        /// Sessão da conexão do banco de dados.
        /// </summary>
        public ISession Sessao
        {
            get
            {
                // With thread-safe control off, every thread gets the single session stored
                // through the setter, which is null until someone assigns it.
                if (Sistema.UsarControleSessaoThreadSafe == false)
                    return sessaoUnicaParaTodasThreads;

                // Passes this connection object so the manager can return the calling thread's
                // session for it.
                ISession sessaoAtualComUmaConexaoBDParaCadaThread = Sistema.SessionThreadSafeManager.GetSessionForCurrentThread(this);

                // On a thread's first access, the session's own connection is stored as that
                // thread's DbConnection; an entry already present is left as it is.
                if(Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                    if (this.DbConnection == null && sessaoAtualComUmaConexaoBDParaCadaThread != null)
                        this.DbConnection = sessaoAtualComUmaConexaoBDParaCadaThread.Connection;

                return sessaoAtualComUmaConexaoBDParaCadaThread;
            }
            set
            {
                // With thread-safe control on, assignments are ignored because sessions come only
                // from the manager.
                if(Sistema.UsarControleSessaoThreadSafe == false)
                    sessaoUnicaParaTodasThreads = value;
            }
        }

        /// <summary>
        /// Conexão CADDBI no total de threads do Caixa Fácil.
        /// </summary>
        public IDbConnection DbConnection
        {
            get
            {
                if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    var threadId = Thread.CurrentThread.ManagedThreadId;
                    // A thread that never stored a connection gets null rather than another
                    // thread's connection.
                    lock (conexoesPorThread)
                    {
                        if (conexoesPorThread.ContainsKey(threadId))
                        {
                            return conexoesPorThread[threadId];
                        }
                        return null;
                    }
                }
                return conexaoUnicaParaTodasThreads;
            }
            set
            {
                // Writes only the calling thread's slot, adding it on first use and replacing it
                // afterwards.
                if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                {
                    var threadId = Thread.CurrentThread.ManagedThreadId;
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
        /// Modo de Comunicação
        /// </summary>
        public ModoComunicacaoPostoFacil ModoComunicacao { get; set; }

        /// <summary>
        /// URL para webservice
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Usuário para webservice
        /// </summary>
        public string UsuarioUrl { get; set; }

        /// <summary>
        /// Senha para webservice
        /// </summary>
        public string SenhaUrl { get; set; }

        /// <summary>
        /// Informa se utiliza proxy
        /// </summary>
        public bool UtilizaProxy { get; set; }

        /// <summary>
        /// Informa o Servidor do proxy
        /// </summary>
        public string ServidorProxy { get; set; }

        /// <summary>
        /// Informa o domínio do proxy
        /// </summary>
        public string DominioProxy { get; set; }

        /// <summary>
        /// Informa a porta do proxy
        /// </summary>
        public string PortaProxy { get; set; }

        /// <summary>
        /// Informa o usuário do proxy
        /// </summary>
        public string UsuarioProxy { get; set; }

        /// <summary>
        /// Informa a senha do proxy
        /// </summary>
        public string SenhaProxy { get; set; }

        #endregion
        #region Métodos

        /// <summary>
        /// Obtém a string de conexão com o Firebird.
        /// </summary>
        /// <returns>String de conexão com o Firebird</returns>
        public string ObterStringConexaoFirebird()
        {
            // Re-parses first, so the result always reflects the current DadosConexao; fields
            // changed by hand since then are overwritten.
            preencherPropriedades();

            // Example: DadosConexao "srv:3051;dados.fdb;SYSDBA" gives
            // "Server=srv;Port=3051;User=SYSDBA;Password=<Senha>;Database=dados.fdb".
            string stringConexao = string.Format("Server={0};Port={1};User={2};Password={3};Database={4}",
                Servidor, Porta, Usuario, Senha, Banco);

            return stringConexao;
        }

        /// <summary>
        /// Preenche as propriedades a partir da string de conexão;
        /// </summary>
        private void preencherPropriedades()
        {
            // An empty or blank string leaves all parsed fields as they were.
            if (Util.IsNullOrTrimEmpty(this.DadosConexao))
                return;

            string[] partes = this.DadosConexao.Split(';');
            this.Servidor = partes[0].Split(':')[0];
            // With no ":" in the first part, the port defaults to 3050; missing database or user
            // parts become empty strings.
            this.Porta = partes[0].Contains(":") ? partes[0].Split(':')[1] : "3050";
            this.Banco = partes.Length > 1 ? partes[1] : string.Empty;
            this.Usuario = partes.Length > 2 ? partes[2] : string.Empty;
        }

        /// <summary>
        /// Remover conexão que referente a thread atual
        /// </summary>
        public void RemoverConexaoReferenteThreadAtual()
        {
            try
            {
                // Only an open connection is closed and removed; a connection already in the
                // Closed state keeps its dictionary entry.
                if (DbConnection != null &&  DbConnection.State != ConnectionState.Closed)
                {
                    DbConnection.Close();
                    var threadId = Thread.CurrentThread.ManagedThreadId;
                    lock (conexoesPorThread)
                    {
                        if(this.conexoesPorThread != null && this.conexoesPorThread.ContainsKey(threadId))
                            this.conexoesPorThread.Remove(threadId);
                    }
                }
            }
            catch { }
        }

        #endregion
    }
}
