/*
 * Reverses the card payments of a sale being cancelled and opens and records a new sale at the
 * register. The cancellation path first sorts the sale's payments and checks that every payment
 * terminal system involved is running. It then asks each system to reverse its payments. Finally
 * it reverses the matching card receipts on the fiscal printer, newest document first. The opening
 * path prints a fiscal or non-fiscal receipt, reads the new coupon back into the shared
 * VendaAtual, fills in and saves the sale, and marks it started. Printer results pass through the
 * shared retornoECF field, and each terminal's transaction set is kept in a shared static field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;

namespace Melnorel.RenlaZa.Business
{
	public static partial class PDV
	{
		#region Estorno do Pagamento TEF de uma Venda

		/// <summary>
		/// Estorna o pagamento TEF da venda indicada (cancela ou marca o pagamento com a situação "estornada").
		/// </summary>
		/// <param name = "vendaACancelar">Venda a ser cancelada</param>
		/// <param name = "ultimoCOO"></param>
		/// <param name = "estornarApenasCCDs"></param>
		/// <returns>True, se as transações TEF foram canceladas</returns>
		public static bool EstornarPagamentosTEFVenda(Data.Venda vendaACancelar, int ultimoCOO, bool estornarApenasCCDs)
		{
			// When only receipts are to be reversed and the sale is not a fiscal coupon, nothing
			// was printed to reverse, so the call counts as a success.
			if (estornarApenasCCDs && vendaACancelar.TipoDocumentoFiscal != TiposDocumentoFiscal.CupomFiscal)
				return true;

			// Counts the documents printed after the sale's coupon, each expected to be a card
			// receipt; for example ultimoCOO 105 and NumeroCOO 103 give 2. Non-fiscal sales give
			// 0.
			int cccdAEstornar = (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal ? (ultimoCOO - vendaACancelar.NumeroCOO) : 0);

			// Card payments go in one list and gift-card payments in the other; both lists keep
			// the sale's payment order.
			var pagamentosCartao = new List<Data.Pagamento>();
			var fichasPresenteCartao = new List<Data.Pagamento>();
			int qtdePagamentos = 0;

			foreach (Data.Pagamento pgto in vendaACancelar.Pagamentos)
			{
				// A card payment is only collected when it has card details; dialed-terminal
				// payments are also counted for the multi-payment warning below.
				if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.CartaoCreditoDebito && pgto.DetalhePgtoCartao != null)
				{
					pagamentosCartao.Add(pgto);

					if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado)
						qtdePagamentos++;
				}
				else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONTROLA_CONJUNTO_DE_FICHAS) == "s" && pgto.FormaPagamento.Classe == ClassesFormaPagamento.FichaPresente)
					fichasPresenteCartao.Add(pgto);
			}

			// Checks every terminal system before any reversal starts, so a cancellation is
			// refused up front rather than stopped after some payments are already reversed.
			if (!estornarApenasCCDs && pagamentosCartao.Count > 0)
			{
				bool algumTEFInativoParaPagtos = false;
				foreach (Data.Pagamento pgto in pagamentosCartao)
				{
					// Payments of the Seicon manager are skipped here; they are handled separately
					// in the reversal loop.
					if (CacheDados.GerenciadorTEFSeicon?.Id > 0 && CacheDados.GerenciadorTEFSeicon.Id == pgto.DetalhePgtoCartao.GerenciadorId)
					{
						continue;
					}

					if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.SiTef)
					{
						SistemasTEF sistemaTEF = TEF.ObterSistemaTEFUsadoPagamentoCartao(pgto.DetalhePgtoCartao);

						if ((sistemaTEF == SistemasTEF.SiTef && !Sistema.SiTefInicializado) ||
							(sistemaTEF == SistemasTEF.DTEF_Resende && !Sistema.DTEFInicializado))
						{
							algumTEFInativoParaPagtos = true;
							break;
						}
					}
					else if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado && pgto.DetalhePgtoCartao.GerenciadorId > 0)
					{
						// For dialed payments with a manager, one uninitialized manager is enough
						// to block the cancellation.
						algumTEFInativoParaPagtos = TEF.VerificarSeGerenciadorTEFDiscadoFoiInicializado(pgto.DetalhePgtoCartao.GerenciadorId) == false;
						if (algumTEFInativoParaPagtos)
							break;
					}
				}

				if (algumTEFInativoParaPagtos)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível cancelar esta venda, pois para isso é necessário estornar os pagamentos em TEF, e o sistema de TEF não está ativo.", TiposMensagem.Erro);
					return false;
				}
			}

			bool estornoCCDRealizado = false;
			// Reversal goes ahead when there are no more receipts to reverse than card payments,
			// or when the sale is not a fiscal coupon.
			if (cccdAEstornar <= pagamentosCartao.Count || vendaACancelar.TipoDocumentoFiscal != TiposDocumentoFiscal.CupomFiscal)
			{
				if (!estornarApenasCCDs)
				{
					// Several dialed payments trigger a warning because the loop below cancels at
					// most one of them; the operator may still abort here.
					if (qtdePagamentos > 1)
					{
						if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
							"ATENÇÃO! A venda a ser cancelada possui " + qtdePagamentos + " pagamentos com TEF, mas apenas um deles poderá ser cancelado automaticamente neste momento." +
							"\r\n\r\nApós o cancelamento da venda, os demais pagamentos deverão ser cancelados através do menu de Operações Administrativas do TEF." +
							"\r\n\r\nDeseja prosseguir com o cancelamento da venda?", TiposMensagem.Erro))
							return false;
					}

					//Faz o cancelamento das transações TEF
					bool rejeitadoPrimeiroPagtoTEF = true;
					// Clears the shared transaction sets so each terminal system opens a fresh set
					// on its first payment in this cancellation.
					ConjuntoTransacoesCliSiTef = null;
					ConjuntoTransacoesDTEF = null;
					ConjuntoTransacoesAuttar = null;
					ConjuntoTransacoesQRBeltaro = null;
					IList<Data.Pagamento> pagtosACancelarManualmente = new List<Data.Pagamento>();

					foreach (Data.Pagamento pgto in pagamentosCartao)
					{
						if (CacheDados.GerenciadorTEFSeicon?.Id > 0 && CacheDados.GerenciadorTEFSeicon.Id == pgto.DetalhePgtoCartao.GerenciadorId)
						{
							TEF.TratarCancelamentoPagamentoSeicon(pgto);
							continue;
						}
						else if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.SiTef)
						{
							SistemasTEF sistemaTEF = TEF.ObterSistemaTEFUsadoPagamentoCartao(pgto.DetalhePgtoCartao);

							if (sistemaTEF == SistemasTEF.SiTef)
							{
								// Fiscal coupons use the next COO as the operation identifier, and
								// other sales use Id plus 1000; for example ultimoCOO 105 gives
								// 106, and Id 42 gives 1042.
								int identificacaoOperacao = vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal ?
									ultimoCOO + 1 : vendaACancelar.Id + 1000;

								if (ConjuntoTransacoesCliSiTef == null)
									ConjuntoTransacoesCliSiTef = TEF.IniciarConjuntoTransacoesSiTef(identificacaoOperacao, DateTime.Now);

								// A failed SiTef cancellation undoes pending CliSiTef transactions
								// and refuses to cancel the sale.
								if (!TEF.RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef, 0.0d, FuncoesTEF.Cancelamento, null))
								{
									CancelarPendenciasCliSiTef();
									CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estornar o pagamento TEF, portanto não é permitido cancelar a venda", TiposMensagem.Atencao);
									return false;
								}
							}
							else if (sistemaTEF == SistemasTEF.DTEF_Resende)
							{
								// A DTEF payment needs a positive terminal NSU to be reversed;
								// otherwise the cancellation stops at once.
								if (Util.ToInt32(pgto.DetalhePgtoCartao.NSUSistemaTEF) <= 0)
								{
									CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estornar o pagamento TEF, portanto não é permitido cancelar a venda", TiposMensagem.Atencao);
									return false;
								}

								// The sale's COO identifies the operation, falling back to the
								// sale Id when there is no COO.
								int identificacaoOperacao = vendaACancelar.NumeroCOO;
								if (identificacaoOperacao <= 0)
									identificacaoOperacao = vendaACancelar.Id;

								if (ConjuntoTransacoesDTEF == null)
									ConjuntoTransacoesDTEF = TEF.IniciarConjuntoTransacoesDTEF(identificacaoOperacao, DateTime.Now);

								// Once any payment has landed on the manual list, later DTEF,
								// Auttar and QRBeltaro payments are not attempted and are listed for
								// manual cancellation instead.
								if (pagtosACancelarManualmente.Count == 0)
								{
									if (TEF.RealizarTransacaoDTEF(ConjuntoTransacoesDTEF, pgto.Valor, FuncoesTEF.Cancelamento, Util.ToInt32(pgto.DetalhePgtoCartao.NSUSistemaTEF)))
									{
										// The DTEF set is confirmed right away only in console
										// mode and only when it already holds transactions.
										if (ComunicacaoECF.Console && ConjuntoTransacoesDTEF != null &&
											!Util.IsNullOrEmpty(ConjuntoTransacoesDTEF.Transacoes))
										{
											TEF.ConfirmarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, true);
										}
									}
									else
									{
										pagtosACancelarManualmente.Add(pgto);
										// A failure with no transaction yet in the set means
										// nothing was reversed, so the cancellation is refused;
										// after earlier successes it continues and lists the
										// payment instead.
										if (Util.IsNullOrEmpty(ConjuntoTransacoesDTEF.Transacoes))
										{
											CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estornar o pagamento TEF, portanto não é permitido cancelar a venda", TiposMensagem.Atencao);
											return false;
										}
									}
								}
								else
								{
									pagtosACancelarManualmente.Add(pgto);
								}
							}
							else if (sistemaTEF == SistemasTEF.TEF_Auttar)
							{
								int nsuSistemaTEF = Util.ToInt32(pgto.DetalhePgtoCartao.NSUSistemaTEF);
								if (nsuSistemaTEF <= 0)
								{
									CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estornar o pagamento TEF, portanto não é permitido cancelar a venda", TiposMensagem.Atencao);
									return false;
								}

								int identificacaoOperacao = vendaACancelar.NumeroCOO;
								if (identificacaoOperacao <= 0)
									identificacaoOperacao = vendaACancelar.Id;

								if (ConjuntoTransacoesAuttar == null)
									ConjuntoTransacoesAuttar = TEF.IniciarConjuntoTransacoesAuttar(identificacaoOperacao, DateTime.Now);

								if (pagtosACancelarManualmente.Count == 0)
								{
									var transacaoAuttar = new TransacaoAuttar();
									// Auttar follows the same rule as DTEF: the first failure
									// aborts, and later failures go to the manual list.
									if (!TEF.RealizarTransacaoAuttar(ConjuntoTransacoesAuttar, pgto.Valor, FuncoesTEF.Cancelamento, ref transacaoAuttar, vendaACancelar, nsuSistemaTEF))
									{
										pagtosACancelarManualmente.Add(pgto);
										if (Util.IsNullOrEmpty(ConjuntoTransacoesAuttar.Transacoes))
										{
											CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estornar o pagamento TEF, portanto não é permitido cancelar a venda", TiposMensagem.Atencao);
											return false;
										}
									}
								}
								else
								{
									pagtosACancelarManualmente.Add(pgto);
								}
							}
							else if (sistemaTEF == SistemasTEF.QRBeltaro)
							{
								// A QRBeltaro payment with a blank NSU ends the cancellation without
								// a message.
								if (Util.IsNullOrTrimEmpty(pgto.DetalhePgtoCartao.NSUSistemaTEF))
									return false;

								int identificacaoOperacao = vendaACancelar.NumeroCOO;
								if (identificacaoOperacao <= 0)
									identificacaoOperacao = vendaACancelar.Id;

								if (ConjuntoTransacoesQRBeltaro == null)
									ConjuntoTransacoesQRBeltaro = QrBeltaro.IniciarConjuntoTransacoesQRBeltaro(identificacaoOperacao, DateTime.Now);

								if (pagtosACancelarManualmente.Count == 0)
								{
									ResultadoMetodo resultado = QrBeltaro.RealizarTransacaoQRBeltaro(ConjuntoTransacoesQRBeltaro, pgto.Valor, FuncoesTEF.Cancelamento, vendaACancelar,
										pgto.DetalhePgtoCartao.NSUSistemaTEF);

									// After a successful reversal for manager 19, the payment
									// status is queried by host NSU and its name is saved on the
									// card details.
									if (resultado.Sucesso && pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.GerenciadorId == (int)EnumGerenciadorTransacao.QRBeltaro)
									{
										Data.QRBeltaro_Json_Classes.ConsultaSituacaoPgtoQRBeltaroResponse consultaSituacaoPgtoQRBeltaroResponse = null;
										var resultadoConsultaSituacaoPgtoQRBeltaro = QrBeltaro.ConsultaSituacaoPagamentoQRBeltaro(pgto.DetalhePgtoCartao.NSUHost);

										if (resultadoConsultaSituacaoPgtoQRBeltaro.Sucesso)
										{
											consultaSituacaoPgtoQRBeltaroResponse = resultadoConsultaSituacaoPgtoQRBeltaro.Resultado as Data.QRBeltaro_Json_Classes.ConsultaSituacaoPgtoQRBeltaroResponse;
											pgto.DetalhePgtoCartao.SituacaoPgtoQRBeltaro = consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentStatus.Name;
											DAO.Salvar(pgto.DetalhePgtoCartao);
										}
									}

									if (!resultado.Sucesso)
									{
										pagtosACancelarManualmente.Add(pgto);
										if (Util.IsNullOrEmpty(ConjuntoTransacoesQRBeltaro.Transacoes))
										{
											return false;
										}
									}
								}
								else
								{
									pagtosACancelarManualmente.Add(pgto);
								}
							}
						}
						else if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado)
						{
							if (pgto.DetalhePgtoCartao.GerenciadorId == 6) // Ticket Car
							{
								// Pending dialed transactions are undone before refusing, so no
								// partial reversal is left open.
								TEF.DesfazerTransacoesTEFDiscado(true);
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estornar o pagamento TEF da rede Ticket Car, portanto não é permitido cancelar a venda", TiposMensagem.Atencao);
								return false;
							}

							// Dialed payments after the first processed payment are skipped
							// silently; the earlier warning told the operator to cancel them
							// manually.
							if (!rejeitadoPrimeiroPagtoTEF)
								continue;

							// The cancellation request copies the original transaction's network,
							// host NSU and date/time, and uses the COO (or the Id when there is no
							// COO) as its identifier.
							var transacaoGerenciador = new TransacaoTEFDiscado();
							transacaoGerenciador.IdentificacaoOperacao = vendaACancelar.NumeroCOO;
							if (transacaoGerenciador.IdentificacaoOperacao <= 0)
								transacaoGerenciador.IdentificacaoOperacao = vendaACancelar.Id;
							transacaoGerenciador.Valor = pgto.Valor;
							transacaoGerenciador.NomeRede = pgto.DetalhePgtoCartao.NomeRede;
							transacaoGerenciador.NSUTransacao = pgto.DetalhePgtoCartao.NSUHost;
							transacaoGerenciador.Data = pgto.DetalhePgtoCartao.DataHoraTransacao;
							transacaoGerenciador.Hora = pgto.DetalhePgtoCartao.DataHoraTransacao;

							bool cancelado = false;
							// An inactive manager, a null result or an unauthorized result all
							// count as failure.
							if (TEF.VerificarAtivacaoGerenciador(pgto.DetalhePgtoCartao.GerenciadorId, true))
							{
								TransacaoTEFDiscado resultado =
									TEF.RealizarCancelamentoTransacaoTEFDiscado(pgto.DetalhePgtoCartao.GerenciadorId, transacaoGerenciador);

								cancelado = resultado != null && resultado.Autorizada;
							}

							if (!cancelado)
							{
								TEF.DesfazerTransacoesTEFDiscado(true);
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estornar o pagamento TEF, portanto não é permitido cancelar a venda", TiposMensagem.Atencao);
								return false;
							}
						}

						// Seicon payments and skipped dialed payments leave this flag unchanged,
						// because they continue before reaching it.
						rejeitadoPrimeiroPagtoTEF = false;
					}

					if (pagtosACancelarManualmente.Count > 0)
					{
						string msgNsu = string.Empty;
						foreach (var item in pagtosACancelarManualmente)
						{
							// Each line shows the terminal NSU padded to six digits and the value
							// with two decimals; for example NSU "123" and 50 give "NSU: 000123,
							// Valor: R$ 50.00".
							msgNsu += $"NSU: {item.DetalhePgtoCartao.NSUSistemaTEF.PadLeft(6, '0')}, Valor: R$ {item.Valor.ToString("0.00")}" + "\r\n";
						}

						CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("As transações abaixo não foram canceladas. Favor realizar o cancelamento através das funções administrativas do TEF.\r\n\r\n" +
							msgNsu, TiposMensagem.Atencao);
					}
				}

				//Estorna os comprovantes de crédito e débito
				if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
				{
					int indice = 0;

					// SiTef payments come first and dialed payments second, each group ordered by
					// Id; payments of other terminal types are left out of this list.
					List<Data.Pagamento> pagamentosCartaoOrdenados = pagamentosCartao
																   .Where(p => p.DetalhePgtoCartao.TipoTEF == TiposTEF.SiTef)
																   .OrderBy(p => p.Id).ToList();
					pagamentosCartaoOrdenados.AddRange(pagamentosCartao
																   .Where(p => p.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado)
																   .OrderBy(p => p.Id).ToList());

					// Walks from the newest document back to just after the sale's coupon, pairing
					// each document with a payment taken from the end of the list. For example,
					// COO 103 and ultimoCOO 105 pair 105 with the last payment and 104 with the
					// one before it.
					for (int coo = ultimoCOO; coo > vendaACancelar.NumeroCOO; coo--)
					{
						indice++;
						Data.Pagamento pgto = pagamentosCartaoOrdenados[pagamentosCartao.Count - indice];

						// The newest document is reversed with the last-receipt command; older
						// ones need the specific-receipt command with their own COO.
						if (coo == ultimoCOO)
						{                            
							var acao = new EstornoUltimoComprovanteCreditoDebito
							{
                                CooCupomFiscal = vendaACancelar.NumeroCOO,
                                CooComprovanteCreditoDebito = coo,          
                                DescricaoFormaPagamento = pgto.FormaPagamento.DescricaoECF,
                                Valor = pgto.Valor,
                            };
                            retornoECF = ControleECF.Realizar(acao);
                        }
                        else
                        {
                            var acao = new EstornoComprovanteCreditoDebitoEspecifico
                            {
                                CooCupomFiscal = vendaACancelar.NumeroCOO,
                                CooComprovanteCreditoDebito = coo,  
                                DescricaoFormaPagamento = pgto.FormaPagamento.DescricaoECF,
                                Valor = pgto.Valor
                            };
                            retornoECF = ControleECF.Realizar(acao);
						}

						// The walk stops at the first printer failure, and the earlier documents
						// stay unreversed.
						if (!retornoECF.SucessoComando)
						{
							break;
						}
					}

					// Success is judged by the last printer command run in the shared retornoECF.
					if (retornoECF.SucessoComando)
						estornoCCDRealizado = true;
				}
			}

			//Estorna os cartões-presente que já estavam associados à venda
			if (cccdAEstornar <= fichasPresenteCartao.Count)
			{
				if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
				{
					for (int i = 0, coo = ultimoCOO; coo > vendaACancelar.NumeroCOO; coo--)
					{
						i++;
						Data.Pagamento pgto = fichasPresenteCartao[fichasPresenteCartao.Count - i];

						if (coo == ultimoCOO)
						{
							var acao = new EstornoUltimoComprovanteCreditoDebito
							{
								CooCupomFiscal = vendaACancelar.NumeroCOO,
								CooComprovanteCreditoDebito = coo,
								DescricaoFormaPagamento = pgto.FormaPagamento.DescricaoECF,
								Valor = pgto.Valor,
							};
							retornoECF = ControleECF.Realizar(acao);
						}
						else
						{
							var acao = new EstornoComprovanteCreditoDebitoEspecifico
							{
								CooCupomFiscal = vendaACancelar.NumeroCOO,
								CooComprovanteCreditoDebito = coo,
								DescricaoFormaPagamento = pgto.FormaPagamento.DescricaoECF,
								Valor = pgto.Valor
							};

							retornoECF = ControleECF.Realizar(acao);
						}

						if (!retornoECF.SucessoComando)
						{
							break;
						}
					}

					if (retornoECF.SucessoComando)
						estornoCCDRealizado = true;
				}
			}

			// When no receipt reversal succeeded for a fiscal coupon, pending SiTef and dialed
			// transactions are undone and the sale is not cancelled. The undo happens only when
			// this call also reversed terminal payments.
			if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal && !estornoCCDRealizado)
			{
				if (!estornarApenasCCDs)
				{
					if (Sistema.SiTefInicializado)
						CancelarPendenciasCliSiTef();

					if (Sistema.TEFDiscadoInicializado)
						TEF.DesfazerTransacoesTEFDiscado(true);
				}

				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O último cupom fiscal não pode ser cancelado, pois já foi emitido outro documento depois dele.", TiposMensagem.Atencao);
				return false;
			}

			return true;
		}

		#endregion

		#region Abertura e Registro da venda

		public static bool AbrirCupom(TiposVenda tipoVenda, TiposOrigemVenda tipoOrigemVenda, Data.Caixa caixa)
		{
			// Public entry point that delegates directly to the private implementation.
			return abrirCupom(tipoVenda, tipoOrigemVenda, caixa);
		}

		private static bool abrirCupom(TiposVenda tipoVenda, TiposOrigemVenda tipoOrigemVenda, Data.Caixa caixa)
		{
			// The sale start time is taken before any printer work, so it also covers the time
			// spent waiting on the printer.
			Sistema.HoraInicioVenda = DateTime.Now;
			// Printer steps run only when a current printer is known; otherwise the sale is
			// recorded without a printed coupon.
			if (ComunicacaoECF.DadosECFAtual != null)
			{
				if (tipoVenda == TiposVenda.RecebimentoNaoFiscal)
				{
					//Abre o cupom de operação não fiscal de recebimento
					retornoECF = ControleECF.Realizar(new AberturaRecebimentoNaoFiscal(VendaAtual.CPF_CNPJ_Consumidor,
							VendaAtual.NomeConsumidor, VendaAtual.Endereco_Consumidor), true);

					// TratarRetornoECF reports the failure with the given message; a false result
					// aborts the opening before any sale data is saved.
					if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível abrir o cupom de recebimento não fiscal.", false))
						return false;

				}
				else
				{
					//Abre o cupom fiscal
					retornoECF = ControleECF.Realizar(new AberturaCupom(VendaAtual.CPF_CNPJ_Consumidor,
							VendaAtual.NomeConsumidor, VendaAtual.Endereco_Consumidor), true);

					if (!ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível abrir o cupom fiscal.", false))
						return false;
				}

				//Obtém os dados do cupom recém-aberto
				bool abortarComErro = false;
				bool continua;
				// Reads the opened coupon's data into VendaAtual, retrying for as long as the
				// operator says yes. A no sets the abort flag and leaves the loop.
				do
				{
					continua = false;

					if (!ComunicacaoECF.ObterDadosCupomAberto(VendaAtual, tipoVenda))
					{
						if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
							"ATENÇÃO: Houve uma falha na comunicação com a impressora fiscal. Não é possível continuar desse ponto sem essa comunicação." +
							"\r\nDeseja tentar novamente (se a resposta for negativa, o sistema será encerrado)?", TiposMensagem.Atencao))
							continua = true;
						else
							abortarComErro = true;
					}
				} while (continua);

				if (abortarComErro)
				{
					// Without printer data the register cannot go on, so shutdown is requested and
					// the opening fails.
					EventoSolicitacaoEncerramento(false);
					return false;
				}

				//Cria o cupom fiscal
				if (VendaAtual.NumeroCCF > 0)
				{
					// A coupon record is created only when the printer returned a positive CCF;
					// its identification number is the COO.
					var cupomFiscal = new CupomFiscal();
					cupomFiscal.ContadorCuponsFiscais = VendaAtual.NumeroCCF;
					cupomFiscal.ContadorOrdemOperacao = VendaAtual.NumeroCOO;
					cupomFiscal.NumeroIdentificacaoDocumento = cupomFiscal.ContadorOrdemOperacao;
					cupomFiscal.DataHoraAberturaECF = VendaAtual.DataHoraInicioOperacaoECF;
					cupomFiscal.ECF = ControleECF.DadosECF;
					VendaAtual.DocumentoFiscal = cupomFiscal;

					DAO.Salvar(cupomFiscal);
				}
			}

			//Preenche os dados da venda e salva
			VendaAtual.DataHoraInicioOperacaoCPU = DateTime.Now;
			// These fields overwrite whatever VendaAtual held, so the sale always starts open,
			// with a zero net total, on the given till.
			VendaAtual.ECF = ControleECF.DadosECF;
			VendaAtual.Situacao = SituacoesVenda.EmAberto;
			VendaAtual.ValorTotalLiquido = 0;
			VendaAtual.Caixa = caixa;
			VendaAtual.TipoVenda = tipoVenda;
			VendaAtual.TipoOrigemVenda = tipoOrigemVenda;
			VendaAtual.FuncionarioResponsavel = Sistema.UltimoCaixa.ResponsavelAtual;
			VendaAtual.FuncionarioAtendente = DadosProximoItemVenda.Atendente;
			// Without an attendant chosen for the next item, the till's current responsible person
			// is used as attendant.
			if (DadosProximoItemVenda.Atendente == null)
				VendaAtual.FuncionarioAtendente = Sistema.UltimoCaixa.ResponsavelAtual;
			VendaAtual.IndicadorPresenca = IndicadorPresenca.Presencial;

			//Indica a ficha que está sendo editada
			if (CacheDados.ExecutandoAplicativoPDA)
				VendaAtual.IdFichaPreConta = FichaEmEdicao.Id;
			
			//Verifica se pode ocorrer o acobertamento de NFCe neste momento
			if (RegistrandoOperacaoPerdaOuConsumoProprio)
			{
				// Loss and own-consumption operations always use a non-fiscal document.
				DocumentoFiscal.TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NaoFiscal;
			}
			else if (Sistema.NFCeAtiva && VendaAtual.TipoVenda != TiposVenda.RecebimentoNaoFiscal)
			{
				bool permiteAcobertarNFCe = NFCe.PermiteAcobertarNFCe;
				// NFCe permission is checked again at each opening. The document type is
				// redefined, from the registered client or the walk-in client, only when the
				// permission changed.
				NFCe.PermiteAcobertarNFCe = NFCe.VerificarPermissaoAcobertamentoNFCe();

				if (NFCe.PermiteAcobertarNFCe != permiteAcobertarNFCe)
				{
					if (VendaAtual.Cliente != null)
						DocumentoFiscal.DefinirTipoDocumentoFiscal(VendaAtual.Cliente);
					else
						DocumentoFiscal.DefinirTipoDocumentoFiscal(VendaAtual.ClienteAvulso);
				}
			}

			// The sale is saved before being flagged as started, so a failed save leaves Iniciada
			// unset.
			Venda.Salvar(VendaAtual);

			VendaAtual.Iniciada = true;

			return true;
		}

		#endregion

		#region Execução dos itens

		public static ResultadoMetodo VenderItem(ItemVendaResumido itemVendido)
		{
			// Sells an item as a regular free-trade sale on the last open till, with the same
			// boolean arguments as every standard sale.
			return VenderItem(itemVendido, true, TiposVenda.Venda, TiposOrigemVenda.LivreComercio, Sistema.UltimoCaixa, false);
		}

		public static ResultadoMetodo VenderItemSmartPos(ItemVendaResumido itemVendido)
		{
			// Same as VenderItem except that the second and last boolean arguments are reversed.
			return VenderItem(itemVendido, false, TiposVenda.Venda, TiposOrigemVenda.LivreComercio, Sistema.UltimoCaixa, true);
		}

		#endregion
	}
}
