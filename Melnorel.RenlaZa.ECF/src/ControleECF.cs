/*
 * Keeps the active fiscal printer driver (IECF) in static state and sends every printer command
 * (AcaoECF) through Realizar. Realizar retries a command based on its return type, logs what goes
 * in and what comes out, and in the PAF-ECF build calls delegates supplied by the host to record
 * the day's initial stock and register issued documents. DefinirFabricanteECF must run before
 * Inicializar, Realizar or AtualizarInformacoes, because they use the driver field directly.
 * DesativarECF and ReativarECF swap in a Console driver and later restore the real one.
 * AtualizarInformacoes reads the device's identity, tax rates and counters, and publishes them to
 * DadosECF only after every required read succeeds.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ECF.API;

namespace Melnorel.RenlaZa.ECF {
	public static class ControleECF {
		#region Variáveis Estáticas

		#region Váriáveis Públicas

		#region Delegates
		/// <summary>
		/// Realizar calls this on the first attempt of each command when CacheDados.VersaoPAFECF is
		/// set and the driver is not Console. It is called directly, so the host must assign it
		/// before commands run in that build.
		/// </summary>
		public static DelegateTratarGravacaoEstoqueInicialDia_PAFECF MetodoTratarGravacaoEstoqueInicialDia_PAFECF = null;
		/// <summary>
		/// Called after a command is accepted in the PAF-ECF build. Its return value replaces the
		/// loop's success flag, and Realizar stops retrying whether it returns true or false.
		/// </summary>
		public static DelegateRegistrarDocumentoEmitidoECF MetodoRegistrarDocumentoEmitidoECF = null;
		#endregion

		#region Auxiliares
		/// <summary>
		/// Realizar replaces this with a new object, with SucessoComando true, at each attempt and
		/// returns that same object. It therefore describes only the last attempt, and it is marked
		/// failed only when the driver throws.
		/// </summary>
		public static RetornoECF UltimoRetornoECF = null;
		#endregion

		#region Propriedades
		/// <summary>
		/// AtualizarInformacoes resets this to an empty list first, so a failed read sequence
		/// leaves it empty rather than null.
		/// </summary>
		public static List<AliquotaECF> Aliquotas { get; private set; } = null;
		public static bool ObjetoECFInstanciado => ecf != null;
		public static Data.ECF DadosECF { get; set; } = null;
		public static bool ECFConvenio0909 { get; set; }
		public static bool AliquotasConfiguradasECFConvenio0909 { get; set; }
		#endregion

		#endregion

		#region Váriáveis Privadas

		#region Auxiliares
		/// <summary>
		/// Null until DefinirFabricanteECF runs. Inicializar dereferences it without a check.
		/// </summary>
		private static IECF ecf = null;

		/// <summary>
		/// Attempt counts per return type. After any failed attempt, Realizar replaces the chosen
		/// count with numeroTentativasErroComando, or with 1 for single-shot actions.
		/// </summary>
		private static int numeroTentativasComandoRetornoObrigatorio = 3;
		private static int numeroTentativasComandoRetornoPossivel = 2;
		private static int numeroTentativasErroComando = 2;
		private static int numeroTentativasComandoRetornoNumerico = 2;
		public static string PortaECFAbertaAnteriormente = string.Empty;
		#endregion

		#region Variavies PDV
		/// <summary>
		/// Holds the real driver while DesativarECF has a Console in its place. ReativarECF reads
		/// it back without clearing it.
		/// </summary>
		private static IECF ecf_PDV = null;
		private static Data.ECF dadosECF_PDV = null;
		#endregion

		#endregion

		#endregion

		#region Métodos Estáticos

		#region Delegates Métodos
		public delegate bool DelegateRegistrarDocumentoEmitidoECF(AcaoECF acaoECF);
		public delegate void DelegateTratarGravacaoEstoqueInicialDia_PAFECF(AcaoECF acaoECF);
		#endregion

		#region Gerenciamento Fabricante ECF
		/// <summary>
		/// Assigns a new driver instance for the given manufacturer. Elgin is accepted only in
		/// development mode. Any other unlisted value is logged and returns false, and the
		/// previously assigned driver stays in place.
		/// </summary>
		public static bool DefinirFabricanteECF(FabricantesECF fabricante) {
			Util.GerarLog(TiposLog.Padrao, "Fabricante ECF: " + fabricante.ToString());

			switch (fabricante) {
				case FabricantesECF.Bematech: {
						ecf = new Bematech();
					}
					break;
				case FabricantesECF.Daruma: {
						ecf = new Daruma();
					}
					break;
				case FabricantesECF.Epson: {
						ecf = new Epson();
					}
					break;
				case FabricantesECF.Sweda: {
						ecf = new Sweda();
					}
					break;
				case FabricantesECF.Console: {
						ecf = new Console();
					}
					break;
				default: {
						if (fabricante == FabricantesECF.Elgin && CacheDados.ModoDesenvolvimento) {
							ecf = new Elgin();
						} else {
							string mensagem = "O fabricante de ECF configurado é inválido";
							Util.GerarLog(TiposLog.Padrao, "ERRO: " + mensagem);
							return false;
						}
					}
					break;
			}

			return true;
		}
		#endregion

		#region Métodos Console/Emulador
		/// <summary>
		/// Before a driver is chosen, this is true only outside the PAF-ECF build and when the
		/// emulator-only profile value is nonzero. After a driver is chosen, it is true exactly
		/// when that driver is Console. The PAF delegates are skipped when it is true.
		/// </summary>
		public static bool Console {
			get {
				if (ControleECF.ecf == null) {
					if (CacheDados.VersaoPAFECF || Util.ToInt32(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.ImprimirSomentePeloEmulador)) == 0)
						return false;

					return true;
				}

				return ControleECF.ecf is Console;
			}
		}
		#endregion

		#region Propriedades Estáticas
		/// <summary>
		/// Returns Console both when no driver is set and when the driver is none of the listed
		/// types, which includes the Console driver itself.
		/// </summary>
		public static FabricantesECF Fabricante {
			get {
				if (ControleECF.ecf != null) {
					if (ControleECF.ecf is Bematech) {
						return FabricantesECF.Bematech;
					} else if (ControleECF.ecf is Daruma) {
						return FabricantesECF.Daruma;
					} else if (ControleECF.ecf is Sweda) {
						return FabricantesECF.Sweda;
					} else if (ControleECF.ecf is Epson) {
						return FabricantesECF.Epson;
					} else if (ControleECF.ecf is Elgin) {
						return FabricantesECF.Elgin;
					}
				}

				return FabricantesECF.Console;
			}
		}

		public static int NumeroMaximoLinhasMsgsPromocionaisCupom { get { return 8; } }
		#endregion

		#region Métodos Estáticos
		/// <summary>
		/// The type check keeps a second call from overwriting the stashed real driver with
		/// Console. The null check does the same for the stashed device data.
		/// </summary>
		public static void DesativarECF() {
			if (!(ControleECF.ecf is Console)) {
				ControleECF.ecf_PDV = ControleECF.ecf;
				ControleECF.ecf = new Console();
			}

			if (ControleECF.DadosECF != null) {
				ControleECF.dadosECF_PDV = ControleECF.DadosECF;
				ControleECF.DadosECF = null;
			}
		}

		/// <summary>
		/// Does nothing for either field that DesativarECF never stashed, so calling it without a
		/// prior deactivation leaves the state unchanged.
		/// </summary>
		public static void ReativarECF() {
			if (ControleECF.ecf_PDV != null) {
				ControleECF.ecf = ControleECF.ecf_PDV;
			}

			if (ControleECF.dadosECF_PDV != null) {
				ControleECF.DadosECF = ControleECF.dadosECF_PDV;
			}
		}

		public static RetornoECF Realizar(AcaoECF acao) {
			return Realizar(acao, false);
		}

		/// <summary>
		/// The Console driver gets one attempt; other drivers get a count by return type. For
		/// example, a numeric command gets 2 attempts, and a result of "0" fails the numeric check,
		/// so the command is retried once.
		/// </summary>
		public static RetornoECF Realizar(AcaoECF acao, bool permitirTratamentodeErro) {
			int numeroTentativasExecucao = 0;

			if (ControleECF.ecf is Console) {
				numeroTentativasExecucao = 1;
			} else {
				switch (acao.TipoRetornoComando) {
					case TipoRetornoComandoECF.ComandoRetornoNaoNumericoObrigatorio: {
						numeroTentativasExecucao = ControleECF.numeroTentativasComandoRetornoObrigatorio;
					}
					break;
					case TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel: {
						numeroTentativasExecucao = ControleECF.numeroTentativasComandoRetornoPossivel;
					}
					break;
					case TipoRetornoComandoECF.ComandoRetornoNumerico: {
						numeroTentativasExecucao = ControleECF.numeroTentativasComandoRetornoNumerico;
					}
					break;
					default: {
						numeroTentativasExecucao = ControleECF.numeroTentativasErroComando;
					}
					break;
				}
			}

			bool comandoSucesso = false;
			bool jaExecutouFecharEAbrirPortaCOM = false;

			int tentativaAtual = 0;
			do {
				// On models whose name contains "4200", every retry waits 3 seconds before sending
				// the command again.
				if (tentativaAtual > 0 && ControleECF.DadosECF != null && ControleECF.DadosECF.Modelo != null && ControleECF.DadosECF.Modelo.Contains("4200")) {
					Util.GerarLog(TiposLog.Desenvolvimento, "Aguardando 3 segundos antes de nova tentativa de execução do comando");
					Thread.Sleep(3000);
				}

				string log = acao.ToString().Replace("Melnorel.RenlaZa.ECF.", string.Empty);
				log = log + "(" + Util.LerPropriedadesObjeto(acao) + ")";
				log += tentativaAtual > 0 ? (" - Tentativa " + (tentativaAtual + 1).ToString()) : string.Empty;
				Util.GerarLog(TiposLog.Desenvolvimento, log, TiposLogComunicacao.Entrada);

				ControleECF.UltimoRetornoECF = new RetornoECF();
				ControleECF.UltimoRetornoECF.SucessoComando = true;

				//Começou com exceção apenas do comando de abrir cupom fiscal, porém verificamos com Bematech que apenas
				//   este migraria os dados para o documento emitido corretamente, então aplicado este tratamento para
				//   todos os comandos
				if (CacheDados.VersaoPAFECF && tentativaAtual == 0)
					ControleECF.tratarGravacaoEstoqueInicialDia_PAFECF(acao);

				// Driver exceptions are stored in acao.Erro and the return object instead of
				// propagating, so callers must check SucessoComando.
				try {
					acao.Executar(ecf);
				} catch (Exception ex) {
					acao.Erro = ex;
					ControleECF.UltimoRetornoECF.Mensagem = ex.Message;
					ControleECF.UltimoRetornoECF.SucessoComando = false;
				} finally {
					// Builds the output log line. A result whose type name contains "List" is cast
					// to IList and each item's properties are joined with " / ".
					log = acao.Erro != null ? ("Erro: " + acao.Erro.Message + " - ") : string.Empty;
					if (acao.Resultado != null) {
						if (acao.Resultado.GetType().Name.IndexOf("List") < 0) {
							log = log + "Resultado: " + acao.Resultado.ToString();
						} else {
							log += "Resultado: ";
							foreach (object item in (IList)acao.Resultado) {
								log = log + Util.LerPropriedadesObjeto(item) + " / ";
							}
							if (log.EndsWith(" / "))
								log = log.Substring(0, log.Length - 3);
						}
					}
					log += log.Length > 0 ? " - " : string.Empty;
					string retornoDetalhado = UltimoRetornoECF.RetornoDetalhadoECF;
					if (retornoDetalhado != null && retornoDetalhado.EndsWith("\r\n"))
						retornoDetalhado = retornoDetalhado.Substring(0, retornoDetalhado.Length - 2);
					log = log + "Retorno: " + (retornoDetalhado ?? "Nenhum");
					Util.GerarLog(TiposLog.Desenvolvimento, log, TiposLogComunicacao.Saida);
				}

				#region Aguardar Tentativa

				// Incremented before the checks below, so tentativaAtual equals the number of
				// attempts already made.
				tentativaAtual++;

				// A failure shrinks or resets the limit. For example, a mandatory-return command
				// starts with 3 attempts, but after failing on the first one the limit becomes 2,
				// so only one more try follows.
				if (!ControleECF.UltimoRetornoECF.SucessoComando) {
					if (acao.TentativaUnicaExecucao)
						numeroTentativasExecucao = 1;
					else
						numeroTentativasExecucao = ControleECF.numeroTentativasErroComando;

					// On an Epson with return code "0801", if opening the fiscal journal succeeds,
					// the movement date is cleared and the action runs once more. That run has no
					// try block or logging, so its exceptions reach the caller, and the method
					// returns at once.
					if (ControleECF.ecf is Epson && ControleECF.UltimoRetornoECF.CodigosRetornoECF == "0801"
						&& EPSON.AnalisarRetornoECF(EPSON.EPSON_RelatorioFiscal_Abrir_Jornada()).SucessoComando) {
						//forcar refresh data atual
						ControleECF.DadosECF.DataMovimento = DateTime.MinValue;
						acao.Executar(ecf);
						return UltimoRetornoECF;
					}
				} else if (acao.TipoRetornoComando == TipoRetornoComandoECF.ComandoSemRetorno || acao.TipoRetornoComando == TipoRetornoComandoECF.ComandoRetornoNaoNumericoPossivel) { //Caso possivel, aceitar o sucesso do comando sem retorno se informado em nivel de app
					// For no-return and possible-return commands, the absence of an exception is
					// enough to count as success.
					comandoSucesso = true;
				} else if (acao.Resultado != null) {
					// Other command types need a non-empty result. Numeric ones also need a value
					// that parses above zero: "12" passes, while "0" or "abc" cause a retry.
					string resultado = acao.Resultado.ToString();

					if (resultado.Length > 0) {
						if (acao.TipoRetornoComando != TipoRetornoComandoECF.ComandoRetornoNumerico) {
							comandoSucesso = true;
						} else {
							double resultadoNumerico = -1;

							if (double.TryParse(resultado, out resultadoNumerico)
								&& resultadoNumerico > 0) {
								comandoSucesso = true;
							}
						}
					}
				}

				//Tentar salvar documento (caso comando gere necessidade de registro de documento)
				if (comandoSucesso && CacheDados.VersaoPAFECF) {
					// se erro ocorrido na hora de salvar o documento, então desfazer sucesso do comando, afim de prosseguir o fluxo exibindo erro ao usuario
					comandoSucesso = salvarDocumentoECFEmitido(acao);
					// Leaves the loop even when registration returns false, so a failed
					// registration is never retried.
					break;
				}

				// For 4200 models, once the last attempt fails, the port is closed and reopened
				// one time with pauses, and tentativaAtual resets to 0 for a full new round. The
				// flag blocks a second reopen unless the user asks to retry.
				if (!comandoSucesso && !acao.TentativaUnicaExecucao && tentativaAtual >= numeroTentativasExecucao
					&& ControleECF.DadosECF != null && ControleECF.DadosECF.Modelo != null && ControleECF.DadosECF.Modelo.Contains("4200") && !jaExecutouFecharEAbrirPortaCOM) {

					Util.GerarLog(TiposLog.Desenvolvimento, "Tentando fechar e reabrir porta de comunicação com a impressora");

					Thread.Sleep(1000);
					new Finalizacao().Executar(ecf);
					Thread.Sleep(3000);
					// The reopen result is only logged, and retries continue even when reopening
					// fails.
					ResultadoMetodo resultadoMetodo = Inicializar();
					Util.GerarLog(TiposLog.Desenvolvimento, string.Format("Resultado da reabertura da porta: {0} - {1}", resultadoMetodo.Sucesso ? "Sucesso" : "Falha", resultadoMetodo.Mensagem ?? "SEM MSG"));

					//aguardar tempo reinicializacao
					if (resultadoMetodo.Sucesso) {
						Util.GerarLog(TiposLog.Desenvolvimento, "Aguardando 2 segundos antes de nova tentativa de execução do comando (após reabertura da porta)");
						Thread.Sleep(2000);
					}

					jaExecutouFecharEAbrirPortaCOM = true;
					tentativaAtual = 0;
				}

				// The user is asked only on the last attempt, only when the failure is no
				// communication, no paper or offline, only when TEF printing is not active, and
				// only when the caller allowed it. Answering yes restarts a full round and allows
				// the port reopen again.
				if (!comandoSucesso && (ControleECF.UltimoRetornoECF.SemComunicacao || ControleECF.UltimoRetornoECF.SemPapel || ControleECF.UltimoRetornoECF.ImpressoraOffLine) //Validação da falha
					&& tentativaAtual == numeroTentativasExecucao //ultima tentativa
					&& !ControleECF.ImprimindoTEF //Nao é comando de abertura de cupom TEF
					&& permitirTratamentodeErro //Evitar quebra no comportamento padrão, apenas na cancelar e vender podemos ativar o tratamento de erro nesse nivel
					&& Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Houve uma falha na execução do comando na impressora fiscal:\r\n\r\n" + ControleECF.UltimoRetornoECF.Mensagem + "\r\n\r\nDeseja tentar novamente?",
					TiposMensagem.Confirmacao, true)) {
					tentativaAtual = 0;
					jaExecutouFecharEAbrirPortaCOM = false;
				}
			} while (!comandoSucesso && tentativaAtual < numeroTentativasExecucao);

			#endregion

			return ControleECF.UltimoRetornoECF;
		}

		/// <summary>
		/// The Console driver needs no stock recording, so the delegate is skipped.
		/// </summary>
		private static void tratarGravacaoEstoqueInicialDia_PAFECF(AcaoECF acaoECF) {
			if (ControleECF.Console)
				return;

			ControleECF.MetodoTratarGravacaoEstoqueInicialDia_PAFECF(acaoECF);
		}

		/// <summary>
		/// Under Console, documents count as registered so that command success stands.
		/// </summary>
		private static bool salvarDocumentoECFEmitido(AcaoECF acaoECF) {
			if (ControleECF.Console)
				return true;
			else
				return ControleECF.MetodoRegistrarDocumentoEmitidoECF(acaoECF);
		}

		/// <summary>
		/// Bypasses Realizar, so there is no retry or logging. The driver must leave a boxed
		/// DateTime in Resultado, because the cast does not allow null.
		/// </summary>
		public static DateTime ObterDataHoraECF() {
			LeituraRelogio leituraRelogio = new LeituraRelogio();
			leituraRelogio.Executar(ecf);

			return (DateTime)leituraRelogio.Resultado;
		}

		public static ResultadoMetodo Inicializar() {
			return Inicializar(out _);
		}

		/// <summary>
		/// Creates the fiscal files folder if missing, then initializes the driver. Only after a
		/// successful connection does it log the DLL version and pass the driver's formatting
		/// character codes to Util.
		/// </summary>
		public static ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema) {
			// Garante somente criação de diretório, caso ainda não existir
			if (!Directory.Exists(Util.PastaArquivosFiscais))
				Directory.CreateDirectory(Util.PastaArquivosFiscais);

			Util.GerarLog(TiposLog.Padrao, "Tipo ECF: " + ecf.ToString());
			ResultadoMetodo resultadoInicializar = ecf.Inicializar(out requerReinicializacaoSistema);

			// se conexao bem sucedida, efetuar configurações básicas da comunicação
			if (resultadoInicializar.Sucesso) {
				Util.GerarLog(TiposLog.Desenvolvimento, "Versão DLL ECF: " + ecf.ObterVersaoDLL());
				Util.InformarCodigosCaracteresEspeciaisUsadosFormatacaoTextoECF(ecf.CodigosCaracteresEspeciaisUsadosFormatacaoTexto);
			}

			return resultadoInicializar;
		}

		/// <summary>
		/// Each required read returns its failed RetornoECF at once. With cupomFiscalAberto set,
		/// the firmware version, recording dates and additional MF indicator are skipped. The two
		/// dates and the indicator are optional, so their failures do not abort. The serial number
		/// is read only when the argument is blank.
		/// </summary>
		public static RetornoECF AtualizarInformacoes(bool cupomFiscalAberto, string numeroSerie) {
			ControleECF.Aliquotas = new List<AliquotaECF>();
			Data.ECF dadosECFTemp;

			// DadosECF becomes blank before the reads, so an early return leaves no stale data.
			// During the reads, Realizar's checks on the model name see this blank object, not the
			// model being read.
			ControleECF.DadosECF = new Data.ECF();
			dadosECFTemp = new Data.ECF();

			AcaoECF acao = new NumeroCaixa();
			RetornoECF retornoECF = ControleECF.Realizar(acao);
			if (!retornoECF.SucessoComando) {
				return retornoECF;
			}
			// A null result gives 0, and otherwise the text is converted with Util.ToInt16.
			dadosECFTemp.NumeroECF = acao.Resultado != null ? Util.ToInt16(acao.Resultado.ToString()) : (short)0;

			acao = new ModeloImpressora();
			retornoECF = ControleECF.Realizar(acao);
			if (!retornoECF.SucessoComando) {
				return retornoECF;
			}
			dadosECFTemp.Modelo = acao.Resultado != null ? acao.Resultado.ToString() : string.Empty;

			acao = new FabricanteImpressora();
			retornoECF = ControleECF.Realizar(acao);
			if (!retornoECF.SucessoComando) {
				return retornoECF;
			}
			dadosECFTemp.NomeFabricante = acao.Resultado != null ? acao.Resultado.ToString() : string.Empty;

			acao = new LeituraIdFabricanteImpressoraTabelaNacionalECF();
			retornoECF = ControleECF.Realizar(acao);
			if (!retornoECF.SucessoComando) {
				return retornoECF;
			}
			dadosECFTemp.IdFabricante = Util.ToInt16(acao.Resultado != null ? acao.Resultado.ToString() : string.Empty);

			if (!cupomFiscalAberto) {
				acao = new VersaoFirmware();
				retornoECF = ControleECF.Realizar(acao);
				if (!retornoECF.SucessoComando) {
					return retornoECF;
				}
				dadosECFTemp.VersaoFirmware = acao.Resultado != null ? acao.Resultado.ToString() : string.Empty;

				acao = new LeituraDataHoraGravacaoUsuario();
				retornoECF = ControleECF.Realizar(acao);
				// Optional read: on failure the field keeps its default, and the sequence
				// continues.
				if (retornoECF.SucessoComando) {
					dadosECFTemp.DataHoraGravacaoUsuario = acao.Resultado != null ? (DateTime)acao.Resultado : DateTime.MinValue;
				}

				acao = new LeituraDataHoraGravacaoFirmware();
				retornoECF = ControleECF.Realizar(acao);
				if (retornoECF.SucessoComando) {
					dadosECFTemp.DataHoraGravacaoFirmware = acao.Resultado != null ? (DateTime)acao.Resultado : DateTime.MinValue;
				}

				acao = new LeituraIndicadorMFAdicional();
				retornoECF = ControleECF.Realizar(acao);
				if (retornoECF.SucessoComando) {
					dadosECFTemp.IndicadorMFAdicional = acao.Resultado != null ? acao.Resultado.ToString() : string.Empty;
				}

			}
			acao = new LeituraAliquotas();
			retornoECF = ControleECF.Realizar(acao);
			if (!retornoECF.SucessoComando) {
				return retornoECF;
			}
			// The driver must return a List<AliquotaECF> here, and a null result becomes an empty
			// list.
			ControleECF.Aliquotas = acao.Resultado != null ? (List<AliquotaECF>)acao.Resultado : new List<AliquotaECF>();

			acao = new LeituraNumeroUsuario();
			retornoECF = ControleECF.Realizar(acao);
			if (!retornoECF.SucessoComando) {
				return retornoECF;
			}
			dadosECFTemp.NumeroUsuario = acao.Resultado != null ? Util.ToInt16(acao.Resultado.ToString()) : (short)0;

			acao = new LeituraCRO();
			retornoECF = ControleECF.Realizar(acao);
			if (!retornoECF.SucessoComando) {
				return retornoECF;
			}
			dadosECFTemp.ContadorReinicioOperacao = acao.Resultado != null ? Util.ToInt16(acao.Resultado.ToString()) : (short)0;

			if (Util.IsNullOrTrimEmpty(numeroSerie)) {
				acao = new LeituraNumeroSerie();
				retornoECF = ControleECF.Realizar(acao);
				if (!retornoECF.SucessoComando) {
					return retornoECF;
				}
				numeroSerie = acao.Resultado != null ? acao.Resultado.ToString() : string.Empty;
			}

			// Published only here, after every required read has succeeded.
			ControleECF.DadosECF = dadosECFTemp;
			ControleECF.DadosECF.NumeroSerie = numeroSerie;
			ControleECF.DadosECF.Tipo = TipoEquipamentos.ECFIF;

			// The last command on every path that reaches here is a required read that succeeded,
			// so the value returned carries success.
			return retornoECF;
		}
		#endregion

		#endregion

		#region Métodos Estáticos PAF

		#region Variáveis Impressão TEF Estáticas
		/// <summary>
		/// Objeto utilizado apenas na versão do aplicativo que faz POSITIVAÇÃO PAF_ECF.
		/// Controla o chamado Abrir cupom fiscal TEF, que tem diferenças para a emissão tradicional e não deve salvar os documentos emitidos.
		/// Este atributo leva o controle do estado emitindo FLAG para ser utilizado de forma customizada em códigos inferiores, facilitando a chamada em diferentes threads e camadas do código.
		/// </summary>
		public static bool ImprimindoTEF { get; set; } = false;

		/// <summary>
		/// False while no driver is set; otherwise the driver decides.
		/// </summary>
		public static bool NecessitaCadastroFormasPagamento {
			get {
				if (ecf == null)
					return false;

				return ecf.NecessitaCadastroFormasPagamento;
			}
		}
		#endregion

		#endregion
	}
}
