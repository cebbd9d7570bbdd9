using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

using FirebirdSql.Data.FirebirdClient;

using NHibernate;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Contém as informações de conexão que podem ser utilizadas por um classe do NHibernate.
	/// </summary>
	public class ConexaoBancoDados
	{
		/// <summary>
		/// Apelido da conexão do banco de dados.
		/// </summary>
		public string Apelido { get; set; }

		/// <summary>
		/// Dados de conexão utilizados na criação da sessão.
		/// </summary>
		private string dadosConexao;
		public string DadosConexao
		{
			get
			{
				return dadosConexao;
			}
			set
			{
				dadosConexao = value;
				// Setting the raw data immediately refills Servidor, Porta, Banco and Usuario; a
				// blank value leaves the earlier values untouched.
				preencherPropriedades();
			}
		}

		/// <summary>
		/// Senha do banco de dados utilizada no firebird.
		/// </summary>
		public string Senha { get; set; }

		/// <summary>
		/// Dados do servidor.
		/// </summary>
		public string Servidor { get; set; }
		public string Porta { get; set; }

		/// <summary>
		/// Dados do banco de dados.
		/// </summary>
		public string Banco { get; set; }

		/// <summary>
		/// Usuário.
		/// </summary>
		public string Usuario { get; set; }

		/// <summary>
		/// Guarda a fábrica de sessões exclusiva para esta conexão de dados.
		/// </summary>
		public ISessionFactory SessionFactoryExclusiva { get; set; }

		/// <summary>
		/// Guarda a sessão principal utilizada pela conexão.
		/// </summary>
		public ISession Sessao
		{
			get
			{
				// Caso não for utilizar controle thread safe mantém somente 1 sesssão em toda a aplicação.
				if (!Sistema.UsarControleSessaoThreadSafe)
				{
					return sessaoUnicaParaTodasThreads;
				}

				// Guarda a sessão correspondente a thread atual
				ISession sessaoThreadAtual = Sistema.SessionThreadSafeManager.GetSessionForCurrentThread(this);
				
				// Guarda a conexão do framework desta thread atravéz da sessão
				if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
				{
					// The session's connection is recorded for this thread only when none is
					// recorded yet or the one recorded is closed.
					if (DbConnection == null || DbConnection.State == ConnectionState.Closed)
					{
						if (sessaoThreadAtual != null)
						{
							DbConnection = sessaoThreadAtual.Connection;
						}
					}
				}

				return sessaoThreadAtual;
			}
			set
			{
				// Guarda a sessão caso for mantida somente 1 sesssão em toda a aplicação.
				if (!Sistema.UsarControleSessaoThreadSafe)
				{
					sessaoUnicaParaTodasThreads = value;
				}
			}
		}

		/// <summary>
		/// Guarda uma instância de sessão única durante toda a aplicação.
		/// </summary>
		private ISession sessaoUnicaParaTodasThreads;

		/// <summary>
		/// Guarda a conexão de banco de dados caso configurado que cada thread
		/// utilize uma conexão distinta
		/// </summary>
		private Dictionary<int, IDbConnection> conexoesPorThread = new Dictionary<int, IDbConnection>();

		/// <summary>
		/// Guarda a conexão usada pelo Framework caso não esteja configurado
		/// que cada thread utilizará uma conexão distinta
		/// </summary>
		private IDbConnection conexaoUnicaParaTodasThreads;

		/// <summary>
		/// Conexão de banco de dados.
		/// </summary>
		public IDbConnection DbConnection
		{
			get
			{
				// Connections are kept per managed thread id, so a thread that has set none gets
				// null.
				if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
				{
					int idCurrentThread = Thread.CurrentThread.ManagedThreadId;
					lock (conexoesPorThread)
					{
						if (conexoesPorThread.ContainsKey(idCurrentThread))
							return conexoesPorThread[idCurrentThread];
						else
							return null;
					}
				}
				else
				{
					return conexaoUnicaParaTodasThreads;
				}
			}
			set
			{
				if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
				{
					int idCurrentThread = Thread.CurrentThread.ManagedThreadId;
					lock (conexoesPorThread)
					{
						if (conexoesPorThread.ContainsKey(idCurrentThread))
							conexoesPorThread[idCurrentThread] = value;
						else
							conexoesPorThread.Add(idCurrentThread, value);
					}
				}
				else
				{
					conexaoUnicaParaTodasThreads = value;
				}
			}
		}

		public ModoComunicacaoPostoFacil ModoComunicacao { get; set; }
		public string Url { get; set; }
		public string UsuarioUrl { get; set; }
		public string SenhaUrl { get; set; }
		public bool UtilizaProxy { get; set; }
		public string ServidorProxy { get; set; }
		public string DominioProxy { get; set; }
		public string PortaProxy { get; set; }
		public string UsuarioProxy { get; set; }
		public string SenhaProxy { get; set; }

		/// <summary>
		/// Obtém a string de conexão com o firebird a partir dos dados de conexão com o banco.
		/// </summary>
		/// <returns>String de conexão com o firebird.</returns>
		public string ObterStringConexaoFirebird()
		{
			// The properties are refilled from the raw data before building the string, so any
			// value set directly on them is overwritten when the raw data is not blank.
			preencherPropriedades();
			// For example, "srv:3051;C:\db.fdb;SYSDBA" gives
			// Server=srv;Port=3051;User=SYSDBA;Password=...;Database=C:\db.fdb.
			return string.Format("Server={0};Port={1};User={2};Password={3};Database={4}", Servidor, Porta, this.Usuario, this.Senha, this.Banco);
		}

		/// <summary>
		/// Preenche as propriedades da classe com base nos dados de conexão.
		/// </summary>
		private void preencherPropriedades()
		{
			if (Util.IsNullOrTrimEmpty(dadosConexao))
				return;

			// Format is "server[:port];database;user"; missing parts become empty, and a missing
			// port becomes 3050.
			string[] dados = dadosConexao.Split(';');
			this.Servidor = dados[0].Split(':')[0];
			// Only the text between the first and second colon is taken as the port.
			this.Porta = dados[0].Contains(':') ? dados[0].Split(':')[1] : "3050";
			this.Banco = dados.Length > 1 ? dados[1] : string.Empty;
			this.Usuario = dados.Length > 2 ? dados[2] : string.Empty;
		}

		public void RemoverConexaoReferenteThreadAtual()
		{
			// Only an open connection is closed and removed from the per-thread map; a closed one
			// stays in the map.
			if (DbConnection != null && DbConnection.State != ConnectionState.Closed)
			{
				DbConnection.Close();

				int idCurrentThread = Thread.CurrentThread.ManagedThreadId;
				lock (conexoesPorThread)
				{
					if (conexoesPorThread != null && conexoesPorThread.ContainsKey(idCurrentThread))
					{
						conexoesPorThread.Remove(idCurrentThread);
					}
				}
			}
		}
	}
}
