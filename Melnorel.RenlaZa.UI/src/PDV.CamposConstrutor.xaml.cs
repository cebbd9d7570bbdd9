/*
 * Builds the checkout window and decides, step by step, whether the operator may enter it and in
 * which mode. The constructor resets shared startup flags in Business.Sistema, reads terminal
 * profiles, checks service licences and starts the fiscal document the profile selects, then the
 * fiscal printer and other peripherals. A blocking failure sets
 * Business.Sistema.AbortarEntradaCaixa and returns at once, while recoverable device failures
 * offer to continue with Business.Sistema.ModoConsulta set. Only after every step passes are
 * screen events, message callbacks, pump panels and the low-priority background threads wired,
 * each thread paired with a continuar flag field.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Business.APIs.CRMBonus;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Cartao = Melnorel.RenlaZa.Data.Cartao;
using Cheque = Melnorel.RenlaZa.Data.Cheque;
using FichaPreConta = Melnorel.RenlaZa.Data.FichaPreConta;
using FormaPagamento = Melnorel.RenlaZa.Data.FormaPagamento;
using NFSe = Melnorel.RenlaZa.Data.NFSe;
using Pagamento = Melnorel.RenlaZa.Data.Pagamento;
using Usuario = Melnorel.RenlaZa.Data.Usuario;
using Servico = Melnorel.RenlaZa.Business.APIs.CRMBonus.Servico;
namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Lógica interna para PDV.xaml
	/// </summary>
	public partial class PDV : BaseWindow
	{
		ListagemAbastecimento listagemAbastecimento;
		/// <summary>
		/// Set to true just before the first call to invocarMetodoAtualizarAbastecimentos, and
		/// stays false when pump automation is off.
		/// </summary>
		private bool atualizarAbastecimentos;
		/// <summary>
		/// Stays false unless the HTTP link test passes and the ExibirStatusBicos profile is "s".
		/// It is set to true before threadSituacaoBicos starts.
		/// </summary>
		private bool atualizarSituacaoBicos;
		/// <summary>
		/// Each continuar flag is set to true right before its matching thread below is created, so
		/// it already holds true when that thread begins. A flag this constructor leaves false
		/// means its thread was not started.
		/// </summary>
		private bool continuarThreadTarefasParalelas; 
        private bool continuarThreadAtualizacaoHashCodes;
		private bool continuarThreadConsultaRequisicoesRemotas;
		private bool continuarThreadEnvioPontuacoesProgramasFidelidade;
		/// <summary>
		/// A thread reference stays null when its start condition is not met, for example
		/// threadSituacaoBicos without pump automation or without a working HTTP link.
		/// </summary>
		private Thread threadSituacaoBicos;
		private Thread threadTarefasParalelas;
        private Thread threadAtualizacaoHashCodes;
		private Thread threadConsultaRequisicoesRemotas;
		private Thread threadEnvioPontuacoesProgramasFidelidade;

		private bool ecf_OK = true;
		/// <summary>
		/// Read as this.mensagemFalhaECF after realizarVerificacaoCompletaECF fails, and reset to
		/// empty after each consult-mode prompt. The constructor declares a local of the same name
		/// that hides it.
		/// </summary>
		private string mensagemFalhaECF = string.Empty;
		/// <summary>
		/// Not set in this constructor. It is checked right after realizarVerificacaoCompletaECF,
		/// so a shutdown requested during that check aborts entry.
		/// </summary>
		private bool encerramentoSolicitado;
		private bool cupomFiscalAbertoECFNaInicializacao;
		private bool encerrarAplicacao;
		private bool terminouAberturaCaixa;
		/// <summary>
		/// Filled near the end of the constructor from profiles. solicitarAtendente,
		/// solicitarCliente and solicitarDadosVeiculo compare against "s", and
		/// identificacaoAtendentePorSenha compares against "1".
		/// </summary>
		private bool solicitarAtendente;
		private bool solicitarCliente;
		private bool identificacaoAtendentePorSenha;
		private bool solicitarDadosVeiculo;
		private List<BicoSituacao> ultimaListaSituacaoBicos = null;
		private CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao;
		private DateTime dataHoraUltimaAtualizacaoAbastecimentos_BaixaAutomatica = DateTime.MinValue;
		private DateTime dataHoraUltimaVerificacaoComunicacaoBicos = DateTime.MinValue;
		private string ultimaMsgAlertaSituacaoRPS = null;
		private string ultimaMsgAlertaSituacaoNFCe = null;
		private string ultimaMsgAlertaSituacaoNFe = null;
		private string ultimaMsgAlertaValidadeCertificado = null;

		/// <summary>
		/// Static, so one value is shared by every PDV instance instead of being held per window.
		/// </summary>
		static ResultadoMetodo resultado;

		/// <summary>
		/// Public field of a delegate type, so code outside this class can assign it or invoke it.
		/// </summary>
		public Melnorel.RenlaZa.Data.delegateProdutosTicket stringProdutoTicket;

		private Thread threadInicializacaoAssincronaControlesAuxiliaresNFCe;
		private Thread threadInicializacaoAssincronaControlesAuxiliaresNFSe;


		/// <summary>
		/// Runs the whole startup in a fixed order: profiles and licences, fiscal document, fiscal
		/// printer, peripherals, NFS-e, screen wiring, pumps, then threads. Any return before the
		/// end leaves all later steps undone, so a step that depends on a device must come after
		/// that device's initialisation.
		/// </summary>
		public PDV()
		{
			// Both shared flags are reset first so that a previous construction cannot carry
			// consult mode or an abort into this one. Every later path only ever sets them.
			Business.Sistema.ModoConsulta = false;
			Business.Sistema.AbortarEntradaCaixa = false;
			// Subscribed before any check, so the handler is already in place even when a later
			// step returns early.
			Business.PDV.EventoSolicitacaoEncerramento += new Business.PDV.DelegateEventoSolicitacaoEncerramento(PDV_eventoSolicitacaoEncerramento);

			this.InitializeComponent();
			this.Title = Util.ApplicationName + " - " + Util.ModuloName;
			CacheDados.TipoTelaPrincipal = this.GetType();
			this.TelaPDV.EventoValorPagamentoInformado += new TelaPDV.DelegateEventoValorPagamentoInformado(TelaPDV_EventoValorPagamentoInformado);
			this.TelaPDV.PainelVenda.EventoDuploEnter += new PainelVenda.DelegateEventoChamadaTelaPagamento(painelVenda_EventoDuploEnterCampoCodigoItem);

			//Antes de tudo, o perfil deve estar atualizado
			Perfil.RecarregarConteudoPerfisMemoria();
			// The comparison is exact and case-sensitive. Only the profile value "s" enables pump
			// automation; "S" or " s" leave it off.
			Business.Sistema.UtilizaAutomacaoBombas = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TIPO_PONTO_VENDA) == "s");

			#region Validações de acesso do aplicativo
			//Verificar se o cliente tem licença válida para utilização do aplicativo
			if (CacheDados.ExecutandoAplicativoPDA)
			{
				// PDA and PDV are each checked against their own terminal number. When neither
				// application flag is set, no application licence is checked here.
				if (!Business.Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.PDA, Business.Sistema.NumeroTerminalPDA))
				{
					Business.Sistema.AbortarEntradaCaixa = true;
					return;
				}
			}
			else if (CacheDados.ExecutandoAplicativoPDV)
			{
				if (!Business.Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.PDV, Business.Sistema.NumeroTerminalPDV))
				{
					Business.Sistema.AbortarEntradaCaixa = true;
					return;
				}
			}
			// Pump automation and loyalty licences are checked in addition to the application
			// licence, and any failed check aborts entry.
			if (Business.Sistema.UtilizaAutomacaoBombas)
			{
				//Validar licença de uso da automação
				if (!Business.Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.AutomacaoBombas))
				{
					Business.Sistema.AbortarEntradaCaixa = true;
					return;
				}
			}
			//Verificar se o cliente tem licença válida para uso dos programas de fidelidade
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaProgramaFidelidade_CrmBonus) == "s")
			{
				if (!Business.Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.ProgramasFidelidade))
				{
					Business.Sistema.AbortarEntradaCaixa = true;
					return;
				}
			}
			#endregion

			// Only the PDA verifies automation activation here. The PDV path relies on the HTTP
			// link test further down.
			if (Business.Sistema.UtilizaAutomacaoBombas)
				if (CacheDados.ExecutandoAplicativoPDA)
					Business.Sistema.VerificarAtivacaoAutomacaoBombas();

			//Verificar se existe a configuração integrada com automação de bombas
			if (Business.Sistema.VersaoClientePadraoNacional && !Business.Sistema.UtilizaAutomacaoBombas)
				if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoModeloBico)) == 0)
					if (Business.Sistema.Registro.UF != "BA")
					{
						// Reached only for a national-standard client without pump automation
						// whose TipoModeloBico profile converts to 0 and whose UF is not "BA". For
						// UF "SP" entry is blocked; for "BA" startup continues.
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A integração com a automação de bombas de combustível está desativada.\r\n" +
						                                                   "Não será possível utilizar o sistema até que esteja integrado à automação.",
						                                                   TiposMensagem.Aviso);
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}
			// Both order-printing profiles are switched off for this terminal even if only one of
			// them was "s". Because both then read "n", this notice does not repeat on later
			// starts unless a profile is turned back on.
			if (Business.Sistema.VersaoClientePadraoNacional && Business.Fiscal.ER0204PAFECF && !Business.Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ImprimirOrdemProducaoECFPresente))
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitaImpOrdemProd) == "s" ||
					 LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IMPRIMIR_CONTROLE_ENTREGA_ECF) == "s")
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A impressão de ordens de produção (ou de controles de entrega) em impressoras não fiscais não é permitida no seu estado (UF), portanto essa funcionalidade ficará desativada.", TiposMensagem.Informacao);
					Perfil.AtualizarValorPerfil(PerfisLogicos.HabilitaImpOrdemProd, (int)Business.Sistema.NumeroTerminal, "n");
					Perfil.AtualizarValorPerfil(PerfisLogicos.IMPRIMIR_CONTROLE_ENTREGA_ECF, (int)Business.Sistema.NumeroTerminal, "n");
				}

			Business.Sistema.ExistemFichasCadastradas = Business.FichaPreConta.VerificarExistenciaFichasCadastradas();

			//Definir as formas de pagamento utilizadas: Dinheiro e Cartão por padrão
			Business.FormaPagamento.DefinirFormasPagamentoPadrao();
			//Carregar todos os gerenciadores TEF existentes
			TEF.CarregarGerenciadoresTEF();
			//Carregar os gerenciadores de pagamento integrado ativos
			Business.Pagamento.CarregarServicosPagamentoIntegradoAtivos();

			//Compatibilidade com perfil antigo de parâmetro de data-base para cálculo do depósito à vista de cartões
			Business.Cartao.LerParametroDataBaseCalculoDepositoCartao();

			// Active nozzle numbers are cached only for nozzle model 0, the same value that
			// triggers the automation requirement above.
			if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoModeloBico)) == 0)
				CacheDados.NumerosBicosAtivos = Business.Bico.RecuperarNumerosBicosAtivos();

			//Verificação da situação para uso de agentes fiscais
			verificarRetaguardaPreparadaDeOlhoNoImposto();

			// Reset before any printer start in this constructor, so a value from an earlier
			// session is not carried into this one.
			ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada = false;

			// Both flags are cleared so that only the successful branch for the profile's document
			// type sets one of them. Configurations that skip the block below keep both false.
			Business.Sistema.NFCeAtiva = false;
			Business.Sistema.SATAtivo = false;

			// This local hides the field of the same name. It receives the message from
			// DefinirFabricanteECF, while the later ECF check reads the field through this.
			string mensagemFalhaECF;
			// Fiscal-document selection is skipped for national-standard clients, the PDA,
			// demonstration copies and fuel-station installs.
			if (!Business.Sistema.VersaoClientePadraoNacional &&
				 !CacheDados.ExecutandoAplicativoPDA &&
				 !Business.Sistema.VersaoDemonstracao &&
				 !Business.Sistema.Registro.PostoGaragem)
			{
				// The profile value is compared with the numeric id of NFCePreferencial. Any other
				// id falls through to the SAT test, and if that also fails, no document is
				// started.
				if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocumentoFiscal)) == Util.GetId(TiposDocumentoFiscalParametro.NFCePreferencial))
				{
					//Verificar UF e certificado
					if (!Business.Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.NF_CONSUMIDOR))
					{
						// A null UF is logged as "NULL" but shown to the user as empty brackets.
						Util.GerarLog(TiposLog.EcfSat, "Uso de NFC-e não permitida para o estado " + (Business.Sistema.Registro.UF ?? "NULL"));
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A emissão de NFC-e não está autorizada no seu estado (" + (Business.Sistema.Registro.UF ?? string.Empty) + ").\r\n" +
																		   "Configure o sistema para trabalhar com um documento fiscal autorizado.",
																		   TiposMensagem.Critica);
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}
					//Verificar PFWin: se número de série informado nas configurações do PFWin está vazio, a empresa é inválida
					bool erroVerificarBancoPFWin;
					// Both outcomes abort entry. The out flag only chooses between a
					// database-access message and an outdated-version message.
					if (!Business.Sistema.VerificarPFWinPreparadoNFCe_e_SAT(out erroVerificarBancoPFWin))
					{
						if (erroVerificarBancoPFWin)
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível acessar o banco de dados do PFWin para verificar se ele está preparado para trabalhar com NFC-e.\r\n" +
																			   "\r\nPor favor, verifique a rede e tente novamente. Essa verificação é obrigatória e é necessária apenas uma vez.",
																			   TiposMensagem.Critica);
						else
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O PFWin não está preparado para trabalhar com NFC-e.\r\n" +
																			   "\r\nPor favor, atualize-o para a versão 5.0.0 ou superior.",
																			   TiposMensagem.Critica);

						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}

                    //Verificar se vai emitir pelo MIDe, para que não precise de license no CF-win
                    CacheDados.EmitirNFCePeloMIDe = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EMISSAO_SAT_NFCE_POR_MIDE)) == 1;

					// When EMISSAO_SAT_NFCE_POR_MIDE equals 1, emission goes through MIDe and the
					// NFC-e licence check is skipped. Any other value requires the licence.
					if (!CacheDados.EmitirNFCePeloMIDe && !Business.Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.GeracaoNFCe))
					{
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}

					//Inicializar componente para emissao de NFC-e
					CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando NFC-e");
					bool faltouCopiarOsPluginsParaDentroDoExe;
					// The status banner is hidden right after the call whatever the result, so it
					// never stays on screen behind a failure message.
					var resposta = Business.NFCe.Inicializar(out faltouCopiarOsPluginsParaDentroDoExe);
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

					if (!resposta.Sucesso)
					{
						Util.GerarLog(TiposLog.EcfSat, "ERRO na inicialização da NFC-e: " + (resposta.Mensagem ?? "NULL"));
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível inicializar o sistema de emissão de NFC-e!\r\n" +
																			"Por favor, entre em contato com o suporte técnico.\r\n" +
																			"\r\nDetalhes: " + resposta.Mensagem,
																			TiposMensagem.Critica);
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}

					// Checked only after a successful start. The components were set up but need a
					// restart, so entry is aborted and the shutdown handler is called directly
					// with true.
					if (faltouCopiarOsPluginsParaDentroDoExe)
					{
						Util.GerarLog(TiposLog.EcfSat, "O sistema será encerrado, pois é necessário reiniciá-lo para que as DLLs da Daruma sejam carregadas com todas as configurações prontas");
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os componentes responsáveis pela geração de NFC-e foram atualizados e reconfigurados, e isso requer a reinicialização do sistema.\r\nO sistema será encerrado agora. Por favor, inicie-o novamente para continuar trabalhando.", TiposMensagem.Aviso);
						Business.Sistema.AbortarEntradaCaixa = true;
						PDV_eventoSolicitacaoEncerramento(true);
						return;
					}

					// NFC-e is marked active only after both the start check and the restart check
					// pass. The auxiliary controls start asynchronously so the constructor does
					// not wait for them.
					Business.Sistema.NFCeAtiva = true;

					//Executar a inicialização dos controles auxiliares da NFC-e de forma assíncrona
					executarInicializacaoAssincronaControlesAuxiliaresNFCe();
				}
				else if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocumentoFiscal)) == Util.GetId(TiposDocumentoFiscalParametro.CF_eSAT))
				{
					Util.GerarLog(TiposLog.PdvSat, "Vai inicializar SAT.");
					//Verificar UF e certificado
					if (!Business.Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.SAT))
					{
						// Same guard as in the NFC-e branch, but for the SAT document type.
						Util.GerarLog(TiposLog.SAT, "Uso de SAT não permitido para o estado " + (Business.Sistema.Registro.UF ?? "NULL"));
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A emissão de CF-e-SAT não está autorizado no seu estado (" + (Business.Sistema.Registro.UF ?? string.Empty) + ").\r\n" +
																		   "Configure o sistema para trabalhar com um documento fiscal autorizado.",
																		   TiposMensagem.Critica);
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}
					Util.GerarLog(TiposLog.PdvSat, "UF permite SAT.");

					//Verificar PFWin: se número de série informado nas configurações do PFWin está vazio, a empresa é inválida
					bool erroVerificarBancoPFWin;
					if (!Business.Sistema.VerificarPFWinPreparadoNFCe_e_SAT(out erroVerificarBancoPFWin))
					{
						if (erroVerificarBancoPFWin)
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível acessar o banco de dados do PFWin para verificar se ele está preparado para trabalhar com SAT.\r\n" +
																			   "\r\nPor favor, verifique a rede e tente novamente. Essa verificação é obrigatória e é necessária apenas uma vez.",
																			   TiposMensagem.Critica);
						else
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O PFWin não está preparado para trabalhar com SAT.\r\n" +
																			   "\r\nPor favor, atualize-o para a versão 5.0.0 ou superior.",
																			   TiposMensagem.Critica);

						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}
					Util.GerarLog(TiposLog.PdvSat, "PFWin preparado para SAT.");

					// Unlike the NFC-e branch, the SAT licence is always required here; the MIDe
					// profile is not read in this branch.
					if (!Business.Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SAT))
					{
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}

					CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando SAT");
					ResultadoMetodo resultado = ComunicacaoSAT.Inicializar();
					// Logs success, message and raw result separated by pipes, for example
					// False|message|code, before the banner is hidden.
					Util.GerarLog(TiposLog.PdvSat, $"Verificou configurações SAT. Retornou: {resultado.Sucesso.ToString()}|{resultado.Mensagem}|{resultado.Resultado}");
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

					if (resultado.Sucesso)
					{
						Util.GerarLog(TiposLog.PdvSat, "SAT ativado.");
						Business.Sistema.SATAtivo = true;
					}
					else
					{
						Util.GerarLog(TiposLog.PdvSat, "SAT não ativado.");
						Util.GerarLog(TiposLog.SAT, "ERRO na inicialização do SAT: " + (resultado.Mensagem ?? "NULL"));

						bool modoConsulta = false;
						// The numeric result is read as a TipoFalhaInicializacao only to choose
						// the prompt text. ImpressoraNaoFiscal gets its own wording, and every
						// other failure uses the generic SAT message.
						if ((TipoFalhaInicializacao)resultado.Resultado == TipoFalhaInicializacao.ImpressoraNaoFiscal)
						{
							CacheDados.ComunicacaoUsuario.PerguntarModoConsulta("Falha na inicialização da Impressora Não Fiscal.\r\n\r\n"
													+ resultado.Mensagem, ref modoConsulta);
						}
						else
						{
							CacheDados.ComunicacaoUsuario.PerguntarModoConsulta("Não foi possível inicializar o SAT!\r\n\r\n"
													+ "Detalhes: " + resultado.Mensagem, ref modoConsulta);
						}

						Util.GerarLog(TiposLog.PdvSat, "Modo consulta = " + modoConsulta.ToString());

						// Accepting consult mode lets startup continue with SATAtivo still false,
						// while declining aborts entry.
						if (modoConsulta)
							Business.Sistema.ModoConsulta = modoConsulta;
						else
						{
							Business.Sistema.AbortarEntradaCaixa = true;
							return;
						}
					}

					Util.GerarLog(TiposLog.PdvSat, "Fim inicialização SAT.");
				}
			}

			// Runs for every configuration, including after NFC-e or SAT has started. The
			// EventoErroECF_PossuiHandler check keeps a second construction from attaching the
			// handler twice.
			if (Business.ComunicacaoECF.DefinirFabricanteECF(out mensagemFalhaECF))
			{
				if (!Business.ComunicacaoECF.EventoErroECF_PossuiHandler)
					Business.ComunicacaoECF.EventoErroECF += new Business.ComunicacaoECF.EventHandlerErroECF(ComunicacaoECF_EventoErroECF);
			}
			else
			{
				// Without a manufacturer the ECF counts as not initialised, and the user chooses
				// between consult mode and abort. The prompt uses the local message, and the field
				// is cleared afterwards.
				Business.Sistema.InicializacaoECF = false;
				bool modoConsulta = false;
				CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(mensagemFalhaECF, ref modoConsulta);
				this.mensagemFalhaECF = string.Empty;

				if (!modoConsulta)
				{
					Business.Sistema.AbortarEntradaCaixa = true;
					return;
				}
				Business.Sistema.ModoConsulta = true;
			}

			//Inicializações: somente em modo operação
			Business.Sistema.UtilizaImpressoraCheques = false;
			// Device flags start false and are raised only inside the operating-mode block, so in
			// consult mode no drawer, turnstile or cheque printer is used.
			Business.Sistema.UtilizaGaveta = false;
			Business.Sistema.UtilizaCatraca = false;
			if (!Business.Sistema.ModoConsulta)
			{
				// The TEF managers loaded earlier are initialised only in operating mode.
				TEF.InicializarGerenciadoresTEFUtilizados();
				// When ComunicacaoECF.Console is true, the whole fiscal-printer block is skipped,
				// including the ECF permission check.
				if (!Business.ComunicacaoECF.Console)
				{
					if (!Business.Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.CF))
					{
						Util.GerarLog(TiposLog.EcfSat, "Uso de ECF não permitido para o estado " + (Business.Sistema.Registro.UF ?? "NULL"));
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O uso de ECF não está autorizado no seu estado (" + (Business.Sistema.Registro.UF ?? string.Empty) + ").\r\n" +
																		   "Configure o sistema para trabalhar com um documento fiscal autorizado.",
																		   TiposMensagem.Critica);

						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}

					// The progress window stays up across both the ECF check and the optional
					// non-fiscal printer check, and is hidden once after both.
					AguardarProgresso.Exibir(this, "Verificando impressora fiscal");
					Business.Sistema.InicializacaoECF = realizarVerificacaoCompletaECF();
					if (encerramentoSolicitado)
					{
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}

					// A failed full check gives the same choice as a missing manufacturer: consult
					// mode or abort.
					if (!Business.Sistema.InicializacaoECF)
					{
						//Verificar se pode continuar em modo consulta caso a impressora fiscal esteja indisponível.
						bool operacaoEmModoConsulta = false;
						CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(this.mensagemFalhaECF, ref operacaoEmModoConsulta);
						this.mensagemFalhaECF = string.Empty;

						if (!operacaoEmModoConsulta)
						{
							Business.Sistema.AbortarEntradaCaixa = true;
							return;
						}

						Business.Sistema.ModoConsulta = true;
					}

					//Inicializar a impressora não fiscal caso exista configuração de impressão de vale-promoção nela.
					Business.Sistema.ImprimirValeEmImpressoraNaoFiscal = false;
					// The cfwin.cfg value is trimmed and upper-cased before comparison, so both "
					// sim " and "Sim" enable vale printing. If the printer fails, vales go to the
					// ECF and startup continues.
					if (!Business.Sistema.VersaoClientePadraoNacional && Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Imprimir Vale-Promoção Em Impressora Não Fiscal").Trim().ToUpper() == "SIM")
					{
						AguardarProgresso.Exibir(this, "Verificando impressora não fiscal");
						var resultado = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();
						if (resultado.Sucesso)
							Business.Sistema.ImprimirValeEmImpressoraNaoFiscal = true;
						else
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível comunicar com a impressora não fiscal. Os vales serão impressos em ECF até que o problema seja resolvido." +
								(!Util.IsNullOrEmpty(resultado.Mensagem) ? "\r\n\r\nDetalhes: " + resultado.Mensagem : ""), TiposMensagem.Aviso);
					}
					AguardarProgresso.Ocultar();

					if (!Business.Sistema.InicializacaoECF && !Business.Sistema.ModoConsulta)
						//Se a inicialiazão da ECF nao realizada e NAO ESTA em modo consulta, o sistema deve encerrar. Se estiver em modo consulta, não encerrar.
						return;
				}

				// Pending dial-up TEF transactions are undone at every operating-mode start,
				// before any new sale can begin.
				if (Business.Sistema.TEFDiscadoInicializado)
					Business.TEF.DesfazerTransacoesTEFDiscado(true);
				// A non-fiscal printer failure blocks a fuel station unless consult mode is
				// accepted, while the PDA only warns. Mode 1 shows the reason with a prefix, mode
				// 2 shows the bare message, and any other mode shows nothing.
				if (Business.Sistema.Registro.PostoGaragem || CacheDados.ExecutandoAplicativoPDA)
				{
					//Inicializar a impressora não fiscal nos PDVs de posto e nos PDAs
					AguardarProgresso.Exibir(this, "Verificando impressora não fiscal");
					var resultado = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();
					if (!resultado.Sucesso)
					{
						if (Business.Sistema.Registro.PostoGaragem)
						{
							bool operacaoEmModoConsulta = false;
							CacheDados.ComunicacaoUsuario.PerguntarModoConsulta("ATENÇÃO! Não foi possível comunicar com a impressora não fiscal.", ref operacaoEmModoConsulta);
							if (!operacaoEmModoConsulta)
							{
								Business.Sistema.AbortarEntradaCaixa = true;
								return;
							}
							Business.Sistema.ModoConsulta = true;
						}
						else if (CacheDados.ExecutandoAplicativoPDA)
						{
							if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MODO_EMISSAO_RECIBO_PDA)) == 1)
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("ATENÇÃO! Não foi possível se comunicar com a impressora não fiscal.\r\n\r\nMotivo: {0}", resultado.Mensagem), TiposMensagem.Aviso);
							else if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MODO_EMISSAO_RECIBO_PDA)) == 2)
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("ATENÇÃO! {0}.", resultado.Mensagem), TiposMensagem.Aviso);
						}
					}
					AguardarProgresso.Ocultar();
				}

				Business.Sistema.UtilizaGaveta = Business.PDV.InicializarGaveta();
				Business.Sistema.UtilizaCatraca = ComunicacaoCatraca.Inicializar();

				Business.Sistema.UtilizaImpressoraCheques = false;
				// The cheque printer counts as in use only when both its initialisation and the
				// opening of its port succeed.
				if (Business.Cheque.InicializarImpressoraCheques())
				{
					if (Business.Cheque.AbrirPorta())
						Business.Sistema.UtilizaImpressoraCheques = true;
				}
			}

			Business.Sistema.NFSeAtiva = false;
			// NFS-e is considered only in the PDV application outside fuel stations, and in
			// demonstration copies only under development mode.
			if (CacheDados.ExecutandoAplicativoPDV && !Business.Sistema.Registro.PostoGaragem && (!Business.Sistema.VersaoDemonstracao || CacheDados.ModoDesenvolvimento))
			{
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaNFSe) == "s")
				{
					if (!Business.Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.GeracaoNFSe))
					{
						Business.Sistema.AbortarEntradaCaixa = true;
						return;
					}

					string mensagem;
					// A failed NFS-e start does not abort entry. The returned message is shown
					// whenever it is non-blank, whether or not the start succeeded.
					Business.Sistema.NFSeAtiva = Business.NFSe.Inicializar(out mensagem);
					if (Business.Sistema.NFSeAtiva)
						//Executar a inicialização dos controles auxiliares da NFSe de forma assíncrona
						executarInicializacaoAssincronaControlesAuxiliaresNFSe();
					if (!Util.IsNullOrTrimEmpty(mensagem))
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Aviso, "NFS-e");
				}
			}

			//Tratar a leitura do leitor RFID usado na identificação dos agentes em alguns clientes.
			if (Business.Sistema.UtilizaLeitorRFID)
				TelaPDV.EventoInformarLeituraCartaoMagnetico += new TelaPDV.DelegateEventoInformarLeituraCartaoMagnetico(TelaPDV_EventoInformarLeituraCartaoMagnetico);

			//Consultar perfil para identificar se o caixa solicita a identificação do atendente para o usuário atual do sistema
			//Isso vale tanto na identificação do cliente (selecionando um agente específico) quanto no início da venda
			solicitarAtendente = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdAtendenteInicioContaFaturarCliente) == "s";
			//Mostrar ou não o painel de entrada do cliente no início da venda
			solicitarCliente = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SolicitaClienteInicioConta) == "s";
			this.TelaPDV.SolicitarClienteInicioVenda = solicitarCliente;
			//Perfis de identificação do atendente por senha, teclando enter no campo código ou identificação do atendente por cartão de cliente
			identificacaoAtendentePorSenha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SolicitaSenhaUsuarioIdentAtendente) == "1";

			//Consultar perfil para identificar se o caixa solicita o cadastro de dados do veículo na área do cliente
			solicitarDadosVeiculo = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SOLICITAR_DADOS_VEICULO_CNPJ_PLACA) == "s";
			//Consultar perfil: tamanho do código de barras das fichas opcionais
			Business.Sistema.TamanhoCodigoBarrasFichas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.C_BARRAS_FICHAS_AVISTA));

			//Tempo após o término do abastecimento em que a venda só poderá ser finalizada em dinheiro e posterior não poderá receber outros pagamentos
			Business.Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoMinVendaAbastConcluidosPagarDinheiro));
			Business.Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoMinVendaAbastConcluidosNotaPrazo));

			#region Eventos da interface gráfica principal
			// Screen events are wired only after all device checks, so a start that returned
			// earlier leaves menus and panels without these handlers.
			this.TelaPDV.PainelMenuPrincipal.MenuClick += new MenuClick(PainelMenuPrincipal_MenuClick);
			this.TelaPDV.PainelMenuPrincipal.AlterarBloqueioAlteracoes += new
			AlterarBloqueioAlteracoes(PainelMenuPrincipal_AlterarBloqueioAlteracoes);

			this.TelaPDV.PainelAbastecimentos.SelecionarAbastecimento += new SelecionarAbastecimentoHandler(PainelAbastecimentos_SelecionarAbastecimento);

			this.TelaPDV.PainelClienteConveniadoVeiculo.FinalizouDadosVeiculo += new PainelClienteConveniadoVeiculo.InformarDadosVeiculoHandler(PainelClienteConveniadoVeiculo_FinalizouDadosVeiculo);
			this.TelaPDV.PainelClienteConveniadoVeiculo.LocalizarEntidade += new PainelClienteConveniadoVeiculo.LocalizarEntidadeHandler(PainelClienteConveniadoVeiculo_LocalizarEntidade);

			this.TelaPDV.PainelVenda.LocalizarProduto += new LocalizarProdutoHandler(PainelVenda_LocalizarEntidadeItemVenda);
			this.TelaPDV.PainelVenda.InformouDadosItem += new InformouDadosItemHandler(PainelVenda_InformouDadosItem);

			this.TelaPDV.PainelPreConta.RecuperarFicha += new PainelPreConta.RecuperarFichaHandler(PainelPreConta_RecuperarFicha);
			this.TelaPDV.PainelPreConta.ConsultarFichasAbertas += new PainelPreConta.ConsultasFichasAbertasHandler(consultarFichasPreContasAbertas);

			// This handler is attached to a static Business.PreConta event, unlike the panel
			// events above, which belong to this window's controls.
			Business.PreConta.EventoApresentarPainelItensVendidos += new Business.PreConta.DelegateEventoApresentarPainelItensVendidos(PreConta_EventoApresentarPainelItensVendidos);

			#endregion

			//O método de inicialização consulta diversas configurações de preços padrão e/ou consumidor final e faz ajustes de produtos caso necessário.
			//Como está relacionado a NFe/NFCe, faço só depois da inicialização desses sistemas (SAT ou ECF)
			Business.PDV.Inicializar();
			// Business.PDV.Inicializar can itself raise the abort flag, so the flag is checked
			// again before the screen callbacks are registered.
			if (Business.Sistema.AbortarEntradaCaixa)
				return;

			// From here on, prompts, TEF menus, numeric and text input, queue status and images
			// are routed to this window's TelaPDV and local methods. Every message shown earlier
			// in the constructor came before this registration.
			CacheDados.ComunicacaoUsuario.DefinirMetodosMensagemTela(ApresentarMensagemTela, LimparMensagemTela,
																	 TelaPDV.AguardarQualquerTeclaSiTef,
																	 TelaPDV.ApresentarMenuOpcoes,
																	 TelaPDV.AguardarDigitacaoDadoNumerico,
																	 TelaPDV.AguardarDigitacaoDadoAlfanumerico,
																	 TelaPDV.ApresentarOpcaoCancelarEsperaPeriferico,
																	 PrepararTelaCancelamentoTEF,
																	 apresentarMensagemSituacaoFilasImpressoes,
																	 ApresentarImagemTela,
																	 ApresentarLogotiposWalletsQRBeltaro
																	);

			// The business layer gets the same communication object, so both layers show messages
			// through the callbacks just registered.
			Business.PDV.ComunicacaoUsuario = CacheDados.ComunicacaoUsuario;

			//Atualizar e apresentar os abastecimentos/automação de bombas, caso aplicável
			if (Business.Sistema.UtilizaAutomacaoBombas)
			{
				// With automation on, the pump status image replaces the general communications
				// border.
				this.TelaPDV.BorderStatusComunicacoes.Visibility = Visibility.Collapsed;
				this.TelaPDV.ImageStatusAutomacaoBombas.Visibility = Visibility.Visible;

				//Apresentar os botões de bicos (desconectados, inicialmente)
				List<Data.Bico> listaBicos = CacheDados.ListaBicosDisponiveisParaVendaNestePDV;
				// A null or empty nozzle list hides the pumps panel instead of initialising it
				// with no nozzles.
				if (listaBicos == null || listaBicos.Count == 0)
				{
					this.TelaPDV.OcultarPainelAbastecimentos();
				}
				else
				{
					this.TelaPDV.PainelAbastecimentos.Inicializar(listaBicos);
				}

				atualizarSituacaoBicos = false;
				// The refresh interval is read before the link test, the status thread or the
				// first refuel refresh starts.
				Business.Sistema.IntervaloAtualizacaoAbastecimentosStatusBicos = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IntervaloAtualiAbast));

				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Iniciando comunicação com o PFCBI");
				bool comunicacaoOK = Business.Abastecimento.TestarConexaoHTTP_PFCBI();
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

				// A failed link test only warns. Automation stays on and HTTP communication is
				// flagged off, so no nozzle-status thread starts, but the first refuel refresh
				// below still runs.
				if (!comunicacaoOK)
				{
					Business.Sistema.ComunicacaoAutomacaoBombasViaHTTP = false;
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO: Não foi possível estabelecer comunicação com o PFCBI.\r\n" +
																	   "\r\n" +
																	   "Verifique as configurações e o servidor. A integração com a automação de bombas estará comprometida.",
																	   TiposMensagem.Critica);
				}
				else
				{
					Business.Sistema.ComunicacaoAutomacaoBombasViaHTTP = true;
					if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirStatusBicos) == "s")
					{
						atualizarSituacaoBicos = true;
						// The thread is background and lowest priority, so it never keeps the
						// process alive on exit and yields to the screen thread.
						threadSituacaoBicos = new Thread(new ThreadStart(AtualizarSituacaoBicos));
						threadSituacaoBicos.IsBackground = true;
						threadSituacaoBicos.Priority = ThreadPriority.Lowest;
						threadSituacaoBicos.Start();
					}
				}

				// This flag is raised before the first explicit refresh call.
				atualizarAbastecimentos = true;
				//Invocar a primeira atualização da consulta de abastecimentos (a segunda em diante é feita pela thread principal)
				invocarMetodoAtualizarAbastecimentos();

				//Perfil: minutos decorridos do término do abastecimento até a baixa automática desse abastecimento para pagamento em dinheiro
				Business.Sistema.MinutosEsperaParaBaixaAutomaticaAbastecimentoPendente = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AbastecAutomaticosEvitarMereceVenda));

				// Automatic settlement records cash payments, so it is switched off when the user
				// lacks cash permission. For example, a profile value of 10 becomes 0, and the
				// warning names the user's login.
				if (Business.Sistema.MinutosEsperaParaBaixaAutomaticaAbastecimentoPendente > 0 && !Business.Usuario.ValidarPermissaoUsuarioAtual_FormaPagamento(ClassesFormaPagamento.Dinheiro))
				{
					Business.Sistema.MinutosEsperaParaBaixaAutomaticaAbastecimentoPendente = 0;
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("A baixa automática de abastecimentos não poderá ser efetuada, pois o usuário atual do sistema ({0}) não tem permissão para registrar pagamentos em Dinheiro.", Business.Sistema.UsuarioAtual.Login), TiposMensagem.Aviso);
				}

				//Perfil: quantidade máxima de abastecimentos pendentes que podem ser contabilizados em uma venda com baixa automática
				Business.Sistema.QtdMaximaAbastecimentosPorVendaBaixaAutomatica = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QTDEEscolherAutomaticamente));
			}
			else
				//Sem controle de bombas: remover o painel de abastecimentos
				this.TelaPDV.OcultarPainelAbastecimentos();

			//Inicializar o serviço do Programa de Fidelidade CRM Bônus
			Servico.Inicializar(true, true);

			#region Eventos de abertura de caixa, menu fiscal e fechamento
			// Opening the cash register, the fiscal menu and closing are wired after the pump
			// panel has been set up or hidden.
			this.TelaPDV.AbrirCaixa += new RoutedEventHandler(TelaPDV_AbrirCaixa);
			this.TelaPDV.AbrirMenuFiscal += new RoutedEventHandler(TelaPDV_AbrirMenuFiscal);
			this.TelaPDV.Fechar += new RoutedEventHandler(TelaPDV_Fechar);
			#endregion

			//Apresentar a barra de leds de status do sistema
			this.TelaPDV.ModoAguardando();

			//Atribuir a lista de itens vendidos à grid de itens vendidos da interface
			this.TelaPDV.PainelItensVendidos.Itens = Business.PDV.ListaItensGrid;

			//Verificar se existem pagamentos TEF incompletos pendentes
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaTEF_TratarImpressoesTefFalhadas) == "s")
				Business.TEF.TratarPreVendasTEFImpressaoIncompleta();

			//Inicializar a thread para tarefas em paralelo
			continuarThreadTarefasParalelas = true;
			// The general parallel-tasks thread starts on every startup that reaches this point,
			// unlike the optional threads that follow.
			threadTarefasParalelas = new Thread(new ThreadStart(executarThreadTarefasParalelas));
			threadTarefasParalelas.IsBackground = true;
			threadTarefasParalelas.Priority = ThreadPriority.Lowest;
			threadTarefasParalelas.Start();

			//Inicializar a thread para consulta de requisições remotas, exceto se desativada por arquivo
			if (File.Exists(Path.Combine(Util.PastaExecutavel, "DesativaConsultaRequisicoesRemotas.cfg")))
			{
				Util.GerarLog(TiposLog.ConsultaRequisicoesRemotas, "Envio de logs desativado pela presença do arquivo DesativaConsultaRequisicoesRemotas.cfg");
				continuarThreadConsultaRequisicoesRemotas = false;
			}
			else
			{
				continuarThreadConsultaRequisicoesRemotas = true;
				threadConsultaRequisicoesRemotas = new Thread(new ThreadStart(executarThreadConsultaRequisicoesRemotas));
				threadConsultaRequisicoesRemotas.IsBackground = true;
				threadConsultaRequisicoesRemotas.Priority = ThreadPriority.Lowest;
				threadConsultaRequisicoesRemotas.Start();
			}

			//Inicializar a thread para atualização dos hash codes internos do PAF-ECF, caso necessário
            if (Business.Fiscal.VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.AtualizarConteudo))
			{
                continuarThreadAtualizacaoHashCodes = true;
                threadAtualizacaoHashCodes = new Thread(new ThreadStart(executarThreadAtualizacaoHashCodes));
                threadAtualizacaoHashCodes.IsBackground = true;
                threadAtualizacaoHashCodes.Priority = ThreadPriority.Lowest;
                threadAtualizacaoHashCodes.Start();
			}

			//Inicializar a thread para envio das pontuações do Programa de Fidelidade CRM Bônus
			if (CacheDados.ExecutandoAplicativoPDV && GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.CRMBonus))
			{
				continuarThreadEnvioPontuacoesProgramasFidelidade = true;
				threadEnvioPontuacoesProgramasFidelidade = new Thread(new ThreadStart(executarThreadEnvioPontuacoesProgramasFidelidade));
				threadEnvioPontuacoesProgramasFidelidade.IsBackground = true;
				threadEnvioPontuacoesProgramasFidelidade.Priority = ThreadPriority.Lowest;
				threadEnvioPontuacoesProgramasFidelidade.Start();
			}

			//Fim das tarefas em paralelo
			MostrarMensagemMenuFiscalNaoAcessivel = false;
		}
	}
}
