/*
 * Keeps the till's settings in an INI file and the last login name in a registry key, both opened
 * once on demand by criarProfiles and reached through the IniProfile and RegistryProfile
 * properties. Carregar fills the static connection list, the default connection, the last user and
 * the backup flag at startup. Each remaining Obter/Gravar pair reads or writes one INI section as
 * out parameters or arguments, giving a default for every key that is missing. Passwords always go
 * through criptografarSenha on write and descriptografarSenha on read, so the file only holds the
 * encoded form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using AMS.Profile;
using System.Reflection;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Static-only holder: every member is static, so all callers share one set of profiles, paths
	/// and loaded connections for the whole process.
	/// </summary>
	public class Configuracao
	{
		#region Váriáveis

		/// <summary>
		/// Filled by Carregar from the BANCODADOS_RENLAZA section, one entry per key, with the
		/// key used as the alias; it is empty until Carregar runs.
		/// </summary>
		public static List<ConexaoBancoDados> ConexoesBancoDados { get; private set; }

		/// <summary>
		/// Alias of the default database, taken from RENLAZA/BDPadrao or, when that is blank,
		/// from the first loaded connection.
		/// </summary>
		private static string apelidoBancoPadrao;

		/// <summary>
		/// Created lazily and then reused; criarProfiles only builds an instance while the field is
		/// still null.
		/// </summary>
		private static Ini iniProfile;
		private static Registry registryProfile;

		/// <summary>
		/// Read from BACKUP/Bloquear by Carregar; defaults to false when the key is absent.
		/// </summary>
		public static bool BloquearBackup { get; private set; }

		/// <summary>
		/// Application folder used as the base for every relative path; criarProfiles calls
		/// ConfigurarPaths first when this is still blank.
		/// </summary>
		public static string AppPath { get; private set; }

		public static string LogPath { get; private set; }

		public static string ImgPath { get; private set; }

		public static string ConfigPath { get; private set; }

		public static string SenhaSYSDBA { get; set; }

		/// <summary>
		/// Loaded from the registry by Carregar and saved by GravarUltimoUsuario, so it survives
		/// between runs while the INI file stays untouched.
		/// </summary>
		public static string UltimoUsuario { get; set; }

		/// <summary>
		/// Connection from ConexoesBancoDados whose alias matches the default alias, ignoring case;
		/// null when the list is empty or no alias matches.
		/// </summary>
		public static ConexaoBancoDados ConexaoPadrao { get; private set; }

		public static string CodigoAtivacaoStone { get; private set; }

		#endregion Váriáveis

		/// <summary>
		/// Starts the list empty so readers see no connections, rather than null, before Carregar
		/// runs.
		/// </summary>
		static Configuracao()
		{
			ConexoesBancoDados = new List<ConexaoBancoDados>();
		}

		#region Propriedades

		/// <summary>
		/// Lazy accessor: the first read builds both profiles, so callers need not run
		/// criarProfiles first.
		/// </summary>
		public static Ini IniProfile
		{
			get
			{
				if (iniProfile == null)
					criarProfiles();
				return iniProfile;
			}
		}

		/// <summary>
		/// Same lazy creation as IniProfile; either property builds both profiles on first use.
		/// </summary>
		public static Registry RegistryProfile
		{
			get
			{
				if (registryProfile == null)
					criarProfiles();
				return registryProfile;
			}
		}

		#endregion Propriedades

		#region Métodos Públicos

		/// <summary>
		/// Startup load: paths first, then profiles, then connections, default connection, last
		/// user and backup flag, in that order, because each later step reads state set by an
		/// earlier one.
		/// </summary>
		public static void Carregar()
		{
			// Paths are recomputed on every call, but criarProfiles only builds profiles once, so
			// the INI location set the first time stays in use.
			ConfigurarPaths();
			criarProfiles();

			ConexoesBancoDados = new List<ConexaoBancoDados>();
			// A missing section yields an empty sequence rather than null, so the list is simply
			// left empty.
			var chaves = (IniProfile.GetEntryNames("BANCODADOS_RENLAZA") ?? new string[0]).AsEnumerable();

			ConexoesBancoDados.AddRange(chaves.Select((s) => new ConexaoBancoDados
			{
				Apelido = s,
				DadosConexao = IniProfile.GetValue("BANCODADOS_RENLAZA", s, string.Empty),
				Senha = descriptografarSenha(IniProfile.GetValue("BD_RENLAZA_SENHAS", s, string.Empty))
			}));

			// Falls back to the first connection just below; with two keys "Loja" and "Posto" and
			// a blank BDPadrao, "Loja" becomes the default.
			apelidoBancoPadrao = IniProfile.GetValue("RENLAZA", "BDPadrao", string.Empty);

			if (Util.IsNullOrTrimEmpty(apelidoBancoPadrao) && Configuracao.ConexoesBancoDados.Count > 0)
				apelidoBancoPadrao = Configuracao.ConexoesBancoDados[0].Apelido;

			// Matching lowercases both sides, so a BDPadrao of "POSTO" finds the alias "Posto"; an
			// alias that is missing leaves ConexaoPadrao null.
			Configuracao.ConexaoPadrao = Configuracao.ConexoesBancoDados.Where(((c) => c.Apelido.ToLower().Equals(apelidoBancoPadrao.ToLower()))).FirstOrDefault();

			// The last user comes from the registry, not the INI file, so it is kept per machine
			// under LocalMachine.
			Configuracao.UltimoUsuario = RegistryProfile.GetValue("LOGIN", "UltimoUsuario", string.Empty);
			Configuracao.BloquearBackup = IniProfile.GetValue("BACKUP", "Bloquear", false);
		}

		/// <summary>
		/// Copies an embedded manifest resource byte for byte to a file on disk, creating the file
		/// or overwriting it.
		/// </summary>
		public static void ExtrairRecurso(Assembly assembly, string origem, string destino)
		{
			BinaryReader reader = null;
			FileStream fileWriter = null;

			// GetManifestResourceStream returns null for an unknown resource name, and the
			// BinaryReader constructor then throws ArgumentNullException.
			try
			{
				reader = new BinaryReader(assembly.GetManifestResourceStream(origem));
				fileWriter = new FileStream(destino, FileMode.Create, FileAccess.Write);
				// The whole resource is read into memory at once and written in a single call; its
				// length is cast to int for both the read and the write.
				fileWriter.Write(reader.ReadBytes((int)reader.BaseStream.Length), 0, (int)reader.BaseStream.Length);
				fileWriter.Flush();
				fileWriter.Close();
			}
			finally
			{
				if (fileWriter != null)
					fileWriter.Close();
				if (reader != null)
					reader.Close();
			}

			reader = null;
			fileWriter = null;
		}

		// Grava as configurações globais do Replicador
		public static void GravarConfiguracoesBasicasReplicador(List<ConexaoBancoDados> listaConexoes, int intervaloReplicador, bool limparTabelaReplicacao, string qtdRegistrosReplicadosPorVez, int qtdTentativasLiberacaoReplicador)
		{
			criarProfiles();

			// The three replication sections are dropped first, so connections missing from
			// listaConexoes disappear from the file instead of lingering.
			IniProfile.RemoveSection("BANCODADOS_REPLICADOR");
			IniProfile.RemoveSection("BD_REPLICADOR_SENHAS");
			IniProfile.RemoveSection("BD_REPLICADOR_VERSOES");

			// Each connection adds one key, named by its alias, to two sections: the connection
			// data in one and the encoded password in the other.
			foreach (var conexao in listaConexoes)
			{
				IniProfile.SetValue("BANCODADOS_REPLICADOR", conexao.Apelido, conexao.DadosConexao);
				IniProfile.SetValue("BD_REPLICADOR_SENHAS", conexao.Apelido, criptografarSenha(conexao.Senha));
			}

			IniProfile.SetValue("REPLICADOR", "Intervalo", intervaloReplicador);
			// The count arrives as text and is stored as an integer through Util.ToInt32.
			IniProfile.SetValue("REPLICADOR", "QtdRegistrosReplicadosPorVez", Util.ToInt32(qtdRegistrosReplicadosPorVez));
			IniProfile.SetValue("REPLICADOR", "QtdTentativasLiberacaoReplicador", qtdTentativasLiberacaoReplicador);
			IniProfile.SetValue("REPLICADOR", "LimparTabela", limparTabelaReplicacao);
		}

		// Obtém as configurações globais do Replicador
		public static void ObterConfiguracoesBasicasReplicador(out List<ConexaoBancoDados> listaConexoes, out int intervaloReplicador, out bool limparTabelaReplicacao, out int quantidadeRegistros, out int qtdRegistrosReplicadosPorVez, out int qtdTentativasLiberacaoReplicador)
		{
			criarProfiles();

			listaConexoes = new List<ConexaoBancoDados>();
			// Rebuilds the connection list the same way Carregar does, from the replication
			// sections instead.
			var chaves = (IniProfile.GetEntryNames("BANCODADOS_REPLICADOR") ?? new string[0]).AsEnumerable();
			listaConexoes.AddRange(chaves.Select((s) => new ConexaoBancoDados
			{
				Apelido = s,
				DadosConexao = IniProfile.GetValue("BANCODADOS_REPLICADOR", s, string.Empty),
				Senha = descriptografarSenha(IniProfile.GetValue("BD_REPLICADOR_SENHAS", s, string.Empty))
			}));

			// Defaults apply when a key is absent: interval 60, 50000 records per pass, 10 release
			// attempts and table cleaning switched on.
			intervaloReplicador = IniProfile.GetValue("REPLICADOR", "Intervalo", 60);
			qtdRegistrosReplicadosPorVez = IniProfile.GetValue("REPLICADOR", "QtdRegistrosReplicadosPorVez", 50000);
			qtdTentativasLiberacaoReplicador = IniProfile.GetValue("REPLICADOR", "QtdTentativasLiberacaoReplicador", 10);
			limparTabelaReplicacao = IniProfile.GetValue("REPLICADOR", "LimparTabela", true);
			// QtdRegistros is only read here, with a default of 1000;
			// GravarConfiguracoesBasicasReplicador does not write it.
			quantidadeRegistros = IniProfile.GetValue("REPLICADOR", "QtdRegistros", 1000);
		}

		// Grava as configurações globais do RenlaZa
		public static void GravarConfiguracoesBasicasRenlaZa(string numeroPDA, string numeroPDV, ConexaoBancoDados conexao, bool logAviso, bool logErro, bool logInformacao, bool modoTouchScreen)
		{
			// Writes exactly one till connection; the sections are cleared first, so any other
			// aliases already stored under them are lost.
			criarProfiles();

			// BD_RENLAZA_SYSDBA and BD_RENLAZA_VERSOES are only removed here; nothing shown
			// writes them again.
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

			// Deleting the generated file makes ObterConfiguracoesBasicasRenlaZa read the PDV
			// from the INI file from then on; a failed delete is ignored, so saving still
			// succeeds.
			if (File.Exists(Path.Combine(Util.PastaExecutavel, @"..\config\cfwin_GeradoPeloCFDOS.ini")))
			{
				try
				{
					File.Delete(Path.Combine(Util.PastaExecutavel, @"..\config\cfwin_GeradoPeloCFDOS.ini"));
				}
				catch { }
			}
		}

		// Grava as configurações do PayGo WiFi
		public static void GravarConfiguracoesBasicasPayGoWiFi(bool payGoWiFiHabilitado, string servidorBD, int portaBD, string banco, string usuario, string senha, int numeroPDV, int numeroTerminais, int portaPrimeiroTerminal, int segundosEsperaTerminal, int tempoEsperaImpressao, bool solicitarCPFCliente, bool solicitarAtendente, bool permitirOperacoesAdm)
		{
			// Overwrites each key of its section in place, without removing the section first, so
			// keys this method does not write keep their values.
			criarProfiles();

			IniProfile.SetValue("PAYGOWIFI", "Habilitado", payGoWiFiHabilitado);
			IniProfile.SetValue("PAYGOWIFI", "Servidor", servidorBD);
			IniProfile.SetValue("PAYGOWIFI", "Porta", portaBD);
			IniProfile.SetValue("PAYGOWIFI", "Banco", banco);
			IniProfile.SetValue("PAYGOWIFI", "Usuario", usuario);
			// Only the encoded password is written; the read side decodes it and puts "masterkey"
			// in its place when the result is blank.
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

		// Obtém as configurações básicas do RenlaZa
		public static void ObterConfiguracoesBasicasRenlaZa(out short numeroPDA, out short numeroPDV, out int numeroCobertura, out ConexaoBancoDados conexao, out bool logAviso, out bool logErro, out bool logInformacao, out bool modoTouchScreen)
		{
			// The till and terminal numbers come from the INI file unless the generated file next
			// to it supplies a larger PDV, which is read before the profiles are opened.
			var pdv = string.Empty;

			// Primeiro, verifica se for CF-DOS, tem que ler o PDV a partir do CFGWin
			if (File.Exists(Path.Combine(Util.PastaExecutavel, @"..\config\cfwin_GeradoPeloCFDOS.ini")))
				pdv = Util.LerCFG(Path.Combine(Util.PastaExecutavel, @"..\config\cfwin_GeradoPeloCFDOS.ini"), "PDV");

			criarProfiles();
			conexao = new ConexaoBancoDados();

			var chaves = (IniProfile.GetEntryNames("BANCODADOS_RENLAZA") ?? new string[0]).AsEnumerable();
			// Only the first alias in the section is returned, and the connection built above is
			// replaced; an empty section leaves conexao null.
			conexao = chaves.Select((s) => new ConexaoBancoDados
			{
				Apelido = s,
				DadosConexao = IniProfile.GetValue("BANCODADOS_RENLAZA", s, string.Empty),
				Senha = descriptografarSenha(IniProfile.GetValue("BD_RENLAZA_SENHAS", s, string.Empty))
			}).FirstOrDefault();

			// Only a value above 1 overrides: a PDV of "3" in the generated file gives 3, while
			// "1" or a missing value falls back to RENLAZA/PDV, which defaults to 0.
			if (Util.ToInt16(pdv) > 1)
				numeroPDV = Util.ToInt16(pdv);
			else
				numeroPDV = (short)IniProfile.GetValue("RENLAZA", "PDV", 0);

			// Narrowed to short by a cast; the INI value is read as an int first.
			numeroPDA = (short)IniProfile.GetValue("RENLAZA", "PDA", 0);
			numeroCobertura = IniProfile.GetValue("RENLAZA", "Cobertura", 0);
			modoTouchScreen = IniProfile.GetValue("RENLAZA", "TouchScreen", false);
			logAviso = IniProfile.GetValue("LOG", "Aviso", false);
			logErro = IniProfile.GetValue("LOG", "Erro", false);
			logInformacao = IniProfile.GetValue("LOG", "Informacao", false);
		}

		// Grava as configurações globais do PostoFacil
		public static void GravarConfiguracoesBasicasPostoFacil(ConexaoBancoDados conexao)
		{
			// The enum is stored as its integer value and cast back on read, with 0 when the key
			// is absent.
			IniProfile.SetValue("POSTOFACIL", "ModoComunicacao", Convert.ToInt32(conexao.ModoComunicacao));

			// Server and port are joined into one value: server "srv" with port "3050" is stored
			// as "srv:3050", and the read side returns that string whole, without splitting it.
			if (!conexao.Porta.IsNullOrEmpty())
				IniProfile.SetValue("POSTOFACIL", "Servidor", conexao.Servidor + ":" + conexao.Porta);
			else
				IniProfile.SetValue("POSTOFACIL", "Servidor", conexao.Servidor);

			IniProfile.SetValue("POSTOFACIL", "Banco", conexao.Banco);
			// User and password entries of this section are deleted on every save, so only the URL
			// and proxy credentials remain stored.
			IniProfile.RemoveEntry("POSTOFACIL", "Usuario");
			IniProfile.RemoveEntry("POSTOFACIL", "Senha");

			IniProfile.SetValue("POSTOFACIL", "URL", conexao.Url);
			IniProfile.SetValue("POSTOFACIL", "UsuarioURL", conexao.UsuarioUrl);
			// Both the URL password and the proxy password are encoded before storing and decoded
			// by ObterConfiguracoesBasicasPostoFacil.
			IniProfile.SetValue("POSTOFACIL", "SenhaURL", criptografarSenha(conexao.SenhaUrl));

			IniProfile.SetValue("POSTOFACIL", "UtilizarProxy", conexao.UtilizaProxy);
			IniProfile.SetValue("POSTOFACIL", "ServidorProxy", conexao.ServidorProxy);
			IniProfile.SetValue("POSTOFACIL", "PortaProxy", conexao.PortaProxy);
			IniProfile.SetValue("POSTOFACIL", "DominioProxy", conexao.DominioProxy);
			IniProfile.SetValue("POSTOFACIL", "UsuarioProxy", conexao.UsuarioProxy);
			IniProfile.SetValue("POSTOFACIL", "SenhaProxy", criptografarSenha(conexao.SenhaProxy));
		}

		/// <summary>
		/// Reads back the values written by GravarConfiguracoesBasicasPostoFacil, with empty
		/// strings and false as defaults, and decodes the two passwords.
		/// </summary>
		public static void ObterConfiguracoesBasicasPostoFacil(out string servidor, out string banco, out string url, out string usuarioURL, out string senhaURL, out bool utilizarProxy,
			out string servidorProxy, out string portaProxy, out string dominioProxy, out string usuarioProxy, out string senhaProxy,
			out ModoComunicacaoPostoFacil modoComunicacao)
		{
			criarProfiles();

			modoComunicacao = (ModoComunicacaoPostoFacil)IniProfile.GetValue("POSTOFACIL", "ModoComunicacao", 0);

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
		/// Mirror of GravarConfiguracoesBasicasPayGoWiFi: each out value comes from the same key,
		/// or from a fixed default when the key is absent.
		/// </summary>
		public static void ObterConfiguracoesBasicasPayGoWiFi(out bool payGoWiFiHabilitado, out string servidor, out int porta, out string banco, out string usuario, out string senha, out int pdv, out int numeroTerminais, out int portaPrimeiroTerminal, out int timeOutTerminal, out int tempoEsperaImpressao, out bool solicitarCPFCliente, out bool solicitarAtendente, out bool permitirOperacoesAdm)
		{
			criarProfiles();

			payGoWiFiHabilitado = IniProfile.GetValue("PAYGOWIFI", "Habilitado", false);
			// Defaults point at a local database: server "localhost", port 3050, database "CFWin",
			// user "SYSDBA".
			servidor = IniProfile.GetValue("PAYGOWIFI", "Servidor", "localhost");
			porta = IniProfile.GetValue("PAYGOWIFI", "Porta", 3050);
			banco = IniProfile.GetValue("PAYGOWIFI", "Banco", "CFWin");
			usuario = IniProfile.GetValue("PAYGOWIFI", "Usuario", "SYSDBA");
			senha = descriptografarSenha(IniProfile.GetValue("PAYGOWIFI", "Senha", String.Empty));

			// A missing or blank stored password is replaced with "masterkey", so callers always
			// get a non-blank password.
			if (Util.IsNullOrTrimEmpty(senha))
				senha = "masterkey";

			pdv = IniProfile.GetValue("PAYGOWIFI", "PDV", 1);
			numeroTerminais = IniProfile.GetValue("PAYGOWIFI", "NumeroTerminais", 1);
			// Default terminal settings: one terminal, first port 9001, 60 seconds of waiting for
			// the terminal and for printing, and the customer CPF prompt switched on.
			portaPrimeiroTerminal = IniProfile.GetValue("PAYGOWIFI", "PortaPrimeiroTerminal", 9001);
			timeOutTerminal = IniProfile.GetValue("PAYGOWIFI", "SegundosEsperaTerminal", 60);
			tempoEsperaImpressao = IniProfile.GetValue("PAYGOWIFI", "SegundosEsperaImpressao", 60);
			solicitarCPFCliente = IniProfile.GetValue("PAYGOWIFI", "SolicitarCPFCliente", true);
			solicitarAtendente = IniProfile.GetValue("PAYGOWIFI", "IdentificarAtendente", false);
			permitirOperacoesAdm = IniProfile.GetValue("PAYGOWIFI", "PermitirOperacoesAdministrativas", false);
		}

		#endregion Métodos Públicos

		#region Métodos Privados

		/// <summary>
		/// Thin wrappers that send every password to Sistema, so the encoding is changed in one
		/// place for all sections.
		/// </summary>
		private static string descriptografarSenha(string senha)
		{
			return Sistema.DescriptografarSenha(senha);
		}

		private static string criptografarSenha(string senha)
		{
			return Sistema.CriptografarSenha(senha);
		}

		/// <summary>
		/// Builds the shared profiles, making sure first that paths are set and the Config folder
		/// exists; it runs at the start of almost every public method and is idempotent.
		/// </summary>
		private static void criarProfiles()
		{
			if (Util.IsNullOrTrimEmpty(AppPath))
				ConfigurarPaths();

			// The folder is created before the Ini object is built, so that the profile has a
			// directory to write into on first save.
			if (!Directory.Exists(Path.Combine(AppPath, @"..\Config")))
				Directory.CreateDirectory(Path.Combine(AppPath, @"..\Config"));

			// The INI file sits one level above the application folder, in config\cfwin.ini; the
			// path is fixed the first time and not changed by later ConfigurarPaths calls.
			if (iniProfile == null)
				iniProfile = new Ini(Path.Combine(AppPath, @"..\config\cfwin.ini"));

			// The registry profile opens a fixed key under HKEY_LOCAL_MACHINE and is used only for
			// the last-user entry.
			if (registryProfile == null)
				registryProfile = new Registry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Melnorel\CFWIN");
		}

		/// <summary>
		/// Sets the four path properties from the application base; the image, log and config
		/// folders are siblings of it.
		/// </summary>
		public static void ConfigurarPaths()
		{
			AppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
			// The fixed folder is used only when the application domain reports no base directory.
			if (String.IsNullOrEmpty(AppPath))
				AppPath = @"c:\CFWin\Bin";

			// With the fallback c:\CFWin\Bin the parent is c:\CFWin, giving c:\CFWin\Imagens\,
			// c:\CFWin\Logs\ and c:\CFWin\Config\, each ending in a backslash.
			DirectoryInfo DI = new DirectoryInfo(AppPath);
			ImgPath = Path.Combine(DI.Parent.FullName, @"Imagens\");
			LogPath = Path.Combine(DI.Parent.FullName, @"Logs\");
			ConfigPath = Path.Combine(DI.Parent.FullName, @"Config\");
		}

		/// <summary>
		/// Goes through RegistryProfile, so calling it before Carregar still builds the profiles;
		/// Carregar reads the value back at the next startup.
		/// </summary>
		public static void GravarUltimoUsuario(string usuario)
		{
			RegistryProfile.SetValue("LOGIN", "UltimoUsuario", usuario);
		}
		#endregion Métodos Privados

		/// <summary>
		/// Reads the settings saved by GravarConfiguracoesBasicasSiTefWiFi, with the same
		/// local-database defaults and blank-password fallback as the other terminal readers.
		/// </summary>
		public static void ObterConfiguracoesBasicasSiTefWiFi(out bool siTefWiFiHabilitado, out string servidor, out int porta, out string banco, out string usuario, out string senha, out int pdv, out int portaComunicacaoPOSWebServer, out int timeOutTerminal, out int tempoEsperaImpressao, out bool solicitarCPFCliente, out bool solicitarAtendente, out bool permitirOperacoesAdm, out bool imprimirDocumentoFiscalPOS)
		{
			criarProfiles();

			siTefWiFiHabilitado = IniProfile.GetValue("SITEFWIFI", "Habilitado", false);
			servidor = IniProfile.GetValue("SITEFWIFI", "Servidor", "localhost");
			porta = IniProfile.GetValue("SITEFWIFI", "Porta", 3050);
			banco = IniProfile.GetValue("SITEFWIFI", "Banco", "CFWin");
			usuario = IniProfile.GetValue("SITEFWIFI", "Usuario", "SYSDBA");
			senha = descriptografarSenha(IniProfile.GetValue("SITEFWIFI", "Senha", string.Empty));

			if (Util.IsNullOrTrimEmpty(senha))
				senha = "masterkey";

			pdv = IniProfile.GetValue("SITEFWIFI", "PDV", 1);
			// Defaults for this section: POS web server port 12346, 60-second waits, and printing
			// of the fiscal document on the POS switched on.
			portaComunicacaoPOSWebServer = IniProfile.GetValue("SITEFWIFI", "PortaComunicacaoPOSWebServer", 12346);
			timeOutTerminal = IniProfile.GetValue("SITEFWIFI", "SegundosEsperaTerminal", 60);
			tempoEsperaImpressao = IniProfile.GetValue("SITEFWIFI", "SegundosEsperaImpressao", 60);
			solicitarCPFCliente = IniProfile.GetValue("SITEFWIFI", "SolicitarCPFCliente", true);
			solicitarAtendente = IniProfile.GetValue("SITEFWIFI", "IdentificarAtendente", false);
			permitirOperacoesAdm = false; 
			imprimirDocumentoFiscalPOS = IniProfile.GetValue("SITEFWIFI", "ImprimirDocumentoFiscalPOS", true);
		}

		/// <summary>
		/// Overwrites every key of its section, including PermitirOperacoesAdministrativas, with
		/// the given values.
		/// </summary>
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

		/// <summary>
		/// Reads its terminal section; the three company, store and PDV codes default to empty
		/// strings.
		/// </summary>
		public static void ObterConfiguracoesBasicasPOSAuttar(out bool auttarHabilitado, out string servidor, out int porta, out string banco, out string usuario, out string senha,  
							out int pdv, out int portaComunicacaoAC, out int portaComunicacaoCTFClient, out int tempoEsperaImpressao, out bool imprimirDocumentoFiscalPOS,
							out string codigoEmpresa, out string codigoLoja, out string codigoPDVAuttar)
		{
			criarProfiles();

			auttarHabilitado = IniProfile.GetValue("POSAUTTAR", "Habilitado", false);
			servidor = IniProfile.GetValue("POSAUTTAR", "Servidor", "localhost");
			porta = IniProfile.GetValue("POSAUTTAR", "Porta", 3050);
			banco = IniProfile.GetValue("POSAUTTAR", "Banco", "CFWin");
			usuario = IniProfile.GetValue("POSAUTTAR", "Usuario", "SYSDBA");
			senha = descriptografarSenha(IniProfile.GetValue("POSAUTTAR", "Senha", string.Empty));

			if (Util.IsNullOrTrimEmpty(senha))
				senha = "masterkey";

			pdv = IniProfile.GetValue("POSAUTTAR", "PDV", 1);
			// Ports default to 12346 and 8000, and the print wait to 8 seconds.
			portaComunicacaoAC = IniProfile.GetValue("POSAUTTAR", "PortaComunicacaoAC", 12346);
			portaComunicacaoCTFClient = IniProfile.GetValue("POSAUTTAR", "PortaComunicacaoCTFClient", 8000);
			tempoEsperaImpressao = IniProfile.GetValue("POSAUTTAR", "SegundosEsperaImpressao", 8);
			imprimirDocumentoFiscalPOS = IniProfile.GetValue("POSAUTTAR", "ImprimirDocumentoFiscalPOS", true);
			codigoEmpresa = IniProfile.GetValue("POSAUTTAR", "CodigoEmpresa", "");
			codigoLoja = IniProfile.GetValue("POSAUTTAR", "CodigoLoja", "");
			codigoPDVAuttar = IniProfile.GetValue("POSAUTTAR", "CodigoPDVAuttar", "");
		}

		/// <summary>
		/// Writes every key that ObterConfiguracoesBasicasPOSAuttar reads, encoding the password
		/// the same way as the other sections.
		/// </summary>
		public static void GravarConfiguracoesBasicasPOSAuttar(bool auttarHabilitado, string servidorBD, int portaBD, string banco, string usuario, string senha,
											int numeroPDV, int portaComunicacaoAC, int portaComunicacaoCTFClient, int tempoEsperaImpressao, bool imprimirDocumentoFiscalPOS,
											string codigoEmpresa, string codigoLoja, string codigoPDVAuttar)
		{
			criarProfiles();

			IniProfile.SetValue("POSAUTTAR", "Habilitado", auttarHabilitado);
			IniProfile.SetValue("POSAUTTAR", "Servidor", servidorBD);
			IniProfile.SetValue("POSAUTTAR", "Porta", portaBD);
			IniProfile.SetValue("POSAUTTAR", "Banco", banco);
			IniProfile.SetValue("POSAUTTAR", "Usuario", usuario);
			IniProfile.SetValue("POSAUTTAR", "Senha", criptografarSenha(senha));
			IniProfile.SetValue("POSAUTTAR", "PDV", numeroPDV);
			IniProfile.SetValue("POSAUTTAR", "PortaComunicacaoAC", portaComunicacaoAC);
			IniProfile.SetValue("POSAUTTAR", "PortaComunicacaoCTFClient", portaComunicacaoCTFClient);
			IniProfile.SetValue("POSAUTTAR", "SegundosEsperaImpressao", tempoEsperaImpressao);
			IniProfile.SetValue("POSAUTTAR", "ImprimirDocumentoFiscalPOS", imprimirDocumentoFiscalPOS);
			IniProfile.SetValue("POSAUTTAR", "CodigoEmpresa", codigoEmpresa);
			IniProfile.SetValue("POSAUTTAR", "CodigoLoja", codigoLoja);
			IniProfile.SetValue("POSAUTTAR", "CodigoPDVAuttar", codigoPDVAuttar);
		}

		/// <summary>
		/// Reads its terminal section, including the NFC-e series and next number kept for the POS,
		/// both defaulting to 0.
		/// </summary>
		public static void ObterConfiguracoesBasicasPOSDTEF(out bool dtefHabilitado, out string servidor, out int porta, out string banco, out string usuario, out string senha,   
							out int pdv, out int tempoEsperaImpressao, out bool imprimirDocumentoFiscalPOS, out bool solicitarAtendente, 
								out bool habilitarPagamentoDinheiro, out bool habilitarPagamentoVoucher, out int serieNFCE, out int numeroProximaNFCEGeradaPOS, out bool dtefemitirDocumentoFiscalModoSincrono)
		{
			criarProfiles();

			dtefHabilitado = IniProfile.GetValue("POSDTEF", "Habilitado", false);
			servidor = IniProfile.GetValue("POSDTEF", "Servidor", "localhost");
			porta = IniProfile.GetValue("POSDTEF", "Porta", 3050);
			banco = IniProfile.GetValue("POSDTEF", "Banco", "CFWin");
			usuario = IniProfile.GetValue("POSDTEF", "Usuario", "SYSDBA");
			senha = descriptografarSenha(IniProfile.GetValue("POSDTEF", "Senha", string.Empty));
			if (Util.IsNullOrTrimEmpty(senha))
				senha = "masterkey";
			pdv = IniProfile.GetValue("POSDTEF", "PDV", 1);
			tempoEsperaImpressao = IniProfile.GetValue("POSDTEF", "SegundosEsperaImpressao", 60);
			imprimirDocumentoFiscalPOS = IniProfile.GetValue("POSDTEF", "ImprimirDocumentoFiscalPOS", true);
			solicitarAtendente = IniProfile.GetValue("POSDTEF", "IdentificarAtendente", false);
			habilitarPagamentoDinheiro = IniProfile.GetValue("POSDTEF", "HabilitarFormaPagamentoDinheiro", true);
			habilitarPagamentoVoucher = IniProfile.GetValue("POSDTEF", "HabilitarFormaPagamentoVoucher", true);
			serieNFCE = IniProfile.GetValue("POSDTEF", "SerieNFCE", 0);
			numeroProximaNFCEGeradaPOS = IniProfile.GetValue("POSDTEF", "NumeroProximaNFCEGeradaPOS", 0); 
			// The field is used directly rather than the property; this works only because
			// criarProfiles has already set it at the start of the method.
			dtefemitirDocumentoFiscalModoSincrono = iniProfile.GetValue("POSDTEF", "EmitirDocumentoFiscalModoSincrono", false);
		}

		/// <summary>
		/// Persists the same fifteen values that ObterConfiguracoesBasicasPOSDTEF reads, the NFC-e
		/// series and next number among them.
		/// </summary>
		public static void GravarConfiguracoesBasicasPOSDTEF(bool dtefHabilitado, string servidorBD, int portaBD, string banco, string usuario, string senha,
						int numeroPDV, int tempoEsperaImpressao, bool imprimirDocumentoFiscalPOS, bool solicitarAtendente, bool habilitarPagamentoDinheiro, 
						bool habilitarPagamentoVoucher, int serieNFCE, int numeroProximaNFCEGeradaPOS, bool dtefemitirDocumentoFiscalModoSincrono)
		{
			criarProfiles();

			IniProfile.SetValue("POSDTEF", "Habilitado", dtefHabilitado);
			IniProfile.SetValue("POSDTEF", "Servidor", servidorBD);
			IniProfile.SetValue("POSDTEF", "Porta", portaBD);
			IniProfile.SetValue("POSDTEF", "Banco", banco);
			IniProfile.SetValue("POSDTEF", "Usuario", usuario);
			IniProfile.SetValue("POSDTEF", "Senha", criptografarSenha(senha));
			IniProfile.SetValue("POSDTEF", "PDV", numeroPDV);
			IniProfile.SetValue("POSDTEF", "SegundosEsperaImpressao", tempoEsperaImpressao);
			IniProfile.SetValue("POSDTEF", "ImprimirDocumentoFiscalPOS", imprimirDocumentoFiscalPOS);
			IniProfile.SetValue("POSDTEF", "IdentificarAtendente", solicitarAtendente);
			IniProfile.SetValue("POSDTEF", "HabilitarFormaPagamentoDinheiro", habilitarPagamentoDinheiro);
			IniProfile.SetValue("POSDTEF", "HabilitarFormaPagamentoVoucher", habilitarPagamentoVoucher);
			IniProfile.SetValue("POSDTEF", "SerieNFCE", serieNFCE);
			IniProfile.SetValue("POSDTEF", "NumeroProximaNFCEGeradaPOS", numeroProximaNFCEGeradaPOS);
			IniProfile.SetValue("POSDTEF", "EmitirDocumentoFiscalModoSincrono", dtefemitirDocumentoFiscalModoSincrono);
		}

		/// <summary>
		/// Reads the smart POS section; every payment and sale switch defaults to false, the print
		/// wait to 30 seconds and the AC port to 12347.
		/// </summary>
		public static void ObterConfiguracoesBasicasSmartPOS(out bool spHabilitado, out string servidor, out int porta, out string bancoDados, out string usuarioBanco, out string senha,
															out int pdv, out int tempoDeEsperaImpressao, out bool identificarAtendenteVenda, out bool habilitarPagamentoDinheiro, out bool habilitarPagamentoVoucher, out bool habilitarPagamentoPrazo, out bool habilitarPagamentoQRBeltaro,
															out bool habilitarVendaProdutos, out bool habilitarVendaAbastecimentos, out bool habilitarVendaCustoMenor, out bool exigirLoginUsuarioPOS, out int serieNFCE, out int numeroProximaNFCEGeradaPOS, out int portaComunicacaoAC, out string codigoAtivacaoStone )
		{
			criarProfiles();

			spHabilitado = IniProfile.GetValue("SMARTPOS", "Habilitado", false);
			servidor = IniProfile.GetValue("SMARTPOS", "Servidor", "localhost");
			porta = IniProfile.GetValue("SMARTPOS", "Porta", 3050);
			// The default database name here is "CFWIN" in upper case, where the other terminal
			// readers use "CFWin".
			bancoDados = IniProfile.GetValue("SMARTPOS", "Banco", "CFWIN");
			usuarioBanco = IniProfile.GetValue("SMARTPOS", "Usuario", "SYSDBA");
			senha = descriptografarSenha(IniProfile.GetValue("SMARTPOS", "Senha", string.Empty));
			if (Util.IsNullOrTrimEmpty(senha))
				senha = "masterkey";
			pdv = IniProfile.GetValue("SMARTPOS", "PDV", 1);
			tempoDeEsperaImpressao = IniProfile.GetValue("SMARTPOS", "SegundosEsperaImpressao", 30);
			identificarAtendenteVenda = IniProfile.GetValue("SMARTPOS", "IdentificarAtendente", false);
			habilitarPagamentoDinheiro = IniProfile.GetValue("SMARTPOS", "HabilitarFormaPagamentoDinheiro", false);
			habilitarPagamentoVoucher = IniProfile.GetValue("SMARTPOS", "HabilitarFormaPagamentoVoucher", false);
			habilitarPagamentoPrazo = IniProfile.GetValue("SMARTPOS", "HabilitarFormaPagamentoPrazo", false);
			habilitarPagamentoQRBeltaro =  IniProfile.GetValue("SMARTPOS", "HabilitarFormaPagamentoQRBeltaro", false);
			habilitarVendaProdutos = IniProfile.GetValue("SMARTPOS", "HabilitarVendaProdutos", false);
			habilitarVendaAbastecimentos = IniProfile.GetValue("SMARTPOS", "HabilitarVendaAbastecimentos", false);
			habilitarVendaCustoMenor = IniProfile.GetValue("SMARTPOS", "HabilitarVenPrcCustoMenor", false);
			exigirLoginUsuarioPOS = IniProfile.GetValue("SMARTPOS", "ExigirLoginUsuarioPOS", false);
			serieNFCE = IniProfile.GetValue("SMARTPOS", "SerieNFCE", 0);
			numeroProximaNFCEGeradaPOS = IniProfile.GetValue("SMARTPOS", "NumeroProximaNFCEGeradaPOS", 0);
			portaComunicacaoAC = IniProfile.GetValue("SMARTPOS", "PortaComunicacaoAC", 12347);
			// The activation code goes to the out parameter only; the static property of the same
			// name is not assigned here.
			codigoAtivacaoStone = IniProfile.GetValue("SMARTPOS", "codeActive", String.Empty);
			
		}

		/// <summary>
		/// Writes every key read by ObterConfiguracoesBasicasSmartPOS; only the database password
		/// goes through criptografarSenha.
		/// </summary>
		public static void GravarConfiguracoesBasicasSmartPOS(bool spHabilitado, string servidor, int porta, string bancoDados, string usuarioBanco, string senha,
						 int pdv, int tempoDeEsperaImpressao, bool identificarAtendenteVenda, bool habilitarPagamentoDinheiro, bool habilitarPagamentoVoucher, bool habilitarPagamentoPrazo, bool habilitarPagamentoQRBeltaro,
						 bool habilitarVendaProdutos, bool habilitarVendaAbastecimentos, bool habilitarVendaCustoMenor, bool exigirLoginUsuarioPOS, int serieNFCE, int numeroProximaNFCEGeradaPOS, int portaComunicacaoAc, string codigoAtivacaoStone )
		{
			criarProfiles();

			IniProfile.SetValue("SMARTPOS", "Habilitado", spHabilitado);
			IniProfile.SetValue("SMARTPOS", "Servidor", servidor);
			IniProfile.SetValue("SMARTPOS", "Porta", porta);
			IniProfile.SetValue("SMARTPOS", "Banco", bancoDados);
			IniProfile.SetValue("SMARTPOS", "Usuario", usuarioBanco);
			IniProfile.SetValue("SMARTPOS", "Senha", criptografarSenha(senha));
			IniProfile.SetValue("SMARTPOS", "PDV", pdv);
			IniProfile.SetValue("SMARTPOS", "SegundosEsperaImpressao", tempoDeEsperaImpressao);
			IniProfile.SetValue("SMARTPOS", "IdentificarAtendente", identificarAtendenteVenda);
			IniProfile.SetValue("SMARTPOS", "HabilitarFormaPagamentoDinheiro", habilitarPagamentoDinheiro);
			IniProfile.SetValue("SMARTPOS", "HabilitarFormaPagamentoVoucher", habilitarPagamentoVoucher);
			IniProfile.SetValue("SMARTPOS", "HabilitarFormaPagamentoPrazo", habilitarPagamentoPrazo);
			IniProfile.SetValue("SMARTPOS", "HabilitarFormaPagamentoQRBeltaro", habilitarPagamentoQRBeltaro);
			IniProfile.SetValue("SMARTPOS", "HabilitarVendaProdutos", habilitarVendaProdutos);
			IniProfile.SetValue("SMARTPOS", "HabilitarVendaAbastecimentos", habilitarVendaAbastecimentos);
			IniProfile.SetValue("SMARTPOS", "HabilitarVenPrcCustoMenor", habilitarVendaCustoMenor);
			IniProfile.SetValue("SMARTPOS", "ExigirLoginUsuarioPOS", exigirLoginUsuarioPOS);
			IniProfile.SetValue("SMARTPOS", "SerieNFCE", serieNFCE);
			IniProfile.SetValue("SMARTPOS", "NumeroProximaNFCEGeradaPOS", numeroProximaNFCEGeradaPOS);
			IniProfile.SetValue("SMARTPOS", "PortaComunicacaoAC", portaComunicacaoAc);
			// The activation code is stored as given under the key codeActive, without encoding.
			IniProfile.SetValue("SMARTPOS", "codeActive", codigoAtivacaoStone);
		}
	}
}
