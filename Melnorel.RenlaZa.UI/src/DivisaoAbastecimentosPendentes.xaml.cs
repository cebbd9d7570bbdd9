/*
 * Lets the operator split one pending fuel dispensing into two new pending dispensings, by value.
 * The operator picks a nozzle through the search field, or asks for all pending dispensings, and
 * `SelecionarAbastecimentosPendentes` then loads the one chosen and fills the screen. Both the
 * new-value box losing focus and the OK button run `validarNovoValorAbastecimento`, which also
 * writes the proposed remainder. After confirmation and a fresh availability check,
 * `dividirAbastecimento` inserts two records and deletes the original in one transaction. It then
 * updates the nozzle's last-received id, logs and audits the split, and closes the dialog with a
 * true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
	/// <summary>
	/// Interaction logic for Divisao de Abastecimentos Pendentes
	/// </summary>
	public partial class DivisaoAbastecimentosPendentes : BaseWindow
	{
		#region Propriedades
		/// <summary>
		/// Nozzle chosen in the search field. It is cleared when the operator goes back, or when no
		/// dispensing is picked from the list.
		/// </summary>
		private Data.Bico bicoSelecionado = null;
		/// <summary>
		/// Result of the selection list. Null or empty means nothing is loaded, and both the OK
		/// button and the focus check look for that; when it has entries, only the first one is
		/// ever split.
		/// </summary>
		private List<AbastecimentoPendente> abastecimentosPendentesSelecionados = null;

		/// <summary>
		/// Contém o abastecimento pendente que foi dividido. Preenchida quando o processamento ocorre com sucesso
		/// </summary>
		public AbastecimentoPendente AbastecimentoDividido { get; set; }

		/// <summary>
		/// Contém os abastecimentos gerados. Deve ser uma lista com dois objetos. Preenchida quando o processamento ocorre com sucesso
		/// </summary>
		public List<AbastecimentoPendente> AbastecimentosGerados { get; set; }
		#endregion

		#region Construtores		
		/// <summary>
		/// Connects the inner screen control's OK, Cancel, all-dispensings, search and focus events
		/// to this window, so the whole flow is driven from here.
		/// </summary>
		public DivisaoAbastecimentosPendentes()
		{
			InitializeComponent();

			this.telaDivisaoAbastecimentoPendentes.BarraBotoesOkCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(this.BarraBotoesOkCancelar_eventoCancelarClick);
			this.telaDivisaoAbastecimentoPendentes.BarraBotoesOkCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(this.BarraBotoesOkCancelar_eventoOKClick);
			this.telaDivisaoAbastecimentoPendentes.TodosAbastecimentosClick += new RoutedEventHandler(this.telaDivisaoAbastecimentoPendentes_TodosAbastecimentosClick);

			this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaBico_eventoPesquisaAcionada);
			this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaBico_eventoObjetoSelecionado);
			// Nozzle codes typed into the field are looked up with `Bico.RecuperarPorId`, which
			// shows the `Id` as the code and `DescricaoCombustivel` as the description.
			this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.MetodoPesquisa = Melnorel.RenlaZa.Business.Bico.RecuperarPorId;
			this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.NomePropriedadeCodigo = "Id";
			this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.NomePropriedadeDescricao = "DescricaoCombustivel";
			this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.MensagemObjetoNaoEncontrado = "Bico não encontrado.";

			// The preview focus event is used so the handler can keep focus in the box by marking
			// the event handled.
			this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.PreviewLostKeyboardFocus += new KeyboardFocusChangedEventHandler(TextBoxNovoValor_PreviewLostKeyboardFocus);
		}
		#endregion
		
		#region Métodos
		/// <summary>
		/// Passes the configuration through to the inner screen control, which this window does not
		/// change.
		/// </summary>
		public void ConfigurarTelaParaUsoDentroSistema()
		{
			this.telaDivisaoAbastecimentoPendentes.ConfigurarTelaParaUsoDentroSistema();
		}

		/// <summary>
		/// Valida os dados da tela. 
		/// Se forem válidos retorna true, senão apresenta mensagem e retorna false
		/// </summary>
		private Boolean validarNovoValorAbastecimento()
		{
			// The remainder is cleared first, so a rejected value never leaves an old remainder on
			// screen.
			this.telaDivisaoAbastecimentoPendentes.TextBoxComplemento.Clear();
			
			AbastecimentoPendente abastecimentoPendente = this.abastecimentosPendentesSelecionados.FirstOrDefault();
			double novoValor = this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.Text.ToDouble();

			// The first amount must be strictly below the original total, so that the second part
			// always gets a positive remainder.
			if (novoValor >= abastecimentoPendente.ValorTotal)
			{				
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O novo valor deve ser menor que o valor total do abastecimento.");				
				return false;
			}
			else if (novoValor < 0.01)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe os valores dos novos abastecimentos.");				
				return false;
			}
			else
			{
				// Each part is turned into litres with the original unit price, and either part at
				// 0.003 or less is rejected. For example, a total of 50.00 with 49.99 entered
				// leaves a remainder of 0.01, which at a price of 5.00 comes to about 0.002 litres
				// and fails.
				Boolean qtdeInvalida = false;
				Double qtdeCalculada;

				qtdeCalculada = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(novoValor, abastecimentoPendente.PrecoUnitario);
				
				if (qtdeCalculada <= 0.003)
					qtdeInvalida = true;
				else
				{
					// Only here does the remainder box get written during validation, so a valid
					// result always leaves the proposed second value on screen for the
					// confirmation and for `dividirAbastecimento`.
					this.calcularValorComplementoAbastecimento();
					qtdeCalculada = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(this.telaDivisaoAbastecimentoPendentes.TextBoxComplemento.Text.ToDouble(), abastecimentoPendente.PrecoUnitario);
					if (qtdeCalculada <= 0.003)
						qtdeInvalida = true;
				}
				
				if (qtdeInvalida)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os valores informados são inválidos.\r\nA quantidade (litragem) de um dos novos abastecimentos é inferior ao mínimo permitido.");
					return false;
				}
				
				return true;
			}
		}

		/// <summary>
		/// Proposes the second value as the original total minus the first, formatted with two
		/// decimals. For example, 50.00 − 20.00 gives "30.00".
		/// </summary>
		private void calcularValorComplementoAbastecimento()
		{
			// Logic : Sugere um valor da diferença entre o valor total do Abastecimento Original e o valor do Novo abastecimento informado 
			AbastecimentoPendente abastecimentoPendente = this.abastecimentosPendentesSelecionados.FirstOrDefault();
			double novoValor = this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.Text.ToDouble();
			this.telaDivisaoAbastecimentoPendentes.TextBoxComplemento.Text = (abastecimentoPendente.ValorTotal - novoValor).ToString("0.00");
		}

        #region Eventos

        private void TextBoxNovoValor_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Moving to the Cancel button skips validation, so an invalid value never blocks
			// leaving the screen.
			if ((e.NewFocus != null) && (e.NewFocus is Button) && ((e.NewFocus as Button).Name == "buttonCancelar"))
				return;
			
			// Without a loaded dispensing there is nothing to check against, so focus goes back to
			// the nozzle search.
			if (abastecimentosPendentesSelecionados.IsNullOrEmpty())
			{
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum abastecimento foi selecionado.");
				telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();
			}
			else
			{
				// Marking the event handled cancels the focus change and keeps the operator in the
				// new-value box until the value passes.
				if (!validarNovoValorAbastecimento())
					e.Handled = true;
			}
		}
		#endregion Eventos

		/// <summary>
		/// Chamado quando o usuário clicar no botão para consultar todos os abastecimentos pendentes
		/// </summary>
		private void telaDivisaoAbastecimentoPendentes_TodosAbastecimentosClick(object sender, RoutedEventArgs e)
		{
			// Lists pending dispensings from every nozzle, without the nozzle filter.
			this.SelecionarAbastecimentosPendentes(false);
		}

		#region Eventos dos controles da tela
		/// <summary>
		/// Executado quando o botão OK da barra de botões OKCancelar é clicado
		/// </summary>
		private void BarraBotoesOkCancelar_eventoOKClick()
		{
			if (abastecimentosPendentesSelecionados.IsNullOrEmpty())
			{
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum abastecimento foi selecionado.");
				telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();
			}
			else
			{
				// Validation runs again here, so OK works even when focus never left the box, and
				// it refreshes the remainder shown in the confirmation.
				if (!this.validarNovoValorAbastecimento())
				{
					FocusHelper.Focus(this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor);
					return;
				}
				else if (abastecimentosPendentesSelecionados.IsNullOrEmpty())
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione um abastecimento");
				else
				{
					string mensagem = string.Format("{0}\r\n\r\nConfirma a divisão desse abastecimento em dois abastecimentos nos valores abaixo?\r\n\r\n{1:c}\r\n{2:c}",
													 abastecimentosPendentesSelecionados[0].ObterDescricao(), telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.Text.ToDouble(), telaDivisaoAbastecimentoPendentes.TextBoxComplemento.Text.ToDouble());

					// When the operator declines, the reservation on the selected dispensings is
					// released, but the screen keeps its current values.
					if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Confirmacao))
					{
						// Desfaz a reserva de venda de abastecimento para venda
						if (abastecimentosPendentesSelecionados != null && abastecimentosPendentesSelecionados.Count > 0)
							Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);
						
						return;
					}
					else
					{
						// The dispensing is checked again for this terminal just before splitting,
						// because its state may have changed since it was selected.
						ResultadoSolicitacaoAcessoExclusivoAbastecimento dadosAbastecimentoPendente = Business.Abastecimento.ConsultarSituacaoAbastecimentoPendente(abastecimentosPendentesSelecionados[0].Id, Business.Sistema.NumeroTerminalConvertido);
						if (!dadosAbastecimentoPendente.VendaPermitida)
						{
							string msg = dadosAbastecimentoPendente.MensagemAcessoNegado;
							// Falls back to a standard message when the service gives no reason
							// for refusing.
							if (msg.IsNullOrTrimEmpty())
								msg = "Esse abastecimento não está mais disponível para esta estação";
							
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg);
							// Reuses the cancel path, which releases the reservation and sets the
							// screen back to the nozzle search.
							this.BarraBotoesOkCancelar_eventoCancelarClick();
						}
						else
						{
							// Locks the value box so the amounts cannot change while the split is
							// saved.
							this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.IsEnabled = false;

							this.dividirAbastecimento(abastecimentosPendentesSelecionados[0]);
							// Closing with a true result tells the caller that
							// `AbastecimentoDividido` and `AbastecimentosGerados` are filled.
							DialogResult = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds two insert commands and one delete command, runs them in one transaction, then
		/// updates the nozzle's last-received id outside that transaction, and finally logs, audits
		/// and shows a success message.
		/// </summary>
		private void dividirAbastecimento(AbastecimentoPendente abastecimentoPendente)
		{
			List<ComandoBD> comandos = new List<ComandoBD>();
			// Carries the first part's end reading into the second pass of the loop, so the two
			// parts share that meter boundary.
			double EncerranteFinalPrimeiroRegistro = 0;

			/// GEN_ABASTECIMENTO_PENDENTE_ID
			int proximoId = DAO.ObterProximoIdTabela(Business.Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", 2) - 1;

			// Two ids are requested in one call, and the two parts use the returned value minus
			// one and the returned value itself. If the call returns 101, the parts get 100 and
			// 101.
			for (int i = 1; i <= 2; i++)
			{
				AbastecimentoPendente novoAbastecimento = new AbastecimentoPendente();
				novoAbastecimento.Id = proximoId++;
				if (abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Id > 0)
					novoAbastecimento.Funcionario = abastecimentoPendente.Funcionario;
				if (abastecimentoPendente.ClienteConveniado != null && abastecimentoPendente.ClienteConveniado.Id > 0)
					novoAbastecimento.ClienteConveniado = abastecimentoPendente.ClienteConveniado;
				novoAbastecimento.Bico = abastecimentoPendente.Bico;
				novoAbastecimento.Combustivel = abastecimentoPendente.Combustivel;
				novoAbastecimento.Produto = abastecimentoPendente.Produto;
				// Both timestamps take the moment of the split, not the original dispensing's
				// times.
				novoAbastecimento.DataHora = DateTime.Now;
				novoAbastecimento.DataHoraAutomacao = DateTime.Now;
				novoAbastecimento.NumeroPDV = 0;
				novoAbastecimento.Situacao = SituacoesAbastecimentoPendente.Pendente;
				// The new records themselves do not move the nozzle's last reading; the
				// last-received id is written explicitly after the transaction.
				novoAbastecimento.NaoAtualizarUltimoEncerrante = true;

				if (i == 1)
					novoAbastecimento.ValorTotal = this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.Text.ToDouble();
				else
					novoAbastecimento.ValorTotal = this.telaDivisaoAbastecimentoPendentes.TextBoxComplemento.Text.ToDouble();

				novoAbastecimento.PrecoUnitario = abastecimentoPendente.PrecoUnitario;
				// Each part's litres are worked out from its own value and the original unit
				// price, in the same way validation does.
				novoAbastecimento.Quantidade = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(novoAbastecimento.ValorTotal, novoAbastecimento.PrecoUnitario);

				if (i == 1)
				{
					novoAbastecimento.EncerranteInicial = abastecimentoPendente.EncerranteInicial;
					// The first part runs from the original start reading for its own quantity,
					// rounded to three decimals. With a start of 1000.000 and a quantity of 6.000,
					// it ends at 1006.000.
					novoAbastecimento.EncerranteFinal = (Math.Round(novoAbastecimento.EncerranteInicial + novoAbastecimento.Quantidade, 3));
					EncerranteFinalPrimeiroRegistro = novoAbastecimento.EncerranteFinal;
				}
				else
				{
					// The second part runs from the first part's end to the original end reading,
					// so together they cover the original meter range with no gap.
					novoAbastecimento.EncerranteInicial = EncerranteFinalPrimeiroRegistro;
					novoAbastecimento.EncerranteFinal = abastecimentoPendente.EncerranteFinal;
				}

				comandos.Add(new ComandoBD() { Objeto = novoAbastecimento, TipoComando = TipoComandoBD.Inclusao });

				// Creates the list on first use and adds to it after that, so after one split it
				// holds the two new records in order.
				if (this.AbastecimentosGerados.IsNullOrEmpty())
					this.AbastecimentosGerados = new List<AbastecimentoPendente>() { novoAbastecimento };
				else
					this.AbastecimentosGerados.Add(novoAbastecimento);
			}

			// References whose Id is 0 are set to null on the original before it is queued for
			// deletion.
			if (abastecimentoPendente.AbastecimentoAutomacao != null && abastecimentoPendente.AbastecimentoAutomacao.Id == 0)
				abastecimentoPendente.AbastecimentoAutomacao = null;
			if (abastecimentoPendente.Funcionario != null && abastecimentoPendente.Funcionario.Id == 0)
				abastecimentoPendente.Funcionario = null;
			if (abastecimentoPendente.ClienteConveniado != null && abastecimentoPendente.ClienteConveniado.Id == 0)
				abastecimentoPendente.ClienteConveniado = null;

			comandos.Add(new ComandoBD() { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.Exclusao });

			this.AbastecimentoDividido = abastecimentoPendente;

			// The two inserts and the delete are committed together.
			DAO.ExecutarComandosTransacionados(comandos);

			/// Atualizar último encerrante / IdUltimoAbastecimentoRecebido
			Data.UltimoEncerranteBico ultimoEncerranteBico = Business.Bico.RecuperarUltimoEncerranteBico(abastecimentoPendente.Bico.Id);
			// Stores the higher of the two new ids as the nozzle's last id received from
			// automation. This relies on the first two commands being the inserts.
			if (ultimoEncerranteBico != null)
			{
				int idAbastecimentoPendente = (comandos[0].Objeto as AbastecimentoPendente).Id;
				if ((comandos[1].Objeto as AbastecimentoPendente).Id > idAbastecimentoPendente)
					idAbastecimentoPendente = (comandos[1].Objeto as AbastecimentoPendente).Id;

				ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao = idAbastecimentoPendente;
				DAO.Salvar(ultimoEncerranteBico);
			}
			/// Gera registro de log. Se for usado no PDV Win, não faz nada
			if (!CacheDados.ExecutandoAplicativoITCFWin && !AbastecimentosGerados.IsNullOrEmpty())
			{
				string descricaoAcao = string.Format("Um abastecimento do bico {0}, de {1:c}, foi dividido em dois, nos valores de {2:c} e {3:c}",
														this.AbastecimentoDividido.Bico.Id, this.AbastecimentoDividido.ValorTotal, this.AbastecimentosGerados[0].ValorTotal, this.AbastecimentosGerados[1].ValorTotal);
				Util.GerarLog(TiposLog.Operacoes_Sac, descricaoAcao);

				// The audit entry is tied to the last authorizing user when there is one with a
				// positive Id; otherwise it is recorded without a user.
				if (Sistema.UltimoUsuarioAutorizador != null && Sistema.UltimoUsuarioAutorizador.Id > 0)
					Auditoria.Registrar(descricaoAcao, OperacoesTrilhaAuditoria.AcoesPessoal, Sistema.UltimoUsuarioAutorizador.Id);
				else
					Auditoria.Registrar(descricaoAcao, OperacoesTrilhaAuditoria.AcoesPessoal);
			}

			// Mensagem de sucesso
			CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A divisão do abastecimento foi concluída com sucesso");
		}

		/// <summary>
		/// Chamado quando o usuário clica em cancelar, ou no ok quando o abastecimento não está mais disponível
		/// </summary>
		private void BarraBotoesOkCancelar_eventoCancelarClick()
		{
			// Two behaviours. With a dispensing loaded, the button acts as "Voltar": it releases
			// the reservation and sets the screen back to the nozzle search. With nothing loaded,
			// it closes the window with a false result.
			if (!abastecimentosPendentesSelecionados.IsNullOrEmpty())
			{
				// Desfaz a reserva de venda de abastecimento para venda
				if (abastecimentosPendentesSelecionados != null && abastecimentosPendentesSelecionados.Count > 0)
					Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);

				abastecimentosPendentesSelecionados = null;
				bicoSelecionado = null;
				this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.IsEnabled = false;
				this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.IsEnabled = true;
				// Passing null to `SetCamposTela` clears the fields that show the loaded
				// dispensing.
				this.telaDivisaoAbastecimentoPendentes.SetCamposTela(null);
				this.telaDivisaoAbastecimentoPendentes.BarraBotoesOkCancelar.AlterarTextoBotaoCancelar("Cancelar");
				this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();
			}
			else
			{
				this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.IsEnabled = false;
				// Desfaz a reserva de venda de abastecimento para venda
				if (abastecimentosPendentesSelecionados != null && abastecimentosPendentesSelecionados.Count > 0)
					Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);

				DialogResult = false;
			}
		}

		/// <summary>
		/// Dispara o processo que recupera a lista de abastecimentos pendentes, que possuem o bico selecionado, e apresenta a tela de seleção de abastecimentos pendentes
		/// </summary>
		private void CampoPesquisaBico_eventoObjetoSelecionado(object objetoSelecionado)
		{
			// A null selection from the search field is ignored and leaves the current state as it
			// is.
			if (objetoSelecionado == null)
				return;

			this.bicoSelecionado = (Data.Bico)objetoSelecionado;
			this.SelecionarAbastecimentosPendentes(true);
		}

		/// <summary>
		/// Consulta abastecimentos pendentes e apresenta a tela para seleção
		/// </summary>
		/// <param name="filtrarBicoSelecionado"></param>
		private void SelecionarAbastecimentosPendentes(bool filtrarBicoSelecionado)
		{
			// Clears `Business.Sistema.Sessao` before the dispensing queries below run.
			Business.Sistema.Sessao.Clear();

			// The cache of nozzles sold at this terminal is loaded only when it is missing, so it
			// is filled at most once here.
			if (CacheDados.ListaBicosDisponiveisParaVendaNestePDV == null)
				Business.Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();

			List<AbastecimentoPendente> abastecimentosPendentes = null;
			ListagemAbastecimento listagemAbastecimento = new ListagemAbastecimento();

			if (filtrarBicoSelecionado)
			{
				abastecimentosPendentes = Business.Abastecimento.RecuperarListaAbastecimentosPendentes(true, this.bicoSelecionado.Id, 0, false, false);

				// With nothing pending, the reservation is released and the operator is sent back
				// to the nozzle search.
				if (abastecimentosPendentes.Count == 0)
				{
					/****************************  Desfazer Reserva Venda  ************************/
					Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);
					
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes desse bico.");
					this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();
					return;
				}

				// The selection list is limited to this nozzle and to pending dispensings, and the
				// caller reads its result as a list, using only the first item.
				this.abastecimentosPendentesSelecionados = listagemAbastecimento.Selecionar(abastecimentosPendentes,
																							this.bicoSelecionado.Id, 0, null, null,
																							TiposSelecaoAbastecimento.Pendente, true);
			}
			else
			{
				abastecimentosPendentes = Business.Abastecimento.RecuperarListaAbastecimentosPendentes(true);

				if (abastecimentosPendentes.Count == 0)
				{
					/****************************  Desfazer Reserva Venda  ************************/
					Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);

					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes.");
					this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();
					return;
				}

				this.abastecimentosPendentesSelecionados = listagemAbastecimento.Selecionar(abastecimentosPendentes,
																							0, 0, null, null,
																							TiposSelecaoAbastecimento.Pendente, true);
			}

			// Verifica se usuário selecionou abastecimentos pendentes para divisão. Caso não, focaliza campo pesquisa Bico e sai do método
			if (abastecimentosPendentesSelecionados.Count <= 0)
			{
				this.bicoSelecionado = null;
				this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.ObjetoSelecionado = null;
				this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();

				return;
			}

			AbastecimentoPendente abastecimentoPendente = abastecimentosPendentesSelecionados.FirstOrDefault();

			// The chosen dispensing is prepared before the closed-shift check.
			Business.Abastecimento.PrepararAbastecimentoPendenteParaBaixa(abastecimentoPendente);
			// A dispensing made in a shift that is already closed cannot be split, so its
			// reservation is released and the screen stays on the nozzle search.
			if (Business.Abastecimento.VerificarAbastecimentoFeitoTurnoFechado(abastecimentoPendente.Bico, abastecimentoPendente.Id))
			{
				/****************************  Desfazer Reserva Venda  ************************/
				Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);
				
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse abastecimento não pode ser dividido, pois foi feito em um turno que já está fechado.");
				this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();
			}
			else
			{
				/// Abastecimento pendente OK
				this.telaDivisaoAbastecimentoPendentes.SetCamposTela(abastecimentoPendente);
				// Once a dispensing is loaded, the nozzle search is locked and Cancel becomes
				// "Voltar", matching the first branch of the cancel handler.
				this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.IsEnabled = false;
				this.telaDivisaoAbastecimentoPendentes.BarraBotoesOkCancelar.AlterarTextoBotaoCancelar("Voltar");

				this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor.IsEnabled = true;
				FocusHelper.Focus(this.telaDivisaoAbastecimentoPendentes.TextBoxNovoValor);
			}
		}

		private void CampoPesquisaBico_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
		{
			// Only nozzles not flagged `BicoFora` are offered in the search list.
			List<Melnorel.RenlaZa.Data.Bico> bicos = Melnorel.RenlaZa.Business.Bico.RecuperarTodos(true).Where(b => !b.BicoFora).ToList();

			List<ColunaResultadoPesquisa> colunasResultado = new List<ColunaResultadoPesquisa>();
			colunasResultado.Clear();
			colunasResultado.Add(new ColunaResultadoPesquisa("BicoFormatado", "Bico", 50, TiposCampoPesquisa.String, null, false, true, HorizontalAlignment.Left));
			colunasResultado.Add(new ColunaResultadoPesquisa("DescricaoCombustivel", "Combustível", 250, TiposCampoPesquisa.String, null, false, true, HorizontalAlignment.Left));

			// `Executar` returns true only when an item was chosen, and only then is that item
			// handed back through the event arguments.
			Pesquisa pesquisa = new Pesquisa("Bicos", colunasResultado, bicos, null, 1);
			if (pesquisa.Executar())
			{
				pesquisaEventArgs.ObjetoSelecionado = pesquisa.ItemSelecionado;
			}
		}
		#endregion Eventos dos controles da tela
		#endregion Métodos

		private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// The window opens with focus on the nozzle search, where the flow begins.
			this.telaDivisaoAbastecimentoPendentes.CampoPesquisaBico.SetFocus();
		}
	}
}
