/*
 * Works out each nozzle's leftover fuel at shift close: meter quantity minus ECF sales minus
 * pending fills. It then offsets balances between nozzles of the same fuel and sale type and
 * prints what is left as balance receipts on each open register. tratarEmissaoCupomRemanescente
 * drives the flow: it builds the items, then either returns them or clones them into the shared
 * saldosRemanescentesOriginaisBicos field. It then offsets them with tratarItensCupomRemanescente,
 * shows a confirmation grid whose F3 key calls apresentarSaldosRemanescentesOriginaisBicos, groups
 * the items by register and opens the print tracking screen. The shared field must be filled
 * before that grid opens and is cleared on every later exit. A separate pair of methods corrects
 * meter readings after a counter rollover, and the public overloads at the end delegate to other
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.TEFDedicado;

namespace Melnorel.RenlaZa.Business
{
	public partial class Abastecimento
	{
		#region Funções
		
		/// <summary>
		/// Trata a emissão de cupom de saldo remanescente e retorna os itens de saldo se fornecido parâmetro referente.
		/// </summary>		
		/// <param name="encerranteTurno">Lista com os encerrantes dos turnos dos bicos</param>
		/// <param name="perguntarUsuario">Indica se é para perguntar ao usuário se deseja emitir ou não os cupons de saldo remanescente</param>
		/// <param name="apresentarMsgNaoExistemItensComSaldoRemanescente">Indica se é para apresentar a mensagem informando que nenhum bico possui saldo remanescente</param>
		/// <param name="apenasRetornarSaldosCalculados">Indica se é para apenas retornar os saldos calculados e não vai baixá-los</param>
		/// <param name="saldosRemanescentesCalculados">Itens com os saldos remanescentes calculados apenas referente aos abastecimentos pendentes (sem venda ecf), caso tenha sido solicitado o cálculo apenas</param>
		/// <returns>Sucesso gerar cupom de saldo remanescente</returns>
		private static bool tratarEmissaoCupomRemanescente(List<EncerranteTurno> encerranteTurno, bool perguntarUsuario, bool apresentarMsgNaoExistemItensComSaldoRemanescente,
			bool apenasRetornarSaldosCalculados, out List<ItemSaldoCupomRemanescente> saldosRemanescentesCalculados)
		{
			// The out list must be assigned before any return, so it starts empty; it only
			// receives the computed items on the calculate-only path.
			saldosRemanescentesCalculados = new List<ItemSaldoCupomRemanescente>();

			// Baixa (writing off the balance) is recorded as a cash sale, so without permission
			// for 'Dinheiro' nothing can be issued; the calculate-only path skips this check
			// because it sells nothing.
			if (!apenasRetornarSaldosCalculados && !Usuario.ValidarPermissaoUsuarioAtual_FormaPagamento(ClassesFormaPagamento.Dinheiro))
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Não será possível efetuar a baixa do saldo remanescente, pois o uso da forma de pagamento 'Dinheiro' não é permitido para o usuário atual ({0})",
					Sistema.UsuarioAtual.Login), TiposMensagem.Aviso);

				return false;
			}
			
			List<ItemSaldoCupomRemanescente> itensSaldoCupomRemanescente = new List<ItemSaldoCupomRemanescente>();

			List<AbastecimentoPendente> abastecimentos = null;
			// Quantity already sold through the ECF in this shift, keyed by nozzle id; nozzles
			// with no sales have no key and count as zero further down.
			Dictionary<int, double> qtdeCombustivelBicosTurnoECF = Venda.ObterQuantidadeTotalCombustiveisVendidosNoTurnoPorBico(encerranteTurno);

            // With automatic meter reading enabled, the pending list stays null, so every nozzle's
            // pending quantity below remains 0.
            bool encerranteAutomatico = Sistema.UtilizaAutomacaoBombas &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ConsultarEncerrantesCompraUnicaPDV) == "s";

            //Não precisa recuperar os abastecimentos caso tenha encerrante automático habilitado.
            if (!encerranteAutomatico) 
			    abastecimentos = RecuperarListaAbastecimentosPendentes(false, true);

			// The log line records which mode started, so the per-nozzle lines that follow can be
			// told apart.
			if (apenasRetornarSaldosCalculados) Util.GerarLog(TiposLog.Sistema, "Iniciando cálculo dos Saldos Remanescentes dos bicos, mas não vai baixar esses saldos (não vai fazer vendas)");
			else Util.GerarLog(TiposLog.Sistema, "Iniciando tratamento para emissão de Cupom de Saldo Remanescente");

			List<int> numerosBicosBloqueados = null;

			// Blocked nozzles are only looked up when actually issuing with stock control active;
			// calculate-only runs still report every nozzle.
			if (!apenasRetornarSaldosCalculados && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ControleEstoque))
			{
				numerosBicosBloqueados = ObterNumerosBicosBloqueadosPorDivergenciaEncerrante();

				if (!Util.IsNullOrEmpty(numerosBicosBloqueados))
				{
					List<string> descricaoBicosBloqueados = new List<string>();
					// Formats each id with two digits, e.g. 3 becomes "Bico 03".
					foreach (int numBico in numerosBicosBloqueados) descricaoBicosBloqueados.Add("Bico " + numBico.ToString("00"));

					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Foi detectada uma divergência no encerrante do(s) bico(s) abaixo. Não será possível emitir o cupom de saldo remanescente " +
						"desse(s) bico(s).\r\nPara regularizar a situação, inicie uma venda com um abastecimento desse(s) bico(s).\r\n\r\n" + string.Join("\r\n", descricaoBicosBloqueados), TiposMensagem.Aviso);
				}
			}

			foreach (EncerranteTurno encTurno in encerranteTurno)
			{
                // A blocked nozzle produces no item at all, so it never reaches the grid or a
                // receipt.
                if (numerosBicosBloqueados != null && numerosBicosBloqueados.Contains(encTurno.Bico.Id)) continue; // Bico bloqueado por divergência de encerrante

                // Stays 0 when there are no pending fills or the list was never loaded.
                double qtdeCombustivelAbastecPendentes = 0;
				// Only fills of this nozzle whose id lies after the previous shift's last
				// automation id and up to this shift's last one belong to the shift. The sum is
				// rounded to the nozzle's meter decimals.
				if (!Util.IsNullOrEmpty(abastecimentos))
				{
                    //Caso tenha encerrante automático, os abastecimentos pendentes não precisam existir pois o encerrante não zera, ele é incremental e físico.
                    qtdeCombustivelAbastecPendentes = Math.Round(abastecimentos                        
						.Where(a => a.Bico.Id == encTurno.Bico.Id
								&& a.Id <= encTurno.IdUltimoAbastecimentoRecebidoAutomacao
								&& a.Id > encTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior)
						.Sum(a => a.Quantidade), encTurno.Bico.NumeroCasasDecimaisEncerrante);
				}

				double qtdeCombustivelBicoTurnoECF = qtdeCombustivelBicosTurnoECF.ContainsKey(encTurno.Bico.Id) ? qtdeCombustivelBicosTurnoECF[encTurno.Bico.Id] : 0;
				// Example: meter quantity 1000.500, ECF 950.200, pending 50.000 gives 0.300. A
				// positive value means the meter moved more than was sold; a negative one means
				// sales plus pending exceed the meter.
				double qtdSaldoCupomRemanescente = Math.Round(encTurno.QuantidadeCalculada - qtdeCombustivelBicoTurnoECF - qtdeCombustivelAbastecPendentes, 3);

				string dadosLog = string.Format("Bico: {0} - Encerrante Atual: {1} - Encerrante Abertura: {2} - Total Aferições: {3} - Total Consumo: {4} - Total Abastecimentos Pendentes: {5} - Variação por Manutenção de Bico: {6} - Total Vendas ECF e Vendas Lanc. Manual: {7} - Saldo Remanescente: {8}",
					encTurno.Bico.Id, encTurno.EncerranteFinal, encTurno.EncerranteInicial, encTurno.Afericao, encTurno.Consumo, qtdeCombustivelAbastecPendentes, encTurno.VariacaoManutencaoBico,
					qtdeCombustivelBicoTurnoECF, qtdSaldoCupomRemanescente);
				// Logs every nozzle before the 0.2 cut below, so skipped nozzles still leave a
				// trace of their figures.
				Util.GerarLog(TiposLog.Sistema, dadosLog);

				// Somente ignora cupons de saldo remanescente quando for emissão dos cupons na intenção do operador, assim como, quando calcula os saldos dos bicos para a tela de confirmação de fechamento de turno, já que há o cálculo da diferença, cenário 10394.
				if (!apenasRetornarSaldosCalculados && Math.Abs(qtdSaldoCupomRemanescente) < 0.2) continue;

				// Verifica se os combustíveis a serem impressos possuem preço cadastrado.
				PrecoCombustivel precoVigenteCombustivelAbast = Combustivel.RecuperarPrecoVigente(encTurno.Bico.Tanque.Combustivel);
				// Without a current price no receipt value can be formed; when only calculating,
				// the nozzle is dropped quietly instead of aborting the whole run.
				if (precoVigenteCombustivelAbast == null)
				{
					// Talvez pode passar nos bicos que possui combustivel com preço cadastrado, na tela de TransferenciaDados
					if (apenasRetornarSaldosCalculados) continue;

					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O bico " + encTurno.Bico.Id + " não possui um preço vigente.\r\n" +
						"Defina um preço no " + Util.RetaguardaNome + " antes de emitir este cupom.", TiposMensagem.Aviso);
					// One nozzle without a price aborts the whole issue, and no receipt is printed
					// for any nozzle.
					return false;
				}

				double precoUnitarioCombustivelAbast = encTurno.Bico.ObterPrecoUnitario(precoVigenteCombustivelAbast);

				// Wraps the balance as a sale line at the nozzle's unit price, so the grids can
				// show its gross value.
				ItemVendaResumido itemSaldoCupomRemanescente = new ItemVendaResumido(new ItemVenda() { Quantidade = qtdSaldoCupomRemanescente, Combustivel = encTurno.Combustivel, Bico = encTurno.Bico, PrecoUnitario = precoUnitarioCombustivelAbast  });

				// QtdVendasEncerrante and QtdVendasECF keep the raw inputs for the detailed F3
				// grid, while QtdSaldo is the figure later offset and printed.
				itensSaldoCupomRemanescente.Add(new ItemSaldoCupomRemanescente
				{
					NumeroBico = encTurno.Bico.Id,
					ItemVendaResumido = itemSaldoCupomRemanescente,
					QtdVendasEncerrante = encTurno.QuantidadeCalculada,
					QtdVendasECF = qtdeCombustivelBicoTurnoECF,
					QtdSaldo = qtdSaldoCupomRemanescente
				});
			}

			// Calculate-only callers get the raw per-nozzle balances, before any offsetting
			// between nozzles, and nothing is shown or sold.
			if (apenasRetornarSaldosCalculados)
			{
				saldosRemanescentesCalculados = itensSaldoCupomRemanescente;
				return true;
			}

			bool retorno = false;

			bool existeSaldoCupomRemanescente = false;
			bool existeSaldoCupomRemanescenteNoPDV = false;
			bool existeCupomRemanescenteImpressaoComSucesso = false;
			// The three flags below decide which closing message is shown at the end of the
			// method.
			if (!Util.IsNullOrEmpty(itensSaldoCupomRemanescente))
			{
				existeSaldoCupomRemanescente = true;

				// Shared field read by apresentarSaldosRemanescentesOriginaisBicos; it holds
				// balances as they were before offsetting.
				saldosRemanescentesOriginaisBicos = new List<ItemSaldoCupomRemanescente>();
				// Faz o clone dessa lista antes pois ela é alterada nos métodos tratarItensCupomRemanescente e PrepararAbastecimentosParaGeracaoVendaAutomatica
				foreach (ItemSaldoCupomRemanescente itemSaldoCupom in itensSaldoCupomRemanescente)
				{
					// Each copy gets its own QtdSaldo and a new ItemVendaResumido, so later
					// reassignments on the working list do not change what the F3 grid shows.
					ItemSaldoCupomRemanescente itemSaldoCupomCopia = new ItemSaldoCupomRemanescente();
					itemSaldoCupomCopia.NumeroBico = itemSaldoCupom.NumeroBico;
					itemSaldoCupomCopia.QtdSaldo = itemSaldoCupom.QtdSaldo;
					itemSaldoCupomCopia.QtdVendasECF = itemSaldoCupom.QtdVendasECF;
					itemSaldoCupomCopia.QtdVendasEncerrante = itemSaldoCupom.QtdVendasEncerrante;
					itemSaldoCupomCopia.ItemVendaResumido = new ItemVendaResumido(itemSaldoCupom.ItemVendaResumido.ItemVenda);

					saldosRemanescentesOriginaisBicos.Add(itemSaldoCupomCopia);
				}

				// Verifica se existe algum bico que esteja com saldo remanescente negativo (indica que impressora não vendeu todo o combustível do bico em questão)
				// e faz a compensação entre os bicos. Exemplo de bicos que vendeu a menos e bicos que vendeu a mais na ECF.
				itensSaldoCupomRemanescente = tratarItensCupomRemanescente(itensSaldoCupomRemanescente);

				// Nesse método é gerado os abastecimentos pendentes pelo sistema para compensar itens com saldo remanescente negativo.
				itensSaldoCupomRemanescente = PrepararAbastecimentosParaGeracaoVendaAutomatica(null, itensSaldoCupomRemanescente, false).Cast<ItemSaldoCupomRemanescente>().ToList();

				// Everything was offset or dropped, so the pre-offset balances are shown with the
				// "no valid items" note instead of a confirmation.
				if (Util.IsNullOrEmpty(itensSaldoCupomRemanescente))
				{
					// Por algum motivo está havendo um cupom remanescente com saldo 0. Antes de fazer qualquer tratamento, assim que recuperar verifica se existe saldo remanescente dif de 0 e trata apenas ele.
					// Caso seja 0, ele ignora e acaba gerando o problema de não mostrar ele no tela e no final aparecer a mensagem que não existe cupom remanescente para imprimir, pois todos estão com saldo 0.

					apresentarSaldosRemanescentesOriginaisBicos(true);
					// Suppresses the "not necessary" message at the end, since the user has just
					// seen the grid explaining it.
					apresentarMsgNaoExistemItensComSaldoRemanescente = false;
				}
				else
				{
					if (perguntarUsuario)
					{
						// Columns are property paths resolved on each ItemSaldoCupomRemanescente,
						// e.g. ItemVendaResumido.ValorTotalBruto for the value column.
						List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
						colunas.Add(new ColunaGridSelecao() { Descricao = "Bico", Propriedade = "ItemVendaResumido.ItemVenda.Bico.BicoFormatado", LarguraMinima = 43, TipoCampo = TiposCampoPesquisa.Texto });
						colunas.Add(new ColunaGridSelecao() { Descricao = "Combustível", Propriedade = "ItemVendaResumido.Descricao", LarguraMinima = 250, TipoCampo = TiposCampoPesquisa.Texto });
						colunas.Add(new ColunaGridSelecao() { Descricao = "Un", Propriedade = "ItemVendaResumido.ItemVenda.Combustivel.Tipo.SiglaUnidadeMedida", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Texto });
						colunas.Add(new ColunaGridSelecao() { Descricao = "Qtd Saldo", Propriedade = "QtdSaldo", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.Quantidade, NumeroCasasDecimais = 3 });
						colunas.Add(new ColunaGridSelecao() { Descricao = "Preço (R$)", Propriedade = "ItemVendaResumido.ItemVenda.PrecoUnitario", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Quantidade, NumeroCasasDecimais = 3 });
						colunas.Add(new ColunaGridSelecao() { Descricao = "Valor Saldo (R$)", Propriedade = "ItemVendaResumido.ValorTotalBruto", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Monetario, NumeroCasasDecimais = 2 });

						// Passing apresentarSaldosRemanescentesOriginaisBicos wires the F3 detail
						// view, which reads the shared field; that is why the field is cleared
						// only after this call returns.
						RetornoComunicacaoUsuario retornoGrid = CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Cupom de Saldo Remanescente", colunas, itensSaldoCupomRemanescente,
							"Confira abaixo os itens a serem impressos no cupom de saldo remanescente.\r\nÉ possível consultar os saldos detalhados de cada bico pressionando [F3].\r\n\r\nConfirma a impressão do cupom de saldo remanescente?",
							BotoesMensagem.SimNao, apresentarSaldosRemanescentesOriginaisBicos);
						saldosRemanescentesOriginaisBicos = null;

						if (retornoGrid.Resultado != TiposRetornoComunicacaoUsuario.Sim)
						{
							// Declining is not an error, so nothing is printed and the caller
							// still sees success.
							return true; // Retorna true pois é apenas uma resposta do usuario que foi negativa.
						}
					}

					existeSaldoCupomRemanescenteNoPDV = true;
					// Receipts are grouped per register, so each register's tracking screen prints
					// only its own nozzles.
					Dictionary<Data.Caixa, List<ItemVendaResumido>> itensSaldoCupomRemanescentePorCaixa = new Dictionary<Data.Caixa, List<ItemVendaResumido>>();
                    List<int> idsBicosPDV = CacheDados.ListaBicosDisponiveisParaVendaNestePDV.Select(b => b.Id).ToList();
                    // Loaded lazily on the first nozzle that is not sold on this terminal, then
                    // reused for the rest.
                    List<int> idsPDVsAtivos = null;
					foreach (ItemSaldoCupomRemanescente itemSaldoCupom in itensSaldoCupomRemanescente)
					{
						// A nozzle sold on this terminal prints on the current register; only
						// other nozzles replace this value with another terminal's register.
						Data.Caixa caixa = Sistema.UltimoCaixa; // Sempre pega na intenção e caso não imprimir, pega no bico
						short idPDV = 0;

						if (idsBicosPDV.Contains(itemSaldoCupom.NumeroBico))
							idPDV = Sistema.NumeroTerminal;
						else
						{
						    if (idsPDVsAtivos == null) idsPDVsAtivos = PDV.RecuperarIdsPDVsAtivosUsandoEsteBancoDados();

                            string perfilBicosExcecoesCupomRemanescente = LeituraPerfis.LerValorPerfilBico(PerfisLogicos.BicosExcecoesCupomRemanescente, itemSaldoCupom.NumeroBico);
						    // The nozzle's profile lists terminal ids, separated by ',' or ';',
						    // that must not print its receipt.
						    List<int> idsPDVsIgnorados = perfilBicosExcecoesCupomRemanescente.Split(',', ';').Select(p => Util.ToInt32(p)).ToList();

                            // Picks the first active terminal not in that exception list; idPDV
                            // stays 0 when every one is excluded.
                            foreach (int idPDVDaVez in idsPDVsAtivos)
						    {
						        if (!idsPDVsIgnorados.Contains(idPDVDaVez))
						        {
						            idPDV = (short) idPDVDaVez;
						            break;
						        }
						    }

                            if (idPDV <= 0)
						    {
						        Util.GerarLog(TiposLog.Sistema,
						            "Não encontrou PDV apropriado para imprimir cupom remanescente referente ao bico " +
						            itemSaldoCupom.NumeroBico);
						        // A nozzle with no eligible terminal is only logged and skipped;
						        // the other nozzles still print.
						        continue;
						    }
                            
						    // Looks up the chosen terminal's register for the same business date
						    // and shift as the current one; a missing or non-open register skips
						    // the nozzle.
						    caixa = Caixa.RecuperarCaixa(idPDV, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno);
						    if (caixa == null || caixa.Status != TiposStatusCaixa.Aberto)
						    {
						        Util.GerarLog(TiposLog.Sistema, "Não encontrou caixa aberto no PDV " + idPDV + " para imprimir cupom de saldo remanescente referente ao bico " + itemSaldoCupom.NumeroBico);
						        continue;
						    }
						}

						if (!itensSaldoCupomRemanescentePorCaixa.ContainsKey(caixa))
							itensSaldoCupomRemanescentePorCaixa.Add(caixa, new List<ItemVendaResumido>());

						itensSaldoCupomRemanescentePorCaixa[caixa].Add(itemSaldoCupom.ItemVendaResumido);
					}

					// Each register is processed in turn; a failure on one returns at once, and
					// registers handled earlier are not revisited.
					foreach (KeyValuePair<Data.Caixa, List<ItemVendaResumido>> itens in itensSaldoCupomRemanescentePorCaixa)
					{
						List<GrupoItensSaldoRemanescente> gruposItensSaldoCupomRemanescente = new List<GrupoItensSaldoRemanescente>();

						List<int> idsBicosValoresMaximos = new List<int>();
						foreach (ItemVendaResumido item in itens.Value)
						{
							// In development mode, lines above the configured maximum value are
							// left out and their nozzle ids collected for one warning.
							if (CacheDados.ModoDesenvolvimento && item.ValorTotalBruto > Sistema.ValorMaximoVendaEmModoDesenvolvimento)
							{
								if (!idsBicosValoresMaximos.Contains(item.ItemVenda.Bico.Id))
									idsBicosValoresMaximos.Add(item.ItemVenda.Bico.Id);

								continue;
							}

							GrupoItensSaldoRemanescente grupoItensSaldo = new GrupoItensSaldoRemanescente();
							grupoItensSaldo.Combustivel = item.ItemVenda.Combustivel;
							grupoItensSaldo.Bico = item.ItemVenda.Bico;

							double encerranteFinalBicoSaldo = 0;
							// The nozzle's final meter reading is passed to the split; 0 is used
							// if the shift list has no entry for that nozzle.
							EncerranteTurno encTurno = encerranteTurno.FirstOrDefault(e => e.Bico.Id == grupoItensSaldo.Bico.Id);
							if (encTurno != null) encerranteFinalBicoSaldo = encTurno.EncerranteFinal;

							grupoItensSaldo.ItensVenda = dividirCuponsSaldoRemanescenteCombustivel(item, encerranteFinalBicoSaldo);
							// The group's unit price is taken from the first line produced by the
							// split.
							grupoItensSaldo.PrecoUnitario = grupoItensSaldo.ItensVenda[0].PrecoUnitario;
							gruposItensSaldoCupomRemanescente.Add(grupoItensSaldo);
						}

						// Pode existir casos de ter saldo remanescente, porém ele estão acima do valor máximo e não poderá imprimir. Mostra o informativo.
						if (!Util.IsNullOrEmpty(idsBicosValoresMaximos))
						{
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(
								string.Format("ATENÇÃO! O(s) bico(s) abaixo não poderá(ão) ter o saldo remanescente baixado, pois o valor ultrapassa o valor máximo permitido nas versões de testes (R$ {0:0.00}).\r\n\r\nBico {1}",
								Sistema.ValorMaximoVendaEmModoDesenvolvimento, string.Join("\r\nBico ", idsBicosValoresMaximos)), TiposMensagem.Aviso);

							// Only when every line of this register was over the cap does the
							// issue stop here; otherwise the remaining lines still print.
							if (Util.IsNullOrEmpty(gruposItensSaldoCupomRemanescente))
							{
								CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão dos cupons de saldo remanescente não foi concluída.", TiposMensagem.Aviso);
								saldosRemanescentesOriginaisBicos = null;
								return false;
							}
						}

						// Opens the tracking screen that prints this register's receipts; it also
						// receives the shift readings.
						RetornoComunicacaoUsuario retorno2 = CacheDados.ComunicacaoUsuario.ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(gruposItensSaldoCupomRemanescente, itens.Key, ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.Normal, null, encerranteTurno);

						// Verifica se tem alguma outra situação na combo de múltipla venda (ex: cancelar, erro, etc), porém verifica apenas a finalizada, pois caso aconteça mais algum tipo de situação sinalizar isso no 'Aberto'.
						if (retorno2.Resultado != TiposRetornoComunicacaoUsuario.Finalizado)
						{
							// Any outcome other than Finalizado (cancelled, error and so on) ends
							// the whole issue as a failure.
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão dos cupons de saldo remanescente não foi concluída.", TiposMensagem.Aviso);
							saldosRemanescentesOriginaisBicos = null;
							return false;
						}

						existeCupomRemanescenteImpressaoComSucesso = true;
					}
				}
			}

			// Chooses the closing message: no balance at all, a balance that was fully offset, or
			// receipts that were due but none were printed, for example because every nozzle was
			// skipped for lack of a register.
			if (!existeSaldoCupomRemanescente)
			{
				if (apresentarMsgNaoExistemItensComSaldoRemanescente)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum bico possui saldo remanescente.", TiposMensagem.Informacao);
			}
			else if (!existeSaldoCupomRemanescenteNoPDV)
			{
				if (apresentarMsgNaoExistemItensComSaldoRemanescente)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é necessário emitir cupom de saldo remanescente.", TiposMensagem.Informacao);
			}
			else if (!existeCupomRemanescenteImpressaoComSucesso)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir o cupom de saldo remanescente.", TiposMensagem.Informacao);
			}

			// Clears the shared field on the normal exit, as every early return after it was
			// filled also does.
			saldosRemanescentesOriginaisBicos = null;
			retorno = true;

			return retorno;
		}

		/// <summary>
		/// Verifica se certa virada do contador electronico dos encerrantes, já que é possivel virar o encerrante dos bicos
		/// </summary>
		/// <param name="abastecimentoPendente">Dados do abastecimento pendente</param>
		/// <param name="encerranteFinalSemViradaContador">retorna o encerrante sem a virada do contador</param>
		/// <returns>True se existe virada do encerrante</returns>
		public static bool VerificarEncerrantesViradaContador(AbastecimentoPendente abastecimentoPendente, out double encerranteFinalSemViradaContador)
		{
			// Arredondar com 3 casas decimais
			string encerranteFinalTratado = Util.ToString(abastecimentoPendente.EncerranteFinal, "0.000", '.');
			// Both readings go through the same three-decimal formatting, so the comparison below
			// sees values rounded alike.
			Abastecimento.TratarEncerrantesViradaContador(
			Util.ToString(abastecimentoPendente.EncerranteInicial, "0.000", '.'), ref encerranteFinalTratado);

			// The adjusted text uses '.' as separator; it is turned back into ',' before
			// conversion, matching the conversion in TratarEncerrantesViradaContador.
			encerranteFinalSemViradaContador = Util.ToDouble(encerranteFinalTratado.Replace(".", ","));
			// True only when the adjustment raised the final reading, meaning a rollover was
			// detected and corrected.
			return abastecimentoPendente.EncerranteFinal < encerranteFinalSemViradaContador;
		}

		/// <summary>
		/// Método para verificar contador de encerrante com virada
		/// </summary>        		
		/// <param name="encerranteInicial">Encerrante Inicial do Turno do Bico</param>
		/// <param name="encerranteFinal">Encerrante Atual do Bico</param>
		internal static void TratarEncerrantesViradaContador(string encerranteInicial, ref string encerranteFinal)
		{
			double vlrEncerranteInicial = Util.ToDouble(encerranteInicial.Replace('.', ','));
			double vlrEncerranteFinal = Util.ToDouble(encerranteFinal.Replace('.', ','));

			// A final reading above the initial one means no rollover, and zero or negative
			// readings are never adjusted; in both cases encerranteFinal is left unchanged.
			if (vlrEncerranteFinal > vlrEncerranteInicial) return;
			if (vlrEncerranteInicial <= 0 || vlrEncerranteFinal <= 0) return;

			int qtCasasInteiroInicial = (int)vlrEncerranteInicial;
			int qtCasasInteiroFinal = (int)vlrEncerranteFinal;

			double decimalEncerranteInicial = Math.Round(vlrEncerranteInicial - qtCasasInteiroInicial, 3);
			double decimalEncerranteFinal = Math.Round(vlrEncerranteFinal - qtCasasInteiroFinal, 3);

			// Rollover is only recognised when the final reading's integer part has fewer digits
			// than the initial one's; a smaller value with the same number of digits is left as
			// is.
			if (qtCasasInteiroInicial.ToString().Length > qtCasasInteiroFinal.ToString().Length) // sinaliza virada do contador
			{
				// Pads the final integer part with zeros to the initial one's width and puts a 1
				// in front. Example: initial 99950.500, final 120.250 gives "00120", then
				// "100120", so 100120.
				double valorBicoInteiroInicial = Util.ToDouble("1" + qtCasasInteiroFinal.ToString(new string('0', qtCasasInteiroInicial.ToString().Length)));
				// If the rebuilt value is more than 1000 above the initial reading, it is not
				// accepted as a rollover. In the example, 100120 - 99950 = 170 passes.
				if (valorBicoInteiroInicial - qtCasasInteiroInicial > 1000) return;

				// The fractional part of the final reading is added back, so the example yields
				// "100120.250".
				encerranteFinal = Util.ToString(Math.Round(valorBicoInteiroInicial + decimalEncerranteFinal, 3), "0.000", '.');
			}
		}

		/// <summary>
		/// Serves both as the F3 callback of the confirmation grid and as a direct call with true;
		/// only a bool in the first parameter sets the note, and any other input leaves it off.
		/// </summary>
		private static object apresentarSaldosRemanescentesOriginaisBicos(params object[] parametros)
		{
			bool nenhumItemValido = false;
			if (!Util.IsNullOrEmpty(parametros)) nenhumItemValido = (parametros[0] as bool?).GetValueOrDefault();

			List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
			colunas.Add(new ColunaGridSelecao() { Descricao = "Bico", Propriedade = "ItemVendaResumido.ItemVenda.Bico.BicoFormatado", LarguraMinima = 43, TipoCampo = TiposCampoPesquisa.Texto });
			colunas.Add(new ColunaGridSelecao() { Descricao = "Combustível", Propriedade = "ItemVendaResumido.Descricao", LarguraMinima = 250, TipoCampo = TiposCampoPesquisa.Texto });
			colunas.Add(new ColunaGridSelecao() { Descricao = "Un", Propriedade = "ItemVendaResumido.ItemVenda.Combustivel.Tipo.SiglaUnidadeMedida", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Texto });
			colunas.Add(new ColunaGridSelecao() { Descricao = "Qtd Vendas (Enc)", Propriedade = "QtdVendasEncerrante", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.Quantidade, NumeroCasasDecimais = 3 });
			colunas.Add(new ColunaGridSelecao() { Descricao = "Qtd Vendas (ECF)", Propriedade = "QtdVendasECF", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.Quantidade, NumeroCasasDecimais = 3 });
			colunas.Add(new ColunaGridSelecao() { Descricao = "Qtd Saldo", Propriedade = "QtdSaldo", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.Quantidade, NumeroCasasDecimais = 3 });
			colunas.Add(new ColunaGridSelecao() { Descricao = "Preço (R$)", Propriedade = "ItemVendaResumido.ItemVenda.PrecoUnitario", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Quantidade, NumeroCasasDecimais = 3 });
			colunas.Add(new ColunaGridSelecao() { Descricao = "Valor Saldo (R$)", Propriedade = "ItemVendaResumido.ValorTotalBruto", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Monetario, NumeroCasasDecimais = 2 });

			// Lists the copies in saldosRemanescentesOriginaisBicos, so it shows nothing useful
			// once that field has been cleared.
			CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Saldo Remanescente", colunas, saldosRemanescentesOriginaisBicos, 
				"Confira abaixo os saldos remanescentes dos bicos." + (nenhumItemValido ? " Não existem saldos válidos para a impressão do cupom." : string.Empty));
			return null;
		}

		/// <summary>
		/// Trata a lista de saldo remanescente com combustíveis de mesmo tipo e preço. Essa lista vai compensar itens negativos (casos de bicos que vendeu a mais) com os irmãos positivos (casos de bicos que vendeu a menos)
		/// </summary>		
		/// <param name="itensCupomRemanescente">Lista de itens de cupom remanescente para ser tratar</param>
		/// <returns>Lista de itens tratada</returns>
		private static List<ItemSaldoCupomRemanescente> tratarItensCupomRemanescente(List<ItemSaldoCupomRemanescente> itensCupomRemanescente)
		{
			// The key joins fuel id and the nozzle's sale type, e.g. fuel 7 with type 2 gives
			// "0007-02"; only nozzles sharing both offset each other.
			var gruposCombustivelPossivelIrmao = itensCupomRemanescente.GroupBy(i =>
				string.Format("{0:0000}-{1:00}", i.ItemVendaResumido.ItemVenda.Combustivel.Id, i.ItemVendaResumido.ItemVenda.Bico.TipoVenda.GetValueOrDefault()));

			foreach (IGrouping<string, ItemSaldoCupomRemanescente> combustivelGrupo in gruposCombustivelPossivelIrmao)
			{
				List<ItemSaldoCupomRemanescente> grupoDoIrmao = combustivelGrupo.ToList();

				// Se for sucesso não existe nenhum bico vendendo a mais que os outros, não faz tratamento
				if (!grupoDoIrmao.Any(i => i.QtdSaldo < 0)) continue;

				// Each positive item is set against every negative item in list order. Example: A
				// +5, B -3, C -4 gives A 2 and B 0, then C -2 and A 0.
				foreach (ItemSaldoCupomRemanescente itemComSaldoCupom in grupoDoIrmao)
				{
					// Esses bicos são os que venderam a mais e precisa buscar um líder para pegar o saldo dele. 
					if (itemComSaldoCupom.QtdSaldo <= 0) continue;
					foreach (ItemSaldoCupomRemanescente itemComSaldoCupomMenor in grupoDoIrmao)
					{
						// Esses bicos são os que serão o lider a ser buscado pelo bico com saldo negativo
						if (itemComSaldoCupomMenor.QtdSaldo >= 0) continue;

						if (Math.Abs(itemComSaldoCupomMenor.QtdSaldo) <= itemComSaldoCupom.QtdSaldo)
						{
							// O bico com saldo positivo possui uma qtd superior ao que será compensado do saldo negativo.
							itemComSaldoCupom.QtdSaldo = Math.Round(itemComSaldoCupom.QtdSaldo - Math.Abs(itemComSaldoCupomMenor.QtdSaldo),
								itemComSaldoCupom.ItemVendaResumido.ItemVenda.Bico.NumeroCasasDecimaisEncerrante);

							itemComSaldoCupomMenor.QtdSaldo = 0;
						}
						else
						{
							// O bico com saldo negativo é maior que o ele só ele será compensado, visto que não resolve para o outro.
							itemComSaldoCupomMenor.QtdSaldo = Math.Round(itemComSaldoCupomMenor.QtdSaldo + itemComSaldoCupom.QtdSaldo,
								itemComSaldoCupom.ItemVendaResumido.ItemVenda.Bico.NumeroCasasDecimaisEncerrante);

							itemComSaldoCupom.QtdSaldo = 0;
						}
					}
				}
			}

			// Every item gets a fresh sale line with its final QtdSaldo and unchanged price, so
			// quantities and values in the grid match the offset balances.
			foreach (ItemSaldoCupomRemanescente itemCupomRemanescente in itensCupomRemanescente)
			{
				itemCupomRemanescente.ItemVendaResumido = new ItemVendaResumido(new ItemVenda() { Quantidade = itemCupomRemanescente.QtdSaldo,
					Combustivel = itemCupomRemanescente.ItemVendaResumido.ItemVenda.Combustivel, Bico = itemCupomRemanescente.ItemVendaResumido.ItemVenda.Bico,
					PrecoUnitario = itemCupomRemanescente.ItemVendaResumido.ItemVenda.PrecoUnitario });
			}

			return itensCupomRemanescente;
		}

		/// <summary>
		/// Consulta os encerrantes atuais dos bicos e na sequência emite as vendas e os abastecimentos necessários para fechar o turno com a regra de Saldo Remanescente
		/// </summary>
		/// <param name="caixaAtual">Caixa atual</param>
		/// <param name="motivoSolicitacaoEncerrantes">Motivo da Solicitação</param>
		/// <param name="tituloJanela">Título da Janela</param>
		public static void ConsultarEncerrantesEImprimirCupomRemanescente(Data.Caixa caixaAtual, MotivosSolicitacaoEncerrantes motivoSolicitacaoEncerrantes, string tituloJanela)
		{
			// Reads the current meter readings for the shift; an empty result, for example when
			// reading did not succeed, ends the call without calculating.
			List<EncerranteTurno> encerrantesTurno = AtualizarEncerrantesBicosTurno(caixaAtual, motivoSolicitacaoEncerrantes, tituloJanela, true, false);
			if (Util.IsNullOrEmpty(encerrantesTurno)) return;

			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Calculando saldos remanescentes");
			// Runs the full balance flow, asking the user to confirm and showing the "no balance"
			// messages.
			TratarEmissaoCupomRemanescente(encerrantesTurno, true, true);
			// Hides the status indicator once the flow has returned.
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		}

		/// <summary>
		/// Emissão dos cupons de abastecimentos pendentes para o PAF
		/// </summary>
		/// <param name="abastecimentosPendentes">Lista de abastecimentos pendentes</param>
		/// <returns>Retorna se a impressão ocorreu com sucesso</returns>
		public static bool ImprimirCuponsAbastecimentosPendentesPAFECF(List<AbastecimentoPendente> abastecimentosPendentes)
		{
			List<int> idsVendasGeradasDesconsiderar; // não é útil nessa situação
			// Delegates without forcing, so the user is still asked; the ids of the generated
			// sales are discarded.
			return Abastecimento.ImprimirCuponsAbastecimentosPendentesPAFECF(abastecimentosPendentes, out idsVendasGeradasDesconsiderar, false);
		}

        /// <summary>
        /// Emissão dos cupons de abastecimentos pendentes para o PAF
        /// </summary>
        /// <param name="abastecimentosPendentes">Lista de abastecimentos pendentes</param>
        /// <param name="forcarImpressao">Força imprimir sem quenão perguntar ao usuário</param>
        /// <returns>Retorna se a impressão ocorreu com sucesso</returns>
        public static bool ImprimirCuponsAbastecimentosPendentesPAFECF(List<AbastecimentoPendente> abastecimentosPendentes, bool forcarImpressao)
        {
            List<int> idsVendasGeradasDesconsiderar; // não é útil nessa situação
            // Same as above, but the caller chooses whether to print without asking.
            return Abastecimento.ImprimirCuponsAbastecimentosPendentesPAFECF(abastecimentosPendentes, out idsVendasGeradasDesconsiderar, forcarImpressao);
        }

		/// <summary>
		/// Emissão dos cupons de abastecimentos pendentes para o PAF
		/// </summary>
		/// <param name="abastecimentosPendentes">Lista de abastecimentos pendentes</param>
		/// <param name="idsVendasGeradas">Ids de vendas geradas na emissão dos cupons dos abastecimentos pendentes</param>
		/// <returns>Retorna se a impressão ocorreu com sucesso</returns>
        public static bool ImprimirCuponsAbastecimentosPendentesPAFECF(List<AbastecimentoPendente> abastecimentosPendentes, out List<int> idsVendasGeradas)
		{
            // Keeps the generated sale ids for the caller and never forces printing.
            return Abastecimento.ImprimirCuponsAbastecimentosPendentesPAFECF(abastecimentosPendentes, out idsVendasGeradas, false);
		}
		#endregion
	}
}
