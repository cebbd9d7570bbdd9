/*
 * Static gateway through which the point of sale talks to the fiscal printer. Most operations
 * build an action object, run it through ControleECF.Realizar, read its Resultado, and pass the
 * returned RetornoECF to TratarRetornoECF, which decides whether to raise EventoErroECF for the
 * screen to show. The shared fields ret and acaoECF hold the latest command and its answer, and
 * almost every method overwrites them. InicializarECF must run first: it selects the manufacturer
 * and wires the two document callbacks. GravarDadosUltimaReducaoZ then stores each new daily
 * closing, runs the procedures tied to it and resynchronizes the printer's totalizers, report
 * types and payment methods. When Console is true, printing goes to ComunicacaoImpressoraNaoFiscal
 * instead, and counter reads return zero.
 */
#region ------------------------------------ DECLARAÇÕES ------------------------------------

using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using System.Windows;
using System.Threading;
using System.Linq;
using System.IO;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Globalization;
using Melnorel.RenlaZa.Gaveta;

#endregion

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Essa classe centraliza toda a comunicação do sistema com a impressora fiscal.
	/// </summary>
	public static class ComunicacaoECF
	{
		/// <summary>
		/// Signature for EventoErroECF subscribers. They receive the message type and text reported
		/// by the printer, its detailed raw return, and the caller's own failure text that was
		/// passed into TratarRetornoECF.
		/// </summary>
		public delegate void EventHandlerErroECF(TiposMensagemRetornoECF tipoMensagem, string mensagemRetorno, string retornoDetalhado,
												 string mensagemFalhaRotina);

		/// <summary>
		/// Evento que notifica que algum problema aconteceu na comunicação com a impressora fiscal
		/// </summary>
		public static event EventHandlerErroECF EventoErroECF;

		/// <summary>
		/// Retorna o objeto que contém os dados do ECF configurado no Caixa Fácil (PAF-ECF)
		/// </summary>
		public static Data.ECF DadosECFAtual
		{
			get
			{
				// Stays null until ControleECF loads the printer data. ValidarECF treats null as
				// the signal to initialize, and Finalizar sets it back to null.
				return ControleECF.DadosECF;
			}
		}

		/// <summary>
		/// Indica se o Caixa Fácil está configurado para operar com uma impressora não fiscal
		/// </summary>
		public static bool Console
		{
			get
			{
				// When true, most methods below skip the fiscal printer and route printing to
				// ComunicacaoImpressoraNaoFiscal. Counter reads then report 0 with success.
				return ControleECF.Console;
			}
		}

		/// <summary>
		/// Holds the last answer from ControleECF.Realizar and is shared by every method here. Read
		/// it right after the call that set it: any other method of this class may replace it,
		/// including the callbacks ControleECF runs after a command.
		/// </summary>
		private static RetornoECF ret;
		/// <summary>
		/// Holds the last action sent by the methods that reuse this field; its Resultado is read
		/// after Realizar returns. Nested calls replace it, for example ObterContadorOrdemOperacao
		/// inside registrarDocumentoEmitidoECF. Methods that declare a local acaoECF hide this
		/// field and leave it untouched.
		/// </summary>
		private static AcaoECF acaoECF;

		#region ------------------ MÉTODOS PÚBLICOS ------------------

		/// <summary>
		/// Faz a leitura das configurações do caixa fácil (arquivo .cfg) e define o fabricante de impressora fiscal utilizado.
		/// </summary>
		/// <returns>Indica se conseguiu ler corretamente as configurações do sistema</returns>
		public static bool DefinirFabricanteECF(out string mensagemFalha)
		{
			// Nao_Identificado tells the overload to read the manufacturer from the configuration
			// rather than force one.
			return DefinirFabricanteECF(out mensagemFalha, FabricantesECF.Nao_Identificado);
		}

		public static FabricantesECF ObterFabricanteECF()
		{
			return ControleECF.Fabricante;
		}

		/// <summary>
		/// Desativa toda a comunicação com o ECF (disponibilizando um ECF falso para "enganar" o sistema)
		/// </summary>
		public static void DesativarECF()
		{
			ControleECF.DesativarECF();
		}

		/// <summary>
		/// Reativa toda a comunicação com o ECF
		/// </summary>
		public static void ReativarECF()
		{
			ControleECF.ReativarECF();
		}

		public static bool ValidarECF()
		{
			// Loaded printer data mean the printer was already initialized and validated, so the
			// method returns at once without touching the device.
			if (DadosECFAtual != null) return true;

			// Every exit path below hides this status message again, so a failure never leaves the
			// screen showing it.
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando impressora fiscal");

			// Initialization failures raise no message here; the failure text comes from
			// InicializarECF's result, which is discarded.
			if (InicializarECF().Sucesso == false)
			{
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				return false;
			}

			// Any printer error here is raised through TratarRetornoECF inside VerificarStatusECF,
			// so no separate dialog is needed at this point.
			if (VerificarStatusECF(true, "A opção selecionada não pode ser executada, pois há um problema com a impressora fiscal.") == false)
			{
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				return false;
			}

			string mensagemFalhaAutorizacaoECF;

			// This is the only check that shows a MessageBox directly, with a request to call
			// support appended to the authorization message.
			if (Fiscal.ValidarAutorizacaoECFConectado(out mensagemFalhaAutorizacaoECF) == false)
			{
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				MessageBox.Show(mensagemFalhaAutorizacaoECF + "\r\nEntre em contato com o suporte técnico.");
				return false;
			}

			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			return true;
		}

		/// <summary>
		/// Faz a leitura das configurações do caixa fácil (arquivo .cfg) e define o fabricante de impressora fiscal utilizado.
		/// </summary>
		/// <param name="mensagemFalha">Parâmetro de retorno que irá conter a mensagem de erro caso o método falhe</param>
		/// <returns>Indica se conseguiu ler corretamente as configurações do sistema</returns>
		public static bool DefinirFabricanteECF(out string mensagemFalha, FabricantesECF fabricanteECF)
		{
			// falhaLeituraFabricante can only become true when the configuration was actually
			// read, that is, when the caller passed Nao_Identificado.
			mensagemFalha = string.Empty;
			bool falhaLeituraFabricante = false;

			// An explicit manufacturer skips the configuration read entirely, so a manufacturer
			// forced by the caller never depends on the .cfg contents.
			if (fabricanteECF == FabricantesECF.Nao_Identificado)
				fabricanteECF = Fiscal.ObterFabricanteECFConfigurado(out falhaLeituraFabricante);

			if (falhaLeituraFabricante == true)
			{
				mensagemFalha = "Não foi possível identificar o fabricante do ECF configurado.\r\nVerifique os logs para mais detalhes.";
				return false;
			}

			// ControleECF decides whether it can use the manufacturer; a refusal gives the same
			// message as a configuration failure, with details only in the logs.
			if (ControleECF.DefinirFabricanteECF(fabricanteECF))
				return true;
			else
			{
				mensagemFalha = "Não foi possível identificar o fabricante do ECF configurado.\r\nVerifique os logs para mais detalhes.";
				return false;
			}
		}

		/// <summary>
		/// Detecta a presença de tags de formatação inseridas pelo CF Win e converte na formatação respectiva
		/// da impressora fiscal. Caso não exista nenhuma tag, o texto é retornado inalterado.
		/// </summary>
		/// <param name="texto">Texto com tags de formatação inseridas pelo CF Win</param>
		/// <returns>Texto convertido na formatação específica da impressora fiscal utilizada</returns>
		public static string ConverterTextoDeTagsCFWinParaTagsECF(string texto)
		{
			return ConverterTextoDeTagsCFWinParaTagsECF(texto, false);
		}

		/// <summary>
		/// Detecta a presença de tags de formatação inseridas pelo CF Win e converte na formatação respectiva
		/// da impressora fiscal. Caso não exista nenhuma tag, o texto é retornado inalterado.
		/// </summary>
		/// <param name="texto">Texto com tags de formatação inseridas pelo CF Win</param>
		/// <returns>Texto convertido na formatação específica da impressora fiscal utilizada</returns>
		public static string ConverterTextoDeTagsCFWinParaTagsECF(string texto, bool usarImpressoraNaoFiscal)
		{
			// The conversion targets the fiscal printer's own formatting, so the non-fiscal path
			// returns the text untouched.
			if (Console || usarImpressoraNaoFiscal) return texto;

			ConversaoTagsCFWinParaTagsImpressoraFormatacaoTexto acaoEcf = new ConversaoTagsCFWinParaTagsImpressoraFormatacaoTexto() { Texto = texto };
			// The status is kept in ret but not inspected; the converted text is read from
			// Resultado, whose ToString needs a non-null value.
			ret = ControleECF.Realizar(acaoEcf);

			return acaoEcf.Resultado.ToString();
		}

		/// <summary>
		/// Faz a inicialização do ECF e atualiza o parâmetro global de Sistema com os dados da impressora fiscal identificada (número de série, fabricante, etc)
		/// </summary>
		/// <returns>Estrutura padronizada com os dados resultantes da operação.</returns>
		public static ResultadoMetodo InicializarECF()
		{
			bool requerReinicializacaoSistema;
			// Discards the restart flag; callers that must react to it use the overload below.
			return InicializarECF(out requerReinicializacaoSistema);
		}

		/// <summary>
		/// Faz a inicialização do ECF e atualiza o parâmetro global de Sistema com os dados da impressora fiscal identificada (número de série, fabricante, etc)
		/// </summary>
		/// <param name="requerReinicializacaoSistema">Informa se foi detectado uma situação que requer a reinicialização do sistema</param>
		/// <returns>Estrutura padronizada com os dados resultantes da operação.</returns>
		public static ResultadoMetodo InicializarECF(out bool requerReinicializacaoSistema)
		{
			requerReinicializacaoSistema = false;

			// The manufacturer is set only until ControleECF reports an instantiated printer
			// object; later initializations reuse that object.
			if (!ControleECF.ObjetoECFInstanciado)
			{
				string mensagemFalha;
				if (DefinirFabricanteECF(out mensagemFalha) == false)
					return new ResultadoMetodo(false, mensagemFalha);
			}

			// The profile is read on every initialization, so a changed setting applies on the
			// next call; any value other than "s" counts as off.
			ControleECF.ECFConvenio0909 = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ECFConvenio0909) == "s");

			Util.GerarLog(TiposLog.SQL, "Sistema configurado para ECF do convênio 09/09 = " + (ControleECF.ECFConvenio0909 ? "SIM" : "NÃO"));

			// Resets the CNPJ check so it is done again against the printer being initialized.
			Fiscal.ValidouCNPJECF = false;

			// These callbacks let ControleECF hand each executed action back to this class:
			// registrarDocumentoEmitidoECF stores the document counters and
			// tratarGravacaoEstoqueInicialDia_PAFECF records opening stock. They are assigned
			// before Inicializar so they are in place for the commands that follow.
			ControleECF.MetodoRegistrarDocumentoEmitidoECF = new ControleECF.DelegateRegistrarDocumentoEmitidoECF(registrarDocumentoEmitidoECF);
			ControleECF.MetodoTratarGravacaoEstoqueInicialDia_PAFECF = new ControleECF.DelegateTratarGravacaoEstoqueInicialDia_PAFECF(tratarGravacaoEstoqueInicialDia_PAFECF);

			// ControleECF may set the ref flag when it finds a situation that requires restarting
			// the application; the flag reaches the caller through the out parameter.
			return ControleECF.Inicializar(out requerReinicializacaoSistema);
		}

		///<summary>
		///Verifica o status da impressora fiscal e caso tenha erro apresenta mensagem ao usuário (informando a mensagem passada por parâmetro).
		///</summary>
		///<param name="mensagem">Texto personalizado que a tela chamadora deseja apresentar caso ocorra erro na comunicação com o ECF.</param>
		/// <returns>Resultado da verificação: true=sucesso, false=falha.</returns>
		public static bool VerificarStatusECF(bool apresentarMensagemFalha, string mensagem)
		{
			// On failure, when apresentarMensagemFalha is true, the return goes to TratarRetornoECF
			// with warnings suppressed, so only non-warning messages reach EventoErroECF.
			ret = ControleECF.Realizar(new VerificacaoEstadoImpressora());
			if (!ret.SucessoComando && apresentarMensagemFalha)
				TratarRetornoECF(ret, mensagem, false);

			return ret.SucessoComando;
		}

		///<summary>
		///Verifica o status da impressora fiscal e caso tenha erro apresenta mensagem ao usuário (informando a mensagem passada por parâmetro).
		///</summary>
		///<param name="mensagemFalha">Texto personalizado que a tela chamadora deseja apresentar caso ocorra erro na comunicação com o ECF.</param>
		/// <returns>Resultado da verificação: true=sucesso, false=falha.</returns>
		public static bool VerificarStatusECF(string mensagemFalha)
		{
			bool semComunicacao = false;
			bool semPapel = false;
			bool erroImpedeInicializacao = false;
			// Unlike the overload above, TratarRetornoECF runs even on success. It raises the
			// event only when the printer returned a message, so a clean status stays silent.
			return TratarRetornoECF((RetornoECF)VerificarStatusECF(ref semComunicacao, ref semPapel, ref erroImpedeInicializacao), mensagemFalha, false);
		}

		/// <summary>
		/// Verifica o status da impressora fiscal e identifica situações de: falta de papel, impressora desligada, etc
		/// </summary>
		/// <returns>Estado da Impressora</returns>
		public static object VerificarStatusECF(ref bool semComunicacao, ref bool semPapel, ref bool erroImpedeInicializacao)
		{
			// Copies the three condition flags out of the status answer. The RetornoECF is
			// returned typed as object, and TratarRetornoECFObjeto accepts it back in that form.
			ret = ControleECF.Realizar(new VerificacaoEstadoImpressora());

			semComunicacao = ret.SemComunicacao;
			semPapel = ret.SemPapel;
			erroImpedeInicializacao = ret.ErroImpedeInicializacao;

			return ret;
		}

		/// <summary>
		/// Faz a leitura do número de série da impressora fiscal utilizada.
		/// </summary>
		/// <returns>Número de série da impressora fiscal utilizada</returns>
		public static string ObterNumeroSerieECF()
		{
			LeituraNumeroSerie acaoEcf = new LeituraNumeroSerie();
			ret = ControleECF.Realizar(acaoEcf, true);

			string numeroSerie = null;
			if (acaoEcf.Resultado != null) numeroSerie = acaoEcf.Resultado.ToString();

			// The error is raised only when no serial came back, whether Resultado was null or its
			// text blank. If TratarRetornoECF still reports success, the blank or null value is
			// returned as is.
			if (Util.IsNullOrTrimEmpty(numeroSerie))
			{
				if (!TratarRetornoECF(ret, "Não foi possível obter o número de série da impressora fiscal.", false))
					return string.Empty;
			}
			return numeroSerie;
		}

		/// <summary>
		/// Verifica se existe um cupom aberto na impressora fiscal e identifica o estado em que ele se encontra (se está inativo, transação desfeita, etc).
		/// </summary>
		/// <param name="falha">Em caso de ocorrer falha, esse parâmetro receberá o valor TRUE</param>
		/// <returns>Retorna o Status do cupom se estiver aberto (P, V, F ou N)</returns>
		public static string VerificarSituacaoCupomFiscal(ref bool falha)
		{
			// falha is cleared first, so a caller reusing its variable never sees a stale true.
			falha = false;

			AcaoECF acaoEcf = new VerificacaoSituacaoCupomFiscal();
			ret = ControleECF.Realizar(acaoEcf);

			// Unlike the serial read, TratarRetornoECF runs on every call. On failure falha is set
			// and an empty string is returned; otherwise Resultado's text is the cupom status
			// code.
			if (!TratarRetornoECF(ret, "Não foi possível verificar a situação do cupom fiscal aberto na impressora fiscal.", false))
			{
				falha = true;
				return string.Empty;
			}

			return acaoEcf.Resultado.ToString();
		}

		/// <summary>
		/// Utilizado para obter o valor parcial do cupom em aberto
		/// </summary>
		/// <param name="falha">Valor de retorno que irá conter um valor true, caso ocorra algum problema na comunicação</param>
		/// <returns>Valor do cupom aberto</returns>
		public static double ObterSubtotalCupomAberto(ref bool falha)
		{
			falha = false;

			AcaoECF acaoEcf = new LeituraSubtotalCupomAberto();
			ret = ControleECF.Realizar(acaoEcf);

			// Resultado is unboxed straight to double after success, so the action must deliver a
			// boxed double.
			if (!TratarRetornoECF(ret, "Não foi possível ler o subtotal do cupom fiscal aberto na impressora.", false))
			{
				falha = true;
				// Double.MinValue travels with falha as the failure marker; callers must not use
				// the value when falha is true.
				return Double.MinValue;
			}

			return (double)acaoEcf.Resultado;
		}

		/// <summary>
		/// Faz o tratamento dos documentos abertos na impressora fiscal para que a comunicação possa continuar normalmente.
		/// </summary>
		/// <param name="cancelarCupomFiscalAberto">Indica se caso exista algum cupom fiscal aberto na impressora, ele deve ser cancelado.</param>
		/// <param name="cupomFiscalAberto">Parâmetro de retorno. Indica se tinha algum cupom fiscal aberto antes de chamar esse método.</param>
		/// <returns>Indica se o método foi executado com sucesso ou não.</returns>
		public static bool TratarDocumentoAberto(bool cancelarCupomFiscalAberto, out bool cupomFiscalAberto)
		{
			// cupomFiscalAberto reports whether a fiscal receipt was found open during the passes,
			// whether or not it was cancelled.
			cupomFiscalAberto = false;

			bool repetirTratamento = false;
			bool falhaComunicacao = false;
			bool sucesso = true;
			int numeroTratamentoDocumentosAbertos = 0;

			// Each pass asks which document is open and closes or cancels it. A successful close
			// ends the loop without checking again. If the first handled close fails, the pass
			// repeats once. When numeroTratamentoDocumentosAbertos reaches 2 with falhaComunicacao
			// set, the failure is raised and false is returned.
			do
			{
				bool nenhumDocumentoTratado = false;
				repetirTratamento = false;
				falhaComunicacao = false;

				AcaoECF acao = new VerificacaoDocumentoAberto();
				ret = ControleECF.Realizar(acao, false);

				// A failure of the query itself raises no message; the method returns false
				// straight away.
				if (!ret.SucessoComando)
				{
					sucesso = false;
					break;
				}

				// A null Resultado matches none of the types below, lands in the final else, and
				// counts as success.
				TipoDocumentoECF? tipoDocumentoAberto = (TipoDocumentoECF?)(acao.Resultado);

				// An open fiscal receipt left uncancelled, because cancelarCupomFiscalAberto is
				// false, is not counted as handled. The pass then ends with success and only
				// cupomFiscalAberto reports it.
				if (tipoDocumentoAberto == TipoDocumentoECF.CupomFiscal)
				{
					cupomFiscalAberto = true;

					if (cancelarCupomFiscalAberto)
					{
						numeroTratamentoDocumentosAbertos++;
						// Cancelar o cupom fiscal aberto
						ret = ControleECF.Realizar(new CancelamentoCupom(), false);
						if (!ret.SucessoComando)
							falhaComunicacao = true;
					}
				}
				else if (tipoDocumentoAberto == TipoDocumentoECF.RelatorioGerencial)
				{
					numeroTratamentoDocumentosAbertos++;
					// Encerrar o relatório gerencial aberto
					ret = ControleECF.Realizar(new FechamentoRelatorioGerencial());
					if (!ret.SucessoComando)
						falhaComunicacao = true;
				}
				else if (tipoDocumentoAberto == TipoDocumentoECF.ComprovanteCreditoDebito)
				{
					numeroTratamentoDocumentosAbertos++;
					ret = ControleECF.Realizar(new FechamentoComprovanteCreditoDebito());
					if (!ret.SucessoComando)
						falhaComunicacao = true;
				}
				else if (tipoDocumentoAberto == TipoDocumentoECF.ComprovanteOperacaoNaoFiscal)
				{
					// An open non-fiscal receipt is cancelled, not closed, unlike gerencial
					// reports and credit/debit slips.
					numeroTratamentoDocumentosAbertos++;
					ret = ControleECF.Realizar(new CancelamentoRecebimentoNaoFiscal());
					if (!ret.SucessoComando)
						falhaComunicacao = true;
				}
				else
					nenhumDocumentoTratado = true;

				if (nenhumDocumentoTratado)
					sucesso = true;
				else if (falhaComunicacao)
				{
					// Se chegou aqui é porque o ECF apresentou o documento aberto mas não deu sucesso em efetuar o encerramento ou cancelamento do documento
					if (numeroTratamentoDocumentosAbertos == 1) repetirTratamento = true;
					else
					{
						// Only this branch raises a message, using the return of the last failed
						// close or cancel.
						TratarRetornoECF(ret, "Não foi possível encerrar o documento que está aberto na impressora fiscal.", false);
						sucesso = false;
						break;
					}
				}
			} while (repetirTratamento);

			return sucesso;
		}

		/// <summary>
		/// Obtem o GT da impressora fiscal.
		/// É necessário que exista um cupom aberto para que o método seja executado.
		/// </summary>
		public static bool ObterGT(out double gt)
		{
			acaoECF = new LeituraGT();

			// Efetua a leitura do GT
			ret = Melnorel.RenlaZa.ECF.ControleECF.Realizar(acaoECF);

			if (!ret.SucessoComando)
			{
				gt = 0.0;
				return false;
			}

			gt = Util.ToDouble(acaoECF.Resultado.ToString());
			return true;
		}

		/// <summary>
		/// Atualiza os dados da impressora fiscal utilizada (caso ainda não estejam carregados para o número de série em uso)
		/// e registra o número de série do ECF utilizado.
		/// </summary>
		public static bool ObterDadosECF(bool cupomFiscalAbertoECF)
		{
			// Skips the round trip to the printer when the loaded data already belong to the
			// serial recorded as in use.
			if (ControleECF.DadosECF != null && Sistema.NumeroSerieECFUtilizado == ControleECF.DadosECF.NumeroSerie)
				return true;

			ret = ControleECF.AtualizarInformacoes(cupomFiscalAbertoECF, Sistema.NumeroSerieECFUtilizado);

			// This read shows warnings too (true), unlike most reads in this class.
			if (!TratarRetornoECF(ret, "Não foi possível obter os dados da impressora fiscal.", true))
				return false;

			// When no serial was recorded yet, the printer just read is registered as the one in
			// use.
			if (Util.IsNullOrTrimEmpty(Sistema.NumeroSerieECFUtilizado))
				Fiscal.RegistrarNumeroSerieECFUtilizado(ControleECF.DadosECF.NumeroSerie);

			// The current printer data are replaced by the instance ECF.Atualizar returns, so
			// later code works with that object.
			ControleECF.DadosECF = ECF.Atualizar(ControleECF.DadosECF);

			return true;
		}

		public static void ResolverRZPendente()
		{
			bool emitiuRZ;
			DetalhesSituacaoReducaoZ detalheSituacaoRZ;
			// Shortcut for callers that don't need to know whether a closing was printed or what
			// the status query returned.
			ResolverRZPendente(out emitiuRZ, out detalheSituacaoRZ);
		}

		public static void ResolverRZPendente(out bool emitiuRZ, out DetalhesSituacaoReducaoZ detalheSituacaoRZ)
		{
			emitiuRZ = false;

			// These defaults (not emitted, no open previous-day movement) are what callers receive
			// when the status query fails.
			detalheSituacaoRZ = new DetalhesSituacaoReducaoZ() { Situacao = SituacoesReducaoZ.NaoEmitida, MovimentoAbertoDiaAnterior = false };

			acaoECF = new VerificacaoSituacaoReducaoZ();
			ret = ControleECF.Realizar(acaoECF);

			if (!TratarRetornoECF(ret, "Não foi possível verificar se existe Redução Z pendente.", false))
				return;

			// After a successful query Resultado must be a DetalhesSituacaoReducaoZ; the direct
			// cast throws otherwise.
			detalheSituacaoRZ = (DetalhesSituacaoReducaoZ)acaoECF.Resultado;

			if (detalheSituacaoRZ.Situacao == SituacoesReducaoZ.Pendente)
			{
				Util.GerarLog(TiposLog.SQL, "RZ pendente será impressa agora!");

				// rzPendente true is passed on through GravarDadosUltimaReducaoZ to the procedures
				// that run after the closing.
				emitiuRZ = (emitirReducaoZ(true));
			}
		}

		///<summary>
		///Retorna verdadeiro se a impressora fiscal está no horário de verão
		///</summary>
		///<param name="mensagemErro">Mensagem de falha</param>
		///<returns>Retorna</returns>
		public static bool VerificarECFHorarioVerao(out string mensagemErro)
		{
			// Any failure returns false with mensagemErro set to the printer message. Callers must
			// test mensagemErro, because false alone also means the printer is not on daylight
			// saving time.
			mensagemErro = string.Empty;

			acaoECF = new StatusHorarioVerao();
			ret = ControleECF.Realizar(acaoECF);

			if (TratarRetornoECF(ret, "Não foi possível identificar se o ECF está no horário de verão.", false))
			{
				bool statusECFHorarioVerao = (bool)acaoECF.Resultado;
				Util.GerarLog(TiposLog.ArquivoTXT, "O ECF " + (statusECFHorarioVerao ? string.Empty : "NÃO ") + "está no horário de verão");
				return statusECFHorarioVerao;
			}

			mensagemErro = ret.Mensagem;
			return false;
		}

		private static bool emitirReducaoZ(bool rzPendente)
		{
			// The CRZ is read before the closing command so that, if the command reports an error,
			// a later read can tell whether the printer printed the closing anyway.
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo Redução Z");

			acaoECF = new LeituraCRZ();
			RetornoECF retornoLeituraCRZ = ControleECF.Realizar(acaoECF);
			// Without the starting CRZ the comparison below is impossible, so the closing is not
			// attempted at all.
			if (!TratarRetornoECF(retornoLeituraCRZ, "Não foi possível ler o CRZ antes de emitir a Redução Z.", false))
			{
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				return false;
			}

			// A Resultado that is not a boxed short reads as 0, and any positive CRZ read later
			// would then count as an increment.
			short crzAntesRZ = ((acaoECF.Resultado as short?) ?? 0);

			Util.GerarLog(TiposLog.SQL, string.Format("CRZ antes da RZ: {0}", crzAntesRZ));

			short crzDepoisRZ = 0;

			bool rzRealmenteJaEmitidaAntesDoTratamentoErro = false;

			acaoECF = new EmissaoReducaoZ();

			// acaoECF now holds the closing command; the starting CRZ was already copied into
			// crzAntesRZ.
			ret = ControleECF.Realizar(acaoECF);
			if (!ret.SucessoComando)
			{
				Util.GerarLog(TiposLog.SQL, "ERRO na emissão de RZ: " + (ret.RetornoDetalhadoECF ?? "NULO"), TiposLogComunicacao.ECFNET);

				// Polling loop. totalSegundosEspera (30) is compared with the attempt count, and
				// each attempt sleeps 10 seconds first, so about 300 seconds of failed reads pass
				// before the operator is asked whether to keep waiting. Yes resets the count and
				// polls again; no ends the loop with the last read failed.
				bool repetir = false, apresentarMsgPerguntaDesejaContinuarAguardando;
				int totalSegundosEspera = 30;
				int numTentativasAguardarFimEmissaoRZ = 0;
				int tempoEsperarApresentarMsgAguarde = 10;
				do
				{
					// Pode repetir (se deu erro na 1a tentativa), mostra mensagem "Emitindo Redução Z".
					if (repetir) CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo Redução Z");

					// Incrementa a quantidade de tentativas
					numTentativasAguardarFimEmissaoRZ++;
					repetir = false;

					// The wait comes before every read, including the first, giving the printer
					// time to finish printing.
					System.Threading.Thread.Sleep(1000 * tempoEsperarApresentarMsgAguarde);

					// Verifica se a RZ foi realmente emitida
					Util.GerarLog(TiposLog.SQL, string.Format("Leitura do CRZ para identificar se a RZ foi emitida (tentativa {0})", numTentativasAguardarFimEmissaoRZ));
					acaoECF = new LeituraCRZ();
					// Each poll is flagged with TentativaUnicaExecucao; retrying is done by this
					// loop instead.
					acaoECF.TentativaUnicaExecucao = true;
					retornoLeituraCRZ = ControleECF.Realizar(acaoECF);

					// Any successful read ends the loop, even if the CRZ has not changed yet; the
					// comparison happens after the loop.
					if (retornoLeituraCRZ.SucessoComando)
					{
						crzDepoisRZ = (acaoECF.Resultado as short?) ?? 0;
						Util.GerarLog(TiposLog.SQL, string.Format("Conseguiu ler CRZ: {0}", crzDepoisRZ));
					}
					else
					{
						Util.GerarLog(TiposLog.SQL, "ERRO na leitura de CRZ: " + (retornoLeituraCRZ.RetornoDetalhadoECF ?? "NULO"));

						if (numTentativasAguardarFimEmissaoRZ < totalSegundosEspera)
							repetir = true;
						else
						{
							// Já fez várias tentativas mas não conseguiu terminar com a emissão da RZ
							numTentativasAguardarFimEmissaoRZ = 0;

							string msgPerguntaDesejaContinuarAguardando =
								"O sistema está aguardando o término da emissão da Redução Z, mas o ECF não está respondendo.\r\n\r\nDeseja continuar aguardando?\r\n\r\nSe a resposta for 'NÃO', o sistema será encerrado.";

							Util.GerarLog(TiposLog.SQL, "Apresentando mensagem: " + msgPerguntaDesejaContinuarAguardando);

							// The operator's answer both ends or continues the loop and is logged
							// below.
							apresentarMsgPerguntaDesejaContinuarAguardando = repetir = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgPerguntaDesejaContinuarAguardando, TiposMensagem.Alerta, true);

							Util.GerarLog(TiposLog.SQL, "Usuário respondeu: " + (apresentarMsgPerguntaDesejaContinuarAguardando ? "SIM" : "NÃO"));
						}
					}
				} while (repetir);

				if (retornoLeituraCRZ.SucessoComando)
				{
					// Example: CRZ 120 before and 121 after means the closing was printed despite
					// the reported error. A reading of 120 after means it was not, and the
					// original error is handled below.
					rzRealmenteJaEmitidaAntesDoTratamentoErro = (crzDepoisRZ > crzAntesRZ);
					Util.GerarLog(TiposLog.SQL, string.Format("CRZ antes da RZ: {0} - CRZ depois da RZ: {1}", crzAntesRZ, crzDepoisRZ));
				}
				else
				{
					Util.GerarLog(TiposLog.SQL, "NÃO conseguiu ler a CRZ depois da RZ");

					// When the CRZ can no longer be read, the closing's outcome is unknown: the
					// operator is told and a shutdown of the point of sale is requested.
					string msg = "ATENÇÃO! Houve um problema na comunicação com o ECF e o sistema será encerrado.\r\n\r\nPor favor, reinicie o sistema.";

					Util.GerarLog(TiposLog.SQL, "Apresentando mensagem: " + msg);

					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
					PDV.DispararEventoSolicitacaoEncerramentoPDV(true);

					Util.GerarLog(TiposLog.SQL, "Encerrando sistema!");

					return false;
				}
			}

			// Reached both after a clean closing and after polling. A detected increment overrides
			// the original error; otherwise the closing's return goes through TratarRetornoECF and
			// a failure ends the method with false.
			if (!ret.SucessoComando & rzRealmenteJaEmitidaAntesDoTratamentoErro)
			{
				Util.GerarLog(TiposLog.SQL, "Assumindo que a RZ foi impressa com sucesso, pois o CRZ foi incrementado!");
			}
			else
			{
				if (!TratarRetornoECF(ret, "Não foi possível emitir a Redução Z.", false))
				{
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
					return false;
				}
			}

			// The closing is stored right away through GravarDadosUltimaReducaoZ, which also runs
			// the linked procedures; this is skipped when no printer data are loaded.
			if (ControleECF.DadosECF != null)
				GravarDadosUltimaReducaoZ(true, rzPendente);

			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			return true;
		}

		private static void tratarAjusteHorarioVerao(Data.ReducaoZ ultimaRZ)
		{
			// Brings the printer's daylight-saving state in line with
			// Sistema.VerificarVigenciaHorarioVerao for the printer's current date. It acts only
			// when the two differ and the last printed document is the stored closing. Any read
			// failure logs and aborts.
			DateTime dataAtualECF = DateTime.MinValue;
			// In development mode a HorarioVerao.cfg file can supply a simulated printer date
			// (dd/MM/yyyy) under "Data ECF Teste"; the time of day still comes from the printer
			// clock.
			if (Sistema.ModoDesenvolvimento && File.Exists(Path.Combine(Util.PastaExecutavel, "HorarioVerao.cfg")))
			{
				string dataAtualEcfSimulada = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "HorarioVerao.cfg"), "Data ECF Teste").Trim();
				if (!Util.IsNullOrTrimEmpty(dataAtualEcfSimulada))
				{
					dataAtualECF = DateTime.MinValue;
					if (DateTime.TryParseExact(dataAtualEcfSimulada, "dd/MM/yyyy", null, DateTimeStyles.NoCurrentDateDefault, out dataAtualECF))
					{
						Util.GerarLog(TiposLog.ArquivoTXT, "A data atual do ECF simulada, para testes de horário de verão, foi lida corretamente: " + dataAtualECF.ToString("dd/MM/yyyy"));

						DateTime dataHoraAtualECF = ObterDataHoraECF();
						// A printer time with a year before 2013 is replaced by the PC clock, so
						// only the hour, minute and second are borrowed.
						if (dataHoraAtualECF.Year < 2013)
							dataHoraAtualECF = DateTime.Now;

						// Example: a simulated date at midnight combined with a printer time of
						// 23:10:05 gives that date at 23:10:05.
						dataAtualECF = dataAtualECF.AddHours(dataHoraAtualECF.Hour).AddMinutes(dataHoraAtualECF.Minute).AddSeconds(dataHoraAtualECF.Second);
					}
					else
					{
						// An unparsable simulated date aborts the whole adjustment; there is no
						// fallback to the real clock.
						Util.GerarLog(TiposLog.ArquivoTXT, "A data atual do ECF simulada, para testes de horário de verão, é inválida! (" + dataAtualEcfSimulada + "). Abortando tratamento de horário de verão.");
						return;
					}
				}
			}

			// Reached when no simulation applied or the cfg value was blank; then the real printer
			// clock is read, and DateTime.MinValue from it aborts.
			if (dataAtualECF == DateTime.MinValue)
			{
				dataAtualECF = ObterDataHoraECF();
				if (dataAtualECF == DateTime.MinValue)
				{
					Util.GerarLog(TiposLog.ArquivoTXT, "ERRO: Não foi possível ler a data atual do ECF. Mais detalhes no log de comunicação com o ECF. Abortando tratamento de horário de verão.");
					return;
				}
				Util.GerarLog(TiposLog.ArquivoTXT, "Data atual lida do ECF: " + dataAtualECF.ToString("dd/MM/yyyy"));
			}

			string mensagemFalha = null;
			bool statusAtualPAFZeroHorarioVeraoVigente = Sistema.VerificarVigenciaHorarioVerao(dataAtualECF, out mensagemFalha);
			// The message, not the boolean, signals failure here, because false is also a valid
			// answer.
			if (!Util.IsNullOrTrimEmpty(mensagemFalha))
			{
				Util.GerarLog(TiposLog.ArquivoTXT, "ERRO! Não foi possível fazer os tratamentos referentes a horário de verão, devido a este problema: " + mensagemFalha);
				return;
			}

			mensagemFalha = null;
			bool ecfNoHorarioDeVerao = VerificarECFHorarioVerao(out mensagemFalha);
			if (!Util.IsNullOrTrimEmpty(mensagemFalha))
			{
				Util.GerarLog(TiposLog.ArquivoTXT, "ERRO! Não foi possível ler o status do horário de verão no ECF, devido a este problema: " + mensagemFalha);
				return;
			}

			// Equal states need no action, which is the outcome on every closing outside the
			// transition days.
			if (statusAtualPAFZeroHorarioVeraoVigente == ecfNoHorarioDeVerao)
			{
				Util.GerarLog(TiposLog.ArquivoTXT, string.Format("Não é necessário nenhuma ação de ajuste de horário de verão, pois o status do ECF está correto: Data/Hora Atual do ECF: {0:dd/MM/yyyy HH:mm:ss} - Está no HV? {1}", dataAtualECF, statusAtualPAFZeroHorarioVeraoVigente ? "SIM" : "NÃO"));
				return;
			}

			// The clock is changed only right after a closing: the current COO must equal the COO
			// stored with ultimaRZ.
			if (!verificarSeUltimoDocumentoEmitidoFoiReducaoZ(ultimaRZ))
			{
				Util.GerarLog(TiposLog.ArquivoTXT, "Abortando ajuste de horário de verão no ECF pois o último documento emitido não foi uma Redução Z");
				return;
			}

			// Entering daylight saving moves the clock forward and is sent at once, with no
			// waiting period.
			if (statusAtualPAFZeroHorarioVeraoVigente && !ecfNoHorarioDeVerao)
			{
				//Entrada no horário de verão.

				Util.GerarLog(TiposLog.ArquivoTXT, string.Format("Iniciando procedimento de entrada do horário de verão no ECF"));

				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando ajuste de horário de verão no ECF");
				acaoECF = new AjusteHorarioVerao(true);
				ret = ControleECF.Realizar(acaoECF);
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

				if (TratarRetornoECF(ret, "Não foi possível ajustar o relógio do ECF (entrada do horário de verão).", true))
				{
					Util.GerarLog(TiposLog.ArquivoTXT, "O relógio do ECF foi ajustado (entrada do horário de verão)!");
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O relógio do ECF foi ajustado (entrada do horário de verão)");
				}
				else
				{
					Util.GerarLog(TiposLog.ArquivoTXT, "ERRO: O relógio do ECF NÃO foi ajustado (entrada do horário de verão)! Mais detalhes no log de comunicação com o ECF");
				}
			}
			else if (!statusAtualPAFZeroHorarioVeraoVigente && ecfNoHorarioDeVerao)
			{
				//Saída do horário de verão.

				Util.GerarLog(TiposLog.ArquivoTXT, string.Format("Iniciando procedimento de saída do horário de verão no ECF"));
				// Leaving daylight saving moves the clock back. When the last closing is under 70
				// minutes old, the operator must wait until 62 minutes have passed since the
				// printer last recorded data.
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				DateTime dataHoraUltimaRZ = ultimaRZ.DataHoraEmissao;
				if (dataHoraUltimaRZ == DateTime.MinValue)
					dataHoraUltimaRZ = DateTime.Now;
				int minutosDesde_RZ = (int)dataAtualECF.Subtract(dataHoraUltimaRZ).TotalMinutes;
				Util.GerarLog(TiposLog.ArquivoTXT, string.Format("Minutos desde a emissão da última RZ: {0}", minutosDesde_RZ));
				if (minutosDesde_RZ < 70)
				{
					int minutosTimeoutComandoSaidaHorarioVerao_ECF = 62;
					DateTime ultimaGravacaoECF = ultimaRZ.DataHoraGravacaoECF;
					// A recording time with a year before 2013 counts as unread and is replaced by
					// the time recorded on the PC side.
					if (ultimaGravacaoECF.Year < 2013)
						ultimaGravacaoECF = ultimaRZ.DataHoraGravacaoCPU;
					int minutosDesd_GravECF = (int)dataAtualECF.Subtract(ultimaGravacaoECF).TotalMinutes;
					// Example: a recording 20 minutes ago gives 62 − 20 = 42 minutes of waiting. A
					// negative result, from a recording over 62 minutes old, or one above 62, from
					// a recording time ahead of the printer clock, is reset to the full 62.
					int minutosEspera = (minutosTimeoutComandoSaidaHorarioVerao_ECF - minutosDesd_GravECF);
					Util.GerarLog(TiposLog.ArquivoTXT, string.Format("Minutos de espera necessários para executar o comando: {0}", minutosEspera));
					if (minutosEspera < 0 || minutosEspera > minutosTimeoutComandoSaidaHorarioVerao_ECF)
					{
						minutosEspera = minutosTimeoutComandoSaidaHorarioVerao_ECF;
						Util.GerarLog(TiposLog.ArquivoTXT, string.Format("Minutos de espera necessários para executar o comando (corrigido): {0}", minutosEspera));
					}
					if (minutosEspera > 0)
					{
						RetornoComunicacaoUsuario retornoMsg = CacheDados.ComunicacaoUsuario.ApresentarMensagemBloqueioHorarioVerao(minutosEspera);
						// Any Resultado other than 0 is treated as the operator cancelling; the
						// clock is then left unchanged until the next closing triggers this method
						// again.
						if ((int)retornoMsg.Resultado != 0)
						{
							Util.GerarLog(TiposLog.ArquivoTXT, "Usuário cancelou a espera para a execução do comando!");
							return;
						}
					}
				}
				// Reached when no wait was needed or the blocking wait returned 0.
				Util.GerarLog(TiposLog.ArquivoTXT, "Vai executar o comando de saída de horário de verão no ECF");
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando ajuste de horário de verão no ECF");
				acaoECF = new AjusteHorarioVerao(false);
				ret = ControleECF.Realizar(acaoECF);
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

				if (TratarRetornoECF(ret, "Não foi possível ajustar o relógio do ECF (saída do horário de verão).", true))
				{
					Util.GerarLog(TiposLog.ArquivoTXT, "O relógio do ECF foi ajustado (saída do horário de verão)!");
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O relógio do ECF foi ajustado (saída do horário de verão)");
				}
				else
				{
					Util.GerarLog(TiposLog.ArquivoTXT, "ERRO: O relógio do ECF NÃO foi ajustado (saída do horário de verão)! Mais detalhes no log de comunicação com o ECF");
				}
			}
		}

		///<summary>
		///Verifica se o último documento emitido foi uma Redução Z
		///</summary>
		///<param name="ultimaRZ">Última RZ no sistema.</param>
		private static bool verificarSeUltimoDocumentoEmitidoFoiReducaoZ(Data.ReducaoZ ultimaRZ)
		{
			int ultimoCOO = 0;
			// A failed COO read or a COO of 0 counts as "not a closing", so the daylight-saving
			// adjustment is skipped.
			if (!ObterContadorOrdemOperacao(ref ultimoCOO))
				return false;

			return (ultimoCOO > 0 && ultimoCOO == ultimaRZ.ContadorOrdemOperacao);
		}

		/// <summary>
		/// Faz a gravação no sistema de todos os dados da última Redução Z
		/// </summary>
		public static bool GravarDadosUltimaReducaoZ()
		{
			// Same as showing failure messages with rzPendente true, reached through the overloads
			// below.
			return GravarDadosUltimaReducaoZ(true);
		}

		/// <summary>
		/// Faz a gravação no sistema de todos os dados da última Redução Z
		/// </summary>
		/// <param name="mostrarMensagensFalhaComunicacaoECF">Para indicar se deve exibir as mensagens pro usuário caso falhe a leitura da RZ (geralmente false na carga da tela principal do sistema)</param>
		public static bool GravarDadosUltimaReducaoZ(bool mostrarMensagensFalhaComunicacaoECF)
		{
			return GravarDadosUltimaReducaoZ(mostrarMensagensFalhaComunicacaoECF, true);
		}

		/// <summary>
		/// Faz a gravação no sistema de todos os dados da última Redução Z
		/// </summary>
		/// <param name="mostrarMensagensFalhaComunicacaoECF">Para indicar se deve exibir as mensagens pro usuário caso falhe a leitura da RZ (geralmente false na carga da tela principal do sistema)</param>
		public static bool GravarDadosUltimaReducaoZ(bool mostrarMensagensFalhaComunicacaoECF, bool rzPendente)
		{
			bool verificouSincronismoDadosECF;
			List<int> idsVendasGeradasBaixaAbastecimentosPendentes;
			// The sync flag and the list of generated sale ids are discarded here.
			return GravarDadosUltimaReducaoZ(mostrarMensagensFalhaComunicacaoECF, rzPendente, out verificouSincronismoDadosECF, out idsVendasGeradasBaixaAbastecimentosPendentes);
		}

		/// <summary>
		/// Faz a gravação no sistema de todos os dados da última Redução Z
		/// </summary>
		/// <param name="mostrarMensagensFalhaComunicacaoECF">Para indicar se deve exibir as mensagens pro usuário caso falhe a leitura da RZ (geralmente false na carga da tela principal do sistema)</param>
		public static bool GravarDadosUltimaReducaoZ(bool mostrarMensagensFalhaComunicacaoECF, bool rzPendente, out bool verificouSincronismoDadosECF, out List<int> idsVendasGeradasBaixaAbastecimentosPendentes)
		{
			// Stores the printer's latest closing once and runs the procedures tied to it. Returns
			// true without any action in non-fiscal mode. Returns false when the printer was not
			// initialized, the system is in consult mode, or the till is not in operation.
			idsVendasGeradasBaixaAbastecimentosPendentes = null;
			verificouSincronismoDadosECF = false;

			if (ControleECF.Console) return true;

			if (!Sistema.InicializacaoECF)
				return false;

			if (Sistema.ModoConsulta) return false;

			if (Sistema.UltimoCaixa == null || Sistema.UltimoCaixa.Status != TiposStatusCaixa.Aberto)
				return false;
            
            acaoECF = new LeituraCRZ();
            ret = ControleECF.Realizar(acaoECF);

            // With messages suppressed, as at start-up, a failed CRZ read returns false silently;
            // otherwise it is raised first.
            if (!mostrarMensagensFalhaComunicacaoECF && !ret.SucessoComando)
                return false;

            if (!TratarRetornoECF(ret, "Não foi possível ler o número da última Redução Z emitida.", false))
				return false;

			short crz = Util.ToInt16(acaoECF.Resultado.ToString());

			// CRZ 0 means the printer has never closed a day. Only the monthly tank-measurement
			// report check runs, and a refusal there puts the system in consult mode.
			if (crz <= 0)
			{
				bool fezTratamento = Fiscal.TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(DateTime.Today, false);
				// Copies whether that check already synchronized the printer records, so the
				// procedures below do not repeat it.
				verificouSincronismoDadosECF = ControleECF.DadosECF.VerificouCadastrosECF;

				if (!fezTratamento)
				{
					Sistema.ModoConsulta = true;
					return false;
				}

				return true;
			}

			// Looks up the stored closing for this printer and CRZ; null means this closing has
			// not been saved yet.
			Data.ReducaoZ ultimaRZ = ReducaoZ.VerificarExistenciaReducaoZ(ControleECF.DadosECF, crz);
			bool novoRegistro = (ultimaRZ == null);

			// A stored closing still gets its procedures when they never finished, unless they are
			// already running; Sistema.ExecutandoProcedimentosVinculadosRZ blocks that re-entry.
			bool executarProcedimentoJaExecutado = (ultimaRZ != null && !ultimaRZ.ExecutouProcedimentosVinculadosAReducaoZ_PAFECF && !Sistema.ExecutandoProcedimentosVinculadosRZ);

			List<Data.UltimoEncerranteBico> listaUltimosEncerrantes = null;
			bool listaUltimosEncerrantesObtida = false;

			if (novoRegistro)
			{
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo dados da Redução Z");

				// The last nozzle totals are read from the database before the closing data are
				// fetched, and at most once per call thanks to listaUltimosEncerrantesObtida.
				if (Sistema.VersaoClientePadraoNacional && !listaUltimosEncerrantesObtida)
				{
					listaUltimosEncerrantes = DAO.RecuperarLista<Data.UltimoEncerranteBico>(null);
					listaUltimosEncerrantesObtida = true;
				}

				acaoECF = new LeituraDadosUltimaReducaoZ();
				ret = ControleECF.Realizar(acaoECF);

				if (!mostrarMensagensFalhaComunicacaoECF && !ret.SucessoComando)
				{
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
					return false;
				}

				if (!TratarRetornoECF(ret, "Não foi possível ler os dados da Redução Z.", false))
				{
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
					return false;
				}

				Data.ReducaoZ reducaoZ = (Data.ReducaoZ)acaoECF.Resultado;

				// A null closing, a CRZ of 0 or an unset movement date skips saving. The status is
				// still hidden and the procedures check below still runs for an existing record.
				if (reducaoZ != null && reducaoZ.ContadorReducaoZ > 0 && reducaoZ.DataMovimento > DateTime.MinValue)
				{
					// The CRZ read earlier must match the one inside the closing data. A mismatch
					// is logged with the raw printer data and nothing is saved.
					if (crz != reducaoZ.ContadorReducaoZ)
					{
						string msgErro = "Os dados da RZ retornados pelo ECF estão inconsistentes: CRZ: " + crz.ToString() + " - Num Serie ECF: " + ((ControleECF.DadosECF != null && ControleECF.DadosECF.NumeroSerie != null) ? ControleECF.DadosECF.NumeroSerie : "NULL");
						Util.GerarLog(TiposLog.ArquivoTXT, "ERRO: " + msgErro + "\r\nDados RZ: " + reducaoZ.DadosLeituraECF);
						CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
						return false;
					}

					//Salva os dados da última RZ no banco de dados

					bool fezTratamento = Fiscal.TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(reducaoZ.DataMovimento, false);
					verificouSincronismoDadosECF = ControleECF.DadosECF.VerificouCadastrosECF;

					if (!fezTratamento)
					{
						CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
						Sistema.ModoConsulta = true;
						return false;
					}

					// With no positive gross sales from the printer, the total is first derived
					// from the grand-total difference. If that is still not positive, it is read
					// with a dedicated command keyed by this closing's CRZ and COO.
					if (reducaoZ.TotalVendaBruta <= 0)
					{
						reducaoZ.TotalVendaBruta = ReducaoZ.ObterTotalVendaBrutaSubtraindoUltimoGT(reducaoZ);

						if (reducaoZ.TotalVendaBruta <= 0)
						{
							//O método acima pode retornar valor zero em algumas situações, por exemplo com a inclusão de novos TotalizadoresNãoFiscaisAcumulados nos arquivos de configuração
							//Nesse caso vamos tentar calcular através do LeituraTotalVendaBrutaReducaoZ
							LeituraTotalVendaBrutaReducaoZ leituraTotalVendaBrutaReducaoZ = new LeituraTotalVendaBrutaReducaoZ();
							leituraTotalVendaBrutaReducaoZ.CRZ = reducaoZ.ContadorReducaoZ;
							leituraTotalVendaBrutaReducaoZ.COO = reducaoZ.ContadorOrdemOperacao;

							ret = ControleECF.Realizar(leituraTotalVendaBrutaReducaoZ);
							if (ret.SucessoComando)
								reducaoZ.TotalVendaBruta = Util.ToDouble(leituraTotalVendaBrutaReducaoZ.Resultado.ToString());
						}
					}

					// Negative totals become 0, and the value is rounded to cents before saving;
					// for example 1234.567 is stored as 1234.57.
					if (reducaoZ.TotalVendaBruta < 0) reducaoZ.TotalVendaBruta = 0;

					reducaoZ.TotalVendaBruta = Math.Round(reducaoZ.TotalVendaBruta, 2);

					ReducaoZ.Incluir(reducaoZ);

					// Clearing the cached movement date makes ObterDataMovimento ask the printer
					// again for the new day.
					ControleECF.DadosECF.DataMovimento = DateTime.MinValue;

					// A newly saved closing always gets its procedures, and becomes the ultimaRZ
					// they receive.
					executarProcedimentoJaExecutado = true;
					ultimaRZ = reducaoZ;

					//Obtem o estado do ECF referente ao Horário do Verão e verifica se é diferente do estado desejado pro Estado/Ano
					if (DadosECFAtual != null && DadosECFAtual.IdFabricante != 38)
					{
						if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControleHorarioVerao) == "s" || File.Exists(Path.Combine(Util.PastaExecutavel, "HorarioVerao.cfg")))
							tratarAjusteHorarioVerao(ultimaRZ);
					}
				}

				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			}

            if (executarProcedimentoJaExecutado)
            {
                // This flag is set while the procedures run, so a nested call of this method does
                // not start them again.
                Sistema.ExecutandoProcedimentosVinculadosRZ = true;

				// Synchronization runs at most once per call and is skipped when the
				// monthly-report step already checked the printer records.
				if (!verificouSincronismoDadosECF)
				{
					VerificarSincronismoDados();
					verificouSincronismoDadosECF = true;
                }

				//Se a versão é de padrão nacional, e a Lista de encerrantes não foi preenchida, preenche.
				if (Sistema.VersaoClientePadraoNacional && !listaUltimosEncerrantesObtida)
				{
					listaUltimosEncerrantes = DAO.RecuperarLista<Data.UltimoEncerranteBico>(null);
					listaUltimosEncerrantesObtida = true;
				}

				// The procedures may generate sales from pending fuel dispenses; their ids are
				// returned to the caller through the out list.
				Fiscal.ExecutarProcedimentosLogoAposEmissaoRZ(ultimaRZ, rzPendente, out idsVendasGeradasBaixaAbastecimentosPendentes, listaUltimosEncerrantes);

                // The record is marked done and saved only after the procedures return.
                ultimaRZ.ExecutouProcedimentosVinculadosAReducaoZ_PAFECF = true;
                ReducaoZ.Atualizar(ultimaRZ);

                Sistema.ExecutandoProcedimentosVinculadosRZ = false;

				//Mensagem de alerta do desligamento da emissão automática da RZ
				if (Sistema.VersaoClientePadraoNacional && ultimaRZ.RZEmitidaAutomaticamentePeloECF)
				{
					string msg = "ATENÇÃO! O ECF está configurado para emitir a Redução Z de forma automática.\r\n" +
								 "É extremamente recomendável desprogramar a emissão automática da Redução Z.\r\n" +
								 "\r\n" +
								 "Favor providenciar esse ajuste urgentemente, solicitando a intervenção técnica!";

					Util.GerarLog(TiposLog.ArquivoTXT, msg);

					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Alerta);
				}

				if (Sistema.VersaoClientePadraoNacional)
                    Fiscal.TratarPendenciaEnvioArquivoPAF();

			}

			return true;
		}

		/// <summary>
		/// Interpreta o texto de retorno da DLL/COM do ECF e converte em algum resultado/chamada estilo .NET/Windows Form.
		/// Caso o código de retorno identifique que apesar de ter ocorrido um erro, uma mensagem do tipo Aviso é warning,
		/// a tela principal (TPrincipal) será notificada caso ela tenha se inscrito no evento "EventoErroECF" para o devido
		/// tratamento de exibir a mensagem ao usuário.
		/// </summary>
		/// <param name="retornoECF">Resposta obtida em uma chamada à ControleECF.Realizar()</param>
		/// <returns>True indicando que a comunicação com o ECF foi bem sucedida. False caso a comunicação tenha falhado.</returns>
		public static bool TratarRetornoECFObjeto(object retornoECF, string mensagemFalha, bool mostrarAvisos)
		{
			// The object is cast back to RetornoECF; any other type throws InvalidCastException.
			return TratarRetornoECF((RetornoECF)retornoECF, mensagemFalha, mostrarAvisos);
		}
		/// <summary>
		/// Interpreta o texto de retorno da DLL/COM do ECF e converte em algum resultado/chamada estilo .NET/Windows Form.
		/// Caso o código de retorno identifique que apesar de ter ocorrido um erro, uma mensagem do tipo Aviso é warning,
		/// a tela principal (TPrincipal) será notificada caso ela tenha se inscrito no evento "EventoErroECF" para o devido
		/// tratamento de exibir a mensagem ao usuário.
		/// </summary>
		/// <param name="retornoECF">Resposta obtida em uma chamada à ControleECF.Realizar()</param>
		/// <returns>True indicando que a comunicação com o ECF foi bem sucedida. False caso a comunicação tenha falhado.</returns>
		public static bool TratarRetornoECF(RetornoECF retornoECF, string mensagemFalha, bool mostrarAvisos)
		{
			// Always returns SucessoComando. The only side effect is raising EventoErroECF, which
			// happens when the printer returned a message that is not a warning, or is a warning
			// and mostrarAvisos is true. An empty message means nothing to report, even on
			// failure.
			if (string.IsNullOrEmpty(retornoECF.Mensagem))
				return retornoECF.SucessoComando;

			if (!mostrarAvisos && retornoECF.TipoMensagem == TiposMensagemRetornoECF.Aviso)
				return retornoECF.SucessoComando;

			// With no subscriber, failures reach the user only through the caller's own handling
			// of the return value.
			if (EventoErroECF != null)
				EventoErroECF(retornoECF.TipoMensagem, retornoECF.Mensagem, retornoECF.RetornoDetalhadoECF, mensagemFalha);

			return retornoECF.SucessoComando;
		}

		/// <summary>
		/// Retorna o último coo (contador de ordem de operação).
		/// Caso o valor esteja zerado, a impressora fiscal não responde aos pedidos do sistema.
		/// </summary>
		/// <returns></returns>
		public static bool ObterContadorOrdemOperacao(ref int ultimoCOO)
		{
			// permitirTratamentoErro defaults to false.
			return ObterContadorOrdemOperacao(ref ultimoCOO, false);
		}

		/// <summary>
		/// Obtem o contador de ordem de operação
		/// </summary>
		/// <param name="ultimoCOO">Parâmetro de retorno informando o último COO na impressora fiscal</param>
		public static bool ObterContadorOrdemOperacao(ref int ultimoCOO, bool permitirTratamentoErro)
		{
			// ultimoCOO is 0 on every failure path.
			ultimoCOO = 0;

			// Non-fiscal mode with a configured printer reports that printer's last document
			// number. Without one it reports 0 with success.
			if (Console && ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
			{
				ultimoCOO = ComunicacaoImpressoraNaoFiscal.NumeroUltimoDocumentoImpresso;
				return true;
			}

			if (Console) return true;

			acaoECF = new LeituraCOO();
			ret = Melnorel.RenlaZa.ECF.ControleECF.Realizar(acaoECF, permitirTratamentoErro);

			// During TEF printing a failed read returns false quietly, without raising
			// EventoErroECF.
			if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
				return false;

			if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
				return false;

			// Resultado is parsed from its text, so a numeric string or a boxed number both work.
			ultimoCOO = Util.ToInt32(acaoECF.Resultado.ToString());

			return true;
		}

		/// <summary>
		/// Obtém as informações mais atualizadas do cupom aberto
		/// </summary>
		public static bool ObterDadosCupomAberto(Data.Venda venda, TiposVenda tipoCupom)
		{
			// The CRO comes from the cached printer data rather than a new read; non-fiscal mode
			// stores 0.
			if (Console)
				venda.NumeroCRO = 0;
			else
				venda.NumeroCRO = (int)ControleECF.DadosECF.ContadorReinicioOperacao;

			// Each failed read returns false and leaves the sale partly filled with the values
			// read so far.
			acaoECF = new LeituraCOO();
			ret = Melnorel.RenlaZa.ECF.ControleECF.Realizar(acaoECF);
			if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
				return false;
			venda.NumeroCOO = Util.ToInt32(acaoECF.Resultado.ToString());

			//Vendas do tipo Troca de Forma de pagamento não incrementam o CCF
			if (tipoCupom != TiposVenda.TrocaDeFormaDePagamento)
			{
				acaoECF = new LeituraCCF();
				ret = ControleECF.Realizar(acaoECF);
				if (!TratarRetornoECF(ret, "Não foi possível ler o contador de cupons fiscais.", false))
					return false;
				venda.NumeroCCF = Util.ToInt32(acaoECF.Resultado.ToString());
			}

			// Reads the receipt's opening time (second flag true); DateTime.MinValue signals that
			// the read failed.
			venda.DataHoraInicioOperacaoECF = ObterDataHoraUltimoDocumentoMFD(true, true);
			if (venda.DataHoraInicioOperacaoECF == DateTime.MinValue)
				return false;

			venda.DataMovimentoECF = ObterDataMovimento();
			if (venda.DataMovimentoECF == DateTime.MinValue)
				return false;

			return true;
		}

		/// <summary>
		/// Lê a data/hora do último documento emitido no ECF.
		/// </summary>
		/// <param name="obterHoraAberturaDocumento">Indica se deve ser lida a hora de abertura do documento</param>
		/// <returns>Data/hora lida ou DateTime.MinValue em caso de falha</returns>
		public static DateTime ObterDataHoraUltimoDocumentoMFD(bool permitirTratamentoErro, bool obterHoraAberturaDocumento)
		{
			// This local acaoECF hides the shared field, so this read leaves the shared field
			// untouched.
			LeituraDataHoraUltimoDocumentoMFD acaoECF = new LeituraDataHoraUltimoDocumentoMFD();
			acaoECF.HoraAberturaDocumento = obterHoraAberturaDocumento;

			ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);

			if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
				return DateTime.MinValue;

			if (!TratarRetornoECF(ret, "Não foi possível ler a data/hora do último documento do ECF.", false))
				return DateTime.MinValue;

			return (DateTime)acaoECF.Resultado;
		}

		public static DateTime ObterDataMovimento()
		{
			// Non-fiscal mode, or no loaded printer data, uses today's date with no printer
			// access.
			if (Console || ControleECF.DadosECF == null)
				return DateTime.Today;

			// A cached movement date after the cutoff in the code is trusted without asking the
			// printer. Anything earlier, including the MinValue set after a closing, triggers a
			// read. The value read is not cached here; ArmazenarDataMovimentoECF does that.
			if (ControleECF.DadosECF.DataMovimento > new DateTime(2015, 01, 01))
				return ControleECF.DadosECF.DataMovimento;

			acaoECF = new LeituraDataMovimento();
			ret = ControleECF.Realizar(acaoECF, true);

			if (!TratarRetornoECF(ret, "Não foi possível ler a data de movimento na impressora fiscal.", false))
				return DateTime.MinValue;

			DateTime dataMovimento = (DateTime)acaoECF.Resultado;

			return dataMovimento;
		}

		internal static void ArmazenarDataMovimentoECF(DateTime dataMovimentoECF)
		{
			// Requires loaded printer data; with DadosECF null this throws.
			ControleECF.DadosECF.DataMovimento = dataMovimentoECF;
		}

		/// <summary>
		/// Retorna o indíce impressora fiscal para uma alíquota
		/// </summary>
		/// <returns>Indíce da aliquota</returns>
		public static short ObterIndiceAliquota(double percentual, bool iss)
		{
			// Returns -1 when no rate of the requested kind matches.
			short indice = -1;

			foreach (AliquotaECF aliquota in ControleECF.Aliquotas)
			{
				// ISS rates are matched only when iss is true, and all other rates only when it is
				// false.
				if ((!iss && aliquota.TipoAliquota == TipoImpostoECF.ISS) ||
					(iss && aliquota.TipoAliquota != TipoImpostoECF.ISS))
					continue;

				// The comparison is exact on double: 18.0 matches 18, but a computed 17.999999
				// does not.
				if (percentual == aliquota.Percentual)
				{
					indice = aliquota.IndiceECF;
					break;
				}
			}

			return indice;
		}

		/// <summary>
		/// Compara se existe um Eventhandler para tratar as mensagens de erro do ECF
		/// </summary>
		public static bool EventoErroECF_PossuiHandler
		{
			get { return EventoErroECF != null; }
		}

		/// <summary>
		/// Define a mensagem promocional do aplicativo
		/// </summary>
		private static void definirMensagemAplicativo()
		{
			// Expects at least two promotional lines, which are sent together in one command.
			string linha1 = Sistema.InformacoesAplicativo.LinhasMensagemPromocionalCupom[0];
			string linha2 = Sistema.InformacoesAplicativo.LinhasMensagemPromocionalCupom[1];

			ControleECF.Realizar(new DefinicaoMensagemAplicativo(linha1, linha2));
		}

		/// <summary>
		/// Efetua a impressão do comprovante de recebimento não fiscal
		/// </summary>
		/// <param name="valor">Valor do recebimento</param>
		/// <param name="pagamentos">Informações do pagamento eleito pelo cliente</param>
		public static RetornoECF ImprimirRecebimentoNaoFiscal(double valor, List<Data.Pagamento> pagamentos, int indiceTotalizadorNaoFiscal, string descricaoTotalizadorNaoFiscal, out bool emitiuComprovanteRecebimentoNaoFiscalEspecifico)
		{
			return ImprimirRecebimentoNaoFiscal(valor, pagamentos, indiceTotalizadorNaoFiscal, descricaoTotalizadorNaoFiscal, out emitiuComprovanteRecebimentoNaoFiscalEspecifico, false);
		}

		/// <summary>
		/// Efetua a impressão do comprovante de recebimento não fiscal
		/// </summary>
		/// <param name="valor">Valor do recebimento</param>
		/// <param name="pagamentos">Informações do pagamento eleito pelo cliente</param>
		public static RetornoECF ImprimirRecebimentoNaoFiscal(double valor, List<Data.Pagamento> pagamentos, int indiceTotalizadorNaoFiscal, string descricaoTotalizadorNaoFiscal, out bool emitiuComprovanteRecebimentoNaoFiscalEspecifico, bool comprovanteJaAberto)
		{
			// With a totalizer index, prints a non-fiscal receipt through open, item, subtotal,
			// total, payments and close; a failing step cancels it. Whenever that receipt was not
			// emitted, including when no index was given, a cash supply of the full value in
			// "Dinheiro" is emitted instead, and its return replaces retornoECF.
			RetornoECF retornoECF = null;

			emitiuComprovanteRecebimentoNaoFiscalEspecifico = false;

			// Non-fiscal mode prints a generic non-fiscal operation slip and returns without the
			// supply fallback.
			if (Console)
			{
				string mensagemErro;
				if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal(descricaoTotalizadorNaoFiscal, valor, pagamentos, out mensagemErro))
					return new RetornoECF() { SucessoComando = true };
				else
					return new RetornoECF() { SucessoComando = false, TipoMensagem = TiposMensagemRetornoECF.Erro, Mensagem = mensagemErro };
			}

			if (indiceTotalizadorNaoFiscal > 0)
			{
				// When the caller already opened the receipt, opening is skipped and the sequence
				// starts at the item.
				if (!comprovanteJaAberto)
					retornoECF = AbrirRecebimentoNaoFiscal("", "", "");

				if (comprovanteJaAberto || (retornoECF != null && retornoECF.SucessoComando))
				{
				    retornoECF = RegistrarItemRecebimentoNaoFiscal(indiceTotalizadorNaoFiscal, valor);
				    if (retornoECF.SucessoComando)
				    {
				        retornoECF = SubtotalizarRecebimentoNaoFiscal();
				        if (retornoECF.SucessoComando)
				        {
				            retornoECF = TotalizarRecebimentoNaoFiscal();
				            if (retornoECF.SucessoComando)
				            {
				                bool erroLancamentoPagamentos = false;
				                // The first payment that fails stops the loop; the payments
				                // already sent stay on the receipt until it is cancelled below.
				                foreach (Data.Pagamento pgto in pagamentos)
				                {
				                    retornoECF = RegistrarFormaPagamento(pgto, true);
				                    if (!retornoECF.SucessoComando)
				                    {
				                        erroLancamentoPagamentos = true;
				                        break;
				                    }
				                }

				                if (!erroLancamentoPagamentos)
				                {
				                    retornoECF = FecharRecebimentoNaoFiscal("");
									if (retornoECF.SucessoComando)
										emitiuComprovanteRecebimentoNaoFiscalEspecifico = true;
				                }
				            }
				        }
				    }

				    // Cancels the partial receipt; this runs only when the sequence actually
				    // started.
				    if (!retornoECF.SucessoComando)
				        CancelarRecebimentoNaoFiscal("", "", "");
				}
			}
			else
			{
				// Without a totalizer, a non-fiscal receipt still open on the printer is cancelled
				// before the supply is emitted.
				AcaoECF verificacaoDocumentoAberto = new VerificacaoDocumentoAberto();
				retornoECF = ControleECF.Realizar(verificacaoDocumentoAberto);

				if (retornoECF != null && retornoECF.SucessoComando && (verificacaoDocumentoAberto.Resultado as TipoDocumentoECF?) == TipoDocumentoECF.ComprovanteOperacaoNaoFiscal)
					CancelarRecebimentoNaoFiscal("", "", "");
			}

			if (!emitiuComprovanteRecebimentoNaoFiscalEspecifico)
				EmitirSuprimento(valor, "Dinheiro", out retornoECF);

			return retornoECF;
		}
		
		///<summary>
		///Verifica quais são os índices de Totalizador Não Fiscal estão cadastrados no ECF
		///</summary>
		private static void verificarTotalizadoresNaoFiscais()
		{
			// Each named totalizer's index is reset to -1, then set from Resultado when the
			// printer command succeeds, so -1 afterwards means the printer gave no index for that
			// name.
			Quitacao.IndiceTotalizadorNaoFiscalECFQuitacao = -1;
			ProgramacaoTotalizadorNaoFiscal pt = new ProgramacaoTotalizadorNaoFiscal();
			pt.Nome = "Recebimento Cli"; //Comando Gerencial Externo GZ na Bematech.

			ret = ControleECF.Realizar(pt);
			if (ret.SucessoComando)
				Quitacao.IndiceTotalizadorNaoFiscalECFQuitacao = Util.ToInt32(pt.Resultado.ToString());

			PDV.IndiceTotalizadorNaoFiscalECFReceita = -1;
			pt = new ProgramacaoTotalizadorNaoFiscal();
			pt.Nome = "Receitas Div."; //Comando Gerencial Externo CA na Bematech

			ret = ControleECF.Realizar(pt);
			if (ret.SucessoComando)
				PDV.IndiceTotalizadorNaoFiscalECFReceita = Util.ToInt32(pt.Resultado.ToString());

			Caixa.IndiceTotalizadorNaoFiscalHaverCliente = -1;
			pt = new ProgramacaoTotalizadorNaoFiscal();
			pt.Nome = "Haver Cliente"; //Comando Gerencial Externo C8 na Bematech

			ret = ControleECF.Realizar(pt);
			if (ret.SucessoComando)
				Caixa.IndiceTotalizadorNaoFiscalHaverCliente = Util.ToInt32(pt.Resultado.ToString());

			Caixa.IndiceTotalizadorNaoFiscalRPS = -1;
			pt = new ProgramacaoTotalizadorNaoFiscal();
			pt.Nome = "SERVICO - RPS";

			ret = ControleECF.Realizar(pt);
			if (ret.SucessoComando)
				Caixa.IndiceTotalizadorNaoFiscalRPS = Util.ToInt32(pt.Resultado.ToString());


			PDV.IndiceTotalizadorNaoFiscalECFTrocaFormasPgto = -1;
			pt = new ProgramacaoTotalizadorNaoFiscal();
			pt.Nome = "Troca Pgto";

			ret = ControleECF.Realizar(pt);
			if (ret.SucessoComando)
				PDV.IndiceTotalizadorNaoFiscalECFTrocaFormasPgto = Util.ToInt32(pt.Resultado.ToString());

			PDV.IndiceTotalizadorNaoFiscalECFRecargaCelular = -1;
			pt = new ProgramacaoTotalizadorNaoFiscal();
			pt.Nome = "Recarga Celular";

			ret = ControleECF.Realizar(pt);
			if (ret.SucessoComando)
				PDV.IndiceTotalizadorNaoFiscalECFRecargaCelular = Util.ToInt32(pt.Resultado.ToString());

			// The bill-payment totalizer is only checked when the banking correspondent feature is
			// active; otherwise its index keeps its previous value.
			if (Sistema.CorrespondenteBancarioAtivo)
			{
				PDV.IndiceTotalizadorNaoFiscalECFPagamentoConta = -1;
				pt = new ProgramacaoTotalizadorNaoFiscal();
				pt.Nome = "Receb. Conta";

				ret = ControleECF.Realizar(pt);
				if (ret.SucessoComando)
					PDV.IndiceTotalizadorNaoFiscalECFPagamentoConta = Util.ToInt32(pt.Resultado.ToString());
			}
		}
		
		///<summary>
		///Verifica quais são os tipos de Relatórios Gerenciais que estão cadastrados no ECF
		///</summary>
		private static void verificarTiposRelatoriosGerenciais()
		{
			// Same pattern for gerencial report types: each Fiscal index is reset to -1, then set
			// from the printer's answer for that name.
			Fiscal.IndiceTipoRelatorioGerencialIdentificacaoPAFECF = -1;
			ProgramacaoTipoRelatorioGerencial ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "IDENT. PAF-ECF";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialIdentificacaoPAFECF = Util.ToInt32(ptrg.Resultado.ToString());
			
			Fiscal.IndiceTipoRelatorioGerencialMeiosPagamento = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "MEIOS PAGAMENTO";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialMeiosPagamento = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialControleEncerrantes = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "ENCERRANTES";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialControleEncerrantes = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialAbastecimentosPendentes = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "ABAST.PENDENTES";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialAbastecimentosPendentes = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialCaixa = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "RELAT. CAIXA";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialCaixa = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialParametrosConfiguracao = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "PARAMETROS CONF";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialParametrosConfiguracao = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialTEF = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "TEF";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialTEF = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialFidelidade = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "FIDELIDADE";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialFidelidade = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialRPS = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			// "SERVICO - RPS" is also looked up as a non-fiscal totalizer above; the two lookups
			// are independent and fill different indexes.
			ptrg.Nome = "SERVICO - RPS";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialRPS = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialVendaPrazo = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "VENDA A PRAZO";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialVendaPrazo = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialDetalheTroco = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "DETALHE TROCO";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialDetalheTroco = Util.ToInt32(ptrg.Resultado.ToString());
            
            Fiscal.IndiceTipoRelatorioGerencialRecebimentoCliente = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "RECEBIMENTO";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialRecebimentoCliente = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialEstoque = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "ESTOQUE";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialEstoque = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialAfericao = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "AFERICAO";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialAfericao = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "DESCONT.ENCERR.";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialComunicacaoBicos = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "COMUNIC. BICO";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialComunicacaoBicos = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialConferenciaConta = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "CONF. CONTA";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialConferenciaConta = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialContasAbertas = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "CONTAS ABERTAS";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialContasAbertas = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialTransferenciaItensEntreContas = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "TRANSF. CONTAS";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialTransferenciaItensEntreContas = Util.ToInt32(ptrg.Resultado.ToString());

			Fiscal.IndiceTipoRelatorioGerencialRecargaCelular = -1;
			ptrg = new ProgramacaoTipoRelatorioGerencial();
			ptrg.Nome = "RECARGA CELULAR";

			ret = ControleECF.Realizar(ptrg);
			if (ret.SucessoComando)
				Fiscal.IndiceTipoRelatorioGerencialRecargaCelular = Util.ToInt32(ptrg.Resultado.ToString());
		}

		///<summary>
		///Verifica quais são as Formas de Pagamento estão cadastradas no ECF
		///</summary>
		private static void verificarFormasPagamento()
		{
			// Runs only for printers that ControleECF says need payment methods registered, and
			// only when default payment methods exist.
			if (!ControleECF.NecessitaCadastroFormasPagamento)
				return;

			if (Util.IsNullOrEmpty(CacheDados.FormasPagamentoPadrao))
				return;

			List<string> nomesFormasPagamento = new List<string>();

			// Descriptions are collected without duplicates, since several payment methods can
			// share one printer description.
			foreach (Data.FormaPagamentoPadrao fp in CacheDados.FormasPagamentoPadrao)
			{
				if (!nomesFormasPagamento.Contains(fp.FormaPagamento.DescricaoECF))
				{
					nomesFormasPagamento.Add(fp.FormaPagamento.DescricaoECF);
				}
			}

			CadastroFormasPagamento cfp = new CadastroFormasPagamento();
			cfp.NomesFormasPagamento = nomesFormasPagamento;

			ret = ControleECF.Realizar(cfp);
			// A failure is logged and shown to the operator but does not stop the rest of the
			// synchronization.
			if (!ret.SucessoComando)
			{
				string msg = "ATENÇÃO! Não foi possível incluir no ECF todas as formas de pagamento necessárias.\r\n" +
							 "Algumas formas de pagamento podem ser registradas incorretamente!\r\n" +
							 "\r\n" +
							 "Entre em contato com o suporte técnico.";

				Util.GerarLog(TiposLog.ArquivoTXT, "ERRO: " + msg);

				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
			}
		}

		/// <summary>
		/// Utilizado para atualizar os sincronismos de dados do ponto de venda do lado da impressora fiscal (se necessários)
		/// </summary>
		public static void VerificarSincronismoDados()
		{
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Sincronizando dados com o ECF");

			// The application message is rewritten only when the certificate or the build is newer
			// than the last sync. The newer of the two dates is then stored as the sync time.
			// Example: build newer than both certificate and last sync → message sent, sync time =
			// build date; the next call finds neither newer and skips it.
			if (Sistema.Registro.DataGeracaoCertificado > ControleECF.DadosECF.DataHoraSincronismoDados ||
				AssemblyExtraInfo.BuildDate > ControleECF.DadosECF.DataHoraSincronismoDados)
			{
				//Armazena a mensagem do Aplicativo na impressora fiscal
				definirMensagemAplicativo();

				if (Sistema.Registro.DataGeracaoCertificado > AssemblyExtraInfo.BuildDate)
					ControleECF.DadosECF.DataHoraSincronismoDados = Sistema.Registro.DataGeracaoCertificado;
				else
					ControleECF.DadosECF.DataHoraSincronismoDados = AssemblyExtraInfo.BuildDate;

				DAO.Salvar(ControleECF.DadosECF);
			}

			// Totalizers, report types and payment methods are checked on every call, whatever the
			// sync date.
			verificarTotalizadoresNaoFiscais();
			verificarTiposRelatoriosGerenciais();
			verificarFormasPagamento();

			// Lets GravarDadosUltimaReducaoZ skip a second synchronization.
			ControleECF.DadosECF.VerificouCadastrosECF = true;

			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		}

		/// <summary>
		/// Encaminha o texto para ser impresso como relatório gerencial
		/// </summary>
		/// <param name="texto">Texto de impressão</param>
		public static bool ImprimirRelatorioGerencial(string texto)
		{
			// -1 is passed as the report type index.
			return ImprimirRelatorioGerencial(-1, texto);
		}

		/// <summary>
		/// Encaminha o texto para ser impresso como relatório gerencial
		/// </summary>
		/// <param name="indiceTipoRelatorioGerencial">índice do relatório gerencial</param>
		/// <param name="texto">Texto de impressão</param>
		public static bool ImprimirRelatorioGerencial(int indiceTipoRelatorioGerencial, string texto)
		{
			return ImprimirRelatorioGerencial(indiceTipoRelatorioGerencial, null, texto);
		}

		/// <summary>
		/// Encaminha o texto para ser impresso como comprovante de credito/débito
		/// </summary>
		/// <param name="texto">Texto de impressão</param>
		public static bool ImprimirComprovanteCreditoDebito(string texto, int coo, string descricaoFormaPgto, double valorPgto)
		{
			// Open, print and close each run only if the previous step succeeded. TratarRetornoECF
			// receives the return of the last step that ran.
			texto = Util.RemoverCaracteresNaoImprimiveis(texto);

			ret = ControleECF.Realizar(new AberturaComprovanteCreditoDebito() { Coo = coo, DescricaoFormaPagamento = descricaoFormaPgto, Valor = valorPgto }, true);

			if (ret.SucessoComando)
			{
				ret = ControleECF.Realizar(new ImpressaoComprovanteCreditoDebito() { Texto = texto }, true);

				if (ret.SucessoComando)
					ret = ControleECF.Realizar(new FechamentoComprovanteCreditoDebito(), true);
			}

			TratarRetornoECF(ret, "Não foi possível completar a impressão", false);
			return ret.SucessoComando;
		}

		/// <summary>
		/// Encaminha o texto para ser impresso como relatório gerencial
		/// </summary>
		/// <param name="indiceTipoRelatorioGerencial">índice do relatório gerencial</param>
		/// <param name="titulo">Texto de cabeçalho a ser impresso</param>
		/// <param name="texto">Texto de impressão</param>
		public static bool ImprimirRelatorioGerencial(int indiceTipoRelatorioGerencial, string titulo, string texto)
		{
			// titulo is used only by the non-fiscal printer; the fiscal report is opened with an
			// empty title.
			texto = Util.RemoverCaracteresNaoImprimiveis(texto);

			if (Console)
			{
				string mensagemErro;
				if (ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(titulo, texto, out mensagemErro))
				{
					return true;
				}
				else
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível completar a impressão.\r\n\r\nDetalhes: " + mensagemErro, TiposMensagem.Erro);
					return false;
				}
			}

			ret = ControleECF.Realizar(new AberturaRelatorioGerencial(indiceTipoRelatorioGerencial, string.Empty), true);

			if (ret.SucessoComando)
			{
				ret = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(texto), true);

				if (ret.SucessoComando)
					ret = ControleECF.Realizar(new FechamentoRelatorioGerencial(), true);
			}

			TratarRetornoECF(ret, "Não foi possível completar a impressão", false);
			return ret.SucessoComando;
		}

		/// <summary>
		/// Efetua a impressão do relatório gerencial com tratamento para entrar em loop para reimprimir caso ocorre algum erro na impressão. Usado somente na emissão do comprovante de recebimento de crediário
		/// </summary>
		/// <returns></returns>
		public static bool ImprimirRelatorioGerencialComTratamentoReinicioEmCasoErro(int indiceTipoRelatorioGerencial, string titulo, string texto)
		{
			texto = Util.RemoverCaracteresNaoImprimiveis(texto);

			// When the non-fiscal printer's document queue is in use, printing is handed entirely
			// to it with its own retry flag, skipping the loop below.
			if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
			{
				string mensagemErro;
				return ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(titulo, texto, out mensagemErro, true);
			}

			bool sucesso = true;
			bool repetirCmdImpressao = false;

			// Repeats until printing succeeds or the operator declines to retry.
			do
			{
				bool primeiraVez = (!repetirCmdImpressao);
				sucesso = true;
				repetirCmdImpressao = false;

				if (Console)
				{
					string mensagemErro;
					sucesso = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(titulo, texto, out mensagemErro);
				}
				else
				{
					ret.SucessoComando = true;

					// Fazer tratamento para resolver algum relatório gerencial pendente caso seja uma segunda (ou mais) tentativa de impressão (exemplo: o ECF ficou offline antes do relatório que foi enviado ser impresso e estava pendente na impressora)
					if (!primeiraVez)
					{
						ret.SucessoComando = TratarDocumentoAberto(false, out primeiraVez);
					}

					if (ret.SucessoComando)
					{
						// These steps pass false to Realizar, unlike ImprimirRelatorioGerencial,
						// which passes true.
						ret = ControleECF.Realizar(new AberturaRelatorioGerencial(indiceTipoRelatorioGerencial, string.Empty), false);
						if (ret.SucessoComando)
						{
							ret = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(texto), false);
							if (ret.SucessoComando)
								ret = ControleECF.Realizar(new FechamentoRelatorioGerencial(), false);
						}
					}

					sucesso = ret.SucessoComando;
				}

				// The retry question depends only on the outcome; no printer message is raised
				// through TratarRetornoECF on this path.
				if (!sucesso)
					repetirCmdImpressao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Houve um erro na impressão do comprovante.\r\nPor favor, verifique se a impressora está ligada e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?", TiposMensagem.Erro, true);
			} while (repetirCmdImpressao);

			return sucesso;
		}

		/// <summary>
		/// Obtém os totalizadores parciais tributados da impressora fiscal que estão listados em ECF.TotalizadoresParciaisTributados
		/// </summary>
		/// <returns>Lista de totalizadores parciais da impressora fiscal</returns>
		internal static List<TotalizadorParcialReducaoZ> ObterTotalizadoresParciaisTributados()
		{
			// Returns null on failure without raising a message.
			LeituraTotalizadoresParciaisTributados acaoECF = new LeituraTotalizadoresParciaisTributados();
			ret = ControleECF.Realizar(acaoECF, true);

			if (!ret.SucessoComando) return null;

			return acaoECF.Resultado as List<TotalizadorParcialReducaoZ>;
		}

		/// <summary>
		/// Imprime uma Sangria
		/// </summary>
		/// <param name="valor">Valor da Sangria em reais</param>
		internal static bool ImprimirSangria(double valor)
		{
			// Unlike EmitirSangria, this does not store the latest closing before the withdrawal.
			if (Console)
			{
				string mensagemErro;
				if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Sangria", valor, null, out mensagemErro))
				{
					return true;
				}
				else
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir a Sangria" + (Util.IsNullOrTrimEmpty(mensagemErro) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemErro),
																	   TiposMensagem.Erro);
					return false;
				}
			}

			ret = ControleECF.Realizar(new EmissaoSangria(valor), true);

			return TratarRetornoECF(ret, "Não foi possível imprimir a Sangria", false);
		}

		/// <summary>
		/// Imprime um suprimento
		/// </summary>
		/// <param name="valor">Valor do suprimento em reais</param>
		internal static bool ImprimirSuprimento(double valor)
		{
			if (Console)
			{
				string mensagemErro;
				if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Suprimento", valor, null, out mensagemErro))
				{
					return true;
				}
				else
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir o Suprimento" + (Util.IsNullOrTrimEmpty(mensagemErro) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemErro),
																	   TiposMensagem.Erro);
					return false;
				}
			}

			// The supply is always recorded as "Dinheiro".
			ret = ControleECF.Realizar(new EmissaoSuprimento(valor, "Dinheiro"), true);

			return TratarRetornoECF(ret, "Não foi possível imprimir o Suprimento.", false);
		}

		/// <summary>
		/// Lê o relógio da impressora fiscal
		/// </summary>
		internal static DateTime ObterDataHora()
		{
			LeituraRelogio acaoECF = new LeituraRelogio();
			ret = ControleECF.Realizar(acaoECF);

			DateTime resultado = DateTime.MinValue;
			// A missing Resultado, or one that is not a DateTime, reads as MinValue. The error is
			// raised only then, and MinValue is returned even if TratarRetornoECF reports success.
			if (acaoECF.Resultado != null) resultado = (acaoECF.Resultado as DateTime?) ?? DateTime.MinValue;
			if (resultado <= DateTime.MinValue)
			{
				if (!TratarRetornoECF(ret, "Não foi possível ler o relógio do ECF", false))
					return DateTime.MinValue;
			}

			return resultado;
		}

		public static DateTime ObterDataHoraECF()
		{
			// Unlike ObterDataHora, this goes straight to ControleECF and raises no message;
			// tratarAjusteHorarioVerao treats MinValue from it as a failed read.
			return ControleECF.ObterDataHoraECF();
		}

		public static bool EmitirSuprimento(double valor, string formaPgto)
		{
			if (Console)
			{
				string mensagemErro;
				if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Suprimento", valor, null, out mensagemErro))
				{
					return true;
				}
				else
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir o Suprimento" + (Util.IsNullOrTrimEmpty(mensagemErro) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemErro),
																	   TiposMensagem.Erro);
					return false;
				}
			}

			// Any new closing is stored first; that call's result does not affect the supply,
			// which is emitted either way.
			GravarDadosUltimaReducaoZ();

			ret = ControleECF.Realizar(new EmissaoSuprimento(valor, formaPgto));
			if (TratarRetornoECF(ret, "O suprimento não pode ser efetuado devido a um problema com a impressora fiscal.", false))
				return true;
			return false;
		}

		public static bool EmitirSuprimento(double valor, string formaPgto, out RetornoECF ret)
		{
			// The out parameter ret hides the shared field, so this overload never updates it. No
			// message is raised; in non-fiscal mode the printer's error text goes into
			// ret.Mensagem.
			if (Console)
			{
				string mensagemErro;
				if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Suprimento", valor, null, out mensagemErro))
				{
					ret = new RetornoECF() { SucessoComando = true };
					return true;
				}
				else
				{
					ret = new RetornoECF() { SucessoComando = false, Mensagem = mensagemErro };
					return false;
				}
			}

			ret = ControleECF.Realizar(new EmissaoSuprimento(valor, formaPgto), true);

			return ret.SucessoComando;
		}

		public static RetornoECF  AbrirRecebimentoNaoFiscal(string cpfCnpj, string nomeCliente, string enderecoCliente)
		{
			// Each of these step helpers stores and returns the shared ret and raises no message.
			// Callers run them in order (open, item, subtotal, total, payments, close) or cancel.
			ret = ControleECF.Realizar(new AberturaRecebimentoNaoFiscal(cpfCnpj, nomeCliente, enderecoCliente), true);
			return ret;
		}

		public static RetornoECF RegistrarItemRecebimentoNaoFiscal(int indiceTotalizador, double valor)
		{
			ret = ControleECF.Realizar(new RegistroItemRecebimentoNaoFiscal(indiceTotalizador, valor), true);
			return ret;
		}

		public static RetornoECF IniciarFechamentoRecebimentoNaoFiscal()
		{
			ret = ControleECF.Realizar(new InicioFechamentoRecebimentoNaoFiscal(), true);
			return ret;
		}

		public static RetornoECF SubtotalizarRecebimentoNaoFiscal()
		{
			ret = ControleECF.Realizar(new SubtotalizacaoRecebimentoNaoFiscal(), true);
			return ret;
		}

		public static RetornoECF TotalizarRecebimentoNaoFiscal()
		{
			ret = ControleECF.Realizar(new TotalizacaoRecebimentoNaoFiscal(), true);
			return ret;
		}

		public static RetornoECF RegistrarFormaPagamento(Data.Pagamento pgto, bool naoFiscal)
		{
			InformacaoPagamento informacaoPagamento = new InformacaoPagamento();
			informacaoPagamento.IdentificacaoFormaPagamento = pgto.FormaPagamento.DescricaoECF;
			informacaoPagamento.Valor = pgto.Valor;
			informacaoPagamento.NaoFiscal = naoFiscal;

			// Payments with the customer-signature class get an extra line printed with the
			// payment.
			if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.AssinaturaDoCliente)
				informacaoPagamento.InformacaoAdicional = "NAO VALE COMO RECIBO";

			ret = ControleECF.Realizar(informacaoPagamento, true);
			return ret;
		}

		public static RetornoECF FecharRecebimentoNaoFiscal(string mensagemComplementar)
		{
			ret = ControleECF.Realizar(new TerminoFechamentoRecebimentoNaoFiscal(mensagemComplementar), true);
			return ret;
		}

		public static RetornoECF CancelarRecebimentoNaoFiscal(string cpfCnpj, string nomeCliente, string enderecoCliente)
		{
			ret = ControleECF.Realizar(new CancelamentoRecebimentoNaoFiscal() { CpfCliente = cpfCnpj, NomeCliente = nomeCliente, EnderecoCliente = enderecoCliente }, true);
			return ret;
		}
		
		/// <summary>
		/// Emite a sangria efetuada 
		/// </summary>
		/// <param name="valor">Valor sangrado em reais</param>
		public static bool EmitirSangria(double valor)
		{
			return EmitirSangria(valor, true);
		}

		/// <summary>
		/// Emite a sangria efetuada 
		/// </summary>
		/// <param name="valor">Valor sangrado em reais</param>
		/// <param name="verificarGravacaoDadosUltimaRZ">Gravar ou não os dados da última RZ (antes de emitir a sangria)</param>
		public static bool EmitirSangria(double valor, bool verificarGravacaoDadosUltimaRZ)
		{
			if (Console)
			{
				string mensagemErro;
				if (ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteOperacaoNaoFiscal("Sangria", valor, null, out mensagemErro))
				{
					return true;
				}
				else
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir a Sangria" + (Util.IsNullOrTrimEmpty(mensagemErro) ? string.Empty : "\r\n\r\nDetalhes: " + mensagemErro),
																	   TiposMensagem.Erro);
					return false;
				}
			}

			// When verificarGravacaoDadosUltimaRZ is true, a failure to store the latest closing
			// blocks the withdrawal.
			if (verificarGravacaoDadosUltimaRZ)
			{
				if (!GravarDadosUltimaReducaoZ())
					return false;
			}

			ret = ControleECF.Realizar(new EmissaoSangria(valor));
			if (TratarRetornoECF(ret, "A sangria não pode ser efetuada devido a um problema com a impressora fiscal.", false))
				return true;
			return false;
		}

		static string tratarArquivoMfdMfGerado(DateTime dataHoraInicioGeracao, string mensagemFalha, RetornoECF ret, string nomeArquivo)
		{
			// Finds the file a generation command produced, in order: the path reported by the
			// printer, then the expected name, then the first file in the fiscal folder written
			// after generation began whose first line starts with "E01". The chosen file gets the
			// EAD signature; an empty result means failure, already shown to the operator.
			string arquivoGerado = string.Empty;
			if (TratarRetornoECF(ret, mensagemFalha, false))
			{
				if (!Util.IsNullOrTrimEmpty(ret.ArquivoGerado) && File.Exists(ret.ArquivoGerado))
				{
					arquivoGerado = ret.ArquivoGerado;
				}
				else
				{
					if (Util.IsNullOrTrimEmpty(nomeArquivo) || !File.Exists(nomeArquivo))
					{
						string[] arquivos = Directory.GetFiles(Util.PastaArquivosFiscais);
						foreach (string arquivo in arquivos)
						{
							DateTime dataHoraUltimaAlteracaoArquivo = File.GetLastWriteTime(arquivo);
							// Only files written after dataHoraInicioGeracao are opened, so
							// earlier exports in the folder are not picked up.
							if (dataHoraUltimaAlteracaoArquivo > dataHoraInicioGeracao)
							{
								string[] linhas = File.ReadAllLines(arquivo);
								if (linhas.Length > 0)
								{
									string primeiraLinha = linhas[0];
									if (!Util.IsNullOrTrimEmpty(primeiraLinha))
									{
										if (primeiraLinha.StartsWith("E01"))
										{
											arquivoGerado = arquivo;
											break;
										}
									}
								}
							}
						}
					}
					else
						arquivoGerado = nomeArquivo;
				}

				// Reached with no candidate file, even though the printer reported success; the
				// operator sees mensagemFalha.
				if (Util.IsNullOrTrimEmpty(arquivoGerado))
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemFalha, TiposMensagem.Erro);
				}
				else
				{
					// A signing failure is shown and turns the result into an empty string.
					try
					{
						Fiscal.IncluirAssinaturaDigitalEAD(arquivoGerado, false, true);
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em:\r\n" + arquivoGerado);
					}
					catch (Exception ex)
					{
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
						arquivoGerado = string.Empty;
					}
				}
			}

			return arquivoGerado;
		}

		static string MoverArquivoPastasFiscais(string arquivoGerado)
		{
			// Paths already under the fiscal folder are returned unchanged; the check is a
			// substring test on the full path. Others are copied over any same-named file there,
			// the source is deleted best effort, and the new path is returned.
			if (!arquivoGerado.Contains(Util.PastaArquivosFiscais))
			{
				if (File.Exists(Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(arquivoGerado))))
				{
					File.Delete(Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(arquivoGerado)));
				}
				File.Copy(arquivoGerado, Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(arquivoGerado)));
				try
				{
					File.Delete(arquivoGerado);
				}
				catch
				{
				}
				arquivoGerado = Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(arquivoGerado));
			}

			return arquivoGerado;
		}

		///<summary>
		///Gera o "Arquivo AC 17/04" utilizado para enviar os arquivos TDM para a SEFAZ estadual.
		///</summary>
		///<param name="dadoInicial">Data ou Número de Usuário inicial</param>
		///<param name="dadoFinal">Data ou Número de Usuário final</param>
		///<param name="tipoDownload">CRZ, COO, Data ou Usuário</param>
		///<param name="usuario">Usuário</param>
		///<param name="tipoArquivo">ERR ou EOP</param>
		///<param name="chavePublica">Chave Pública do POS</param>
		///<param name="chavePrivada">Chave Privada do POS</param>
		///<param name="unicoArquivo">Único Arquivo S/N. Indica se os DF ou TEF devem estar dentro de um único arquivo (S) ou se cada DF e TEF devem estar em um arquivo separado (N)</param>
		public static void GerarArquivoAtoCotepe1704(object dadoInicial, object dadoFinal, string tipoDownload, string usuario, TipoArquivoFiscal tipoArquivo, string chavePublica, string chavePrivada, bool unicoArquivo)
		{
			string arquivoOrigem = null;
			// The name joins the printer serial with the current date and time, as in
			// TDM<serial>_yyyyMMdd_HHmmss.TXT, so each run gets a new name.
			string nomeArquivo = string.Format("TDM{0}_{1:yyyyMMdd}_{1:HHmmss}.TXT", DadosECFAtual.NumeroSerie, DateTime.Now);
			string arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, nomeArquivo);

			// After success the file is moved into a per-manufacturer "Arquivos TXT Formatados"
			// subfolder, and that path is the one tratarArquivoMfdMfGerado checks.
			string destinoArquivosTxtFormatados = Path.Combine(Util.PastaArquivosFiscais, DadosECFAtual.NomeFabricante, "Arquivos TXT Formatados");
			string arquivoGerado = Path.Combine(destinoArquivosTxtFormatados, Path.GetFileName(arquivoDestino));

			//Remove o arquivo caso exista
			if (File.Exists(arquivoDestino))
			{
				try { File.Delete(arquivoDestino); }
				catch { }
			}

			string dadoInicialTexto;
			string dadoFinalTexto;
			// Dates are sent as dd/MM/yyyy and everything else as its ToString text; dadoFinal is
			// cast to DateTime whenever dadoInicial is one.
			if (dadoInicial is DateTime)
			{
				dadoInicialTexto = ((DateTime)dadoInicial).ToString("dd/MM/yyyy");
				dadoFinalTexto = ((DateTime)dadoFinal).ToString("dd/MM/yyyy");
			}
			else
			{
				dadoInicialTexto = dadoInicial.ToString();
				dadoFinalTexto = dadoFinal.ToString();
			}

			DateTime dataHoraInicioGeracao = DateTime.Now;

			ArquivoAtoCotepe1704 acaoECF = new ArquivoAtoCotepe1704()
			{
				ArquivoOrigem = arquivoOrigem,
				ArquivoDestino = arquivoDestino,
				DadoInicial = dadoInicialTexto,
				DadoFinal = dadoFinalTexto,
				TipoDownload = tipoDownload,
				Usuario = usuario,
				TipoArquivo = tipoArquivo,
				ChavePublica = chavePublica,
				ChavePrivada = chavePrivada,
				UnicoArquivo = unicoArquivo
			};
			ret = ControleECF.Realizar(acaoECF, true);
			if (ret.SucessoComando)
			{
				if (!Directory.Exists(destinoArquivosTxtFormatados))
				{
					Directory.CreateDirectory(destinoArquivosTxtFormatados);
				}
				if (File.Exists(arquivoDestino))
				{
					File.Move(arquivoDestino, arquivoGerado);
				}
			}
			// Runs on failure too; there it only raises the message and returns an empty string.
			tratarArquivoMfdMfGerado(dataHoraInicioGeracao, "Não foi possível gerar o 'Arquivo AC 17/04'", ret, arquivoGerado);
		}

		/// <summary>
		/// Gera o "Arquivo MF" binario com os dados do MF
		/// </summary>
		/// <param name="arquivoDestino">Nome completo do arquivo de destino (em binário)</param>
		/// <returns>True caso tenha inciado a geração do arquivo com sucesso</returns>
		public static bool GerarArquivoMFBinario(string arquivoDestino)
		{
			GeracaoArquivoMFBinario acaoECF = new GeracaoArquivoMFBinario();
			acaoECF.ArquivoDestino = arquivoDestino;

			// Returns as soon as the command answers; the result is only the command's success.
			ret = ControleECF.Realizar(acaoECF, true);
			TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MF' (arquivo binário)", false);
			return ret.SucessoComando;
		}

		/// <summary>
		/// Gera o "Arquivo MF" texto com os dados do MF
		/// </summary>
		/// <param name="nomeArquivoBinarioOrigem">Nome do arquivo gerado em binário da memória fiscal</param>
		/// <param name="dataInicial">Data inicial do arquivo a ser gerado</param>
		/// <param name="dataFinal">Data final do arquivo a ser gerado</param>
		/// <param name="unicoArquivo">Indica se os DF ou TEF devem estar dentro de um único arquivo (S) ou se cada DF e TEF devem estar em um arquivo separado (N)</param>
		/// <returns>True caso tenha inciado a geração do arquivo com sucesso</returns>
		public static bool GerarArquivoMFTexto(string nomeArquivoBinarioOrigem, DateTime dataInicial, DateTime dataFinal, string chavePublica, string chavePrivada, bool unicoArquivo)
		{
			GeracaoArquivoMFTexto acaoECF = new GeracaoArquivoMFTexto()
			{
				ArquivoBinarioOrigem = nomeArquivoBinarioOrigem,
				DataInicial = dataInicial,
				DataFinal = dataFinal,
				NumeroUsuarioECF = DadosECFAtual.NumeroUsuario,
				ArquivoUnico = unicoArquivo,
				ChavePublica = chavePublica,
				ChavePrivada = chavePrivada
			};
			ret = ControleECF.Realizar(acaoECF, true);
			TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MF' (arquivo texto)", false);
			return ret.SucessoComando;
		}

		/// <summary>
		/// Gera o "Arquivo MFD" binario com os dados do MFD.
		/// Nesse caso, ele gera com uma data inicial e final específica, porque o arquivo gerado pode ficar muito grande
		/// </summary>
		/// <param name="arquivoDestino">Nome completo do arquivo de destino (em binário)</param>
		/// <param name="dataInicial">Data inicial dos dados no arquivo</param>
		/// <param name="dataFinal">Data final dos dados no arquivo</param>
		/// <returns>True caso tenha inciado a geração do arquivo com sucesso</returns>
		public static bool GerarArquivoMFDBinario(string arquivoDestino, DateTime dataInicial, DateTime dataFinal)
		{
			// DadosECFAtual must be loaded, since its NumeroUsuario is read.
			GeracaoArquivoMFDBinario acaoECF = new GeracaoArquivoMFDBinario() { ArquivoDestino = arquivoDestino, DataInicial = dataInicial, DataFinal = dataFinal, NumeroUsuarioECF = DadosECFAtual.NumeroUsuario };

			acaoECF.ArquivoDestino = arquivoDestino;
			
			ret = ControleECF.Realizar(acaoECF, true);
			TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MFD' (arquivo binário)", false);
			return ret.SucessoComando;
		}

		/// <summary>
		/// Gera o "Arquivo MFD" texto com os dados da área do MFD
		/// </summary>
		/// <param name="nomeArquivoBinarioOrigem">Nome do arquivo gerado em binário da memória fiscal</param>
		/// <param name="dataInicial">Data inicial do arquivo a ser gerado</param>
		/// <param name="dataFinal">Data final do arquivo a ser gerado</param>
		/// <param name="unicoArquivo">Indica se os DF ou TEF devem estar dentro de um único arquivo (S) ou se cada DF e TEF devem estar em um arquivo separado (N)</param>
		/// <returns>True caso tenha inciado a geração do arquivo com sucesso</returns>
		public static bool GerarArquivoMFDTexto(string nomeArquivoBinarioOrigem, DateTime dataInicial, DateTime dataFinal, string chavePublica, string chavePrivada, bool unicoArquivo)
		{
			GeracaoArquivoMFDTexto acaoECF = new GeracaoArquivoMFDTexto()
			{
				ArquivoBinarioOrigem = nomeArquivoBinarioOrigem,
				DataInicial = dataInicial,
				DataFinal = dataFinal,
				NumeroUsuarioECF = DadosECFAtual.NumeroUsuario,
				ArquivoUnico = unicoArquivo,
				ChavePublica = chavePublica,
				ChavePrivada = chavePrivada
			};

			ret = ControleECF.Realizar(acaoECF, true);
			TratarRetornoECF(ret, "Não foi possível gerar o 'Arquivo MFD' (arquivo texto)", false);
			return ret.SucessoComando;
		}

		///<summary>
		///Gera o Espelho MFD no arquivo informado através do parâmetro "caminhoArquivo".
		///</summary>
		///<param name="caminhoArquivo">Caminho completo do arquivo de destino</param>
		///<param name="dadoInicial">Data ou Número de Usuário inicial</param>
		///<param name="dadoFinal">Data ou Número de Usuário final</param>
		///<param name="tipoDownload">CRZ, COO, Data ou Usuário</param>
		///<param name="chavePublica">Chave Pública do POS</param>
		///<param name="chavePrivada">Chave Privada do POS</param>
		///<param name="usuario">Usuário</param>
		///<returns>Retorna o caminho do arquivo gerado ou string vazia</returns>
		public static string GerarEspelhoMFD(string caminhoArquivo, object dadoInicial, object dadoFinal, string tipoDownload, string usuario, string chavePublica, string chavePrivada)
		{
			//Remove o arquivo caso exista
			if (File.Exists(caminhoArquivo))
			{
				// Removes any earlier file first; a deletion failure is ignored and generation
				// goes on.
				try { File.Delete(caminhoArquivo); }
				catch { }
			}

			DateTime dataHoraInicioGeracao = DateTime.Now;
			string arquivoGerado = string.Empty;
			EspelhoMFD acaoECF = new EspelhoMFD() { CaminhoArquivo = caminhoArquivo, DadoInicial = dadoInicial, DadoFinal = dadoFinal, TipoDownload = tipoDownload, Usuario = usuario, ChavePublica = chavePublica, ChavePrivada = chavePrivada };
			ret = ControleECF.Realizar(acaoECF, true);
			if (TratarRetornoECF(ret, "Não foi possível gerar o arquivo 'Espelho MFD'", false))
			{
				arquivoGerado = caminhoArquivo;

				//Reescreve o arquivo na pasta de arquivos fiscais caso o ECF o tenha gerado em outro local

				if (!Util.IsNullOrTrimEmpty(ret.ArquivoGerado) && File.Exists(ret.ArquivoGerado) && !ret.ArquivoGerado.Contains(Util.PastaArquivosFiscais))
				{
					try
					{
						if (File.Exists(Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(ret.ArquivoGerado))))
							File.Delete(Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(ret.ArquivoGerado)));
						File.Copy(ret.ArquivoGerado, Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(ret.ArquivoGerado)));
						try { File.Delete(ret.ArquivoGerado); }
						catch { }
						arquivoGerado = Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(ret.ArquivoGerado));
					}
					catch (Exception ex)
					{
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo " + Path.Combine(Util.PastaArquivosFiscais, Path.GetFileName(ret.ArquivoGerado)) + "\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
					}
				}

				// Signs whichever path was settled on above.
				Fiscal.IncluirAssinaturaDigitalEAD(arquivoGerado, false, true);

				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em:\r\n" + arquivoGerado);
			}
			return arquivoGerado;
		}

		public static void EfetuarDownloadMFD(DownloadMFDData dados)
		{
			ControleECF.Realizar(dados, true);
		}

		public static void EfetuarDownloadMFD(DownloadMFDCOO dados)
		{
			ControleECF.Realizar(dados, true);
		}

		///<summary>
		///Formata os dados que estão no MF/MFD
		///</summary>
		///<param name="ArquivoOrigem">Obrigatório para MFD, nulo para MF</param>
		///<param name="ArquivoDestino">Nome do arquivo .txt gerado</param>
		///<param name="FormatoDados">ATO COTEPE</param>
		///<param name="TipoDownload">CRZ,COO, Data ou Usuário</param>
		///<param name="DadoInicial">Chave inicial</param>
		///<param name="DadoFinal">Chave final</param>
		///<param name="Usuario">Usuário</param>
		public static void FormatarDadosMFD(string ArquivoOrigem, string ArquivoDestino, string FormatoDados, string TipoDownload, string DadoInicial, string DadoFinal, string Usuario)
		{
			FormatoMFD acaoECF = new FormatoMFD() { ArquivoOrigem = ArquivoOrigem, ArquivoDestino = ArquivoDestino, FormatoDados = FormatoDados, TipoDownload = TipoDownload, DadoInicial = DadoInicial, DadoFinal = DadoFinal, Usuario = Usuario };
			ControleECF.Realizar(acaoECF, true);
		}

		///<summary>
		///Emite a LeituraX que foi solicitado.
		///</summary>
		///<param name="imprimir">Indica se a LeituraX deve ser impressa (true) ou gerada em um arquivo (false)</param>
		///<returns>Sucesso ou fracasso da operação</returns>
		public static bool EmitirLeituraX(bool imprimir)
		{
			// Printing reports errors through TratarRetornoECF. The file variant expects Resultado
			// to be the path the printer wrote; that file is copied to LeituraX.txt in the fiscal
			// folder, replacing any earlier one, and signed, while the source is deleted best
			// effort. The return reflects only the printer command, so a copy failure still
			// returns true.
			if (imprimir)
			{
				ret = ControleECF.Realizar(new EmissaoLeituraX(), true);
				TratarRetornoECF(ret, "Não foi possível imprimir a Leitura X", false);
			}
			else
			{
				EmissaoLeituraXSerial acaoECF = new EmissaoLeituraXSerial();
				ret = ControleECF.Realizar(acaoECF, true);
				if (ret.SucessoComando && !Util.IsNullOrTrimEmpty(acaoECF.Resultado as string))
				{
					string arquivoOrigem = acaoECF.Resultado as string;
					string arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, "LeituraX.txt");
					try
					{
						if (File.Exists(arquivoDestino))
							File.Delete(arquivoDestino);
						File.Copy(arquivoOrigem, arquivoDestino);
						try { File.Delete(arquivoOrigem); }
						catch { }
						Fiscal.IncluirAssinaturaDigitalEAD(arquivoDestino);
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em: " + arquivoDestino);
					}
					catch (Exception ex)
					{
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo " + arquivoDestino + "\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
					}
				}
				else
				{
					TratarRetornoECF(ret, "Não foi possível gerar a Leitura X em arquivo.", false);
				}
			}

			return ret.SucessoComando;
		}

		/// <summary>
		/// Emite a leitura da memória fiscal (em arquivo ou impressa).
		/// </summary>
		/// <param name="tipoSaida">Onde a leitura deve ser realizada (Em arquivo ou impressa)</param>
		/// <param name="tipoIntervalo">Intervalo deve ser por redução z, ou data.</param>
		/// <param name="completa">Leitura deve sair completa</param>
		/// <param name="inicial">Redução Z ou data inicial</param>
		/// <param name="final">Redução Z ou data final</param>
		public static void EmitirLeituraMemoriaFiscal(TiposSaidaLeituraMemoriaFiscal tipoSaida, TiposIntervaloLeituraMemoriaFiscal tipoIntervalo, bool completa, object inicial, object final)
		{
			if (tipoSaida == TiposSaidaLeituraMemoriaFiscal.Arquivo)
			{
				ret = null;
				AcaoECF acaoECF = null;
				string arquivoDestino = null;

				if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.ReducaoZ)
				{
					// Closing numbers may arrive as any object and are parsed from their text
					// here, while date ranges must be boxed DateTime values.
					long rzInicio = Util.ToInt64(inicial.ToString());
					long rzFinal = Util.ToInt64(final.ToString());
					// The file name marks full (C) or simplified (S) output and the range; for
					// example simplified closings 5 to 12 give LMFS_[RZ Inicial 0005]_[RZ Final
					// 0012].txt.
					arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, "LMF" + (completa ? "C" : "S") + "_[RZ Inicial " + rzInicio.ToString("0000") + "]_[RZ Final " + rzFinal.ToString("0000") + "].txt");

					acaoECF = new EmissaoLeituraMemoriaFiscalSerialPorReducaoZ(rzInicio, rzFinal, completa, true);

					ret = ControleECF.Realizar(acaoECF, true);
				}
				else if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.Data)
				{
					arquivoDestino = Path.Combine(Util.PastaArquivosFiscais, "LMF" + (completa ? "C" : "S") + "_[Data Inicial " + ((DateTime)inicial).ToString("yyyyMMdd") + "]_[Data Final " + ((DateTime)final).ToString("yyyyMMdd") + "].txt");

					acaoECF = new EmissaoLeituraMemoriaFiscalSerialPorData((DateTime)inicial, (DateTime)final, completa, true);

					ret = ControleECF.Realizar(acaoECF, true);
				}

				// Copies the printer's output file over the destination, deletes the source best
				// effort, and signs the copy; a copy or signing failure is shown, not thrown.
				if (ret != null && ret.SucessoComando && !Util.IsNullOrTrimEmpty(acaoECF.Resultado as string))
				{
					string arquivoOrigem = acaoECF.Resultado as string;
					try
					{
						if (File.Exists(arquivoDestino))
							File.Delete(arquivoDestino);
						File.Copy(arquivoOrigem, arquivoDestino);
						try { File.Delete(arquivoOrigem); }
						catch { }
						Fiscal.IncluirAssinaturaDigitalEAD(arquivoDestino);
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado com sucesso em:\r\n" + arquivoDestino);
					}
					catch (Exception ex)
					{
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gravar o arquivo\r\n" + arquivoDestino + "\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex), TiposMensagem.Erro);
					}
				}
				else
				{
					TratarRetornoECF(ret, "Não foi possível gerar a Leitura da Memória Fiscal em arquivo.", false);
				}
			}
			else if (tipoSaida == TiposSaidaLeituraMemoriaFiscal.Impressora)
			{
				ret = null;

				if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.ReducaoZ)
				{
					// Printed output unboxes the closing numbers as int, so they must be boxed int
					// values here, unlike the file path, which parses text.
					long rzInicio = (int) inicial;
					long rzFinal = (int) final;
					ret = ControleECF.Realizar(new EmissaoLeituraMemoriaFiscalImpressaPorReducaoZ(rzInicio, rzFinal, completa, true), true);
				}

				else if (tipoIntervalo == TiposIntervaloLeituraMemoriaFiscal.Data)
					ret = ControleECF.Realizar(new EmissaoLeituraMemoriaFiscalImpressaPorData((DateTime)inicial, (DateTime)final, completa, true), true);

				if (ret != null)
					TratarRetornoECF(ret, "Não foi possível emitir a Leitura de Memória Fiscal", false);
			}
		}

		/// <summary>
		/// Grava Estoque Inicial Dia - Registro do PAF-ECF
		/// </summary>
		/// <param name="acaoECF">Ação executada no ECF</param>
		private static void tratarGravacaoEstoqueInicialDia_PAFECF(AcaoECF acaoECF)
		{
			// Called by ControleECF after each action, as wired in InicializarECF. Opening stock
			// is recorded whenever verificarNecessidadeRegistrarDocumentoEmitidoECF classifies the
			// action as an opening, receipt openings, Leitura X and closings included. This
			// happens only with the ER0204 flag and the national-standard version on, and a stored
			// printer record.
			if (Fiscal.ER0204PAFECF && Sistema.VersaoClientePadraoNacional)
			{
				if (ControleECF.DadosECF != null && ControleECF.DadosECF.Id > 0)
				{
					TiposDocumentoECF tipoDocumento;
					bool aberturaDoc;
					bool registrarDocumentoEmitido;
					verificarNecessidadeRegistrarDocumentoEmitidoECF(acaoECF, out aberturaDoc, out tipoDocumento, out registrarDocumentoEmitido);
					if (aberturaDoc)
						EstoqueInicioDia.RegistrarEstoquesInicioDia(DateTime.Now, ControleECF.DadosECF);
				}
			}
		}
		/// <summary>
		/// Se não conseguir ler qualquer um dos dados (exceto data e hora de inicio do documento), retorna falso
		/// </summary>
		/// <param name="acaoECF">Ação executada no ECF</param>
		private static bool registrarDocumentoEmitidoECF(AcaoECF acaoECF)
		{
			TiposDocumentoECF tipoDocumento;
			bool aberturaDoc;
			bool registrarDocumentoEmitido;
			// Called by ControleECF after each action. It stores a DocumentoECF with counters read
			// right after the command. An opening creates a record and caches it in
			// Sistema.UltimoRegistroDocumentoECFAberto. The matching close reuses the cached
			// record of the same type, sets the end time and clears the cache. A close with no
			// cached opening gets its own record.
			verificarNecessidadeRegistrarDocumentoEmitidoECF(acaoECF, out aberturaDoc, out tipoDocumento, out registrarDocumentoEmitido);

			if (!registrarDocumentoEmitido)
				return true;

			Data.DocumentoECF docEcf = null;
			bool salvar = false;
			if (!aberturaDoc && Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.Tipo == tipoDocumento)
				docEcf = Sistema.UltimoRegistroDocumentoECFAberto;
			else
			{
				docEcf = new Data.DocumentoECF();
				docEcf.Tipo = tipoDocumento;
				docEcf.ECF = ControleECF.DadosECF;
				docEcf.DataMovimentoECF = ObterDataMovimento();
				salvar = true;
			}

			// Counters are read only while unset, so a close that reuses the opening record keeps
			// the opening's COO and counters.
			if (docEcf.ContadorOrdemOperacao <= 0)
			{
				int ultimoCOO = 0;
				if (!ObterContadorOrdemOperacao(ref ultimoCOO, true))
					return false;

				docEcf.ContadorOrdemOperacao = ultimoCOO;
				salvar = true;
			}

			if (tipoDocumento == TiposDocumentoECF.RelatorioGerencial && docEcf.ContadorRelatorioGerencial <= 0)
			{
				int ultimoCRG = 0, ultimoCER = 0;
				if (!ObterContadorRelatorioGerencial(ref ultimoCRG, true))
					return false;
				// The per-type report counter is read only at opening, because only
				// AberturaRelatorioGerencial carries IndiceTipoRelatorioGerencial. The
				// classification maps no other action to an opening report, so the cast holds; a
				// close without a cached record stores 0.
				if (aberturaDoc)
					if (!ObterContadorEspecificoRelatorioGerencial(ref ultimoCER, ((AberturaRelatorioGerencial)acaoECF).IndiceTipoRelatorioGerencial, true))
					return false;
				
				docEcf.ContadorRelatorioGerencial = ultimoCRG;
				docEcf.ContadorEspecificoRelatorioGerencial = ultimoCER;
				salvar = true;
			}

			if (tipoDocumento == TiposDocumentoECF.ComprovanteDeCreditoOuDebito && docEcf.ContadorComprovanteCreditoDebito <= 0)
			{
				int ultimoCCD = 0;
				if (!ObterContadorComprovanteCreditoDebito(ref ultimoCCD, true))
					return false;
				
				docEcf.ContadorComprovanteCreditoDebito = ultimoCCD;
				salvar = true;
			}

			if (docEcf.ContadorOperacaoNaoFiscal <= 0)
			{
				int ultimoCNF = 0;
				if (!ObterContadorOperacaoNaoFiscal(ref ultimoCNF, true))
					return false;

				docEcf.ContadorOperacaoNaoFiscal = ultimoCNF;
				salvar = true;
			}

			// The end time is read without the opening-time flag. It is set on openings too and
			// overwritten when the close arrives.
			DateTime dthr = ObterDataHoraUltimoDocumentoMFD(true, false);
			if (dthr == DateTime.MinValue)
				return false;

			docEcf.DataHoraEncerramentoDocumento = dthr;
			salvar = true;
			
			if (salvar)
			{
				DAO.Salvar(docEcf);
                Sistema.UltimoRegistroDocumentoECFSalvo = docEcf;
            }

            // Only openings stay cached; any close clears the cache even when it created its own
            // record.
            if (aberturaDoc)
				Sistema.UltimoRegistroDocumentoECFAberto = docEcf; //Guarda a DocumentoECF em Cache somente para a abertura do docm.
			else
				Sistema.UltimoRegistroDocumentoECFAberto = null; //Limpa o cache, pois o docm foi finalizado.
			
			return true;
		}

		private static void verificarNecessidadeRegistrarDocumentoEmitidoECF(AcaoECF acaoECF, out bool aberturaDoc, out TiposDocumentoECF tipoDocumento, out bool registrarDocumentoEmitido)
		{
			//Essa lista de ações é para identificar quais ações de cada comando tem que registrar no banco o docm emitido
			tipoDocumento = TiposDocumentoECF.RelatorioGerencial;
			// Maps an action to its document kind and whether it opens or closes it. Sangria,
			// supply and non-fiscal receipt opening count as openings; completing or cancelling
			// that receipt counts as closing. Other actions are not registered; of these, receipt
			// opening, Leitura X and the closing still report aberturaDoc true, which
			// tratarGravacaoEstoqueInicialDia_PAFECF uses.
			aberturaDoc = true;
			registrarDocumentoEmitido = true;

			if (acaoECF is AberturaRelatorioGerencial)
			{
				tipoDocumento = TiposDocumentoECF.RelatorioGerencial;
				aberturaDoc = true;
			}
			else
			if (acaoECF is FechamentoRelatorioGerencial)
			{
				tipoDocumento = TiposDocumentoECF.RelatorioGerencial;
				aberturaDoc = false;
			}
			else
			if (acaoECF is AberturaComprovanteCreditoDebito)
			{
				tipoDocumento = TiposDocumentoECF.ComprovanteDeCreditoOuDebito;
				aberturaDoc = true;
			}
			else
			if (acaoECF is FechamentoComprovanteCreditoDebito)
			{
				tipoDocumento = TiposDocumentoECF.ComprovanteDeCreditoOuDebito;
				aberturaDoc = false;
			}
			else
			if (acaoECF is EmissaoSuprimento || acaoECF is EmissaoSangria || acaoECF is AberturaRecebimentoNaoFiscal)
			{
				tipoDocumento = TiposDocumentoECF.ComprovanteNaoFiscal;
				aberturaDoc = true;
			}
			else
			if (acaoECF is TerminoFechamentoRecebimentoNaoFiscal || acaoECF is CancelamentoRecebimentoNaoFiscal)
			{
				tipoDocumento = TiposDocumentoECF.ComprovanteNaoFiscal;
				aberturaDoc = false;
			}
			else
			{
				registrarDocumentoEmitido = false;

				if (acaoECF is AberturaCupom || acaoECF is EmissaoLeituraX || acaoECF is EmissaoReducaoZ)
					aberturaDoc = true;
				else
					aberturaDoc = false;
			}
		}

		public static bool ObterContadorOperacaoNaoFiscal(ref int ultimoCONF, bool permitirTratamentoErro)
		{
			// The counter is 0 on every failure path and in non-fiscal mode, where true is
			// returned.
			ultimoCONF = 0;

			if (Console) return true;

			acaoECF = new LeituraCONF();
			ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);

			// During TEF printing a failed read returns false without raising EventoErroECF; the
			// same rule holds for the other counter reads below.
			if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
				return false;

			if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
				return false;

			ultimoCONF = Util.ToInt32(acaoECF.Resultado.ToString());

			return true;
		}

		public static bool ObterContadorRelatorioGerencial(ref int ultimoCRG, bool permitirTratamentoErro)
		{
			ultimoCRG = 0;

			if (Console) return true;

			acaoECF = new LeituraCRG();
            ret = Melnorel.RenlaZa.ECF.ControleECF.Realizar(acaoECF, permitirTratamentoErro);
            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
                return false;

			if (!TratarRetornoECF(ret, "Não foi possível ler o contador de ordem de operação da impressora fiscal.", false))
				return false;

			ultimoCRG = Util.ToInt32(acaoECF.Resultado.ToString());

			return true;
		}

		public static bool ObterContadorComprovanteCreditoDebito(ref int ultimoCCD, bool permitirTratamentoErro)
		{
			ultimoCCD = 0;

			if (Console) return true;

			acaoECF = new LeituraContadorCCD();
			ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);

			if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
				return false;

			if (!TratarRetornoECF(ret, "Não foi possível ler o contador de comprovantes de crédito e débito da impressora fiscal.", false))
				return false;

			ultimoCCD = Util.ToInt32(acaoECF.Resultado.ToString());

			return true;
		}

		/// <summary>
		/// Solicita a emissão manual da Redução Z
		/// </summary>
		public static void SolicitarEmissaoReducaoZ()
		{
			// Manual closing request. A pending closing is printed without asking; one already
			// printed is only reported. An open previous-day movement needs one confirmation.
			// Otherwise the earliest allowed hour is enforced and a stronger warning confirmed.
			// The national-standard version then requires the monthly tank report and the
			// previous-day pre-account settlement before printing.
			Util.GerarLog(TiposLog.SQL, "A emissão da RZ foi solicitada!");

			bool emitiuRZ;
			DetalhesSituacaoReducaoZ detalheSituacaoRZ;

			ResolverRZPendente(out emitiuRZ, out detalheSituacaoRZ);

			if (emitiuRZ)
			{
				Util.GerarLog(TiposLog.SQL, "A RZ estava pendente e foi emitida!");
				return;
			}

			// Still pending after ResolverRZPendente means its attempt failed; no second attempt
			// is made.
			if (detalheSituacaoRZ.Situacao == SituacoesReducaoZ.Pendente)
			{
				Util.GerarLog(TiposLog.SQL, "A RZ está pendente e o sistema fez uma tentativa de emissão, mas NÃO foi bem sucedida!");
				return;
			}
			else if (detalheSituacaoRZ.Situacao == SituacoesReducaoZ.Emitida)
			{
				string msg = "A Redução Z de hoje já foi emitida";

				Util.GerarLog(TiposLog.SQL, "Apresentou msg: " + msg);

				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Aviso);
				return;
			}

			if (detalheSituacaoRZ.MovimentoAbertoDiaAnterior)
			{
				string msg = "Confirma a emissão da Redução Z?";
				// The movement day is named in the question only when the printer reported it.
				if (detalheSituacaoRZ.DiaMovimentoAberto > DateTime.MinValue)
					msg = "Confirma a emissão da Redução Z e o encerramento do movimento do dia " + detalheSituacaoRZ.DiaMovimentoAberto.ToString("dd/MM/yyyy") + " ?";

				Util.GerarLog(TiposLog.SQL, "Apresentou msg: " + msg);

				if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg, TiposMensagem.Pergunta, true))
				{
					Util.GerarLog(TiposLog.SQL, "Usuário respondeu 'NÃO'");
					return;
				}

				Util.GerarLog(TiposLog.SQL, "Usuário respondeu 'SIM'");
			}
			else
			{
				string horaComecoPoderEmitirRZ = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HoraComecoPoderEmitirRZ);
				// A profile value with no digits, or all zeros, disables the hour limit; otherwise
				// it must parse as hh:mm, and an unparsable value skips the check. The PC clock is
				// used. Example: "22:00" at 21:30 shows the notice and stops; at 22:05 the request
				// continues.
				if (Util.ToInt32(Util.ObterApenasNumeros(horaComecoPoderEmitirRZ)) > 0)
				{
					TimeSpan horaInicioEmissaoRZ;
					if (TimeSpan.TryParseExact(horaComecoPoderEmitirRZ, @"hh\:mm", null, out horaInicioEmissaoRZ))
					{
						TimeSpan horaAtualECF = System.DateTime.Now.TimeOfDay;
						if (horaAtualECF < horaInicioEmissaoRZ)
						{
							string msgAviso = string.Format("A Redução Z só pode ser emitida a partir das {0:hh\\:mm} hs", horaInicioEmissaoRZ);

							Util.GerarLog(TiposLog.SQL, "Apresentou msg: " + msgAviso);

							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgAviso, TiposMensagem.Aviso);
							return;
						}
					}
				}

				// The date shown comes from the printer clock reported with the closing details.
				string msg2 = "ATENÇÃO! Após a emissão da Redução Z, o ECF ficará bloqueado e não será possível realizar mais vendas no dia de hoje (" + detalheSituacaoRZ.DataHoraRelogioECF.ToString("dd/MM/yyyy") + ").\r\n" +
							  "\r\n" +
							  "Tem certeza que deseja emitir a Redução Z?";

				Util.GerarLog(TiposLog.SQL, "Apresentou msg: " + msg2);

				if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg2, TiposMensagem.Alerta, false))
				{
					Util.GerarLog(TiposLog.SQL, "Usuário respondeu 'NÃO'");
					return;
				}

				Util.GerarLog(TiposLog.SQL, "Usuário respondeu 'SIM'");
			}

			if (Sistema.VersaoClientePadraoNacional)
			{
				DateTime dataMovimentoECF = detalheSituacaoRZ.DiaMovimentoAberto;
				// Falls back to the printer's movement date when the closing details carry none.
				if (dataMovimentoECF <= DateTime.MinValue ||
					dataMovimentoECF >= DateTime.MaxValue)
					dataMovimentoECF = ObterDataMovimento();

				if (dataMovimentoECF > DateTime.MinValue && dataMovimentoECF < DateTime.MaxValue)
				{
					if (!Fiscal.TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(dataMovimentoECF, true))
					{
						Util.GerarLog(TiposLog.SQL, "Emissão de RZ abortada por falta de impressão do relatório mensal de medição física (PAF-ECF)");
						return;
					}
					
					if (!Fiscal.BaixarPreContasAbertasDiaAnterior(dataMovimentoECF))
					{
						Util.GerarLog(TiposLog.SQL, "Emissão de RZ abortada por falha na baixa das pré contas abertas no dia anterior (PAF-ECF)");
						return;
					}

				}
			}

			// Runs just before the command; emitirReducaoZ then stores the closing with rzPendente
			// false.
			Fiscal.ExecutarProcedimentosLogoAntesEmissaoRZ();

			emitirReducaoZ(false);
		}

		/// <summary>
		/// Aciona a guilhotina da impressora de cupom.
		/// </summary>
		/// <param name="corteTotal">Acionamento total / parcial</param>
		/// <param name="tratarErro">Dispara para os tratamentos de erro da impressora?</param>
		internal static void AcionarGuilhotina(bool corteTotal, bool tratarErro)
		{
			if (Console)
			{
				ComunicacaoImpressoraNaoFiscal.AcionarGuilhotina(corteTotal);
			}
			else
			{
				acaoECF = new Melnorel.RenlaZa.ECF.AcaoGuilhotina(corteTotal);
				ret = ControleECF.Realizar(acaoECF);

				// With tratarErro false, a cutter failure stays silent.
				if (tratarErro)
				{
					if (!TratarRetornoECF(ret, "Não foi possível acionar a guilhotina da impressora fiscal.", false))
						return;
				}
			}
		}

		/// <summary>
		/// Recupera dados do ECF. Usado no relatório do frente caixa quando ele termina de carregar a aplicação
		/// </summary>
		public static void CompletarDadosECF()
		{
			// Firmware is fetched only while unknown; a null answer stores empty text, so the next
			// call asks again.
			if (ControleECF.DadosECF != null && Util.IsNullOrEmpty(ControleECF.DadosECF.VersaoFirmware))
			{
				AcaoECF acaoECF = new VersaoFirmware();
				ret = ControleECF.Realizar(acaoECF);
				if (ret.SucessoComando)
				{
					ControleECF.DadosECF.VersaoFirmware = acaoECF.Resultado != null ? acaoECF.Resultado.ToString() : string.Empty;
				}
			}
		}

		public static void Finalizar()
		{
			// Closes the non-fiscal printer first, then sends the final command and clears
			// DadosECF, which makes ValidarECF initialize again on its next call.
			if (ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
				ComunicacaoImpressoraNaoFiscal.EncerrarComunicacaoImpressoraNaoFiscal();
			
			if (ControleECF.DadosECF != null)
			{
				ControleECF.Realizar(new Finalizacao());
				ControleECF.DadosECF = null;
			}
		}

		/// <summary>
		/// Obtém o número de colunas/caracteres que é possível imprimir em uma linha
		/// </summary>
		/// <returns>Número de colunas que a impressora permite</returns>
		public static int ObterNumeroColunasImpressao()
		{
			return ObterNumeroColunasImpressao(false);
		}

		/// <summary>
		/// Obtém o número de colunas/caracteres que é possível imprimir em uma linha
		/// </summary>
		/// <param name="usarImpressoraNaoFiscal">Indica se é para usar a impressora não fiscal</param>
		/// <returns>Número de colunas que a impressora permite</returns>
		public static int ObterNumeroColunasImpressao(bool usarImpressoraNaoFiscal)
		{
			// Order of precedence: a POS-printed TEF pre-sale in non-fiscal mode uses the POS
			// column profile. With a printer connected, the non-fiscal printer's value or the
			// fiscal printer's answer is used. Otherwise, or when the query fails, the
			// NumeroColunasImpressao profile applies.
			if (Console && PDV.PreVendaTEFAtual != null && PDV.PreVendaTEFAtual.ImpressaoViaPOS) return Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroColunasImpressaoViaPOS));

			if (Sistema.ExisteImpressoraConectada)
			{
				if ((Console && ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada) || usarImpressoraNaoFiscal)
				{
					return ComunicacaoImpressoraNaoFiscal.ObterNumeroColunasImpressao();
				}

				ConsultaNumeroColunasImpressao acao = new ConsultaNumeroColunasImpressao();
				ret = ControleECF.Realizar(acao);

				if (ret.SucessoComando)
					return Util.ToInt32(acao.Resultado.ToString());
			}

			return Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroColunasImpressao));
		}

		///<summary>
		///Obtém o CNPJ que está cadastrado na impressora fiscal.
		///</summary>
		///<returns>Retorna o CNPJ cadastrado na ECF. Caso haja falha, retorna "string.Empty".</returns>
		public static string ObterCNPJECF()
		{
			// As with the serial read, the error is raised only when no CNPJ came back, and an
			// empty string is returned when TratarRetornoECF reports failure.
			LeituraCNPJ acaoECF = new LeituraCNPJ();
			ret = ControleECF.Realizar(acaoECF);
			string numero = null;
			if (acaoECF.Resultado != null) numero = acaoECF.Resultado.ToString();
			if (Util.IsNullOrTrimEmpty(numero))
			{
				if (!TratarRetornoECF(ret, "Não foi possível ler o CNPJ cadastrado na impressora fiscal.", false))
					return string.Empty;
			}
			return numero;
		}

		/// <summary>
		/// Encaminha para a impressora o fechamento de relatório gerencial.
		/// </summary>
		internal static bool FecharRelatorioGerencial()
		{
			// These open, print and close helpers raise no message; callers decide how to handle
			// false.
			if (Console)
				return ComunicacaoImpressoraNaoFiscal.ImprimirFechamentoDocumentoNaoFiscal();

			ret = ControleECF.Realizar(new FechamentoRelatorioGerencial());

			return ret.SucessoComando;
		}

		/// <summary>
		/// Encaminha para a impressora o fechamento de comprovante de crédito/débito.
		/// </summary>
		internal static bool FecharComprovanteCreditoDebito()
		{
			if (Console)
				return ComunicacaoImpressoraNaoFiscal.ImprimirFechamentoDocumentoNaoFiscal();

			ret = ControleECF.Realizar(new FechamentoComprovanteCreditoDebito());

			return ret.SucessoComando;
		}

		/// <summary>
		/// Encaminha para a impressora a abertura de um relatório gerencial informado
		/// </summary>
		/// <param name="indiceTipoRelatorioGerencialECF">índice do relatório gerencial na impressora</param>
		/// <param name="tituloRelatorioImpressoraNaoFiscal">texto que irá aparecer na impressora não fiscal informando o tipo do relatório gerencial</param>
		internal static bool AbrirRelatorioGerencial(int indiceTipoRelatorioGerencialECF, string tituloRelatorioImpressoraNaoFiscal)
		{
			if (Console)
				return ComunicacaoImpressoraNaoFiscal.ImprimirAberturaDocumentoNaoFiscal(tituloRelatorioImpressoraNaoFiscal);

			ret = ControleECF.Realizar(new AberturaRelatorioGerencial(indiceTipoRelatorioGerencialECF, string.Empty));

			return ret.SucessoComando;
		}

		/// <summary>
		/// Encaminha para a impressora a abertura de um comprovante de crédito/débito informado
		/// </summary>
		/// <param name="dadosAberturaComprovanteCreditoDebito">Dados da abertura do comprovante</param>
		/// <param name="pgtoQrBeltaro">Indica se o comprovante se refere ao cancelamento de um pagamento QR Beltaro</param>
		internal static bool AbrirComprovanteCreditoDebito(AberturaComprovanteCreditoDebito dadosAberturaComprovanteCreditoDebito, bool pgtoQrBeltaro)
		{
			if (Console)
			{
				// In non-fiscal mode the header shows the payment description and the value in
				// currency format; with null dados the detail text stays null.
				string mensagem = null;
				if (dadosAberturaComprovanteCreditoDebito != null)
					mensagem = string.Format("Forma de Pagamento: {0}\r\nValor do Pagamento: {1:c}", dadosAberturaComprovanteCreditoDebito.DescricaoFormaPagamento, dadosAberturaComprovanteCreditoDebito.Valor);
				
				// When pgtoQrBeltaro is true, a cancellation title and notice text are printed
				// instead of the standard credit/debit heading.
				if (!pgtoQrBeltaro)
					return ComunicacaoImpressoraNaoFiscal.ImprimirAberturaDocumentoNaoFiscal("COMPROVANTE DE CREDITO E DEBITO", mensagem);
				else
					return ComunicacaoImpressoraNaoFiscal.ImprimirAberturaDocumentoNaoFiscal("COMPROVANTE CANCELAMENTO QRLINX", mensagem + " \r\nPagamento QR Beltaro não efetuado.\r\nCaso o valor tenha sido debitado da conta do cliente, o mesmo será estornado em até 48h. ");
			}

			ret = ControleECF.Realizar(dadosAberturaComprovanteCreditoDebito);

			return ret.SucessoComando;
		}

		///<summary>
		///Encaminha para a impressora um texto a ser impresso no relatório gerencial aberto
		///</summary>
		///<param name="textoComandoImpressao">Texto de impressão</param>
		internal static bool ImprimirTextoEmRelatorioGerencial(string textoComandoImpressao)
		{
			RetornoECF retornoECF;
			return ImprimirTextoEmRelatorioGerencial(textoComandoImpressao, out retornoECF);
		}

		/// <summary>
		/// Encaminha para a impressora um texto a ser impresso no relatório gerencial aberto
		/// </summary>
		/// <param name="textoComandoImpressao">Texto de impressão</param>
		/// <param name="retornoECF">Retorno do comando no ECF</param>
		internal static bool ImprimirTextoEmRelatorioGerencial(string textoComandoImpressao, out RetornoECF retornoECF)
		{
			// retornoECF stays null in non-fiscal mode, so callers must check it before reading
			// it.
			retornoECF = null;

			if (Console)
				return ComunicacaoImpressoraNaoFiscal.ImprimirTextoEmDocumentoNaoFiscal(textoComandoImpressao);

			ret = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(textoComandoImpressao));
			retornoECF = ret;

			return ret.SucessoComando;
		}

		/// <summary>
		/// Encaminha para a impressora um texto a ser impresso em um comprovante de crédito/débito
		/// </summary>
		/// <param name="textoComandoImpressao">Texto de impressão</param>
		internal static bool ImprimirTextoEmComprovanteCreditoDebito(string textoComandoImpressao)
		{
			if (Console)
				return ComunicacaoImpressoraNaoFiscal.ImprimirTextoEmDocumentoNaoFiscal(textoComandoImpressao);

			ret = ControleECF.Realizar(new ImpressaoComprovanteCreditoDebito() { Texto = textoComandoImpressao });

			return ret.SucessoComando;
		}

		public static bool ObterContadorEspecificoRelatorioGerencial(ref int ultimoCER, int indiceTipoRelatorioGerencial, bool permitirTratamentoErro)
		{
			// Non-fiscal mode returns before ultimoCER is reset, so the caller's value is kept,
			// unlike the other counter reads.
			if (Console) return true;

			ultimoCER = 0;
			// Non-positive indices are treated as 1.
			if (indiceTipoRelatorioGerencial <= 0)
				indiceTipoRelatorioGerencial = 1;

			acaoECF = new LeituraTiposRelatoriosGerenciais() { AtualizarCER = true };
            ret = Melnorel.RenlaZa.ECF.ControleECF.Realizar(acaoECF, permitirTratamentoErro);

            if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
                return false;

            if (!TratarRetornoECF(ret, "Não foi possível ler o contador específico de relatório gerencial da impressora fiscal.", false))
				return false;

			// The counter comes from the entry whose Indice matches; with no match it stays 0 and
			// true is still returned.
			foreach (TipoRelatorioGerencial tipoRelatorioGerencialECF in (acaoECF.Resultado as List<TipoRelatorioGerencial>))
			{
				if (tipoRelatorioGerencialECF.Indice == indiceTipoRelatorioGerencial)
				{
					ultimoCER = tipoRelatorioGerencialECF.QuantidadeRelatoriosEmitidos;
					break;
				}
			}

			return true;
		}

		public static bool ObterContadorReducaoZ(ref int crz, bool permitirTratamentoErro)
		{
			crz = 0;

			if (Console) return true;

			acaoECF = new LeituraCRZ();
			ret = ControleECF.Realizar(acaoECF, permitirTratamentoErro);

			if (ControleECF.ImprimindoTEF && !ret.SucessoComando)
				return false;

			if (!TratarRetornoECF(ret, "Não foi possível ler o contador de redução z da impressora fiscal.", false))
				return false;

			// crz is 0 on every failure path and in non-fiscal mode.
			crz = Util.ToInt32(acaoECF.Resultado.ToString());

			return true;
		}

		/// <summary>
		/// Cancela o último cupom fiscal da impressora
		/// </summary>
		/// <returns>true em caso de sucesso e false em caso de falha</returns>
		public static bool CancelarUltimoCupomFiscal()
		{
			// No message is raised; the caller checks the result, and ret keeps the printer's
			// answer.
			ret = ControleECF.Realizar(new CancelamentoCupom(), false);

			return ret.SucessoComando;
		}
		#endregion
	}
}
