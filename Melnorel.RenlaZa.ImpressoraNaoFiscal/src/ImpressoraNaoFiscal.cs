/*
 * Static facade the point-of-sale code calls for every receipt printer command; each public method
 * forwards to one IImpressoraNaoFiscal implementation held in the private impressora property.
 * InstanciarComunicacaoImpressoraNaoFiscal must run first: it picks the implementation from the
 * given brand or the store profile and stores it. AbrirPorta then fills a missing port, speed or
 * column count from the profile before opening. Depending on
 * UtilizarInstanciasDiferentesImpressoraPorThread, the instance lives in one shared field or in a
 * dictionary keyed by managed thread id, so in per-thread mode each thread must instantiate its
 * own printer. Most forwarding methods dereference impressora directly and throw
 * NullReferenceException when nothing was instantiated for the calling context.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.UI.Resources;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
	/// <summary>
	/// Oferece todos os comandos de impressão de comprovante não fiscal num equipamento genérico
	/// </summary>
	public static class ImpressoraNaoFiscal
	{
		#region Atributos

		/// <summary>
		/// Variável que armazena as instâncias das diferentes threads, pois cada uma deve ter sua própria instância de classe Impressora.
		/// </summary>
		private static Dictionary<int, IImpressoraNaoFiscal> impressoras_PorThread;

		/// <summary>
		/// Objeto de sincronização do acesso ao dicionário de instâncias por thread.
		/// </summary>
		private static readonly object travaImpressoras_PorThread = new object();

		/// <summary>
		/// Variável que armazena a instância da impressora em todas as threads, caso a flag UtilizarInstanciasDiferentesImpressoraPorThread esteja false.
		/// </summary>
		private static IImpressoraNaoFiscal impressoraUnicaParaTodasThreads;

		/// <summary>
		/// Flag que indica se cada thread possuirá sua própria instância da classe Impressora ou todas as threads utilizarão a mesma instância.
		/// </summary>
		public static bool UtilizarInstanciasDiferentesImpressoraPorThread { get; set; }

		#endregion

		#region Métodos

		/// <summary>
		/// Inicializa a impressora a com o modelo solicitado.
		/// </summary>
		/// <param name="fabricante">Fabricante da impressora não fiscal.</param>
		/// <returns></returns>
		public static bool InstanciarComunicacaoImpressoraNaoFiscal(FabricanteImpressoraNaoFiscal? fabricante)
		{
			//Altera a instância da impressora para a thread específica que chamou essa função
			if (UtilizarInstanciasDiferentesImpressoraPorThread && impressora != null)
			{
				// In per-thread mode any instance this thread already holds is closed and dropped,
				// so the switch below always builds a fresh one. In shared mode the existing
				// instance is kept and may be reused.
				impressora.FecharPorta();
				impressora = null;
			}

			//Verifica o modelo de impressora chamado, ou lê no perfil caso não tenha sido chamado
			if (fabricante == null)
			{
				//Lê fabricante
				var iFabricante = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_FABRICANTE_IMPRESSORA_NAO_FISCAL));
				// The profile number is cast straight to the enum; a number matching no member
				// reaches the default case, and the method then returns false.
				fabricante = (FabricanteImpressoraNaoFiscal)iFabricante;

				//Escreve no log
				Util.GerarLog(TiposLog.NIVEL_INFORMACOES, $"Obteve fabricante impressora não fiscal: {iFabricante} - {fabricante.ToString()}");
			}

			//Para cada fabricante, instancia sua implementação dos comandos
			switch (fabricante)
			{
				//Implementação sem comunicação com a impressora
				case FabricanteImpressoraNaoFiscal.Homologacao:
					//Só instancia caso ainda não tenha sido feito
					if (impressora == null || impressora is Homologacao == false) { impressora?.FecharPorta(); impressora = new Homologacao(); }

					//Sai da função
					return true;

				//Implementação específica de cada modelo de impressora
				case FabricanteImpressoraNaoFiscal.Bematech:
					// Each brand case keeps the current instance only when it is already of that
					// brand's class; otherwise a new one is created.
					if (impressora == null || impressora is Bematech == false) { impressora?.FecharPorta(); impressora = new Bematech(); }
					// Break leads to the final check, which returns true because an instance was
					// just ensured.
					break;
				// The plain and the emulator brand values share one class. The emulator value
				// still matters later, when the footer image is chosen.
				case FabricanteImpressoraNaoFiscal.Epson:
				case FabricanteImpressoraNaoFiscal.EpsonEmulador:
					if (impressora == null || impressora is Epson == false) { impressora?.FecharPorta(); impressora = new Epson(); }
					break;
				case FabricanteImpressoraNaoFiscal.Daruma:
					if (impressora == null || impressora is Daruma == false) { impressora?.FecharPorta(); impressora = new Daruma(); }
					break;
				case FabricanteImpressoraNaoFiscal.Sweda:
					if (impressora == null || impressora is Sweda == false) { impressora?.FecharPorta(); impressora = new Sweda(); }
					break;
				case FabricanteImpressoraNaoFiscal.Elgin:
					if (impressora == null || impressora is Elgin == false) { impressora?.FecharPorta(); impressora = new Elgin(); }
					break;

				//Nenhuma impressora configurada
				case FabricanteImpressoraNaoFiscal.Nenhuma:
					// No printer is a valid configuration, so this returns true. The forwarding
					// methods would then dereference a null instance, so callers must not use
					// them.
					impressora = null;
					return true;
				default:
					// Unknown values also clear the instance but fall through to the final check
					// and return false.
					impressora = null;
					break;
			}

			//Retorna se está tudo ok
			return impressora != null;
		}

		/// <summary>
		/// Abrir comunicação com impressora não fiscal.
		/// </summary>
		/// <param name="portaComunicacaoImpressoraNaoFiscal">Porta de comunicação com a impressora. Se null, lê do perfil</param>
		/// <param name="velocidadePortaComunicacaoImpressoraNaoFiscal">Velocidade da porta de comunicação com a impressora. Se null, lê do perfil</param>
		/// <param name="numeroColunasImpressao">Número de colunas para impressão de linhas de texto na impressora. Se null, lê do perfil</param>
		/// <returns></returns>
		public static RetornoImpressoraNaoFiscal AbrirPorta(string portaComunicacaoImpressoraNaoFiscal, string velocidadePortaComunicacaoImpressoraNaoFiscal, int? numeroColunasImpressao)
		{
			//Verifica se a porta foi chamada, caso contrário, lê do perfil
			if (portaComunicacaoImpressoraNaoFiscal.IsNullOrTrimEmpty())
			{
				//Vê no perfil
				portaComunicacaoImpressoraNaoFiscal = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_PORTA_COMUNICACAO_IMPRESSORANAOFISCAL);

				//Teve erro
				if (portaComunicacaoImpressoraNaoFiscal.IsNullOrTrimEmpty()) return new RetornoImpressoraNaoFiscal(false, 0, $"A porta de comunicação com a impressora não fiscal não foi configurada");
			}

			// Only a speed read from the profile is translated; a speed passed by the caller is
			// used as given.
			if (velocidadePortaComunicacaoImpressoraNaoFiscal.IsNullOrTrimEmpty())
			{
				//Vê no perfil
				velocidadePortaComunicacaoImpressoraNaoFiscal = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_VELOCIDADE_COMUNICAO_PORTA_IMPRESSORANAOFISCAL);

				//Inicializa para padrão de acordo com Bematech
				//Caso tenha sido chamado outro fabricante, deverá ser alterado DEPOIS desta chamada
				switch (velocidadePortaComunicacaoImpressoraNaoFiscal)
				{
					// Profile codes map to baud rates: 0→9600, 1→19200, 2→38400, 3→57600,
					// 4→115200. Anything else, including a null value, falls to the default of
					// 115200.
					case "0":
						velocidadePortaComunicacaoImpressoraNaoFiscal = "9600";
						break;
					case "1":
						velocidadePortaComunicacaoImpressoraNaoFiscal = "19200";
						break;
					case "2":
						velocidadePortaComunicacaoImpressoraNaoFiscal = "38400";
						break;
					case "3":
						velocidadePortaComunicacaoImpressoraNaoFiscal = "57600";
						break;
					case "4":
						velocidadePortaComunicacaoImpressoraNaoFiscal = "115200";
						break;
					default:
						velocidadePortaComunicacaoImpressoraNaoFiscal = "115200";
						break;
				}
			}

			//Verifica se o número de colunas foi chamado, caso contrário, lê do perfil
			if (numeroColunasImpressao == null) numeroColunasImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_NUMERO_COLUNAS_IMPRESSORA));

			//Retorna resultado da abertura da porta
			return impressora.AbrirPorta(portaComunicacaoImpressoraNaoFiscal, velocidadePortaComunicacaoImpressoraNaoFiscal, numeroColunasImpressao.Value);
		}
		
		/// <summary>
        /// Imprimir texto na impressora não fiscal da loja.
        /// </summary>
        /// <param name="texto">Texto a ser impresso</param>
        /// <returns>Retorna objeto que informa se a impressão de sucedeu e o código de resultado</returns>
		public static RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
		{
			//Apenas retorna a função de impressão da implementação atual
			return impressora.ImprimirTexto(texto);
		}

		/// <summary>
		/// Fechar porta de comunicação com a impressora.
		/// </summary>
		/// <returns>Retorna objeto que informa se o fechamento da porta de comunicação sucedeu e o código de resultado</returns>
		public static RetornoImpressoraNaoFiscal FecharPorta()
		{
			//Apenas retorna a função de impressão da implementação atual
			return impressora.FecharPorta();
		}

		/// <summary>
		/// Efetuar acionamento da guilhotina de corte automático da impressora, caso tenha.
		/// </summary>
		/// <param name="corteTotal">True = Corte total, false = Corte parcial</param>
		/// <returns>Retorna objeto que informa se o acionamento da guilhotina sucedeu e o código de resultado</returns>
		public static RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
		{
			//Apenas retorna a função de impressão da implementação atual
			return impressora.AcionarGuilhotina(corteTotal);
		}

		/// <summary>
		/// Ler status da impressora não fiscal.
		/// </summary>
		/// <returns>Retorna objeto que informa o código do status obtido e o código de resultado do status</returns>
		public static RetornoImpressoraNaoFiscal LerStatus()
		{
			//Apenas retorna a função de impressão da implementação atual
			return impressora.LerStatus();
		}

		/// <summary>
		/// Obtém o fabricante da impressora não fiscal que foi inicializada na configuração deste hardware.
		/// </summary>
		public static FabricanteImpressoraNaoFiscal FabricanteImpressora
		{
			// Unlike the forwarding methods, reading this before instantiation returns NENHUM
			// instead of throwing.
			get
			{
				//Caso não tenha sido instanciada, retorna que não existe nenhum fabricante
				if (impressora == null) return FabricanteImpressoraNaoFiscal.Nenhuma;

				//Senão, apenas repassa a função
				return impressora.ObterFabricante();
			}
		}

		/// <summary>
		/// Verificar estado da gaveta de dinheiro.
		/// </summary>
		/// <returns>Retorna estado da gaveta de dinheiro</returns>
		public static TiposStatusGaveta VerificarEstadoGaveta()
		{
			//Espera um pouco para aguardar a gaveta abrir de fato
			System.Threading.Thread.Sleep(300);

			//Apenas retorna a função de impressão da implementação atual
			return impressora.VerificarEstadoGaveta();
		}

		/// <summary>
		/// Acionar gaveta de dinheiro, caso tenha instalada na loja.
		/// </summary>
		public static void AcionarGaveta()
		{
			//Apenas retorna a função de impressão da implementação atual
			impressora.AcionarGaveta();
		}	
			
		/// <summary>
        /// Encerrar a instância compartilhada da impressora não fiscal.
        /// </summary>
		public static void EncerrarInstanciaImpressora()
		{
			//Apenas dispensa a instância da impressora
			impressora = null;
		}

		#endregion

		#region Métodos para configurar o logotipo e a descrição de rodapé

		/// <summary>
		/// Definir imagem de logotipo a ser impresso em toda nota não fiscal.
		/// </summary>
		/// <param name="caminhoLogotipo">Caminho da imagem de logotipo</param>
		/// <returns>Retorna se conseguiu definir o logotipo na impressora não fiscal</returns>
		public static bool DefinirLogotipo(string caminhoLogotipo)
		{
			//Apenas retorna a função de impressão da implementação atual
			return impressora.DefinirLogotipo(caminhoLogotipo);
		}

		/// <summary>
		/// Retorna a imagem que contém o texto de rodapé referente ao fabricante da impressora.
		/// </summary>
		/// <returns>Caminho da imagem com o texto de rodapé</returns>
		public static string DefineImagemComTextoRodape()
		{
			//Arquivo padrão de Beltaro
			Image imagemTexto = null; switch (FabricanteImpressora)
			{
				//Elgin utiliza uma imagem específica
				case FabricanteImpressoraNaoFiscal.Elgin:
					// The choice depends on the brand the current instance reports, so the
					// simulator and an unset printer both take the default image.
					imagemTexto = Files.GetImageFile(Util.NomeArquivoDescricaoBeltaroRodapeElgin);
					break;

				//Impressoras em modo emulador utilizam a imagem com cor invertida
				case FabricanteImpressoraNaoFiscal.EpsonEmulador:
					// Emulator mode gets the inverted-color image.
					imagemTexto = Files.GetImageFile(Util.NomeArquivoDescricaoBeltaroRodapeCorInvertida);
					break;

				//Qualquer outro fabricante que não houver tratamento tem as mesmas configurações abaixo
				case FabricanteImpressoraNaoFiscal.Daruma:
				case FabricanteImpressoraNaoFiscal.Bematech:
				case FabricanteImpressoraNaoFiscal.Epson:
				case FabricanteImpressoraNaoFiscal.Sweda:
				default:
					imagemTexto = Files.GetImageFile(Util.NomeArquivoDescricaoBeltaroRodape);
					break;
			}

			//Caso a imagem esteja nula, retorna para o chamador não imprimir rodapé
			if (imagemTexto == null) return null;

			//Gera uma cópia de cada imagem em arquivo local
			var caminhoImagemLocal = System.IO.Path.Combine(Util.PastaExecutavel, Util.NomeArquivoDescricaoBeltaroRodape);
			// Whichever image was chosen, it is written to the same file name in the executable
			// folder. The earlier copy is deleted first, so the returned path always holds the
			// latest image.
			if (File.Exists(caminhoImagemLocal)) File.Delete(caminhoImagemLocal);

			//Grava a imagem local
			imagemTexto.Save(caminhoImagemLocal);

			//Retorna o caminho
			return caminhoImagemLocal;
		}

		/// <summary>
		/// Indica se os parâmetros da DLL da Daruma já foram configurados.
		/// </summary>
		public static bool ConfigurouParametrosDLLDaruma = false;

		#endregion

		#region Atributos de instância da classe compartilhada de impressora

		/// <summary>
		/// Obtém o controlador da comunilação com a impressora que será utilizado no programa atual, de acordo com a flag UtilizarInstanciasDiferentesImpressoraPorThread.
		/// </summary>
		private static IImpressoraNaoFiscal impressora
		{
			// In per-thread mode, a missing dictionary or a thread with no entry reads as null,
			// which InstanciarComunicacaoImpressoraNaoFiscal takes as a signal to create an
			// instance. Flipping the flag switches which store is read, and instances kept in the
			// other store stay there.
			get
			{
				//Caso seja para utilizar instâncias separadas por thread
				if (UtilizarInstanciasDiferentesImpressoraPorThread)
				{
					//Obtém o identificador da thread atual
					var threadAtual = System.Threading.Thread.CurrentThread.ManagedThreadId;

					lock (travaImpressoras_PorThread)
					{
					//Caso não tenha, retorna null para ser instanciado novamente
					if (impressoras_PorThread.IsNullOrEmpty() || impressoras_PorThread.ContainsKey(threadAtual) == false) return null;

					//Retorna a impressora da thread atual
					return impressoras_PorThread[threadAtual];
					}
				}

				//Retorna a impressora única
				else return impressoraUnicaParaTodasThreads;
			}
			// Assigning null in per-thread mode keeps the thread's key with a null value instead
			// of removing it; the getter then returns that null.
			set
			{
				//Caso seja para utilizar instâncias separadas por thread
				if (UtilizarInstanciasDiferentesImpressoraPorThread)
				{
					//Obtém o identificador da thread atual
					var threadAtual = System.Threading.Thread.CurrentThread.ManagedThreadId;

					//Caso o dicionário já exista, altera o valor
					lock (travaImpressoras_PorThread)
					if (impressoras_PorThread != null)
					{
						//Caso já exista, substitui por value
						if (impressoras_PorThread.ContainsKey(threadAtual)) impressoras_PorThread[threadAtual] = value;

						//Senão, insere
						else impressoras_PorThread.Add(threadAtual, value);
					}

					//Senão, cria e adiciona a primeira thread
					else
					{
						// The dictionary is created on the first per-thread assignment, holding
						// only the calling thread.
						impressoras_PorThread = new Dictionary<int, IImpressoraNaoFiscal>();
						impressoras_PorThread.Add(threadAtual, value);
					}
				}

				//Senão, apenas altera a instância única
				else
				{
					// One instance serves every thread, so a thread that instantiates a different
					// brand replaces it for all of them.
					impressoraUnicaParaTodasThreads = value;
				}
			}
		}

		#endregion
	}
}
