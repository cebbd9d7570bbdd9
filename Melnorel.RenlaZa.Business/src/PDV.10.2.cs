/*
 * Checks whether the selected payment class is blocked for the attendant, runs quick payments and
 * resets the static point-of-sale state between operations. The block check reads profile flags
 * and person parameters of attribute 97 from the database. It may ask the user to identify an
 * employee. A passed check is cached in
 * Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada, which IniciarNovaOperacao
 * clears, so the prompt is not repeated within one operation. The TEF helpers create their shared
 * transaction sets on first use, and IniciarNovaOperacao discards them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
	public static partial class PDV
	{
		/// <summary>
		/// Returns true when the payment must be refused and, in most refusal paths, fills
		/// mensagemValidacao with the reason; false means the payment may proceed.
		/// </summary>
		public static bool VerificarFormaPagamentoBloqueadaPorAtendente(ClassesFormaPagamento? classeFormaPagamento, out string mensagemValidacao)
		{
			var validacaoBloqueioFormaPagamento = false;
			mensagemValidacao = string.Empty;

			Funcionario atendente = null;

			// Once an attendant has passed, later calls return false without querying or prompting
			// until the flag is cleared.
			if (Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada)
				return validacaoBloqueioFormaPagamento;

			// Only the exact lowercase "s" enables the check; any other value skips it, atendente
			// stays null, so the method returns false and leaves the cached flag false.
			if (LeituraPerfis.LerValorPerfilGenerico((int)PerfisLogicos.ConsignarAtendenteRecebimentoCredito) == "s")
			{
				const int codigoAtributoBloqueioFormaPagamento = 97;
				const int tipoParametroBloqueioFpgtoPadraoEntrada = 2;
				const int tipoParametroBloqueioFpgtoPadraoRecebimentoEContaCorrente = 3;
				const int tipoParametroBloqueioFpgtoPadraoDebito = 4;
				const int tipoParametroBloqueioFpgtoPadraoRecebimentoCarne = 5;
				const int tipoParametroBloqueioFpgtoPadraoNenhum = 6;

				// Maps the class to a parameter code: Dinheiro to 2, Cheque to 3, Debito or
				// Carteira to 4, Conveniada, ApoliceSeguro or Credito to 5; null or any other
				// class stays 0.
				var tipoParametroBloqueioFormaPagamento = 0;

				if (classeFormaPagamento == ClassesFormaPagamento.Dinheiro)
					tipoParametroBloqueioFormaPagamento = tipoParametroBloqueioFpgtoPadraoEntrada;
				else if (classeFormaPagamento == ClassesFormaPagamento.Cheque)
					tipoParametroBloqueioFormaPagamento = tipoParametroBloqueioFpgtoPadraoRecebimentoEContaCorrente;
				else if (classeFormaPagamento == ClassesFormaPagamento.Debito || classeFormaPagamento == ClassesFormaPagamento.Carteira)
					tipoParametroBloqueioFormaPagamento = tipoParametroBloqueioFpgtoPadraoDebito;
				else if (classeFormaPagamento == ClassesFormaPagamento.Conveniada || classeFormaPagamento == ClassesFormaPagamento.ApoliceSeguro || classeFormaPagamento == ClassesFormaPagamento.Credito)
					tipoParametroBloqueioFormaPagamento = tipoParametroBloqueioFpgtoPadraoRecebimentoCarne;

				// Lists every person whose attribute 97 value is the mapped code or 6, the code
				// that blocks all payments. For example, Cheque matches "3" or "6", and an
				// unmapped class matches "0" or "6".
				var listaValoresParametrosBloqueiaFpgtoAtendente =
					Sistema.Sessao.CreateCriteria<ValorParametroPessoa>()
						.Add(NHibernate.Criterion.Restrictions.Eq("ParametroAtributoLogico.Id", codigoAtributoBloqueioFormaPagamento))
						.Add(NHibernate.Criterion.Restrictions.Or(NHibernate.Criterion.Restrictions.Eq("Valor", tipoParametroBloqueioFormaPagamento.ToString()),
							NHibernate.Criterion.Restrictions.Eq("Valor", tipoParametroBloqueioFpgtoPadraoNenhum.ToString())))
						.List<ValorParametroPessoa>();

				// Unlike the profile above, this one is lowercased, so "S" also enables the
				// cash-drawer-responsible mode.
				var considerarPadraoResponsavelCaixaAtual =
					LeituraPerfis.LerValorPerfilGenerico((int)PerfisLogicos.ConsignarAtendenteRecebimentoCriterioPadraoReceb).ToLower() == "s";

				if (considerarPadraoResponsavelCaixaAtual)
				{
					// If the current drawer responsible is in the list, the method refuses at
					// once, with no prompt and without updating the cached flag.
					var valorTipoPadraoBloqueioFormaPgtoResponsavelCaixaAtual = listaValoresParametrosBloqueiaFpgtoAtendente.Any(v => v.Pessoa.Id == Sistema.UltimoCaixa.ResponsavelAtual.Id);

					if (valorTipoPadraoBloqueioFormaPgtoResponsavelCaixaAtual)
					{
						mensagemValidacao = "Forma de pagamento bloqueada para o responsável atual pelo caixa.";
						return true;
					}
				}

				// Prompts only when someone is blocked; an empty list means no prompt, a false
				// result and a flag that stays false, so the query runs again on the next call.
				if (listaValoresParametrosBloqueiaFpgtoAtendente.Count > 0)
				{
					var atributosPessoaExibirOrdenado = new List<int> {codigoAtributoBloqueioFormaPagamento};

					// The attribute list makes the identification dialog show attribute 97 for the
					// chosen person.
					var retornoUserControlIdentificacao = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario(
						string.Format("{0}", considerarPadraoResponsavelCaixaAtual ? "responsável atual pelo caixa" : "funcionário"), true, atributosPessoaExibirOrdenado);

					// If the returned content is not a Funcionario, the as cast yields null and no
					// further checks run, giving false.
					if (retornoUserControlIdentificacao.Resultado == TiposRetornoComunicacaoUsuario.OK)
						atendente = retornoUserControlIdentificacao.Conteudo as Funcionario;
					else
					{
						// A cancelled or failed identification blocks the payment.
						validacaoBloqueioFormaPagamento = true;

						mensagemValidacao = string.Format("É necessário identificar o {0} para finalizar a operação com esta forma de pagamento.",
							considerarPadraoResponsavelCaixaAtual ? "responsável atual pelo caixa" : "funcionário");
					}
				}

				if (atendente != null)
				{
					if (considerarPadraoResponsavelCaixaAtual)
					{
						// In responsible mode only identity is compared; the identified person's
						// own parameter is not read.
						if (atendente.Id != Sistema.UltimoCaixa.ResponsavelAtual.Id)
						{
							validacaoBloqueioFormaPagamento = true;
							mensagemValidacao = "É necessário identificar o responsável atual pelo caixa para finalizar a operação com esta forma de pagamento.";
						}
					}
					else
					{
						var parametroBloqueioFormaPagamentoAtendente = atendente.LerParametro(codigoAtributoBloqueioFormaPagamento);

						// An empty value or a value below 2 means no restriction for this
						// attendant.
						if (!Util.IsNullOrEmpty(parametroBloqueioFormaPagamentoAtendente) && Util.ToInt32(parametroBloqueioFormaPagamentoAtendente) >= tipoParametroBloqueioFpgtoPadraoEntrada)
						{
							if (Util.ToInt32(parametroBloqueioFormaPagamentoAtendente) == tipoParametroBloqueioFpgtoPadraoNenhum)
							{
								validacaoBloqueioFormaPagamento = true;

								mensagemValidacao = string.Format("{0} - {1}\r\n\r\n" +
									"Nenhum meio de pagamento permitido para este atendente.\r\n\r\n" +
									"Em caso de dúvidas, verifique o cadastro de funcionários.", atendente.Codigo, atendente.Nome);
							}
							else
							{
								// Blocks only when the attendant's code matches the selected
								// class. For example, code 4 with Dinheiro is not blocked, while
								// code 4 with Carteira is. Codes above 6 match no case and do not
								// block.
								switch (Util.ToInt32(parametroBloqueioFormaPagamentoAtendente))
								{
									case tipoParametroBloqueioFpgtoPadraoEntrada:
										if (classeFormaPagamento == ClassesFormaPagamento.Dinheiro)
											validacaoBloqueioFormaPagamento = true;
										break;

									case tipoParametroBloqueioFpgtoPadraoRecebimentoEContaCorrente:
										if (classeFormaPagamento == ClassesFormaPagamento.Cheque)
											validacaoBloqueioFormaPagamento = true;
										break;

									case tipoParametroBloqueioFpgtoPadraoDebito:
										if (classeFormaPagamento == ClassesFormaPagamento.Debito || classeFormaPagamento == ClassesFormaPagamento.Carteira)
											validacaoBloqueioFormaPagamento = true;
										break;

									case tipoParametroBloqueioFpgtoPadraoRecebimentoCarne:
										if (classeFormaPagamento == ClassesFormaPagamento.Conveniada || classeFormaPagamento == ClassesFormaPagamento.ApoliceSeguro ||
											classeFormaPagamento == ClassesFormaPagamento.Credito)
											validacaoBloqueioFormaPagamento = true;
										break;
								}

								// A null class never matches a case, so this guard only pairs a
								// block with a known class. The message uses the uppercased
								// description of that class's default payment method.
								if (validacaoBloqueioFormaPagamento && classeFormaPagamento != null)
								{
									var formaPagamentoPadraoClasse =
										FormaPagamento.ObterFormaPagamentoPadrao(classeFormaPagamento.Value);

									mensagemValidacao = string.Format("{0} - {1}\r\n\r\n" +
										"Meio de pagamento '{2}' não permitido para este atendente.\r\n\r\n" +
										"Em caso de dúvidas, verifique o cadastro de funcionários.", atendente.Codigo, atendente.Nome, formaPagamentoPadraoClasse.Descricao.ToUpper());
								}
							}
						}
					}
				}
			}

			// Caches a pass only when a Funcionario was identified and not blocked; every other
			// outcome leaves the flag false.
			Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada = atendente != null && !validacaoBloqueioFormaPagamento;

			return validacaoBloqueioFormaPagamento;
		}

		/// <summary>
		/// Quick-payment methods pay the whole net total with the default payment method of a fixed
		/// class, through RealizarPagamento.
		/// </summary>
		public static bool FinalizarVendaPagamentoRapidoDinheiro()
		{
			return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro), null, VendaAtual.ValorTotalLiquido, false);
		}

		public static bool FinalizarVendaPagamentoRapidoTEF()
		{
			return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Carteira), null, VendaAtual.ValorTotalLiquido, false);
		}

		public static bool FinalizarVendaPagamentoRapidoPOS()
		{
			return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Debito), null, VendaAtual.ValorTotalLiquido, false);
		}

		public static bool FinalizarVendaPagamentoRapidoNotaPrazo()
		{
			return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Conveniada), null, VendaAtual.ValorTotalLiquido, false);
		}

		public static bool FinalizarVendaPagamentoRapidoCheque()
		{
			// Unlike the other quick payments, cheque uses the remaining balance rather than the
			// full net total.
			return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque), null, VendaAtual.SaldoAPagar, false);
		}

		/// <summary>
		/// Returns true to allow the cheque; without a started sale it allows it with no checks.
		/// </summary>
		private static bool tratarSelecaoFormaPgtoCheque(Venda venda, double valorPgto)
		{
			if (!VendaAtual.Iniciada)
				return true;

			if (VendaAtual.BloquearPagamentoCreditoCheque)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O pagamento com cheque não está autorizado para esta venda", TiposMensagem.Erro);
				return false;
			}

			// For a missing client or an Id of zero or less, only the exact value "n" refuses; any
			// other profile value allows the cheque.
			if (VendaAtual.Cliente == null || VendaAtual.Cliente.Id <= 0)
			{
				var aceitaChequeSemCliente = LeituraPerfis.LerValorPerfilGenerico((int)PerfisLogicos.AceitaChequeSemCliente);

				if (aceitaChequeSemCliente == "n")
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente deve ser identificado no início da venda para pagamento com cheque", TiposMensagem.Alerta);
					return false;
				}
			}

			if (VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0)
			{
				// A profile value of zero or less skips credit authorization; a positive value is
				// passed on with the amount and a list of the sale's current payments.
				var perfilValidarAutorizacaoCredito = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico((int)PerfisLogicos.ValidarAutorizacaoCredito));

				if (perfilValidarAutorizacaoCredito > 0 &&
					!Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.Cheque, perfilValidarAutorizacaoCredito, valorPgto, venda, null,
						null, venda.Pagamentos.ToList()))
					return false;
			}

			return true;
		}

		/// <summary>
		/// The shared transaction set is created on the first call only, so later calls reuse it
		/// and their cooCupom and date are ignored until IniciarNovaOperacao discards it.
		/// </summary>
		private static bool realizarTransacaoCliSiTef(int cooCupom, DateTime dataHoraOperacao, Venda venda, double valor, ref TransacaoCliSiTef transacaoRealizada)
		{
			transacaoRealizada = null;

			if (ConjuntoTransacoesCliSiTef == null)
				ConjuntoTransacoesCliSiTef = TEF.IniciarConjuntoTransacoesSiTef(cooCupom, dataHoraOperacao);

			var transacaoAprovada = TEF.RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef, valor, FuncoesTEF.Administrativa, ref transacaoRealizada, venda, null);

			// Shows the last TEF message only when it is not blank.
			if (!Util.IsNullOrTrimEmpty(CacheDados.UltimaMensagemTransacaoTEF))
				CacheDados.ComunicacaoUsuario.ExibirMensagemTela(CacheDados.UltimaMensagemTransacaoTEF, Data.Interfaces.TiposMensagemTela.Aviso);

			return transacaoAprovada;
		}

		/// <summary>
		/// Mirrors the helper above for the DTEF set, but clears the screen message instead of
		/// showing one.
		/// </summary>
		private static bool realizarTransacaoDTEF(int cooCupom, DateTime dataHoraOperacao, Venda venda, double valor, ref TransacaoDTEF transacaoRealizada)
		{
			transacaoRealizada = null;

			if (ConjuntoTransacoesDTEF == null)
				ConjuntoTransacoesDTEF = TEF.IniciarConjuntoTransacoesDTEF(cooCupom, dataHoraOperacao);

			var transacaoAprovada = TEF.RealizarTransacaoDTEF(ConjuntoTransacoesDTEF, valor, FuncoesTEF.Administrativa, ref transacaoRealizada, venda);

			CacheDados.ComunicacaoUsuario.LimparMensagemTela();

			return transacaoAprovada;
		}

		public static void IniciarNovaOperacao() => IniciarNovaOperacao(true);

		/// <summary>
		/// Replaces the current sale and related static state with fresh objects so the next
		/// operation starts empty.
		/// </summary>
		public static void IniciarNovaOperacao(bool limparSessaoAcessoBancoDados)
		{
			if (Sistema.GerarLogsAdicionais)
				Util.GerarLogProcessoCFWin();

			// The session is cleared only when lazy loading is on and the caller asks for it; the
			// parameterless overload always asks.
			if (DAO.LazyLoad && limparSessaoAcessoBancoDados)
				Sistema.Sessao.Clear();

			if (CacheDados.ExecutandoAplicativoPDV)
				ComunicacaoECF.ReativarECF();

			DAO.LimparSessaoAcessoBancoDados();

			VendaAtual = new Venda();
			ReceitaAtual = null;
			QuitacaoAtual = null;
			TrocaFormasPgtoAtual = null;
			DadosProximoItemVenda = new ItemVenda();
			ControleValoresAutorizadosParaTroco = new ControleValoresAutorizadosParaTroco();
			VinculoNFManual = null;
			NumeroAtendimentoAtual = 1;

			// The DTEF set is always discarded, but the other TEF set survives when its last
			// transaction type casts to 5501.
			ConjuntoTransacoesDTEF = null;
			RegistrandoOperacaoPerdaOuConsumoProprio = false;
			PerdaConsumoProprioAtual = null;

			var limparTransacoesCliSiTef = true;
			if (ConjuntoTransacoesCliSiTef != null && !Util.IsNullOrEmpty(ConjuntoTransacoesCliSiTef.Transacoes) &&
				(int)ConjuntoTransacoesCliSiTef.Transacoes.Last().TipoTransacao == 5501)
				limparTransacoesCliSiTef = false;
			if (limparTransacoesCliSiTef)
				ConjuntoTransacoesCliSiTef = null;

			// In the PDA application the ficha is released only when it has no PreConta;
			// FichaEmEdicao is cleared in every case.
			if (CacheDados.ExecutandoAplicativoPDA && FichaEmEdicao != null && FichaEmEdicao.PreConta == null)
				PreConta.LiberarFicha(FichaEmEdicao);
			FichaEmEdicao = null;
			QtdItensValidosPreContaAntesEdicao = 0;

			ComunicacaoECF.CompletarDadosECF();

			// Clearing this makes the attendant payment check run again in the new operation.
			Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada = false;

			// NFCe takes priority over SAT, and CF is used when neither is active.
			if (Sistema.NFCeAtiva)
			{
				DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFCe;
				NFCe.RetornarSelecaoModeloImpressaoDanfeParaModeloPadrao();
			}
			else if (Sistema.SATAtivo)
			{
				DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.SAT;
				ComunicacaoSAT.RetornarSelecaoModeloImpressaoExtratoParaModeloPadrao();
			}
			else
				DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.CF;

			if (ListaItensGrid != null)
				ListaItensGrid.Clear();

			// Deletes the pending-control file unless that flag is set; deletion errors are
			// ignored so the reset still completes.
			if (!Sistema.TratamentoOriginalPendenciaTEFDiscado &&
				System.IO.File.Exists(System.IO.Path.Combine(Util.PastaExecutavel,
					TEF.NomeArquivoControlePendenciaTEFDiscado)))
			{
				try
				{
					System.IO.File.Delete(System.IO.Path.Combine(Util.PastaExecutavel,
						TEF.NomeArquivoControlePendenciaTEFDiscado));
				}
				catch
				{
					// ignored
				}
			}

			if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null &&
				Sistema.FilaImpressoesDocumentosPDV.Id > 0)
			{
				// Reloads the print queue by its Id; if the queue check fails, cash-drawer entry
				// is aborted and the shutdown event is raised with false.
				Sistema.FilaImpressoesDocumentosPDV = DAO.RecuperarUnico<FilaImpressao>(Sistema.FilaImpressoesDocumentosPDV.Id);

				if (!GerenciadorTarefas.VerificarSituacaoFilaImpressaoPDV())
				{
					Sistema.AbortarEntradaCaixa = true;
					EventoSolicitacaoEncerramento(false);
				}
			}

            ConsultouIntegradorFiscalVenda = false;
        }

		/// <summary>
		/// Starts a measurement session with a new list and a new Afericao.
		/// </summary>
		public static void IniciarAfericao()
		{
			ListaAfericaoGrid = new List<ItemAfericaoGrid>();
			AfericaoAtual = new Afericao();
			ListaAfericaoGrid.Clear();
		}

		public static void AtribuirDadosInformadosVeiculo(string placa, string marca, string nomeCondutor, int km) =>
			AtribuirDadosInformadosVeiculo(placa, marca, nomeCondutor, km, true);

		/// <summary>
		/// Creates a Venda when none exists and saves it only if it has started and salvarVenda is
		/// true, which is the shorter overload's default. The log shows "NULL" for a missing plate.
		/// </summary>
		public static void AtribuirDadosInformadosVeiculo(string placa, string marca, string nomeCondutor, int km, bool salvarVenda)
		{
			if (VendaAtual == null)
				VendaAtual = new Venda();

			VendaAtual.PlacaVeiculo = placa;
			VendaAtual.MarcaVeiculo = marca;
			VendaAtual.Motorista = nomeCondutor;
			VendaAtual.Kilometragem = km;
			Util.GerarLog(TiposLog.Debug, "LogKM: Atribuídas placa " + (VendaAtual.PlacaVeiculo ?? "NULL") + " e KM " + VendaAtual.Kilometragem.ToString() + " - venda iniciada? " + (VendaAtual.Iniciada ? "SIM" : "NÃO"));

			if (VendaAtual.Iniciada && salvarVenda)
				DAO.Salvar(VendaAtual);
		}

		/// <summary>
		/// Validates the quantity against the current sale.
		/// </summary>
		public static bool ValidarQuantidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double quantidade, bool itemEstoqueJaReservado, out string mensagemInconsistencia) =>
			ValidarQuantidadeItemVenda(tipoEntidade, entidade, quantidade, itemEstoqueJaReservado, out mensagemInconsistencia, VendaAtual);
	}
}
