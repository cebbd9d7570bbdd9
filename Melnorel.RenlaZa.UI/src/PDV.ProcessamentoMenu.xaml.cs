/*
 * Maps each Menus value to an action on the point-of-sale screen (TelaPDV) and on the operations
 * open in Business.PDV: VendaAtual, AfericaoAtual, ReceitaAtual, QuitacaoAtual,
 * TrocaFormasPgtoAtual and PerdaConsumoProprioAtual. Cancel is the involved case. What it does
 * depends on whether the sale screen or the payment screen is shown and on which operation is
 * open. It can step back a level, undo payments, discard an operation, or offer to leave the
 * system. Many branches end with RetornarCaixaLivre to put the screen back in its idle state. Some
 * cases first clear the database session so that later reads come from the database and not from
 * loaded entities.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using FirebirdSql.Data.FirebirdClient;
using System.Windows.Threading;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
	/// <summary>
	/// Interação lógica para PDV.xaml
	/// </summary>
	public partial class PDV : BaseWindow
	{
		/// <summary>
		/// Processa evento de menu.
		/// </summary>
		/// <param name="menu"></param>
		private bool processarMenu(Menus menu)
		{
			// Stays true for every handled menu, including those that end with no effect, such as
			// a sale that already has a customer. Only the default case sets it to false.
			bool retorno = true;

			switch (menu)
			{
				case Menus.DefinirClienteVenda:
					// Only acts while an option from the payment screen menu is being processed.
					// In any other state the menu is consumed with no effect and the method still
					// returns true.
					if (this.TelaPDV.Situacao == SituacoesTelaPDV.ProcessandoSelecaoMenuOpcoesTelaPagamento)
					{
						this.TelaPDV.ConfirmarDigitacaoDadoTelaPagamento();
					}

					break;

				case Menus.Cancelar:
					if (this.TelaPDV.Situacao == SituacoesTelaPDV.AguardandoAberturaProcessoAfericao) // Aguardando abertura de aferição
					{
						// While the screen waits for a calibration to open, Cancel only raises
						// this flag in CacheDados for the peripheral wait to read. The screen
						// itself is not changed here.
						CacheDados.UsuarioCancelouEsperaPeriferico = true;
					}
					else if (this.TelaPDV.ApresentandoTelaVenda()) //quando apresentando a tela de venda
					{
						// The panel refusing exit means the user is below the first level of the
						// sale. The session is cleared and the screen goes back to waiting for an
						// item, staying in calibration mode if that was the current state.
						if (this.TelaPDV.PainelVenda.Visibility == Visibility.Visible && !this.TelaPDV.PainelVenda.PermitirSairSistema()) // Voltar ao nivel 1 da venda 
						{
							Business.DAO.LimparSessaoAcessoBancoDados();

							if (TelaPDV.Situacao == SituacoesTelaPDV.ModoAguardandoItemAfericao)
							{
								TelaPDV.ModoAguardandoItemAfericao();
							}
							else
							{
								this.TelaPDV.ModoAguardandoItemVenda(true);
							}
						}
						else if (CacheDados.ExecutandoAplicativoPDA && (Business.PDV.VendaAtual == null || Business.PDV.VendaAtual.Iniciada == false) && this.TelaPDV.PainelVenda.Visibility == Visibility.Visible && this.TelaPDV.PainelVenda.PermitirSairSistema() && this.solicitarCliente == true)
						{
							// In PDA mode, at the top level with no started sale and
							// solicitarCliente set, Cancel creates a fresh Venda. It then clears
							// customer, agreement and vehicle data and returns to customer
							// selection instead of leaving.
							Business.PDV.VendaAtual = new Data.Venda();
							this.TelaPDV.LimparClienteConveniadoVeiculo(true);
							this.TelaPDV.ModoSelecaoCliente();
						}
						// Em atendimento balcão, caso nenhuma venda tenha sido iniciada.
						else if (!permitirSaidaSistema() && (Business.PDV.VendaAtual.Iniciada == false && (Business.PDV.AfericaoAtual == null || Business.PDV.AfericaoAtual.Iniciada == false)))
						{
							// Counter service with exit not permitted and neither a sale nor a
							// calibration started: the screen just goes back to idle. This test
							// reads VendaAtual.Iniciada directly, so VendaAtual is set whenever
							// this point is reached.
							RetornarCaixaLivre();
						}
						else if (Business.PDV.VendaAtual.Iniciada)
						{
							if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
							{
								// A loss or own-consumption registration is held as a sale, so
								// cancelling it cancels that sale through
								// CancelarUltimaVenda(true) instead of asking for a customer.
								CancelarUltimaVenda(true);
							}
							// Apresenta a seleção cliente caso nenhuma mercadoria tenha sido vendida.
							else if (this.TelaPDV.Situacao == SituacoesTelaPDV.ModoAguardandoItemVenda || this.TelaPDV.Situacao == SituacoesTelaPDV.ModoAguardandoDigitacaoCodigo || this.TelaPDV.Situacao == SituacoesTelaPDV.ModoAguardandoDigitacaoQuantidade)
							{
								// Passing no entity with TiposEntidadePesquisada.Nenhum clears the
								// customer of the sale. This is allowed only while the screen
								// waits for an item, a code or a quantity.
								this.concluirSelecaoClienteVenda(null, null, null, TiposEntidadePesquisada.Nenhum);
								// Efetua reset na sessao, para ao entrar na selecao de cliente, o estado do bd seja atualizado.
								Business.DAO.LimparSessaoAcessoBancoDados();

								this.TelaPDV.ModoAguardandoItemVenda(false);
							}
							else // Não é selecionável.
							{
								// In every other state of a started sale nothing is cancelled.
								// Only the message is shown, worded for a pre-account form in PDA
								// mode and for a sale otherwise.
								if (CacheDados.ExecutandoAplicativoPDA)
									CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Há uma ficha sendo editada.\r\nÉ necessário encerrá-la ou cancelá-la.");
								else
									CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Há uma venda aberta.\r\nÉ necessário encerrá-la ou cancelá-la.");
							}

						}
						else if (Business.PDV.AfericaoAtual != null && Business.PDV.AfericaoAtual.Iniciada)
						{
							// Declining leaves the calibration as it is. On confirmation, and with
							// pump automation, reservations are released only if the calibration
							// already has items, and the screen then returns to idle.
							if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a aferição?", TiposMensagem.Confirmacao))
							{
								if (Business.Sistema.UtilizaAutomacaoBombas)
								{
									// Caso tenha sido a selecionado 'Cancelar Aferição e os bicos tenham sido liberados informa a central do evento.
									if (Util.IsNullOrEmpty(Business.PDV.AfericaoAtual.ItensAfericao) == false)
									{
										// The reservations are released before the fuelling
										// refresh is invoked, so the refreshed list reflects the
										// release.
										Business.Abastecimento.LiberarReservasAbastecimentosPendentes();
										invocarMetodoAtualizarAbastecimentos();
									}
								}

								RetornarCaixaLivre();
							}
						}
						else if (!(permitirSaidaSistema() || Business.PDV.VendaAtual.Iniciada) || (this.TelaPDV.Situacao == SituacoesTelaPDV.ModoAguardandoItemAfericao && (Business.PDV.AfericaoAtual == null || Business.PDV.AfericaoAtual.Iniciada == false)))
						{
							// This is the fallback return to idle. Its second part covers the
							// screen being in calibration mode while no calibration has begun.
							RetornarCaixaLivre();
						}
						else
						{
							// Reached when exit is permitted and nothing is open. Option 1 goes to
							// the menu and option 2 shuts the system down. The title reads PDA or
							// PDV according to the running mode.
							List<ItemListaOpcoes> origem = new List<ItemListaOpcoes>();
							origem.Add(new ItemListaOpcoes(1, "Ir para o menu"));
							origem.Add(new ItemListaOpcoes(2, "Encerrar o sistema"));
							RetornoComunicacaoUsuario resultado = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Saída do " + (CacheDados.ExecutandoAplicativoPDA ? "PDA" : "PDV"), origem, true, false);

							if (resultado.Resultado == TiposRetornoComunicacaoUsuario.OK)
							{
								// Only Id 2 means shutting down. Option 1 passes false to
								// encerrarPDV, and cancelling the list does nothing at all.
								bool encerrarSistema = ((resultado.Conteudo as ItemListaOpcoes).Id == 2);

								if (encerrarSistema)
                                {
									// Verificação positiva e sem alert exibido (em background) - Igual ao ingora d0 modal
									Business.Sistema.VerificarAtualizacaoAutomatica(false, true);
                                }
								
								encerrarPDV(encerrarSistema);
							}
						}
					}
					else if (this.TelaPDV.ApresentandoTelaPagamento()) // quando apresentando tela de encerrar venda. 
					{
						//Verifica se for menu de opcoes, cancela e retorna para a tela de venda (corrigi cancelar duas vezes)
						if (this.TelaPDV.Situacao == SituacoesTelaPDV.AguardandoSelecaoMenuOpcoesTelaPagamento
							|| this.TelaPDV.Situacao == SituacoesTelaPDV.ProcessandoSelecaoMenuOpcoesTelaPagamento)
							this.TelaPDV.CancelarSelecaoMenuOpcoesTelaPagamento();

						else if (Business.PDV.VendaAtual.Iniciada &&
							 Business.PDV.VendaAtual.Pagamentos.Count > 0)
						{
							// Não é mais permitido cancelar pagamentos quando já tiver sido realizado uma trasação TEF Discado e ela for confirmada 
							// Para permitir realizar o cancelamento de pagamentos, a primeira transação TEF Discado deve ser cancelada
							if (Business.TEF.ExistemTransacoesTEFDiscadoConfirmadas())
							{
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível cancelar os pagamentos, pois já foram realizadas transações de TEF nesta venda.\r\n\r\nSe o cancelamento for realmente necessário, cancele a venda completa.");
								// This break leaves the whole switch, so the method still returns
								// true although nothing was cancelled.
								break;
							}

							// Declining leaves the payments untouched. The same confirm-then-break
							// pattern is repeated for receipts, settlements and payment-method
							// exchanges below.
							if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar os pagamentos?", TiposMensagem.Confirmacao) == false)
								break;

							this.TelaPDV.ImpedirIntervencaoUsuario(); // Aguarda finalizar cancelamento.

							Business.Venda.CancelarPagamentos(Business.PDV.VendaAtual);

							// After the payments are cancelled, the next screen depends on this
							// list of fuellings paid through an integrated system.
							var abstecimentosPagosComSistemaIntegrado = Business.Venda.ObterAbastecimentosPagosComSistemaIntegrado(Business.PDV.VendaAtual);

							if (Util.IsNullOrEmpty(abstecimentosPagosComSistemaIntegrado))
							{
								// With no such fuellings, the payment screen reopens for the whole
								// ValorTotalLiquido of the sale.
								this.TelaPDV.ApresentarTelaPagamento(false, Business.PDV.VendaAtual, Business.PDV.VendaAtual.ValorTotalLiquido, false, true);
							}
							else
							{
								// When integrated fuellings were paid, the subtotal discount is
								// dropped and the screen returns to the sale instead of the
								// payment screen.
								Business.Venda.CancelarDescontoSubtotal(false);

								this.TelaPDV.ApresentarTelaVenda();
								this.TelaPDV.ModoAguardandoItemVenda(true);
							}
						}
						else if (Business.PDV.ReceitaAtual != null && Business.PDV.ReceitaAtual.Pagamentos.Count > 0)
						{
							// The checks run in a fixed order: sale, receipt, settlement, then
							// payment-method exchange. Only the first operation that has payments
							// gets them cancelled.
							if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar os pagamentos?", TiposMensagem.Confirmacao) == false)
								break;

							this.TelaPDV.ImpedirIntervencaoUsuario(); // Aguarda finalizar cancelamento.

							Business.PDV.CancelarPagamentos(Business.PDV.ReceitaAtual);
							// The payment screen reopens with no sale, for the receipt value, and
							// with the receipt passed in.
							this.TelaPDV.ApresentarTelaPagamento(false, null, Business.PDV.ReceitaAtual.Valor, false, true, Business.PDV.ReceitaAtual);
						}
						else if (Business.PDV.QuitacaoAtual != null && Business.PDV.QuitacaoAtual.Pagamentos.Count > 0)
						{
							if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar os pagamentos?", TiposMensagem.Confirmacao) == false)
								break;

							this.TelaPDV.ImpedirIntervencaoUsuario(); // Aguarda finalizar cancelamento.

							Business.PDV.CancelarPagamentos(Business.PDV.QuitacaoAtual);
							// Settlements reopen the payment screen for ValorTotal, through the
							// overload that takes no sale.
							this.TelaPDV.ApresentarTelaPagamento(false, Business.PDV.QuitacaoAtual.ValorTotal, false, true, Business.PDV.QuitacaoAtual);
						}
						else if (Business.PDV.TrocaFormasPgtoAtual != null && Business.PDV.TrocaFormasPgtoAtual.Pagamentos.Count > 0)
						{
							if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar os pagamentos?", TiposMensagem.Confirmacao) == false)
								break;

							this.TelaPDV.ImpedirIntervencaoUsuario(); // Aguarda finalizar cancelamento.

							Business.PDV.CancelarPagamentos(Business.PDV.TrocaFormasPgtoAtual);
							// Payment-method exchanges reopen the payment screen the same way, for
							// their ValorTotal.
							this.TelaPDV.ApresentarTelaPagamento(false, Business.PDV.TrocaFormasPgtoAtual.ValorTotal, false, true, Business.PDV.TrocaFormasPgtoAtual);
						}
						else
						{
							// With no payments to cancel, Cancel steps back. A started sale goes
							// back to the sale screen with no confirmation. The other operations
							// ask first, are undone, and end in idle.
							if (Business.PDV.VendaAtual.Iniciada)
							{
								Business.Venda.CancelarDescontoSubtotal(false);

								this.TelaPDV.ApresentarTelaVenda();
								this.TelaPDV.ModoAguardandoItemVenda(true);
							}
							else if (Business.PDV.ReceitaAtual != null)
							{
								// The question names a mobile top-up when RecargasCelular has
								// entries, and a receipt entry when it is empty.
								string operacao = Business.PDV.ReceitaAtual.RecargasCelular.IsNullOrEmpty() ? "o lançamento da receita?" : "a operação de recarga de celular?";

								if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar " + operacao, TiposMensagem.Confirmacao) == false)
									break;

								Business.PDV.DesfazerOperacaoReceita();

								RetornarCaixaLivre();
							}
							else if (Business.PDV.QuitacaoAtual != null)
							{
								if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a operação de quitação?", TiposMensagem.Confirmacao) == false)
									break;

								Business.PDV.DesfazerOperacaoQuitacao();

								RetornarCaixaLivre();
							}
							else if (Business.PDV.TrocaFormasPgtoAtual != null)
							{
								if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a operação de troca de formas de pagamento?", TiposMensagem.Confirmacao) == false)
									break;

								Business.PDV.DesfazerOperacaoTrocaFormasPagamento();

								RetornarCaixaLivre();
							}
						}
					}

					break;

				case Menus.Voltar:
					if (this.TelaPDV.ApresentandoTelaPagamento()) //Tela PAGAMENTO
					{
						// Back only acts on the payment screen, where it steps back in the
						// card-terminal flow. Anywhere else it does nothing but still returns
						// true.
						this.TelaPDV.VoltarPassoSiTef();
					}

					break;

				case Menus.DescontoSubTotal:
					// The totals and the options menu are refreshed only when the discount was
					// applied. A rejected or abandoned discount leaves the screen as it is.
					if (Business.Venda.InformarDescontoSubtotal(Business.PDV.VendaAtual))
					{
						this.TelaPDV.AtualizarValoresTelaPagamento(Business.PDV.VendaAtual);
						this.TelaPDV.AcertarMenuOpcoes();
					}

					break;

				case Menus.CancelarDescontoSubtotal:
					// Mirrors the apply case: the payment screen is refreshed only when the
					// cancellation reports success.
					if (Business.Venda.CancelarDescontoSubtotal(true))
					{
						this.TelaPDV.AtualizarValoresTelaPagamento(Business.PDV.VendaAtual);
						this.TelaPDV.AcertarMenuOpcoes();
					}

					break;

				case Menus.Fiscal:
					abrirMenuFiscal();
					break;

				case Menus.AbastecPendente:
					this.TelaPDV.SolicitarSelecaoAbastecimentosTodos();
					break;

				case Menus.AbastecFuncionario:
					this.TelaPDV.SolicitarSelecaoAbastecimentosPorFuncionario();
					break;

				case Menus.AbastecCliente:
					this.TelaPDV.SolicitarSelecaoAbastecimentosPorClienteConveniado();
					break;

				case Menus.RelatorioEncerrantes:
					gerarRelatorioEncerrantes();
					break;

				case Menus.FecharCaixa:
					FecharCaixa();
					break;

				case Menus.CancelarVenda:
					CancelarUltimaVenda();
					break;

				case Menus.CancelarItem:
					CancelarItem();
					break;

				case Menus.ResgateKMV:
					ExecutarResgateKmvIpiranga();
					break;

				case Menus.PagamentoRapidoDinheiro:
					realizarPagamentoRapidoDinheiro();
					break;

				case Menus.FechaFicha:
					// In PDA mode this key finalises the changes to the pre-account instead of
					// starting payment.
					if (CacheDados.ExecutandoAplicativoPDA)
						finalizarAlteracoesPreConta();
					else
						iniciarPagamento();
					break;

				case Menus.PagamentoRapidoTEF:
					// The plain quick card payment passes no terminal manager. The QR and toll-tag
					// variants pass a specific manager held in CacheDados.
					RealizarPagamentoRapidoTEF(null);
					break;

				case Menus.PagamentoRapidoPOS:
					RealizarPagamentoRapidoPOS();
					break;

				case Menus.QRBeltaro:
					RealizarPagamentoRapidoTEF(CacheDados.GerenciadorTEF_QRBeltaro);
					break;

				case Menus.NotaPrazo:
					RealizarPagamentoRapidoNotaPrazo(true);
					break;

				case Menus.Veloe:
					RealizarPagamentoRapidoTEF(CacheDados.GerenciadorTEF_Veloe);
					break;
				case Menus.PagamentoRapidoCheque:
					RealizarPagamentoRapidoCheque();
					break;

				case Menus.AdministrativoTEF:
					// A null result starts nothing. Each communication type maps to its own
					// administrative-transaction routine, and a type not listed here also starts
					// nothing.
					GerenciadorTEF gerenciador = TEF.SelecionarGerenciadorTEF();

					if (gerenciador != null)
					{
						if (gerenciador.TipoComunicacaoTEF == TiposComunicacaoTEF.TEFClisitef)
							iniciarTransacaoAdministrativaClisitef();
						else if (gerenciador.TipoComunicacaoTEF == TiposComunicacaoTEF.TEFDiscado)
							iniciarTransacaoAdministrativaTEFDiscado(gerenciador.GerenciadorTEFDiscadoCorrespondente);
                        else if (gerenciador.TipoComunicacaoTEF == TiposComunicacaoTEF.Seicon)
                            iniciarTransacaoAdministrativaSeicon();
						if (gerenciador.TipoComunicacaoTEF == TiposComunicacaoTEF.DigitalTef)
							iniciarTransacaoAdministrativaDTEF();
                        if (gerenciador.TipoComunicacaoTEF == TiposComunicacaoTEF.Auttar)
                            iniciarTransacaoAdministrativaAuttar();
                    }

					break;

				case Menus.ClienteAvulso:
					// A sale that already has a customer skips the dialog, and the menu counts as
					// handled.
					if (Business.PDV.VendaAtual.Cliente != null)
					{
						retorno = true;
						break;
					}

					IdentificacaoClienteAvulso identificacaoClienteAvulso = new IdentificacaoClienteAvulso();
					// The dialog gets the active window as its owner, so the modal dialog belongs
					// to the window currently in front.
					identificacaoClienteAvulso.Owner = UIFunctions.ObterJanelaAtiva();
					identificacaoClienteAvulso.ShowDialog();

					// A cancelled dialog changes nothing. Finding a registered customer and
					// registering a new one both go through concluirSelecaoClienteVenda as a
					// Cliente. Otherwise the walk-in customer data goes to
					// concluirIdentificacaoClienteAvulso.
					if (!identificacaoClienteAvulso.Cancelado)
					{
						if (identificacaoClienteAvulso.ModoSelecaoClienteAvulso == ModoSelecaoClienteAvulso.PesquisaClienteCadastrado)
							concluirSelecaoClienteVenda(identificacaoClienteAvulso.ClienteSelecionado, null, null, TiposEntidadePesquisada.Cliente);
						else if (identificacaoClienteAvulso.ModoSelecaoClienteAvulso == ModoSelecaoClienteAvulso.NovoClienteCadastrado)
							concluirSelecaoClienteVenda(identificacaoClienteAvulso.ClienteSelecionado, null, null, TiposEntidadePesquisada.Cliente);
						else
							concluirIdentificacaoClienteAvulso(identificacaoClienteAvulso.ClienteAvulsoSelecionado);
					}

					break;
				case Menus.Cliente:
					// Customer selection is offered only while the sale has no customer.
					if (Business.PDV.VendaAtual.Cliente == null)
						this.TelaPDV.ModoSelecaoCliente();
					break;
				case Menus.CPFCNPJ:
					verificarIdentificacaoConsumidorCupom();
					break;
				case Menus.Atendente:
					solicitarIdentificacaoAtendente();
					break;
				case Menus.Suprimento:
					// Supply, withdrawal and expense always return the screen to idle afterwards,
					// whatever the outcome. Receipt does not, since its payments are handled on
					// the payment screen through ReceitaAtual.
					suprimento();
					RetornarCaixaLivre();
					break;
				case Menus.Sangria:
					sangria();
					RetornarCaixaLivre();
					break;
				case Menus.Despesa:
					despesa();
					RetornarCaixaLivre();
					break;
				case Menus.Receita:
					receita();
					break;
				case Menus.Afericao:
					registrarAfericao();
					break;
				case Menus.ConsumoProprio:
					registrarPerdaOuConsumoProprio();
					break;
				case Menus.SeparacaoAbastecimento:
					dividirAbastecimentoPendente();
					break;
				case Menus.FinalizarAfericao:
					// Consumo proprio
					if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
					{
						// This one menu finishes both loss or own-consumption registrations and
						// calibrations. For a loss, any observation already stored is offered as
						// the starting text.
						string observacao = string.Empty;
						if (Business.PDV.PerdaConsumoProprioAtual != null && !Business.PDV.PerdaConsumoProprioAtual.Observacao.IsNullOrTrimEmpty())
							observacao = Business.PDV.PerdaConsumoProprioAtual.Observacao;

						RetornoComunicacaoUsuario retornoComunicacaoUsuarioObservacaoConsumoProprio = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(Util.ApplicationName, "Observação do Consumo Próprio", null, null, true, false, observacao);

						if (retornoComunicacaoUsuarioObservacaoConsumoProprio.Resultado == TiposRetornoComunicacaoUsuario.OK)
						{
							// The record is created here if it does not exist yet, since the
							// observation and the responsible employee are stored on it.
							Business.PDV.PerdaConsumoProprioAtual = Business.PDV.PerdaConsumoProprioAtual ?? new Data.PerdaConsumoProprio();
							// The typed text is limited with SubstringEx(100) before it is stored.
							Business.PDV.PerdaConsumoProprioAtual.Observacao = ((object)retornoComunicacaoUsuarioObservacaoConsumoProprio.Conteudo).ToString().SubstringEx(100);

							Boolean abortarAcao = false;
							Funcionario funcionario = null;

							// An employee is always required. When the profile value is "s", the
							// attendant who opened the sale is reused. When the profile is off, or
							// no attendant is found, the employee is asked for.
							if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExigirIdentificacaoConsumoPropioAfericao) == "s")
								funcionario = Business.Venda.ObterAtendenteResponsavelAberturaVenda(Business.PDV.VendaAtual, false);

							if (funcionario == null)
							{
								retornoComunicacaoUsuarioObservacaoConsumoProprio = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");

								if (retornoComunicacaoUsuarioObservacaoConsumoProprio.Resultado == TiposRetornoComunicacaoUsuario.OK)
								{
									funcionario = retornoComunicacaoUsuarioObservacaoConsumoProprio.Conteudo as Funcionario;
								}
								else
								{// Não conseguiu identificar o funcionario na venda, aborta a ação

									// Cancelling the employee prompt aborts the whole action. The
									// observation already stored in PerdaConsumoProprioAtual is
									// kept.
									abortarAcao = true;
								}
							}

							if (!abortarAcao)
							{
								Business.PDV.PerdaConsumoProprioAtual.FuncionarioResponsavel = funcionario;
								// With the employee recorded, the registration is finished as a
								// quick term-note payment.
								RealizarPagamentoRapidoNotaPrazo(true);
							}
						}
					}
					else
					{
						// Aferição
						RetornoComunicacaoUsuario retornoComunicacaoUsuarioObservacaoAfericao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(Util.ApplicationName, "Observação da Aferição", null, null, true, false, string.Empty);

						// For a calibration the observation starts empty and is stored without a
						// length limit. Cancelling the prompt keeps the calibration open.
						if (retornoComunicacaoUsuarioObservacaoAfericao.Resultado == TiposRetornoComunicacaoUsuario.OK)
						{
							Business.PDV.AfericaoAtual.Observacao = ((object)retornoComunicacaoUsuarioObservacaoAfericao.Conteudo).ToString();

							// The screen returns to idle only when Finalizar reports success, so a
							// finish that fails leaves the calibration open.
							if (Business.Afericao.Finalizar(Business.PDV.AfericaoAtual))
								RetornarCaixaLivre();
						}
					}

					break;

				case Menus.ConsultarEncerrantesIpiranga:
					// Under LazyLoad the NHibernate session is cleared, so the meter readings and
					// cash data are read again from the database.
					if (DAO.LazyLoad)
						Business.Sistema.Sessao.Clear();

					Business.Abastecimento.ConsultarEncerrantesEImprimirCupomRemanescente(Melnorel.RenlaZa.Business.Sistema.UltimoCaixa, MotivosSolicitacaoEncerrantes.EncerrantesNaoDisponiveisWebService, "Cupom Remanescente - Encerrantes");

					RetornarCaixaLivre();
					break;

				case Menus.UltimosLancamentos:
					if (DAO.LazyLoad)
						Business.Sistema.Sessao.Clear();
					// The same session clearing applies before the recent cash entries are listed.
					consultarUltimosLancamentos();
					RetornarCaixaLivre();

					break;

				case Menus.Calculadora:
					calculadora();

					break;

				case Menus.AbrirGaveta:
					Business.PDV.AbrirGaveta();

					break;

				case Menus.Reimpressao:
					Business.Venda.ReimprimirCupom();
					RetornarCaixaLivre();

					break;

				case Menus.ColetaSangria:
					// Collecting withdrawals needs an administrator password. The authorisation is
					// written to the audit trail against the last cash register before the
					// collection runs. Without authorisation nothing is collected, and the screen
					// still returns to idle.
					Usuario atendente = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Coleta de Sangrias", PapeisUsuario.Administrador); // senha
					if (atendente != null)
					{
						Melnorel.RenlaZa.Business.Auditoria.Registrar("Autorização para coleta de sangrias", atendente.Id, OperacoesTrilhaAuditoria.AlteracaoPermissaoAcesso, Business.Sistema.UltimoCaixa.Id);
						Business.Caixa.ColetaSangria();
					}
					RetornarCaixaLivre();

					break;

				case Menus.AdiantamentoCredito:
					adiantamento(TiposHaverAdiantamento.Debito);
					RetornarCaixaLivre();
					break;

				case Menus.AdiantamentoDebito:
					adiantamento(TiposHaverAdiantamento.Credito);
					RetornarCaixaLivre();
					break;

				case Menus.Quitacao:
					quitacao();
					break;

				case Menus.DescontinuidadeEncerrante:
					Business.Bico.RegistrarDescontinuidadeEncerrante();
					break;

				case Menus.ConsultaMedicao:
					consultarMedicaoTanques();
					break;
				case Menus.CalculadoraFrete:
					calcularFrete();
					break;
				case Menus.TrocaFormaPagamento:
					trocarFormasPgto();
					break;
				case Menus.HistoricoVendas:
					visualizarHistoricoVendas();
					break;
				case Menus.ConsultarCPFCNPJ:
					consultarCPFCNPJ();
					break;
				case Menus.AlternarPDV:
					alternarEntrePDVePDA();
					break;
				case Menus.PreContasAbertas:
					consultarFichasPreContasAbertas();
					break;
				case Menus.TransferenciaLocalEstoque:
					{
						Boolean reservaTecnica = false;
						// The reservaTecnica output is not used. The two transfer menus differ
						// only in the second argument passed to the transfer screen.
						Business.Produto.ApresentarTelaTransferenciasLocalEstoque(false, false, out reservaTecnica);
					}
					break;
				case Menus.RelatorioEstoquePrateleira:
					prepararEmissaoRelatorioEstoquePrateleira();
					break;
				case Menus.TransferenciaLocalEstoqueTecnicaComCTe:
					{
						Boolean reservaTecnica = false;
						Business.Produto.ApresentarTelaTransferenciasLocalEstoque(false, true, out reservaTecnica);
					}
					break;
				case Menus.MedicaoTanqueTurno:
					Business.Combustivel.RegistrarMedicaoTanquesDuranteTurno();
					break;
				case Menus.VincularNotaFiscalManual:
					vincularNotaFiscalManual();
					break;
				case Menus.TransferenciaItensEntreContas:
					Business.PreConta.TransferirItensEntrePreContas();
					break;
				case Menus.ImprimirConferenciaConta:
					imprimirRelatorioConferenciaPreConta();
					break;
				case Menus.GerarArquivoDFAC35e05:
					{
						// Limpa o estado do cache de dados para forçar a regarregar do banco de dados. Por padrao o cache é salvo em sessao.
						CacheDados.ForcarLazyLoad = true;
						Business.DAO.ForcarLimpezaSessaoAcessoBancoDados();
						gerarArquivoDFAtoCotepe3505();
						// The forced lazy loading is switched back off once the file generation
						// returns.
						CacheDados.ForcarLazyLoad = false;
					}
					break;
				case Menus.RecargaCelular:
					recargaCelular();
					break;
				case Menus.CorrespondenteBancario:
					// Same pattern as the fiscal file: force lazy loading, clear the session, run
					// the operation, then switch lazy loading off.
					CacheDados.ForcarLazyLoad = true;
					Business.DAO.ForcarLimpezaSessaoAcessoBancoDados();
					correspondenteBancario();
					CacheDados.ForcarLazyLoad = false;
					break;
				case Menus.DocumentoFiscal:
					alternarDocumentoFiscal();
					break;
				case Menus.ModeloDanfe:
					alternarModeloDocumentoFiscal();
					break;
				case Menus.IncluirObservacaoItem:
					Business.FilaProducao.IncluirObservacaoItem();
					break;

				case Menus.IncluirObservacaoPreConta:
					Business.FilaProducao.IncluirObservacaoPreConta();
					// After the observation is added, the screen header is refreshed with the
					// pre-account form being edited.
					TelaPDV.AlterarInformacaoFichaEmEdicao(Business.PDV.FichaEmEdicao);
					break;
				case Menus.ImportarPreContaServicoIntegradorExterno:
					importarPreContaServicoIntegradorExterno();
					break;
				case Menus.AlterarClientePreConta:
					alterarClientePreConta();
					break;
				case Menus.DocumentoFiscalComFalha:
					abrirTelaGerenciamentoDocumentosFiscaisEmSituacaoAlerta();
					break;
				case Menus.AcessoRemoto:
					Funcoes.AcionarOpcaoAcessoRemotoLogMeIn();
					break;
				case Menus.AlterarPrecoBomba:
					alterarPrecoBomba();
					break;
				case Menus.ConsultaRapidaProduto:
					// emular a abertura da consulta rápida com ALT + C, porém 
					// sem focar na caixa de texto, pois causa comportamento indesejado quando há reservas pendentes
					var e = new LocalizarProdutoEventArgs()
					{
						Texto = "",
						Tecla = Key.C
					};
					// The empty text with Key.C goes to the same handler the sale panel raises for
					// product search, with this window as sender.
					PainelVenda_LocalizarEntidadeItemVenda(this, e);
					break;
				case Menus.verPedidosDeliveryPendentes:
					consultarPedidosDeliveryPendentes();
					break;
				case Menus.FormasPagamentosQrBeltaro:
					Business.QrBeltaro.ImprimirQRCodeBeltaro(Business.QrBeltaro.QRCodePagamentoEmExecucao, new List<string>());
					break;
				case Menus.AberturaCancelas:
					Business.VendaAuto.AberturaCancelas();
					break;
				case Menus.App99:
					AplicarDescontoApp99();
					break;
				case Menus.RegraDeBonus:
					AplicarCRMBonus();
					break;
				default:
					// False tells the caller that this menu was not handled by the switch.
					retorno = false;
					break;
			}

			return retorno;
		}
	}
}
