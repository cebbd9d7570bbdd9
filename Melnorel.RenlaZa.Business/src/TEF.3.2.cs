/*
 * Starts the point-of-sale's electronic funds transfer managers and runs its bank-agent bill
 * payment and reversal flow. InicializarGerenciadoresTEFUtilizados resets the shared state in
 * CacheDados, Sistema and the static flags, then starts each configured manager by its
 * communication type; dial-up managers are collected in gerenciadoresTEFDiscadoInicializados,
 * which VerificarExistenciaGerenciadorTEFDiscadoInicializado later reads.
 * RealizarTransacaoCorrespondenteBancario drives a transaction set kept in
 * PDV.ConjuntoTransacoesCliSiTef, turns each paid bill into a Receita and a PagamentoConta, and
 * persists the outcome. DesfazerPagamentoCorrespondenteBancario and ObterPagamentoConta are the
 * shared helpers that look up and roll back those payments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.Business.Properties;
using System.IO;
using NHibernate.Criterion;
using log4net.Repository.Hierarchy;
using log4net.Core;
using log4net;
using NHibernate;
using Melnorel.RenlaZa.Base;
using Melnorel.RenlaZa.Data.Comparadores;
using Melnorel.RenlaZa.Base.Servicos.Documentos;
using Melnorel.RenlaZa.Base.Servicos.Documentos.DTO;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Implementa as operações de TEF (Transferência Eletrônica de Fundos) do PDV.
    /// </summary>
    public partial class TEF
    {
        #region "Inicialização de gerenciadores TEF"

        /// <summary>
        /// Rebuilds the set of active managers from scratch on every call. All shared state is
        /// cleared before the early returns, so when the TEF profile is not "s" or no printer is
        /// connected, the system is left with no manager active rather than with the managers of a
        /// previous run.
        /// </summary>
        public static void InicializarGerenciadoresTEFUtilizados()
		{
			// A new list is created instead of clearing the old one, so every call starts with no
			// dial-up managers registered and dedup in the loop below only compares managers
			// started in this call.
			gerenciadoresTEFDiscadoInicializados = new List<Melnorel.RenlaZa.Data.GerenciadorTEFDiscado>();

            CacheDados.GerenciadorTEFCliSiTef = null;
            CacheDados.GerenciadorTEF_DTEF = null;

			utilizaTicketCarSiTef = false;
			utilizaValeCardSiTef = false;

            Sistema.UtilizaTEFSeicon = false;

			string valorPerfilUtilizaTEF = LeituraPerfis.LerValorPerfilGenerico(
				PerfisLogicos.UtilizaTEF);
            // Only the exact lowercase value "s" enables TEF; any other value, including "S" or an
            // empty value, leaves everything disabled.
            if (valorPerfilUtilizaTEF != "s") return;

            if (!Sistema.ExisteImpressoraConectada) return;

			// The configured names are loaded before the managers are read, so NomeTela below can
			// reflect them.
			Melnorel.RenlaZa.Data.CacheDados.CarregarNomesConfiguradosGerenciadoresTEF();
			List<GerenciadorTEF> gerenciadoresUtilizados = recuperarGerenciadoresTEFUtilizados();
            // The two special-card flags are set from the whole list before the loop, so they hold
            // even if starting those managers fails later.
            verificarUtilizacaoCartoesEspeciais(
                gerenciadoresUtilizados, out utilizaTicketCarSiTef, out utilizaValeCardSiTef);

            foreach (GerenciadorTEF gTEF in gerenciadoresUtilizados)
			{
                // g is the manager whose settings are used, and gTEF is the list entry being
                // visited; they differ only when the entry points to another manager.
                GerenciadorTEF g = gTEF;

                // An entry with IdGerenciadorUtilizado set to a different Id borrows that other
                // manager's settings. The target is looked for in the list first and then loaded
                // from the database; when neither finds it the entry is skipped. For example, an
                // entry with Id 7 and IdGerenciadorUtilizado 3 is started with manager 3's type,
                // folders and executable.
                if(g.IdGerenciadorUtilizado > 0 && g.IdGerenciadorUtilizado != g.Id)
                {
                    g = gerenciadoresUtilizados.FirstOrDefault(g2 => g2.Id == gTEF.IdGerenciadorUtilizado);
                    if(g == null)
                    {
                        // Talvez o gerenciador utilizado não tenha vindo na lista
                        // de gerenciadores utilizados e não tenha sido inicializado anteriormente.
                        // Nesse caso, apenas recuperamos seu DB para utilizarmos o seu cadastro
                        // no contexto do automação comercial
                        g = DAO.RecuperarUnico<GerenciadorTEF>(gTEF.IdGerenciadorUtilizado);                        
                    }                    
                    if (g == null) continue;
                }
                

				if (g.TipoComunicacaoTEF == TiposComunicacaoTEF.CliSiTef)
				{
					// CacheDados.GerenciadorTEFCliSiTef holds at most one manager: once one
					// starts, later CliSiTef entries are skipped. It stays null when starting
					// fails, so the next CliSiTef entry in the list gets another attempt.
					if (CacheDados.GerenciadorTEFCliSiTef == null)
					{
						Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(
							"Inicializando gerenciador " + g.NomeTela);
						ResultadoMetodo resultadoInicializarCliSiTef = inicializarCliSiTef();
						Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
						// A failed start only shows an alert when there is a message; a silent
						// failure leaves no trace for the user.
						if (!resultadoInicializarCliSiTef.Sucesso)
						{
							if (!Util.IsNullOrTrimEmpty(resultadoInicializarCliSiTef.Mensagem))
								Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
									resultadoInicializarCliSiTef.Mensagem, TiposMensagem.Alerta);
						}
						else
						{
							CacheDados.GerenciadorTEFCliSiTef = g;
						}
					}
				}
				else if (g.TipoComunicacaoTEF == TiposComunicacaoTEF.Geral)
				{
					// Dial-up managers are deduplicated by executable path, trimmed and compared
					// case-insensitively, so two entries running " C:\Gp\Gp.exe" and
					// "c:\gp\gp.exe" start only once, and the first one in list order wins.
					if (gerenciadoresTEFDiscadoInicializados.Any(delegate(Melnorel.RenlaZa.Data.GerenciadorTEFDiscado gerenciadorInicializado)
					{
						return (gerenciadorInicializado.Executavel.Trim().ToLower() == g.Executavel.Trim().ToLower());
					}) == false)
					{
						Melnorel.RenlaZa.Data.GerenciadorTEFDiscado gerenciadorTEFDiscado = 
							new Melnorel.RenlaZa.Data.GerenciadorTEFDiscado();
						// The dial-up descriptor copies the manager's Id and folders; Nome falls
						// back to Descricao when the screen name is blank.
						gerenciadorTEFDiscado.CodigoInterno = g.Id;
						gerenciadorTEFDiscado.Nome = g.NomeTela;
                        if (Util.IsNullOrTrimEmpty(gerenciadorTEFDiscado.Nome))
                        {
                            gerenciadorTEFDiscado.Nome = g.Descricao;
                        }
						gerenciadorTEFDiscado.PastaRequisicao = g.PastaRequisicao;
						gerenciadorTEFDiscado.PastaResposta = g.PastaResposta;
						gerenciadorTEFDiscado.Executavel = g.Executavel;
                        // Each manager gets its own confirmed, backup and earlier-pending folders
                        // under the executable's TEF folder, keyed by Id, for example
                        // TEF\Confirmadas\GerenciadorTEF12 for Id 12.
                        gerenciadorTEFDiscado.PastaTransacoesConfirmadas = Path.Combine(
                            Util.PastaExecutavel, "TEF", "Confirmadas",
                            "GerenciadorTEF" + g.Id.ToString());
                        gerenciadorTEFDiscado.PastaBackupTransacaoPendente = Path.Combine(
                            Util.PastaExecutavel, "TEF", "Backup",
                            "GerenciadorTEF" + g.Id.ToString());
                        gerenciadorTEFDiscado.PastaTransacoesPendentesAnteriores = Path.Combine(
                            Util.PastaExecutavel, "TEF", "PendentesAnteriores",
                            "GerenciadorTEF" + g.Id.ToString());
						// Only a manager for which VerificarAtivacaoGerenciador returns true has
						// its pending work handled and is added to the list of started managers.
						if (VerificarAtivacaoGerenciador(gerenciadorTEFDiscado, true))
						{
							#region "TratarPendencia"

							// When Sistema.TratamentoOriginalPendenciaTEFDiscado is off and the
							// control file is present in the executable folder, pending work is
							// handled through TratarPendencia and the file is then deleted. In
							// every other case, open transactions are undone instead.
							if(!Sistema.TratamentoOriginalPendenciaTEFDiscado
								&& File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoControlePendenciaTEFDiscado)))
							{
								Util.GerarLog(TiposLog.DebugTEFDiscado, 
									"Iniciando tratamento de pendência TEF após problema " +
									"durante a finalização da operação");
                                                                
                                Melnorel.RenlaZa.TEFDiscado.Funcoes.TratarPendencia(
                                        gerenciadorTEFDiscado, true, false);

								// Errors while deleting the control file are swallowed, so a file
								// that cannot be removed does not stop startup; the file then
								// stays and the same branch is taken again on the next start.
								try
								{
									File.Delete(Path.Combine(Util.PastaExecutavel, NomeArquivoControlePendenciaTEFDiscado));
								}
								catch
								{
								}
							}
							else
							{
								DesfazerTransacoesTEFDiscado(gerenciadorTEFDiscado, false);
							}

							#endregion

							// Registered only after its pending work is handled, so a manager
							// counts as started only once that step has returned.
							gerenciadoresTEFDiscadoInicializados.Add(gerenciadorTEFDiscado);
						}
					}
				}
				else if (gTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.Seicon)
				{
					// The Seicon branch has no success check: the flag and the cached manager are
					// set right after InicializarTEFSeicon returns. When NomeTela is null,
					// "Seicon" is shown as the name.
					CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(
						"Inicializando gerenciador " + (g.NomeTela ?? "Seicon"));
					InicializarTEFSeicon();
					Sistema.UtilizaTEFSeicon = true;
                    CacheDados.GerenciadorTEFSeicon = g;
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				}
				else if (gTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.DTEF)
				{
                    // Aqui vai a chamada para o método que inicializa o DTEF
					CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(
						"Inicializando gerenciador " + g.NomeTela);
					// On success the manager is cached before the pending work left by a system
					// crash is handled, and the status is hidden only after that work ends. On
					// failure the message is logged and shown, and CacheDados.GerenciadorTEF_DTEF
					// stays null.
					ResultadoMetodo resultado = InicializarDTEF();
					if (resultado.Sucesso)
					{						
						CacheDados.GerenciadorTEF_DTEF = gTEF;
                        tratarPendenciasDTEFAposQuedaSistema();

						CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
					}
					else
					{
                        Util.GerarLog(TiposLog.TEFDedicado, "Falha na inicialização do D-TEF: " + resultado.Mensagem);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "Não foi possível inicializar o D-TEF.\r\n\r\n" + resultado.Mensagem, TiposMensagem.Alerta,
                            "D-TEF");
					}
					
				}
			}

            // Runs only when TEF is enabled and a printer is connected, because the early returns
            // above skip it; it runs after every manager has been tried, whatever their results.
            verificarMigracaoRelacaoCartoesTXT();
		}

        /// <summary>
        /// Returns a failed result without a message when the register is flagged PostoGaragem or
        /// no printer is connected; otherwise the terminal number is passed to the DTEF start and
        /// its result is returned unchanged.
        /// </summary>
        private static ResultadoMetodo InicializarDTEF()
        {
			if (Sistema.Registro.PostoGaragem)
				return new ResultadoMetodo(false);
			
			if (!Sistema.ExisteImpressoraConectada)
				return new ResultadoMetodo(false);

            return Melnorel.RenlaZa.TEFDedicado.DTEF.Inicializar(Sistema.NumeroTerminal);			
        }

		/// <summary>
		/// Both flags start false and stay false for a null or empty list; each becomes true when
		/// any manager's Id equals the matching GerenciadoresTEF value.
		/// </summary>
		private static void verificarUtilizacaoCartoesEspeciais(
			List<GerenciadorTEF> gerenciadoresUtilizados, 
			out bool utilizaTicketCarSiTef, out bool utilizaValeCardSiTef)
		{
			utilizaTicketCarSiTef = false;
			utilizaValeCardSiTef = false;
			if (Util.IsNullOrEmpty(gerenciadoresUtilizados))
				return;
			
			utilizaTicketCarSiTef = (gerenciadoresUtilizados
				.Any(delegate(GerenciadorTEF g) { return (g.Id == (int)GerenciadoresTEF.CliSiTefTickCar); }));

			utilizaValeCardSiTef = (gerenciadoresUtilizados
				.Any(delegate(GerenciadorTEF g) { return (g.Id == (int)GerenciadoresTEF.CliSiTefValeCard); }));
		}
		
		/// <summary>
		/// True when at least one dial-up manager was started by the last call to
		/// InicializarGerenciadoresTEFUtilizados; it is false before that method's loop has run.
		/// </summary>
		internal static Boolean VerificarExistenciaGerenciadorTEFDiscadoInicializado()
		{
			return (!Util.IsNullOrEmpty(gerenciadoresTEFDiscadoInicializados));
		}

        /// <summary>
        /// Rules are checked only for the CarSiTef dial-up manager; any other manager is accepted,
        /// with an empty message. For CarSiTef, an open sale must have exactly one valid item and
        /// be paid in full, and a receipt must have a positive value.
        /// </summary>
        internal static Boolean VerificarPossibilidadeUtilizacaoGerenciador(
            GerenciadorTEFDiscado gerenciador, Double valorPgto, Venda venda, Receita receita,
			out String mensagemInconsistenciaGerenciadorTEF)
        {
            mensagemInconsistenciaGerenciadorTEF = string.Empty;

            if (gerenciador.CodigoInterno == (Int32)GerenciadoresTEFDiscado.CarSiTef)
            {
				#region "Venda aberta e com itens válidos"

				// A null sale or one not yet started is treated as a receipt payment and goes to
				// the else branch below.
				if (venda != null && venda.Iniciada)
				{
					// Items whose Situacao is not Valido, such as cancelled ones, are left out of
					// the count.
					List<ItemVenda> itensValidosVenda = new List<ItemVenda>();
					if (!Util.IsNullOrEmpty(venda.Itens))
						foreach (var itemVenda in venda.Itens)
							if (itemVenda.Situacao == SituacoesItemVenda.Valido)
								itensValidosVenda.Add(itemVenda);

					if (Util.IsNullOrEmpty(itensValidosVenda))
					{
						mensagemInconsistenciaGerenciadorTEF = "A venda não possui itens válidos";
						return false;
					}
					else if (itensValidosVenda.Count > 1)
					{
						mensagemInconsistenciaGerenciadorTEF = "Para pagamento com " + gerenciador.Nome +
							", a venda deve ter apenas um item";
						return (false);
					}
					else if (venda.SaldoAPagar > valorPgto)
					{
						mensagemInconsistenciaGerenciadorTEF = "O pagamento com " + gerenciador.Nome +
							" deve ser feito no valor total da venda";
						return (false);
					}
					else // válido
					{
						#region "Validação código TicketCar do combustível"
                        var itemVenda = itensValidosVenda.ElementAt(0);
                        // Only an item with no valid product is checked further: fuel must have a
                        // ticket code, a service is accepted, and anything else is rejected. A
                        // product item passes with no further checks.
                        if (itemVenda.Produto == null || itemVenda.Produto.Id <= 0)
                        {
                            if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                            {
                                // When the in-memory fuel has no ticket code, it is reloaded from
                                // the database and the code is copied onto the item. A later call
                                // can then skip the reload, and a code still zero or negative
                                // after the reload rejects the payment.
                                if (itemVenda.Combustivel.CodigoTicketTefDiscado <= 0)
                                {
                                    Combustivel comb = DAO.RecuperarUnico<Combustivel>(itemVenda.Combustivel.Id);
                                    itemVenda.Combustivel.CodigoTicketTefDiscado = comb.CodigoTicketTefDiscado;
                                    if (itemVenda.Combustivel.CodigoTicketTefDiscado <= 0)
                                    {
                                        mensagemInconsistenciaGerenciadorTEF = "Esse combustível não possui o 'Código Ticket Car' configurado";
                                        return (false);
                                    }
                                }
                            }
                            else if (itemVenda.Servico == null || itemVenda.Servico.Id <= 0)
                            {
                                mensagemInconsistenciaGerenciadorTEF = "Tipo de item de venda desconhecido";
                                return (false);
                            }
                            else
                            {
                                // OK é serviço
                            }
                        }
						#endregion
					}
				}

				#endregion
				#region "Receita"

				else 
				{
                    // Outside a sale, CarSiTef is allowed only for a receipt with a positive
                    // value; a null receipt or one with zero value is rejected.
                    if (receita != null && receita.Valor > 0)
                        return true; //OK posto..paga assim mesmo!!

					mensagemInconsistenciaGerenciadorTEF = "O pagamento com " + gerenciador.Nome + " é permitido apenas para vendas";
					return (false);
				}

				#endregion
			}
			return (true);
		}
		
        #endregion

		#region "Recuperar lista de gerenciadores TEF"

		/// <summary>
		/// Carrega a lista de gerenciadores TEF no cache de dados para posterior recuperação.
		/// </summary>
		public static void CarregarGerenciadoresTEF()
		{
			// Replaces the cached list with every GerenciadorTEF in the database, so a call
			// reloads the list and discards any older one.
			CacheDados.GerenciadoresTEF = DAO.RecuperarLista<Data.GerenciadorTEF>();
		}

		#endregion

        /// <summary>
        /// Runs one bank-agent operation from start to end: it asks for the employee, runs the
        /// transaction set, and then handles either a bill payment or a reversal based on the last
        /// transaction. PDV.ConjuntoTransacoesCliSiTef is set for the length of the call and
        /// cleared at the end.
        /// </summary>
        public static void RealizarTransacaoCorrespondenteBancario()
        {            
            RetornoComunicacaoUsuario r;            
            // A receipt type with the bank-agent subtype must exist, since every receipt created
            // below uses it; without one the user is told and nothing is started.
            TipoReceita tipoReceitaCorrBancario = Caixa.RecuperarTipoReceitaCorrespondente(SubtipoReceita.CorrespondenteBancario);
            if (tipoReceitaCorrBancario == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "Nenhum tipo de receita com subtipo 'Correspondente Bancário' cadastrado.\r\n\r\nRevise o cadastro de Tipo de Receita no PFWin.", 
                    TiposMensagem.Informacao, 
                    "Correspondente Bancário");
                return;
            }

            Funcionario funcionario = null;
            r = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario(
            "funcionário responsável");
            // Only the NecessariaIdentificacaoFuncionario result aborts; any other result goes on,
            // and funcionario is null when the content is not a Funcionario.
            if (r.Resultado == TiposRetornoComunicacaoUsuario.NecessariaIdentificacaoFuncionario)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "A identificação do funcionário é obrigatória.", 
                    TiposMensagem.Aviso, 
                    "Correspondente Bancário");
                return;
            }            
            funcionario = r.Conteudo as Funcionario;

            DateTime dataHoraConsulta = DateTime.Now;
            // The session number joins the two-digit second with the four-digit millisecond. For
            // example, 37 seconds and 45 milliseconds give "37" + "0045" = 370045, so values range
            // from 0 to 590999.
            Int32 sessao = Util.ToInt32(dataHoraConsulta.Second.ToString("00") + dataHoraConsulta.Millisecond.ToString("0000"));

            PDV.ConjuntoTransacoesCliSiTef = TEF.IniciarConjuntoTransacoesSiTef(
                sessao, dataHoraConsulta);
          
            TEF.RealizarTransacaoSiTef(PDV.ConjuntoTransacoesCliSiTef, 0, FuncoesTEF.CorrespondenteBancario,
                    null);
            Boolean imprimiuComprovantes = false;

            // Only the last transaction of the set decides the flow; nothing runs when the set
            // produced no transactions.
            if (PDV.ConjuntoTransacoesCliSiTef.Transacoes.Count > 0)
            {
                TransacaoCliSiTef transacaoUltima = PDV.ConjuntoTransacoesCliSiTef.Transacoes.Last();
                if (transacaoUltima.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.ConsultaPagamento)
                {
                    Double valorReceita = 0;
                    int numeroConta = 1;

                    System.Collections.Generic.IList<PagamentoConta> pagamentosConta = new List<PagamentoConta>();

                    // Turns false on the first bill that cannot be paid or closed, and the loop
                    // then stops.
                    Boolean receitaFoiAFinalizacao = true;
                    foreach (var transacaoCorrBancario in transacaoUltima.TransacoesCorrespondenteBancario)
                    {
                        // One Receita is created per bill and set as PDV.ReceitaAtual, so
                        // PDV.RealizarPagamento and PDV.FinalizarOperacao act on that bill's
                        // receipt.
                        Receita receita = new Receita();
                        receita.Caixa = Sistema.UltimoCaixa;
                        receita.EmAndamento = true;
                        receita.TipoReceita = tipoReceitaCorrBancario;
                        receita.Funcionario = funcionario;

                        PDV.ReceitaAtual = receita;

                        PagamentoConta pagamentoConta = new PagamentoConta();
                        pagamentoConta.Situacao = SituacaoPagamentoConta.Normal;
                        pagamentoConta.Receita = PDV.ReceitaAtual;
                        pagamentoConta.TipoOperacao = TipoOperacaoCorrespondenteBancario.ConsultaPagamento;
                        pagamentoConta.TipoDocumento = transacaoCorrBancario.TipoDocumentoCorrespondenteBancario;
                        // The first two characters of the paid barcode are dropped before it is
                        // stored.
                        pagamentoConta.CodigoBarra = transacaoCorrBancario.CodigoBarrasPagoCorrespondenteBancario.Substring(2);
                        pagamentoConta.DataContabilPagamento = transacaoUltima.DataContabilPagamentoCorrespondenteBancario;
                        pagamentoConta.DataVencimento = transacaoCorrBancario.DataVencimentoDocumentoCorrespondenteBancario;
                        pagamentoConta.NSUCorrespondenteBancario = transacaoCorrBancario.NSUCorrespondenteBancario;
                        pagamentoConta.NSUTransacao = transacaoCorrBancario.NSUTransacaoCorrespondenteBancario;
                        pagamentoConta.NumeroDocumentoParaEstorno = transacaoCorrBancario.NumeroDocumentoParaEstornoCorrespondenteBancario;
                        pagamentoConta.ValorAcrescimo = transacaoCorrBancario.ValorAcrescimoCorrespondenteBancario;
                        pagamentoConta.ValorDesconto = transacaoCorrBancario.ValorDescontoCorrespondenteBancario;
                        pagamentoConta.ValorOriginal = transacaoCorrBancario.ValorOriginalCorrespondenteBancario;
                        pagamentoConta.ValorPago = transacaoCorrBancario.ValorPagoCorrespondenteBancario;

                        // The local list keeps every bill handled so far, so all of them can be
                        // marked Finalizada together after the loop.
                        pagamentosConta.Add(pagamentoConta);

                        PDV.ReceitaAtual.PagamentosConta = new List<PagamentoConta>();
                        PDV.ReceitaAtual.PagamentosConta.Add(pagamentoConta);
                        PDV.ReceitaAtual.Valor = transacaoCorrBancario.ValorPagoCorrespondenteBancario;
                        PDV.ReceitaAtual.Observacao = string.Format("{0}, Nsu: {1}", 
                            Util.GetDescription(transacaoCorrBancario.TipoDocumentoCorrespondenteBancario), 
                            transacaoCorrBancario.NSUCorrespondenteBancario);
                        valorReceita = transacaoCorrBancario.ValorPagoCorrespondenteBancario;

                        // The change of the whole operation is added only to the first bill's cash
                        // amount and rounded to cents. For example, a first bill paid at 50.00
                        // with 0.35 change records 50.35, and later bills record just their paid
                        // value.
                        if (numeroConta == 1)
                        {
                            valorReceita = System.Math.Round((valorReceita + transacaoUltima.ValorTrocoCorrespondenteBancario), 2);
                        }
                        
                        // Each receipt is paid in cash by the default form with the computed
                        // value, then its change rule is checked and the operation is closed; a
                        // failure at any of these steps marks the loop as failed.
                        if (PDV.RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro),
                            null, valorReceita, true))
                        {
                            Boolean permiteTroco;
                            Boolean caixaDeveEstarAberto;
                            Boolean retornoIgnorado = false;
                            if (FormaPagamento.VerificarPermissaoTrocoVenda(PDV.ReceitaAtual.Pagamentos.Last().FormaPagamento.Classe, 0, PDV.ReceitaAtual.Pagamentos.ToList<Pagamento>(), PDV.ReceitaAtual.Valor, PDV.ReceitaAtual.Id, out permiteTroco, out caixaDeveEstarAberto)
                                && PDV.FinalizarOperacao(ref retornoIgnorado, ref retornoIgnorado, ref retornoIgnorado))
                            {
                            }
                            else receitaFoiAFinalizacao = false;
                        }
                        else receitaFoiAFinalizacao = false;

                        // Only the current bill is undone here and the loop stops. Bills closed
                        // earlier are handled by the rollback further down, because no vouchers
                        // are printed in this case.
                        if (!receitaFoiAFinalizacao)
                        {
                            TEF.DesfazerPagamentoCorrespondenteBancario(pagamentoConta, TipoOperacaoCorrespondenteBancario.ConsultaPagamento);
                            break;//nao precisa prosseguir caso algumas das operacoes da confirmacao falhe
                        }
                        numeroConta++;
                    }
                    
                    // On success, the pending record is marked done and every bill is set to
                    // Finalizada in a single database transaction before the vouchers are printed.
                    // On failure, the transaction set is closed with false instead.
                    if (receitaFoiAFinalizacao)
                    {
                        List<ComandoBD> comandos = new List<ComandoBD>();
                        PDV.ConjuntoTransacoesCliSiTef.Pendencia.OperacaoCorrespondenteBancarioConcluida = true;
                        comandos.Add(new ComandoBD(PDV.ConjuntoTransacoesCliSiTef.Pendencia, TipoComandoBD.Atualizar));

                        foreach (PagamentoConta pagamentoConta in pagamentosConta)
                        {
                            pagamentoConta.Situacao = SituacaoPagamentoConta.Finalizada;
                            comandos.Add(new ComandoBD(pagamentoConta, TipoComandoBD.Atualizar));
                        }

                        DAO.ExecutarComandosTransacionados(comandos);
                        imprimiuComprovantes = TratarImpressaoComprovantesCliSiTef(PDV.ConjuntoTransacoesCliSiTef, true);
                    }
                    else
                    {
                        TEF.FinalizarConjuntoTransacoesSiTef(PDV.ConjuntoTransacoesCliSiTef, false);
                    }

                    // When the vouchers were not printed, on failure or when printing returned
                    // false, each bill of the transaction is looked up by its NSUs and paid value
                    // and undone. Bills that are not found give null, which
                    // DesfazerPagamentoCorrespondenteBancario ignores.
                    if (!imprimiuComprovantes)
                    {
                        foreach (TransacaoClisitefCorrespondenteBancario transacaoCorrBancario in transacaoUltima.TransacoesCorrespondenteBancario)
                        {
                            PagamentoConta pagamentoContaTransacao = TEF.ObterPagamentoConta(transacaoCorrBancario.NSUTransacaoCorrespondenteBancario, transacaoCorrBancario.NSUCorrespondenteBancario, transacaoCorrBancario.ValorPagoCorrespondenteBancario);
                            TEF.DesfazerPagamentoCorrespondenteBancario(pagamentoContaTransacao, TipoOperacaoCorrespondenteBancario.ConsultaPagamento);
                        }
                    }                    
                }
                if (transacaoUltima.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Estorno)
                {
                    // Only the last bank-agent record is used for a reversal, and the payment
                    // being reversed is found by its original NSUs and original value.
                    TransacaoClisitefCorrespondenteBancario transacaoCorrBancario =
                        transacaoUltima.TransacoesCorrespondenteBancario.Last();
                    PagamentoConta pagamentoContaEstorno = TEF.ObterPagamentoConta(transacaoCorrBancario.NSUTransacaoCorrespondenteBancarioOriginal,
                    transacaoCorrBancario.NSUCorrespondenteBancarioOriginal, 
                    transacaoCorrBancario.ValorOriginalCorrespondenteBancario);

                    // A payment found whose receipt belongs to a cash session other than the last
                    // one is refused, and the set is closed with false. A payment that is not
                    // found still goes on to the reversal.
                    if (pagamentoContaEstorno != null && pagamentoContaEstorno.Receita != null && pagamentoContaEstorno.Receita.Caixa.Id != Sistema.UltimoCaixa.Id)
                    {
                        TEF.FinalizarConjuntoTransacoesSiTef(PDV.ConjuntoTransacoesCliSiTef, false);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "ATENÇÃO! Estorno não permitido.\r\n\r\nMotivo: Pagamento de conta realizado em turno anterior.");
                    }
                    else
                    {
                        List<ComandoBD> comandos = new List<ComandoBD>();
                        // The pending record is marked done and saved, together with the payment
                        // set to EstornoPendente when it exists, in a single database transaction
                        // before the vouchers are printed.
                        PDV.ConjuntoTransacoesCliSiTef.Pendencia.OperacaoCorrespondenteBancarioConcluida = true;
                        if (pagamentoContaEstorno != null)
                            pagamentoContaEstorno.Situacao = SituacaoPagamentoConta.EstornoPendente;
                        comandos.Add(new ComandoBD(PDV.ConjuntoTransacoesCliSiTef.Pendencia, TipoComandoBD.Atualizar));
                        if (pagamentoContaEstorno != null)
                            comandos.Add(new ComandoBD(pagamentoContaEstorno, TipoComandoBD.Atualizar));
                        DAO.ExecutarComandosTransacionados(comandos);
                        imprimiuComprovantes = TratarImpressaoComprovantesCliSiTef(PDV.ConjuntoTransacoesCliSiTef, true);
                    }

                    // After printing, a payment that was not found is replaced by a new unsaved
                    // PagamentoConta built from the reversal record, so the reversal is still
                    // recorded. It is then marked Estornada with today's date and the original
                    // NSUs.
                    if(imprimiuComprovantes)
                    {
                        if (pagamentoContaEstorno == null)
                        {
                            pagamentoContaEstorno = new PagamentoConta();
                            pagamentoContaEstorno.TipoOperacao = TipoOperacaoCorrespondenteBancario.Estorno;
                            pagamentoContaEstorno.NSUCorrespondenteBancario = transacaoCorrBancario.NSUCorrespondenteBancario;
                            pagamentoContaEstorno.NSUTransacao = transacaoCorrBancario.NSUTransacaoCorrespondenteBancario;
                            pagamentoContaEstorno.ValorOriginal = transacaoCorrBancario.ValorOriginalCorrespondenteBancario;
                        }

                        pagamentoContaEstorno.Situacao = SituacaoPagamentoConta.Estornada;
                        pagamentoContaEstorno.DataEstorno = System.DateTime.Today;
                        pagamentoContaEstorno.NSUTransacaoOriginal = transacaoCorrBancario.NSUTransacaoCorrespondenteBancarioOriginal;
                        pagamentoContaEstorno.NSUCorrespondenteBancarioOriginal = transacaoCorrBancario.NSUCorrespondenteBancarioOriginal;
                        TEF.DesfazerPagamentoCorrespondenteBancario(pagamentoContaEstorno, TipoOperacaoCorrespondenteBancario.Estorno);
                    }                    
                }
            }

            // Cleared on every path that gets here, successful or not; the only early exits are
            // the two returns at the top.
            PDV.ConjuntoTransacoesCliSiTef = null;
        }

        /// <summary>
        /// Does nothing for a null payment. A reversal marks the payment Estornada and any other
        /// operation marks it ConfirmacaoCancelada; in both cases the receipt is detached and saved
        /// without it, then undone as the current receipt.
        /// </summary>
        public static void DesfazerPagamentoCorrespondenteBancario(PagamentoConta pagamentoConta, TipoOperacaoCorrespondenteBancario tipoOperacaoCorrespondenteBancario)
        {
            if (pagamentoConta == null)
                return; 
            
            SituacaoPagamentoConta situacao = SituacaoPagamentoConta.ConfirmacaoCancelada;
            if (tipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Estorno)
            {
                situacao = SituacaoPagamentoConta.Estornada;
            }
            pagamentoConta.Situacao = situacao;
            // The receipt is taken before the link is cleared, so the receipt undone below is the
            // one that was linked to this payment.
            PDV.ReceitaAtual = pagamentoConta.Receita;
            pagamentoConta.Receita = null;

            DAO.Salvar(pagamentoConta);

            // A payment with no receipt, such as the new one built for a reversal, is only saved;
            // no receipt operation is undone.
            if (PDV.ReceitaAtual != null)
                PDV.DesfazerOperacaoReceita();
        }

        /// <summary>
        /// Matches NSU of the transaction, NSU of the bank agent and paid value exactly, and
        /// returns the match with the lowest Id, or null when there is none. Because the paid value
        /// is a double, it must equal the stored value exactly.
        /// </summary>
        private static PagamentoConta ObterPagamentoConta(String nsuTransacao, String nsuCorrespondenteBancario, Double valorPagamento)
        {            
            return Sistema.Sessao.CreateCriteria<PagamentoConta>()
                .Add(Restrictions.Eq("NSUTransacao", nsuTransacao))
                .Add(Restrictions.Eq("NSUCorrespondenteBancario", nsuCorrespondenteBancario))
                .Add(Restrictions.Eq("ValorPago", valorPagamento))
                .AddOrder(new Order("Id", true))
                .SetMaxResults(1)
                .UniqueResult<PagamentoConta>();
        }

        /// <summary>
        /// Returns payments in the given situation, newest Id first. The inner joins keep only
        /// payments whose receipt has at least one payment with a payment form.
        /// </summary>
        private static System.Collections.Generic.IList<PagamentoConta> ObterListaPagamentoConta(SituacaoPagamentoConta situacaoPagamentoConta)
        {
            return Sistema.Sessao.CreateCriteria<PagamentoConta>()
                .Add(Restrictions.Eq("SituacaoNumerica", (Int16)situacaoPagamentoConta))
                .CreateAlias("Receita", "Receita", NHibernate.SqlCommand.JoinType.InnerJoin)
                .CreateAlias("Receita.Pagamentos", "Receita.Pagamentos", NHibernate.SqlCommand.JoinType.InnerJoin)
                .CreateAlias("Receita.Pagamentos.FormaPagamento", "Receita.Pagamentos.FormaPagamento", NHibernate.SqlCommand.JoinType.InnerJoin)
                .AddOrder(new Order("Id", false))
                .List<PagamentoConta>();
        }

        /// <summary>
        /// The handler is removed before it is added, so repeated calls leave exactly one
        /// subscription and a receipt is not printed twice; removing a handler that was never added
        /// does nothing.
        /// </summary>
        private static void adicionarEventHandlerImpressaoComprovante()
        {
            Melnorel.RenlaZa.TEFDedicado.CliSiTef.EventoImprimirComprovante -= new Melnorel.RenlaZa.TEFDedicado.CliSiTef.DelegateEventoImprimirComprovante(CliSiTef_EventoImprimirComprovante);
            Melnorel.RenlaZa.TEFDedicado.CliSiTef.EventoImprimirComprovante += new Melnorel.RenlaZa.TEFDedicado.CliSiTef.DelegateEventoImprimirComprovante(CliSiTef_EventoImprimirComprovante);
        }
	}
}
