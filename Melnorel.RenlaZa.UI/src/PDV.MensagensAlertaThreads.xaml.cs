/*
 * Fiscal-queue, print-queue, contingency and certificate alert texts are fetched from the business
 * classes and handed to TelaPDV on the UI thread through Dispatcher.Invoke. Each alert's last text
 * is cached in a field so the screen is only touched when the text changes. Two worker loops run
 * until their continue flags are cleared: one sends loyalty points about every five minutes, and
 * one recomputes fiscal hash codes in batches every ten seconds. Terminals share batch progress
 * through a stored control string. On exit, each thread drops its own database connection when
 * per-thread connections are in use.
 */
using System;
using System.IO;
using System.Windows;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using static Melnorel.RenlaZa.Util;
using PDVBS = Melnorel.RenlaZa.Business.PDV;
using NFSe = Melnorel.RenlaZa.Data.NFSe;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
	#region Mensagens de alerta e threads
	/// <summary>
	/// Interaction logic for PDV.xaml
	/// </summary>
	public partial class PDV : BaseWindow
	{
		#region Métodos privados

		#region Apresentação e controle de mensagens

		private void apresentarMensagemSituacaoFilaSAT (String mensagem)
		{
			// Invoke blocks the calling worker thread until the UI thread has run the delegate,
			// because TelaPDV controls may only be touched on the UI thread.
			this.Dispatcher.Invoke(new Action(()=>
			{
				TelaPDV.ApresentarMensagemSituacaoFilaSAT(mensagem);
			}));
		}

		private void apresentarMensagemSituacaoFilasImpressoes (String mensagem)
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				TelaPDV.ApresentarMensagemSituacaoFilasImpressao(mensagem);
			}));
		}

		private void atualizarMensagemAlertaSituacaoRPS()
		{
			String mensagem = Business.NFSe.ObterMensagemAlertaContingencia();

			// String != compares by value, so an unchanged text, including null followed by null,
			// skips the UI call entirely.
			if (mensagem != ultimaMsgAlertaSituacaoRPS)
			{
				ultimaMsgAlertaSituacaoRPS = mensagem;
				this.Dispatcher.Invoke(new Action( () =>
				{
					TelaPDV.ApresentarMensagemAlertaRPSContingencia(mensagem);
				}));
			}
		}

		private void atualizarMensagemAlertaSituacaoNFCe()
		{
			String mensagem = Business.NFCe.ObterMensagemAlertaContingencia();

			if (mensagem != ultimaMsgAlertaSituacaoNFCe)
			{
				ultimaMsgAlertaSituacaoNFCe = mensagem;
				this.Dispatcher.Invoke(new Action(() =>
				{
					TelaPDV.ApresentarMensagemAlertaNFCeContingencia(mensagem);
				}));
			}
		}

		private void atualizarMensagemAlertaSituacaoNFe ()
		{
			String mensagem = NotaFiscalEletronica.ObterMensagemAlertaNotas();

			if (mensagem != ultimaMsgAlertaSituacaoNFe)
			{
				ultimaMsgAlertaSituacaoNFe = mensagem;
				Dispatcher.Invoke(new Action(() =>
				{
					TelaPDV.ApresentarMensagemAlertaNFe(mensagem);
				}));
			}
		}
		private void atualizarMensagemAlertaValidadeCertificadoDigitalInvoiCy()
		{
			// Returns before reading or caching anything, so while EmitirNFCePeloMIDe is set the
			// certificate alert is never refreshed.
			if (CacheDados.EmitirNFCePeloMIDe)
				return;

			String mensagem = Business.NFCe.ObterMensagemValidadeCertificadoDigitalInvoiCy();

			if (mensagem != this.ultimaMsgAlertaValidadeCertificado)
			{
				this.ultimaMsgAlertaValidadeCertificado = mensagem;
				Dispatcher.Invoke(new Action(() =>
				{
					TelaPDV.ApresentarMensagemAlertaValidadeCertificadoDigitalInvoiCy(mensagem);
				}));
			}
		}

		#endregion		

		#region Threads

		/// <summary>
		/// Thread que realiza o envio das pontuações dos cadastros dos programas de fidelidade. Caso tenham sido acumuladas pontuações durante um período
		/// em que não havia conexão com o ambiente principal, serão enviadas as pontuações em pacotes
		/// </summary>
		private void executarThreadEnvioPontuacoesProgramasFidelidade ()
		{
			GerarLog(TiposLog.Depuracao, "Inicializada thread de envio das pontuações dos programas de fidelidade: ID " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());

			CacheDados.ForcarLazyLoad = true;

			while (this.continuarThreadEnvioPontuacoesProgramasFidelidade)
			{
				// The wait is split into 100 sleeps of 3 seconds, about 300 seconds in total, so a
				// cleared flag ends the thread within about 3 seconds instead of after the whole
				// wait.
				for (int i = 1; i <= 100; i++)
				{
					if (!this.continuarThreadEnvioPontuacoesProgramasFidelidade)
						break;

					System.Threading.Thread.Sleep(3000);
				}

				// This is checked again after the wait so that no send starts once a stop has been
				// requested.
				if (!this.continuarThreadEnvioPontuacoesProgramasFidelidade)
					break;

				try
				{
					GerenciadorProgramasFidelidade.ExecutarEnvioPeriodicoPontuacaoEmBackground(Sistema.NumeroTerminalPDV);
				}
				catch (Exception ex)
				{
					// The exception is logged and swallowed so that one failed send does not end
					// the thread; the next attempt comes after another full wait.
					GerarLog(TiposLog.Erro, "ERRO na thread de envio periódico de pontuações de programas de fidelidade: " + Util.GetExceptionDetails(ex));
				}
			}

			if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
				Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
		}

		/// <summary>
		/// Thread que verifica a necessidade de atualizar os Hash Codes de Cupons Fiscais e Fiscais Não Fiscais pelo critério antigo e, caso seja necessário, já inicia
		/// a atualização
		/// </summary>
		private void executarThreadAtualizacaoHashCodes ()
		{
			GerarLog (TiposLog.Depuracao, "Inicializada thread de atualização dos Hash Codes: ID " + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());

			CacheDados.ForcarLazyLoad = true;

			// The batch size is read from cfwin.cfg in the executable folder, and a result of zero
			// falls back to 200 rows per batch.
			Int32 qtdLinhasLoteAtualizacao = Util.ToInt32(Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Qtd Linhas Lote Atualizacao Hash Codes Individuais"));

			if (qtdLinhasLoteAtualizacao == 0)
				qtdLinhasLoteAtualizacao = 200;

			while (continuarThreadAtualizacaoHashCodes)
			{
				// The sleep comes before every batch, including the first. The loop only ends when
				// the batch method clears continuarThreadAtualizacaoHashCodes, and a stop can take
				// up to 10 seconds plus one batch.
				System.Threading.Thread.Sleep(10000);

				executarAtualizacaoGradualHashCodesLinhasTabelas(qtdLinhasLoteAtualizacao);
			}

			if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
				Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
		}

		/// <summary>
		/// Realiza a atualização gradual dos Hash Codes de Cupons Fiscais e Fiscais Não Fiscais pelo critério antigo, um lote por vez, com controle de concorrência em caso de mais de um
		/// terminal, para não regerar o mesmo lote divergente mais de uma vez
		/// </summary>
		/// <param name="qtdLinhasLoteAtualizacao">Quantidade de registros que serão analisados/atualizados em cada iteração</param>
		private void executarAtualizacaoGradualHashCodesLinhasTabelas (Int32 qtdLinhasLoteAtualizacao)
		{
			// These defaults mean starting from row 1, owned by this terminal. They apply when
			// there is no saved control or when its version differs.
			int indexLinhaAtualizar = 1;
			int indexUltimaLinhaRecentePDV = 0;
			short numeroTerminalControle = Sistema.NumeroTerminal;
			DateTime dataAtualizacaoLote = DateTime.MinValue;
			String versaoAtualizacaoIndividuaisLote = null;

			try
			{
				DAO.ForcarLimpezaSessaoAcessoBancoDados();

				if (!Fiscal.VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.Antigo))
				{
					GerarLog(TiposLog.Erro, "Encerrando thread de atualização gradual dos hash codes, pois já estão atualizados");
					continuarThreadAtualizacaoHashCodes = false;
					return;
				}

				String ultimaAtualizacao = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ControleAtualizacaoHashCodesIndividuaisLote);

				if (!ultimaAtualizacao.IsNullOrTrimEmpty ())
				{
					String[] infoUltimaAtualizacao = ultimaAtualizacao.Split('|');

					// The control holds five pipe-separated fields: terminal, next row index,
					// recent PDV row index, date as dd/MM/yyyy, and the four-part version. A value
					// with any other field count is ignored.
					if (infoUltimaAtualizacao.Length == 5)
					{
						versaoAtualizacaoIndividuaisLote = infoUltimaAtualizacao[4];

						// The saved position is only resumed when it was written by this same
						// four-part version. Otherwise the work restarts at row 1.
						if (versaoAtualizacaoIndividuaisLote == Sistema.Versao.ToString(4))
						{
							numeroTerminalControle = infoUltimaAtualizacao[0].ToInt16();
							indexLinhaAtualizar = infoUltimaAtualizacao[1].ToInt32();
							indexUltimaLinhaRecentePDV = infoUltimaAtualizacao[2].ToInt32();
							String dataUltimaAtualizacaoLote = infoUltimaAtualizacao[3];

							// If parsing fails, dataAtualizacaoLote stays DateTime.MinValue, so
							// the day difference is huge and another terminal's claim is treated
							// as expired.
							DateTime.TryParseExact(dataUltimaAtualizacaoLote, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dataAtualizacaoLote);

							// Se a data da última atualização do lote foi realizada em outro PDV e há menos de 4 dias, aguardar a posterior
							if ((numeroTerminalControle != Sistema.NumeroTerminal) && (DateTime.Today.Subtract(dataAtualizacaoLote).TotalDays < 4))
							{
								// For example, a control written by terminal 2 three days ago
								// stops this terminal. At four days or more, or when the control
								// is this terminal's own, the work continues from the saved
								// indexes.
								GerarLog(TiposLog.Erro, "Encerrando thread de atualização gradual dos hash codes, pois a atualização está sendo executada por outro PDV (" + numeroTerminalControle + ")");
								continuarThreadAtualizacaoHashCodes = false;
								return;
							}
						}
					}
				}

				Boolean todasLinhasTabelasAtualizadas;
				// Both indexes are passed by ref and are advanced past the processed batch. The
				// out flag reports whether every row of the tables is done.
				Fiscal.AtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.Antigo, false, ref indexLinhaAtualizar, qtdLinhasLoteAtualizacao, ref indexUltimaLinhaRecentePDV, out todasLinhasTabelasAtualizadas);

				// The control is rewritten after every batch with this terminal and today's date,
				// so this terminal claims the work and other terminals back off for the next four
				// days.
				ultimaAtualizacao = String.Format("{0}|{1}|{2}|{3:dd/MM/yyyy}|{4}", Sistema.NumeroTerminal, indexLinhaAtualizar, indexUltimaLinhaRecentePDV, DateTime.Today, Sistema.Versao.ToString(4));

				Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ControleAtualizacaoHashCodesIndividuaisLote, ultimaAtualizacao);
				
				GerarLog(TiposLog.Erro, "Atualizou controle de atualização gradual dos hash codes individuais: " + ultimaAtualizacao);

				if (todasLinhasTabelasAtualizadas)
				{
					// The finishing version is recorded separately, and the cleared flag ends the
					// loop in executarThreadAtualizacaoHashCodes.
					Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.VersaoAtualizacaoHashCodesIndividualConcluida, Sistema.Versao.ToString(4));
					continuarThreadAtualizacaoHashCodes = false;
					GerarLog(TiposLog.Erro, "Encerrando thread de atualização gradual dos hash codes, pois a atualização foi concluída");
				}
			}
			catch (Exception ex)
			{
				// The flag stays set, so after the next 10-second sleep the thread retries from
				// whatever control was last saved.
				GerarLog(TiposLog.Erro, "ERRO na atualização gradual dos hash codes: " + Util.GetExceptionDetails(ex));
			}
		}

		#endregion

		/// <summary>
		/// Verifica se é possível iniciar uma operação na tela principal do PDV, mediante verificações
		/// do tipo de tela ativa e se a tela principal está apresentando a tela de venda.
		/// </summary>
		private Boolean VerificarEstadoInicioOperacaoTelaPrincipal ()
		{
			// Each check returns false as soon as it fails: an operation already running, the sale
			// screen not shown, or TelaPDV not ready to start one.
			if (PDVBS.VerificarExistenciaOperacaoEmAndamento())
				return false;

			if (!TelaPDV.ApresentandoTelaVenda() || !TelaPDV.VerificarEstadoInicioOperacao())
				return false;

			Window janelaAtiva = UIFunctions.ObterJanelaAtiva();

			// The "is object" tests are null checks. GetType().Equals requires the exact stored
			// type, so a subclass does not match, and any other window in front, such as a dialog,
			// blocks the operation.
			return janelaAtiva is object && CacheDados.TipoTelaPrincipal is object && janelaAtiva.GetType().Equals(CacheDados.TipoTelaPrincipal);
		}

		#endregion
	}

	#endregion
}
