using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using AMS.Profile;
using Melnorel.RenlaZa.TEFDedicado;
using Microsoft.Win32;
using Registry = AMS.Profile.Registry;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Configurações do sistema.
	/// </summary>
	public class Configuracao
	{
		/// <summary>
		/// Construtor estático.
		/// Obs.: Neste construtor apenas é realizada a criação da lista de dados de conexão para o banco de dados.
		/// Para ler estes dados a classe deve ser inicializada.
		/// </summary>
		static Configuracao()
		{
			// The list exists from the start, so callers can enumerate it before Carregar runs; it
			// stays empty until then.
			ConexoesBancoDados = new List<ConexaoBancoDados>();
		}

		/// <summary>
		/// Dados de conexão para o servidor desejado.
		/// </summary>
		public static List<ConexaoBancoDados> ConexoesBancoDados
		{
			get;
			private set;
		}

		/// <summary>
		/// Retorna se o backup está bloqueado ou não.
		/// </summary>
		public static bool BloquearBackup
		{
			get;
			private set;
		}

		/// <summary>
		/// Caminho da pasta executável do sistema.
		/// </summary>
		public static string AppPath
		{
			get;
			private set;
		}

		/// <summary>
		/// Caminho da pasta de Log do sistema.
		/// </summary>
		public static string LogPath
		{
			get;
			private set;
		}

		/// <summary>
		/// Pasta imagens do sistema.
		/// </summary>
		public static string ImgPath
		{
			get;
			private set;
		}

		/// <summary>
		/// Pasta configurações do sistema.
		/// </summary>
		public static string ConfigPath
		{
			get;
			private set;
		}

		/// <summary>
		/// Senha do usuário sysdba gravada no arquivo .ini.
		/// </summary>
		public static string SenhaSYSDBA
		{
			get;
			set;
		}

		/// <summary>
		/// Último usuário salvo no registry.
		/// </summary>
		public static string UltimoUsuario
		{
			get;
			set;
		}

		/// <summary>
		/// Dados de conexão do banco de dados padrão.
		/// </summary>
		public static ConexaoBancoDados ConexaoPadrao
		{
			get;
			private set;
		}

		/// <summary>
		/// Nome do banco de dados padrão do sistema.
		/// </summary>
		private static string apelidoBancoPadrao;

		/// <summary>
		/// Profile utilizado para obter valores referentes as configurações.
		/// </summary>
		private static Ini iniProfile;

		/// <summary>
		/// Profile utilizado para obter valores referentes às configurações.
		/// </summary>
		public static Ini IniProfile
		{
			get
			{
				// Creates both profiles on first use, and paths too if they are not set yet.
				if(iniProfile == null)
				{
					criarProfiles();
				}
				return iniProfile;
			}
		}

		/// <summary>
		/// Profile utilizado para obter valores no registry.
		/// </summary>
		private static Registry registryProfile;

		/// <summary>
		/// Profile utilizado para obter valores no registry.
		/// </summary>
		public static Registry RegistryProfile
		{
			get
			{
				if(registryProfile == null)
				{
					criarProfiles();
				}
				return registryProfile;
			}
		}

		/// <summary>
		/// Carrega as configurações.
		/// </summary>
		public static void Carregar()
		{
			// Paths must be set before the profiles, because the INI file location is built from
			// AppPath.
			ConfigurarPaths();
			criarProfiles();

			// Inicializar a conexão de dados
			ConexoesBancoDados = new List<ConexaoBancoDados>();

			// A missing or empty section yields no entry names, so the null check turns that into
			// an empty list and the default connection stays null.
			IEnumerable<string> nomesParametros = (IniProfile.GetEntryNames("BANCODADOS_RENLAZA") ?? new string[0]).AsEnumerable();
			// Connections are matched to passwords by alias, so an alias with no entry in the
			// password section gets the decryption of an empty string.
			ConexoesBancoDados.AddRange(nomesParametros.Select(s => new ConexaoBancoDados { Apelido = s, DadosConexao = IniProfile.GetValue("BANCODADOS_RENLAZA", s, string.Empty), Senha = descriptografarSenha(IniProfile.GetValue("BD_RENLAZA_SENHAS", s, string.Empty)) }));

			apelidoBancoPadrao = IniProfile.GetValue("RENLAZA", "BDPadrao", string.Empty);
			
			// With no BDPadrao set, the first connection listed in the INI file becomes the
			// default, which follows the order the entry names are returned.
			if (Util.IsNullOrTrimEmpty(apelidoBancoPadrao) && (ConexoesBancoDados.Count > 0))
			{
				apelidoBancoPadrao = ConexoesBancoDados[0].Apelido;
			}
			
			// The alias is matched without regard to case, so "Loja" and "LOJA" pick the same
			// connection; if several share an alias, only the first is used.
			ConexaoPadrao = ConexoesBancoDados.Where(c => c.Apelido.ToLower().Equals(apelidoBancoPadrao.ToLower())).FirstOrDefault();

			// The last user is read from the registry under HKLM, not from the INI file, so it is
			// shared by every Windows user on the machine.
			UltimoUsuario = RegistryProfile.GetValue("LOGIN", "UltimoUsuario", string.Empty);

			// Backup stays unblocked unless the INI file sets it explicitly.
			BloquearBackup = IniProfile.GetValue("BACKUP", "Bloquear", false);
		}

		/// <summary>
		/// Realiza a extração do EXE que realiza a manutenção na base de dados do replicador quando o mesmo possui a
		/// senha do usuário SYSDBA diferente de masterkey.
		/// </summary>
		/// <param name="assembly">Assembly do processo atual.</param>
		/// <param name="origem">Origem do programa a ser extraído.</param>
		/// <param name="destino">Local de destino para extração do programa.</param>
		public static void ExtrairRecurso(Assembly assembly, string origem, string destino)
		{
			BinaryReader br = null;
			FileStream fs = null;
			try
			{
				// The whole resource is read into memory in one call, so its length must fit in an
				// int.
				br = new BinaryReader(assembly.GetManifestResourceStream(origem));
				// FileMode.Create overwrites any file already at the destination.
				fs = new FileStream(destino, FileMode.Create, FileAccess.Write);
				fs.Write(br.ReadBytes((int)br.BaseStream.Length), 0, (int)br.BaseStream.Length);
				fs.Flush();
				fs.Close();
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
				if (br != null)
				{
					br.Close();
				}
			}
			br = null;
		}

		/// <summary>
		/// Salva as configurações básicas para o replicador.
		/// </summary>
		/// <param name="listaConexoes">Lista de conexões utilizadas na replicação.</param>
		/// <param name="intervaloReplicador">Intervalo que o replicador é executado quando agendado.</param>
		/// <param name="limparTabelaReplicacao">Se deve ou não limpar a tabela de replicação após a mesma ser concluída.</param>
		public static void GravarConfiguracoesBasicasReplicador(List<ConexaoBancoDados> listaConexoes, int intervaloReplicador, bool limparTabelaReplicacao)
		{
			// Old replication sections are removed first, so the file ends up holding only the
			// connections passed in; an empty list leaves no replication connections.
			criarProfiles();

			// Limpar seções adicionadas em versões anteriores.
			IniProfile.RemoveSection("BANCODADOS_REPLICADOR");
			IniProfile.RemoveSection("BD_REPLICADOR_SENHAS");
			IniProfile.RemoveSection("BD_REPLICADOR_VERSOES");

			foreach (ConexaoBancoDados conexao in listaConexoes)
			{
				IniProfile.SetValue("BANCODADOS_REPLICADOR", conexao.Apelido, conexao.DadosConexao);
				// Passwords are stored encrypted in a separate section keyed by the same alias as
				// the connection data.
				IniProfile.SetValue("BD_REPLICADOR_SENHAS", conexao.Apelido, criptografarSenha(conexao.Senha));
			}
			IniProfile.SetValue("REPLICADOR", "Intervalo", intervaloReplicador);
			IniProfile.SetValue("REPLICADOR", "LimparTabela", limparTabelaReplicacao);
		}

		/// <summary>
		/// Obtém as configurações básicas do replicador.
		/// </summary>
		/// <param name="listaConexoes">Lista de conexões utilizadas na replicação.</param>
		/// <param name="intervaloReplicador">Intervalo que o replicador é executado quando agendado.</param>
		/// <param name="limparTabelaReplicacao">Se deve ou não limpar a tabela de replicação após a mesma ser concluída.</param>
		/// <param name="quantidadeRegistros">Quantidade de registros obtidos da tabela de replicação.</param>
		public static void ObterConfiguracoesBasicasReplicador(out List<ConexaoBancoDados> listaConexoes, out int intervaloReplicador, out bool limparTabelaReplicacao, out int quantidadeRegistros)
		{
			criarProfiles();

			listaConexoes = new List<ConexaoBancoDados>();

			// Reads the same sections the save method writes; an absent section yields an empty
			// list.
			IEnumerable<string> nomesParametros = (IniProfile.GetEntryNames("BANCODADOS_REPLICADOR") ?? new string[0]).AsEnumerable();
			listaConexoes.AddRange(nomesParametros.Select(s => new ConexaoBancoDados { Apelido = s, DadosConexao = IniProfile.GetValue("BANCODADOS_REPLICADOR", s, string.Empty), Senha = descriptografarSenha(IniProfile.GetValue("BD_REPLICADOR_SENHAS", s, string.Empty)) }));

			// Defaults apply when an entry is missing: interval 60, clear table true, 1000
			// records. QtdRegistros has no save method here, so it changes only by editing the INI
			// file.
			intervaloReplicador = IniProfile.GetValue("REPLICADOR", "Intervalo", 60);
			limparTabelaReplicacao = IniProfile.GetValue("REPLICADOR", "LimparTabela", true);
			quantidadeRegistros = IniProfile.GetValue("REPLICADOR", "QtdRegistros", 1000);
		}

		/// <summary>
		/// Salva as configurações básicas do CaixaFácil.
		/// </summary>
		/// <param name="numeroPDA">Número da versão do sistema.</param>
		/// <param name="numeroPDV">Número do ponto de venda.</param>
		/// <param name="conexao">Conexão com o banco de dados do posto.</param>
		/// <param name="logAviso">Modo de log do aviso.</param>
		/// <param name="logErro">Modo de log do erro.</param>
		/// <param name="logInformacao">Modo de log da informação.</param>
		/// <param name="modoTouchScreen">Guarda se o sistema utilizará o modo touch screen.</param>
		public static void GravarConfiguracoesBasicasRenlaZa(string numeroPDA, string numeroPDV, ConexaoBancoDados conexao, bool logAviso, bool logErro, bool logInformacao, bool modoTouchScreen)
		{
			// The previous RenlaZa sections are removed, so only the one connection passed in
			// is kept; other aliases and stored SYSDBA data are dropped.
			criarProfiles();

			// Limpar seções adicionadas em versões anteriores.
			IniProfile.RemoveSection("BANCODADOS_RENLAZA");
			IniProfile.RemoveSection("BD_RENLAZA_SENHAS");
			IniProfile.RemoveSection("BD_RENLAZA_SYSDBA");
			IniProfile.RemoveSection("BD_RENLAZA_VERSOES");
			
			IniProfile.SetValue("BANCODADOS_RENLAZA", conexao.Apelido, conexao.DadosConexao);
			IniProfile.SetValue("BD_RENLAZA_SENHAS", conexao.Apelido, criptografarSenha(conexao.Senha));

			IniProfile.SetValue("RENLAZA", "PDV", numeroPDV);
			IniProfile.SetValue("RENLAZA", "PDA", numeroPDA);
			IniProfile.SetValue("RENLAZA", "TouchScreen", modoTouchScreen);
			IniProfile.SetValue("LOG", "Aviso", logAviso);
			IniProfile.SetValue("LOG", "Erro", logErro);
			IniProfile.SetValue("LOG", "Informacao", logInformacao);

			// ***** Remover arquivo de controle de configurações da versão DOS *****
			if (File.Exists(Path.Combine(Util.PastaExecutavel, "..\\config\\cfwin_GeradoPeloCFDOS.ini")))
			{
				try
				{
					// A failed delete is ignored so that saving the settings still counts as done.
					File.Delete(Path.Combine(Util.PastaExecutavel, "..\\config\\cfwin_GeradoPeloCFDOS.ini"));
				}
				catch
				{
				}
			}
			// **********************************************************************
		}

		/// <summary>
		/// Salva as configurações básicas do PayGo WiFi.
		/// </summary>
		/// <param name="payGoWiFiHabilitado">Informa se o módulo PayGo WiFi será habilitado ou não.</param>
		/// <param name="servidorBD">Servidor de banco de dados que armazena os dados de comunicação do POS.</param>
		/// <param name="portaBD">Porta de acesso ao servidor de banco de dados.</param>
		/// <param name="banco">Banco de dados do CaixaFácil.</param>
		/// <param name="usuario">Usuário utilizado na conexão com o banco de dados.</param>
		/// <param name="senha">Senha do usuário utilizado na conexão com o banco de dados.</param>
		/// <param name="numeroPDV">Número do PDV.</param>
		/// <param name="numeroTerminais">Número de pontos de captura (POS).</param>
		/// <param name="portaPrimeiroTerminal">Porta de acesso ao primeiro POS.</param>
		/// <param name="segundosEsperaTerminal">Tempo de espera por resposta da pinpad.</param>
		/// <param name="tempoEsperaImpressao">Tempo de espera para acessar a fila de impressão.</param>
		/// <param name="solicitarCPFCliente">Solicita CPF do cliente durante a realização de uma operação.</param>
		/// <param name="solicitarAtendente">Solicita a identificação da atendente durante a realização de uma operação.</param>
		/// <param name="permitirOperacoesAdm">Permite a realização de operações administrativas.</param>
		public static void GravarConfiguracoesBasicasPayGoWiFi(bool payGoWiFiHabilitado, string servidorBD, int portaBD, string banco, string usuario, string senha, int numeroPDV, int numeroTerminais, int portaPrimeiroTerminal, int segundosEsperaTerminal, int tempoEsperaImpressao, bool solicitarCPFCliente, bool solicitarAtendente, bool permitirOperacoesAdm)
		{
			// Every value is written each time; there is no partial update of this section.
			criarProfiles();

			IniProfile.SetValue("PAYGOWIFI", "Habilitado", payGoWiFiHabilitado);
			IniProfile.SetValue("PAYGOWIFI", "Servidor", servidorBD);
			IniProfile.SetValue("PAYGOWIFI", "Porta", portaBD);
			IniProfile.SetValue("PAYGOWIFI", "Banco", banco);
			IniProfile.SetValue("PAYGOWIFI", "Usuario", usuario);
			IniProfile.SetValue("PAYGOWIFI", "Senha", criptografarSenha(senha));
			IniProfile.SetValue("PAYGOWIFI", "PDV", numeroPDV);
			IniProfile.SetValue("PAYGOWIFI", "NumeroTerminais", numeroTerminais);
			IniProfile.SetValue("PAYGOWIFI", "PortaPrimeiroTerminal", portaPrimeiroTerminal);
			IniProfile.SetValue("PAYGOWIFI", "SegundosEsperaTerminal", segundosEsperaTerminal);
			IniProfile.SetValue("PAYGOWIFI", "SegundosEsperaImpressao", tempoEsperaImpressao);
			IniProfile.SetValue("PAYGOWIFI", "SolicitarCPFCliente", solicitarCPFCliente);
			IniProfile.SetValue("PAYGOWIFI", "IdentificarAtendente", solicitarAtendente);
			IniProfile.SetValue("PAYGOWIFI", "PermitirOperacoesAdministrativas", permitirOperacoesAdm);
		}

		/// <summary>
		/// Obtém as configurações básicas do CaixaFácil.
		/// </summary>
		/// <param name="numeroPDA">Número da versão do sistema.</param>
		/// <param name="numeroPDV">Número do ponto de venda.</param>
		/// <param name="numeroCobertura">Número da cobertura de estoque a ser considerada.</param>
		/// <param name="conexao">Conexão com o banco de dados do posto.</param>
		/// <param name="logAviso">Modo de log do aviso.</param>
		/// <param name="logErro">Modo de log do erro.</param>
		/// <param name="logInformacao">Modo de log da informação.</param>
		/// <param name="modoTouchScreen">Guarda se o sistema utilizará o modo touch screen.</param>
		public static void ObterConfiguracoesBasicasRenlaZa(out short numeroPDA, out short numeroPDV, out int numeroCobertura, out ConexaoBancoDados conexao, out bool logAviso, out bool logErro, out bool logInformacao, out bool modoTouchScreen)
		{
			// When the DOS-era file is absent, this stays empty and the PDV comes from the INI
			// file.
			string pdvDOS = string.Empty;

			// ***** Ler informações do arquivo de controle de configurações da versão DOS *****
			if (File.Exists(Path.Combine(Util.PastaExecutavel, "..\\config\\cfwin_GeradoPeloCFDOS.ini")))
			{
				pdvDOS = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "..\\config\\cfwin_GeradoPeloCFDOS.ini"), "PDV");
			}
			// **********************************************************************************

			criarProfiles();

			conexao = new ConexaoBancoDados();
			IEnumerable<string> nomesParametros = (IniProfile.GetEntryNames("BANCODADOS_RENLAZA") ?? new string[0]).AsEnumerable();
			// Only the first connection found is returned; if the section is empty, conexao ends
			// up null, not the instance created above.
			conexao = nomesParametros.Select(s => new ConexaoBancoDados { Apelido = s, DadosConexao = IniProfile.GetValue("BANCODADOS_RENLAZA", s, string.Empty), Senha = descriptografarSenha(IniProfile.GetValue("BD_RENLAZA_SENHAS", s, string.Empty)) }).FirstOrDefault();
			
			// Caso PDVDOS > 1 então utilizar este PDV, caso a contrário ignorar...
			if (Util.ToInt16(pdvDOS) > 1)
			{
				numeroPDV =  Util.ToInt16(pdvDOS);
			}
			else
			{
				// The INI value is cast to short, so a number outside the short range does not
				// keep its value.
				numeroPDV = (short)IniProfile.GetValue("RENLAZA", "PDV", 0);        
			}
			numeroPDA = (short)IniProfile.GetValue("RENLAZA", "PDA", 0);
			// Cobertura has no save method here and defaults to 0.
			numeroCobertura = IniProfile.GetValue("RENLAZA", "Cobertura", 0);
			modoTouchScreen = IniProfile.GetValue("RENLAZA", "TouchScreen", false);
			logAviso = IniProfile.GetValue("LOG", "Aviso", false);
			logErro = IniProfile.GetValue("LOG", "Erro", false);
			logInformacao = IniProfile.GetValue("LOG", "Informacao", false);
		}

		/// <summary>
		/// Salva as configurações básicas do PostoFácil.
		/// </summary>
		/// <param name="conexao">Conexão com o banco de dados do Posto Fácil.</param>
		public static void GravarConfiguracoesBasicasPostoFacil(ConexaoBancoDados conexao)
		{
			// The enum is stored as its integer value, so the order of ModoComunicacaoPostoFacil
			// members must not change.
			IniProfile.SetValue("POSTOFACIL", "ModoComunicacao", Convert.ToInt32(conexao.ModoComunicacao));

			// A port is kept inside the Servidor entry as "host:port", the same form
			// preencherPropriedades splits, e.g. "srv:3051".
			if (!Util.IsNullOrEmpty(conexao.Porta))
			{
				IniProfile.SetValue("POSTOFACIL", "Servidor", conexao.Servidor + ":" + conexao.Porta);
			}
			else
			{
				IniProfile.SetValue("POSTOFACIL", "Servidor", conexao.Servidor);
			}

			IniProfile.SetValue("POSTOFACIL", "Banco", conexao.Banco);
			// Usuario and Senha are removed from this section, so only the URL and proxy
			// credentials stay in the file.
			IniProfile.RemoveEntry("POSTOFACIL", "Usuario");
			IniProfile.RemoveEntry("POSTOFACIL", "Senha");

			IniProfile.SetValue("POSTOFACIL", "URL", conexao.Url);
			IniProfile.SetValue("POSTOFACIL", "UsuarioURL", conexao.UsuarioUrl);
			IniProfile.SetValue("POSTOFACIL", "SenhaURL", criptografarSenha(conexao.SenhaUrl));
			IniProfile.SetValue("POSTOFACIL", "UtilizarProxy", conexao.UtilizaProxy);
			IniProfile.SetValue("POSTOFACIL", "ServidorProxy", conexao.ServidorProxy);
			IniProfile.SetValue("POSTOFACIL", "PortaProxy", conexao.PortaProxy);
			IniProfile.SetValue("POSTOFACIL", "DominioProxy", conexao.DominioProxy);
			IniProfile.SetValue("POSTOFACIL", "UsuarioProxy", conexao.UsuarioProxy);
			IniProfile.SetValue("POSTOFACIL", "SenhaProxy", criptografarSenha(conexao.SenhaProxy));
		}

		/// <summary>
		/// Obtém as configurações básicas do PostoFácil.
		/// </summary>
		/// <param name="servidor">Servidor do banco de dados do Posto Fácil.</param>
		/// <param name="banco">Banco de dados do Posto Fácil.</param>
		/// <param name="url">URL do Posto Fácil.</param>
		/// <param name="usuarioURL">Usuário da URL do Posto Fácil.</param>
		/// <param name="senhaURL">Senha do usuário da URL do Posto Fácil.</param>
		/// <param name="utilizarProxy">Indica se a comunicação com a URL deve ser feita através de um proxy.</param>
		/// <param name="servidorProxy">Servidor do proxy.</param>
		/// <param name="portaProxy">Porta do proxy.</param>
		/// <param name="dominioProxy">Domínio do proxy.</param>
		/// <param name="usuarioProxy">Usuário do proxy.</param>
		/// <param name="senhaProxy">Senha do usuário do proxy.</param>
		/// <param name="modoComunicacao">Modo de comunicação com o Posto Fácil.</param>
		public static void ObterConfiguracoesBasicasPostoFacil(out string servidor, out string banco, out string url, out string usuarioURL, out string senhaURL, out bool utilizarProxy, out string servidorProxy, out string portaProxy, out string dominioProxy, out string usuarioProxy, out string senhaProxy, out ModoComunicacaoPostoFacil modoComunicacao)
		{
			criarProfiles();

			// A missing entry gives mode 0, and an integer with no matching member is still cast
			// without error.
			modoComunicacao = (ModoComunicacaoPostoFacil)IniProfile.GetValue("POSTOFACIL", "ModoComunicacao", 0);
			// Servidor comes back as stored, with any ":port" still attached.
			servidor = IniProfile.GetValue("POSTOFACIL", "Servidor", string.Empty);
			banco = IniProfile.GetValue("POSTOFACIL", "Banco", string.Empty);
			url = IniProfile.GetValue("POSTOFACIL", "URL", string.Empty);
			usuarioURL = IniProfile.GetValue("POSTOFACIL", "UsuarioURL", string.Empty);
			senhaURL = descriptografarSenha(IniProfile.GetValue("POSTOFACIL", "SenhaURL", string.Empty));
			utilizarProxy = IniProfile.GetValue("POSTOFACIL", "UtilizarProxy", false);
			servidorProxy = IniProfile.GetValue("POSTOFACIL", "ServidorProxy", string.Empty);
			portaProxy = IniProfile.GetValue("POSTOFACIL", "PortaProxy", string.Empty);
			dominioProxy = IniProfile.GetValue("POSTOFACIL", "DominioProxy", string.Empty);
			usuarioProxy = IniProfile.GetValue("POSTOFACIL", "UsuarioProxy", string.Empty);
			senhaProxy = descriptografarSenha(IniProfile.GetValue("POSTOFACIL", "SenhaProxy", string.Empty));
		}

		/// <summary>
		/// Obtém as configurações básicas do PayGo WiFi.
		/// </summary>
		/// <param name="payGoWiFiHabilitado">Informa se o módulo PayGo WiFi será habilitado ou não.</param>
		/// <param name="banco">Banco de dados do CaixaFácil.</param>
		/// <param name="servidor">Servidor de banco de dados que armazena os dados de comunicação do POS.</param>
		/// <param name="porta">Porta de acesso ao servidor de banco de dados.</param>
		/// <param name="usuario">Usuário utilizado na conexão com o banco de dados.</param>
		/// <param name="senha">Senha do usuário utilizado na conexão com o banco de dados.</param>
		/// <param name="pdv">Número do PDV que é utilizado para filtro no banco de dados.</param>
		/// <param name="numeroTerminais">Número de pontos de captura (POS).</param>
		/// <param name="portaPrimeiroTerminal">Porta de acesso ao primeiro POS.</param>
		/// <param name="timeOutTerminal">Tempo de espera por resposta da pinpad.</param>
		/// <param name="tempoEsperaImpressao">Tempo de espera para acessar a fila de impressão na PayGoWiFi.Server.</param>
		/// <param name="solicitarCPFCliente">Solicita CPF do cliente durante a realização de uma operação.</param>
		/// <param name="solicitarAtendente">Solicita a identificação da atendente durante a realização de uma operação.</param>
		/// <param name="permitirOperacoesAdm">Permite a realização de operações administrativas.</param>
		public static void ObterConfiguracoesBasicasPayGoWiFi(out bool payGoWiFiHabilitado, out string servidor, out int porta, out string banco, out string usuario, out string senha, out int pdv, out int numeroTerminais, out int portaPrimeiroTerminal, out int timeOutTerminal, out int tempoEsperaImpressao, out bool solicitarCPFCliente, out bool solicitarAtendente, out bool permitirOperacoesAdm)
		{
			criarProfiles();

			// Missing entries give defaults: module enabled, localhost on port 3050, database
			// CFWin, user SYSDBA, one terminal from port 9001, and 60-second waits.
			payGoWiFiHabilitado = IniProfile.GetValue("PAYGOWIFI", "Habilitado", true);
			servidor = IniProfile.GetValue("PAYGOWIFI", "Servidor", @"localhost");
			porta = IniProfile.GetValue("PAYGOWIFI", "Porta", 3050);
			banco = IniProfile.GetValue("PAYGOWIFI", "Banco", @"CFWin");
			usuario = IniProfile.GetValue("PAYGOWIFI", "Usuario", @"SYSDBA");
			senha = descriptografarSenha(IniProfile.GetValue("PAYGOWIFI", "Senha", string.Empty));
			
			// An empty or blank stored password is replaced by the fixed default, so a blank
			// password can never be returned.
			if (Util.IsNullOrTrimEmpty(senha))
			{
				senha = @"masterkey";
			}
			
			pdv = IniProfile.GetValue("PAYGOWIFI", "PDV", 1);
			numeroTerminais = IniProfile.GetValue("PAYGOWIFI", "NumeroTerminais", 1);
			portaPrimeiroTerminal = IniProfile.GetValue("PAYGOWIFI", "PortaPrimeiroTerminal", 9001);
			timeOutTerminal = IniProfile.GetValue("PAYGOWIFI", "SegundosEsperaTerminal", 60);
			tempoEsperaImpressao = IniProfile.GetValue("PAYGOWIFI", "SegundosEsperaImpressao", 60);
			solicitarCPFCliente = IniProfile.GetValue("PAYGOWIFI", "SolicitarCPFCliente", true);
			solicitarAtendente = IniProfile.GetValue("PAYGOWIFI", "IdentificarAtendente", false);
			permitirOperacoesAdm = IniProfile.GetValue("PAYGOWIFI", "PermitirOperacoesAdministrativas", false);
		}

		/// <summary>
		/// Descriptografa uma senha.
		/// </summary>
		/// <param name="senha">Senha criptografada.</param>
		/// <returns>Senha descriptografada.</returns>
		private static string descriptografarSenha(string senha)
		{
			return Sistema.DescriptografarSenha(senha);
		}

		/// <summary>
		/// Criptografa uma senha.
		/// </summary>
		/// <param name="senha">Senha descriptografada.</param>
		/// <returns>Senha criptografada.</returns>
		private static string criptografarSenha(string senha)
		{
			return Sistema.CriptografarSenha(senha);
		}

		/// <summary>
		/// Inicializa os profiles para leitura dos arquivos de configurações.
		/// </summary>
		private static void criarProfiles()
		{
			// Lets the profiles be built even when Carregar or ConfigurarPaths has not run yet.
			if (Util.IsNullOrTrimEmpty(AppPath))
			{
				ConfigurarPaths();
			}

			// The Config folder is created up front so the INI file beside Bin can be written.
			if (!Directory.Exists(Path.Combine(AppPath, "..\\Config")))
			{
				Directory.CreateDirectory(Path.Combine(AppPath, "..\\Config"));
			}

			// Each profile is created once and then reused for the rest of the process.
			if (iniProfile == null)
			{
				iniProfile = new Ini(Path.Combine(AppPath, "..\\config\\cfwin.ini"));
			}

			if (registryProfile == null)
			{
				// Writing under HKEY_LOCAL_MACHINE usually needs administrator rights.
				registryProfile = new Registry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Melnorel\CFWIN");
			}
		}

		/// <summary>
		/// Configura os paths das pastas do sistema.
		/// </summary>
		public static void ConfigurarPaths()
		{
			// PATH DO EXECUTÁVEL ===============================================
			AppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
			// Falls back to a fixed folder if the application base is empty.
			if (string.IsNullOrEmpty(AppPath))
			{
				AppPath = @"c:\CFWin\Bin";
			}

			DirectoryInfo directoryInfo = new DirectoryInfo(AppPath);
			// The Images, Logs and Config folders sit next to the executable folder: for
			// c:\CFWin\Bin they are c:\CFWin\Imagens\ and so on. A root path with no parent would
			// make Parent null here.
			ImgPath = Path.Combine(directoryInfo.Parent.FullName, @"Imagens\");
			LogPath = Path.Combine(directoryInfo.Parent.FullName, @"Logs\");
			ConfigPath = Path.Combine(directoryInfo.Parent.FullName, @"Config\");
			// ==================================================================
		}

		/// <summary>
		/// Grava no registry o último usuário que fez login.
		/// </summary>
		/// <param name="usuario">Usuário utilizado para login.</param>
		public static void GravarUltimoUsuario(string usuario)
		{
			// Goes through the registry profile, not the INI file, to match where Carregar reads
			// it.
			RegistryProfile.SetValue("LOGIN", "UltimoUsuario", usuario);
		}

        /// <summary>
        /// Obtém as configurações básicas do SiTefWiFi.
        /// </summary>
        /// <param name="siTefWiFiHabilitado">Informa se o módulo SiTef WiFi será habilitado ou não.</param>
        /// <param name="banco">Banco de dados do CaixaFácil.</param>
        /// <param name="servidor">Servidor de banco de dados que armazena os dados de comunicação do POS.</param>
        /// <param name="porta">Porta de acesso ao servidor de banco de dados.</param>
        /// <param name="usuario">Usuário utilizado na conexão com o banco de dados.</param>
        /// <param name="senha">Senha do usuário utilizado na conexão com o banco de dados.</param>
        /// <param name="pdv">Número do PDV que é utilizado para filtro no banco de dados.</param>
        /// <param name="portaComunicacaoPOSWebServer">Porta de comunicação com o POS virtual</param>
        /// <param name="timeOutTerminal">Tempo de espera entre cada requisição do POS Virtual ao WebServer</param>
        /// <param name="tempoEsperaImpressao">Tempo de espera para acessar a fila de impressão.</param>
        /// <param name="solicitarCPFCliente">Solicita CPF do cliente durante a realização de uma operação.</param>
        /// <param name="solicitarAtendente">Solicita a identificação da atendente durante a realização de uma operação.</param>
        /// <param name="permitirOperacoesAdm">Permite a realização de operações administrativas.</param>
        public static void ObterConfiguracoesBasicasSiTefWiFi(out bool siTefWiFiHabilitado, out string servidor, out int porta, out string banco, out string usuario, out string senha, out int pdv, out int portaComunicacaoPOSWebServer, out int timeOutTerminal, out int tempoEsperaImpressao, out bool solicitarCPFCliente, out bool solicitarAtendente, out bool permitirOperacoesAdm, out bool imprimirDocumentoFiscalPOS)
        {
            criarProfiles();

            // Same defaults as PayGo WiFi, plus web server port 12346 and fiscal document printing
            // on the POS turned on.
            siTefWiFiHabilitado = IniProfile.GetValue("SITEFWIFI", "Habilitado", true);
            servidor = IniProfile.GetValue("SITEFWIFI", "Servidor", @"localhost");
            porta = IniProfile.GetValue("SITEFWIFI", "Porta", 3050);
            banco = IniProfile.GetValue("SITEFWIFI", "Banco", @"CFWin");
            usuario = IniProfile.GetValue("SITEFWIFI", "Usuario", @"SYSDBA");
            senha = descriptografarSenha(IniProfile.GetValue("SITEFWIFI", "Senha", string.Empty));

            if (Util.IsNullOrTrimEmpty(senha))
            {
                senha = @"masterkey";
            }

            pdv = IniProfile.GetValue("SITEFWIFI", "PDV", 1);
            portaComunicacaoPOSWebServer = IniProfile.GetValue("SITEFWIFI", "PortaComunicacaoPOSWebServer", 12346);
            timeOutTerminal = IniProfile.GetValue("SITEFWIFI", "SegundosEsperaTerminal", 60);
            tempoEsperaImpressao = IniProfile.GetValue("SITEFWIFI", "SegundosEsperaImpressao", 60);
            solicitarCPFCliente = IniProfile.GetValue("SITEFWIFI", "SolicitarCPFCliente", true);
            solicitarAtendente = IniProfile.GetValue("SITEFWIFI", "IdentificarAtendente", false);
            // Always false here, whatever was saved under PermitirOperacoesAdministrativas.
            permitirOperacoesAdm = false;
            imprimirDocumentoFiscalPOS = IniProfile.GetValue("SITEFWIFI", "ImprimirDocumentoFiscalPOS", true);
        }

        /// <summary>
        /// Salva as configurações básicas do SiTef WiFi.
        /// </summary>
        /// <param name="siTefWiFiHabilitado">Informa se o módulo SiTef será habilitado ou não.</param>
        /// <param name="servidorBD">Servidor de banco de dados que armazena os dados de comunicação do POS.</param>
        /// <param name="portaBD">Porta de acesso ao servidor de banco de dados.</param>
        /// <param name="banco">Banco de dados do CaixaFácil.</param>
        /// <param name="usuario">Usuário utilizado na conexão com o banco de dados.</param>
        /// <param name="senha">Senha do usuário utilizado na conexão com o banco de dados.</param>
        /// <param name="numeroPDV">Número do PDV.</param>
        /// <param name="portaComunicacaoPOSWebServer">Porta de comunicação com o POS virtual</param>
        /// <param name="segundosEsperaTerminal">Tempo de espera entre cada requisição do POS Virtual ao WebServer</param>
        /// <param name="tempoEsperaImpressao">Tempo de espera para acessar a fila de impressão.</param>
        /// <param name="solicitarCPFCliente">Solicita CPF do cliente durante a realização de uma operação.</param>
        /// <param name="solicitarAtendente">Solicita a identificação da atendente durante a realização de uma operação.</param>
        /// <param name="permitirOperacoesAdm">Permite a realização de operações administrativas.</param>
        public static void GravarConfiguracoesBasicasSiTefWiFi(bool siTefWiFiHabilitado, string servidorBD, int portaBD, string banco, string usuario, string senha, int numeroPDV, int portaComunicacaoPOSWebServer, int segundosEsperaTerminal, int tempoEsperaImpressao, bool solicitarCPFCliente, bool solicitarAtendente, bool permitirOperacoesAdm, bool imprimirDocumentoFiscalPOS)
        {
            criarProfiles();

            IniProfile.SetValue("SITEFWIFI", "Habilitado", siTefWiFiHabilitado);
            IniProfile.SetValue("SITEFWIFI", "Servidor", servidorBD);
            IniProfile.SetValue("SITEFWIFI", "Porta", portaBD);
            IniProfile.SetValue("SITEFWIFI", "Banco", banco);
            IniProfile.SetValue("SITEFWIFI", "Usuario", usuario);
            IniProfile.SetValue("SITEFWIFI", "Senha", criptografarSenha(senha));
            IniProfile.SetValue("SITEFWIFI", "PDV", numeroPDV);
            IniProfile.SetValue("SITEFWIFI", "PortaComunicacaoPOSWebServer", portaComunicacaoPOSWebServer);
            IniProfile.SetValue("SITEFWIFI", "SegundosEsperaTerminal", segundosEsperaTerminal);
            IniProfile.SetValue("SITEFWIFI", "SegundosEsperaImpressao", tempoEsperaImpressao);
            IniProfile.SetValue("SITEFWIFI", "SolicitarCPFCliente", solicitarCPFCliente);
            IniProfile.SetValue("SITEFWIFI", "IdentificarAtendente", solicitarAtendente);
            IniProfile.SetValue("SITEFWIFI", "PermitirOperacoesAdministrativas", permitirOperacoesAdm);
            IniProfile.SetValue("SITEFWIFI", "ImprimirDocumentoFiscalPOS", imprimirDocumentoFiscalPOS);
        }
    }
}
