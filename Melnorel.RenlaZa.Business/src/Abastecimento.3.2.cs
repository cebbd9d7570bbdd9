/*
 * Turns fuel-pump automation records into sale-ready data and reports on pending fuelings and pump
 * meter readings at shift boundaries. A pending fueling is resolved to its automation record from
 * the current sale, from its own link or through a stored procedure. Incoming pending lists are
 * filtered and repaired, then sorted and grouped into one candidate sale, with a temporary sale
 * that accumulates items so each validation sees the earlier ones. At cash close a fixed-width
 * text report of pending fuelings is written. Shift meter readings are gathered, optionally
 * confirmed by the user and then saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using NHibernate.Criterion;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
	public partial class Abastecimento
	{
		/// <summary>
		/// Returns the automation record for a pending fueling, or null if none can be resolved. It
		/// first reuses the instance already attached to an item of a started sale, so the sale and
		/// the result share one object. It then uses the pending record's own link when its Id is
		/// positive, and otherwise asks the procedure. When PAF-ECF applies and the record has no
		/// hash yet, it is updated in its own transaction before being returned.
		/// </summary>
		public static AbastecimentoAutomacao ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(AbastecimentoPendente ap, Data.Venda venda)
		{
			// The cast to the class type lets var declare a nullable reference that stays null
			// when no step finds a record.
			var abastecimentoAutomacao = (AbastecimentoAutomacao)null;
			bool indicativoVendaEstavaPreenchida = false;

			// The sale is searched only when it has started and the pending record already carries
			// a link, because the match is by that link's Id.
			if (venda != null && venda.Iniciada && ap.AbastecimentoAutomacao != null)
			{
				// verifica se o abastecimento em questão já não está na venda
				foreach (ItemVenda item in venda.Itens)
				{
					if (item.AbastecimentoAutomacao != null &&
						item.AbastecimentoAutomacao.Id == ap.AbastecimentoAutomacao.Id)
					{
						abastecimentoAutomacao = item.AbastecimentoAutomacao;
						break;
					}
				}
			}

			if (abastecimentoAutomacao == null)
			{
				// Zero means "not found"; only a positive Id leads to loading the record.
				var idAbastecimentoAutomacao = 0;
				if (ap.AbastecimentoAutomacao != null && ap.AbastecimentoAutomacao.Id > 0)
				{
					idAbastecimentoAutomacao = ap.AbastecimentoAutomacao.Id;
				}
				else
				{
					// recupera o abastecimento da automação

					const string sql_obter_abast_automacao = "SELECT idAbastAutomacao, abastecimentoIncluido FROM USP_OBTEM_ABAST_AUTOMACAO (:idAbastecimentoPendente)";

					try
					{
						// UniqueResult returns one row as an object array of the two selected
						// columns, or null when the procedure returns nothing.
						var o = Sistema.Sessao.CreateSQLQuery(sql_obter_abast_automacao)
							.SetParameter("idAbastecimentoPendente", ap.Id)
							.UniqueResult();
						if (o != null && o is object[])
						{
							// A first column that is not an int becomes 0, which skips the load
							// below as if nothing were found.
							idAbastecimentoAutomacao = ((o as object[])[0] as int?) ?? 0;
							// The second column is read as a short flag where exactly 1 means set;
							// null or any other value leaves it false.
							indicativoVendaEstavaPreenchida = ((o as object[])[1] as short?).GetValueOrDefault() == 1;
						}
						else
						{
							Util.GerarLog(TiposLog.Automacao, "Retorno incorreto da procedure " + "USP_OBTEM_ABAST_AUTOMACAO!");
						}
					}
					catch (Exception exception)
					{
						// Failures are only logged, so the method then returns null instead of
						// propagating the exception.
						Util.GerarLog(TiposLog.Automacao, "ERRO ao consultar ID Abast. Automação através da procedure: " + Util.GetExceptionDetails(exception));
					}
				}

				if (idAbastecimentoAutomacao > 0)
				{
					abastecimentoAutomacao = DAO.RecuperarUnico<AbastecimentoAutomacao>(idAbastecimentoAutomacao);
					// A hash of 0 is the condition for running an update command on this record
					// before it is used.
					if (CacheDados.UFAdotaPAFECF && abastecimentoAutomacao.HashCodePAFECF == 0)
					{
						var comandoBDAbastecimentoAutomacao = new ComandoBD(abastecimentoAutomacao, TipoComandoBD.Atualizar);

						// When the procedure's second column was 1, the update is also told to
						// force the hash of the related table range.
						if (indicativoVendaEstavaPreenchida)
						{
							comandoBDAbastecimentoAutomacao.ForcarAtualizacaoHashCodeFaixaTabela = true;
						}

						_ = DAO.ExecutarComandosTransacionados(

							new List<ComandoBD> { comandoBDAbastecimentoAutomacao },
							Sistema.Sessao,
							false
						);
					}

					// Storing the loaded record back on the pending fueling lets later calls take
					// the direct-Id path and skip the procedure.
					if (ap.AbastecimentoAutomacao == null || ap.AbastecimentoAutomacao.Id <= 0)
						ap.AbastecimentoAutomacao = abastecimentoAutomacao;
				}
			}

			return abastecimentoAutomacao;
		}


		/// <summary>
		/// Writes the pending-fuelings report for a closed cash session and returns the count and
		/// total through the ref parameters. Both are reset to zero first, so callers get zeros
		/// when pump automation is off or nothing is pending.
		/// </summary>
		internal static void GerarArquivoTextoRelatorioAbastecimentosPendentesFechamentoCaixa(
			Data.Caixa caixaFechado,
			ref int qtdeAbastecimentos,
			ref double valorTotalAbastecimentos)
		{
			valorTotalAbastecimentos = 0;
			qtdeAbastecimentos = 0;

			if (Sistema.UtilizaAutomacaoBombas == true)
			{
				var abastecimentos = RecuperarListaAbastecimentosPendentes(true);
				// Caches the current price per fuel Id so each fuel is looked up once; fuels with
				// no current price are not cached and are looked up again for every fueling.
				var vigencias = new Dictionary<int, PrecoCombustivel>();

				// For shift 2 on terminal 3 the name ends in "_TN02_PDV3.txt", with the movement
				// date as ddMMyyyy before it.
				string arquivoNomeDetalhamento = "CFWin_AbastecimentosPendentes_" +
					caixaFechado.DataMovimento.ToString("ddMMyyyy") +
					"_TN" + caixaFechado.Turno.ToString("00") +
					"_PDV" + Sistema.NumeroTerminal.ToString() + ".txt";

				// StreamWriter creates or overwrites the file, so re-closing the same session,
				// shift and terminal replaces the earlier report.
				using (var file = new StreamWriter(Util.PastaLogs + @"\" + arquivoNomeDetalhamento))
				{
				file.WriteLine(new string('=', 77));
				file.WriteLine(String.Format(
					"ABASTECIMENTOS PENDENTES - CX: " + @"{0}" + "  TURNO: {1}  PDV: {2}",
					caixaFechado.DataMovimento.ToString("dd/MM/yyyy"), caixaFechado.Turno, Sistema.NumeroTerminal));
				file.WriteLine(new string('=', 77));
				file.WriteLine("");

				if (Util.IsNullOrEmpty(abastecimentos))
					file.WriteLine("Não havia abastecimentos pendentes no momento do fechamento do caixa.");
				else
				{
					// The header matches the detail line widths: 5 + 19 + 6 + 9 + 8 + 9 + 11 + 10
					// = 77 characters, the width of the separator lines.
					file.WriteLine("BICO DATA       HORA     COMB.     QTDE PRC.SIS    VALOR ENCERRANTE PRC.BOMBA");
					file.WriteLine(new string('-', 77));

					valorTotalAbastecimentos = 0;
					foreach (var ap in abastecimentos)
					{
						if (!vigencias.ContainsKey(ap.Combustivel.Id))
						{
							var vigenciaAtual = Combustivel.RecuperarPrecoVigente(ap.Combustivel);
							if (vigenciaAtual != null)
							{
								vigencias.Add(ap.Combustivel.Id, vigenciaAtual);
							}
						}

						var preco = 0d;
						if (vigencias.ContainsKey(ap.Combustivel.Id))
						{
							// The system price comes from the nozzle applied to the fuel's current
							// price, so nozzles of the same fuel may show different prices.
							preco = ap.Bico.ObterPrecoUnitario(vigencias[ap.Combustivel.Id]);
						}
						// A missing or non-positive system price falls back to the pump's own unit
						// price, so the column is never left at zero when the pump reports a
						// price.
						if (preco <= 0)
						{
							preco = ap.PrecoUnitario;
						}

						var linha = String.Format(
							"{0}{1}{2}{3}{4}{5}{6}{7}",
							ap.NomeBico.PadRight(5),
							ap.DataHoraAutomacao.ToString("dd/MM/yyyy HH:mm:ss"),
							ap.Combustivel.Id.ToString().PadLeft(6),
							ap.Quantidade.ToString("0.000").PadLeft(9),
							preco.ToString("0.000").PadLeft(8),
							ap.ValorTotal.ToString("0.00").PadLeft(9),
							ap.EncerranteFinal.ToString("0.000").PadLeft(11),
							ap.PrecoUnitario.ToString("0.000").PadLeft(10));
						file.WriteLine(linha);
						// Rounding at each step keeps the total at two decimals, matching the
						// per-fueling values printed above.
						valorTotalAbastecimentos = Math.Round(valorTotalAbastecimentos + ap.ValorTotal, 2);
					}
					qtdeAbastecimentos = abastecimentos.Count();

					file.WriteLine("");
					// The 59-space indent places the summary labels under the right-hand columns;
					// "c" formats the total with the current culture's currency.
					file.WriteLine(new string(' ', 59) + String.Format("QTDE : {0}",
						qtdeAbastecimentos.ToString()));
					file.WriteLine(new string(' ', 59) + String.Format("TOTAL: {0}",
						valorTotalAbastecimentos.ToString("c")));
				}

				file.Flush();
				file.Close();
				}
			}
		}

		/// <summary>
		/// Drops the shared static connection reference and logs, only when one was set, so
		/// repeated calls are harmless and log once.
		/// </summary>
		internal static void EncerrarConexaoPFCBI()
		{
			if (webClient != null)
			{
				webClient = null;

				Util.GerarLog(TiposLog.Automacao, "Encerrou conexão com PFCBI");
			}
		}

		/// <summary>
		/// Returns a new list of the fuelings worth offering to the cashier, repairing price or
		/// value where it can and dropping the rest. Per-fuel maximum values are read from the fuel
		/// profiles on first use and kept in CacheDados, so later calls reuse them until that cache
		/// is emptied.
		/// </summary>
		private static List<AbastecimentoPendente> validarCoerenciaDadosAbastecimentos(
			List<AbastecimentoPendente> abastecimentos)
		{
			var inicialQtd = abastecimentos.Count;

			if (Util.IsNullOrEmpty(CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao))
			{
				var lista = Combustivel.RecuperarTodos();
				CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao = new Dictionary<int, double>();
				foreach (var combustivel in lista)
					CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao.Add(
						combustivel.Id,
						Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.Combustivel_Preço_Unitário_Máximo_Cupom_Fiscal, combustivel.Id))
					);

			}

			// Desconsidera abastecimentos de R$0,00 ou com combustível de id zerado, pois bicos desconhecidos sem combustível não interessam ao Caixa Fácil
			var saida = new List<AbastecimentoPendente>();
			// A fueling is kept only with a fuel of positive Id, a unit price under 10, a quantity
			// over 0.003 and a value within its fuel's maximum. A non-positive price still passes
			// here and is handled below.
			foreach (var abastecimento in abastecimentos)
			{
				if (abastecimento.Combustivel != null &&
					abastecimento.Combustivel.Id > 0 &&
					abastecimento.PrecoUnitario < 10 &&
					abastecimento.Quantidade > 0.003 &&
					abastecimento.ValorTotal <= CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao[abastecimento.Combustivel.Id])
					saida.Add(abastecimento);
			}
			// This counts the rejected fuelings, not the remaining ones; for example 10 received
			// and 8 kept logs 2.
			var finalQtd = inicialQtd - saida.Count;

			if (Sistema.GerarLogsAdicionais && finalQtd > 0)
				Util.GerarLog(TiposLog.Automacao, "Abastecimentos ignorados devido à valores inconsistentes: " + finalQtd);


			//// Ajuste para preço zerado ou negativo e valor negativo
			var listAbastecimentos = saida.Where(a => a.PrecoUnitario <= 0 || a.ValorTotal <= 0.02).ToList();
			if (!Util.IsNullOrEmpty(listAbastecimentos))
			{
				foreach (var abastMomentaneamenteSemPreco in listAbastecimentos)
				{
					// Price is fixed first so that a fueling with both price and value at zero can
					// have its value recalculated next from the new price.
					if (abastMomentaneamenteSemPreco.PrecoUnitario <= 0)
					{
						var vigenciaAtual = Combustivel.RecuperarPrecoVigente(abastMomentaneamenteSemPreco.Combustivel);
						if (vigenciaAtual == null)
						{
							Util.GerarLog(TiposLog.Automacao, String.Format(
								"Recebido abastecimento com preço zerado ou negativo (ID = {0}), não conseguiu recuperar preço vigente, desprezando abastecimento - Bico: {1} - Combustível: {2}",
								abastMomentaneamenteSemPreco.Id, abastMomentaneamenteSemPreco.Bico.Id, abastMomentaneamenteSemPreco.DescricaoCombustivel));
							// Without a current price the fueling cannot be priced, so it is
							// removed and its value is not examined.
							saida.Remove(abastMomentaneamenteSemPreco);

							continue;
						}
						else
						{
							abastMomentaneamenteSemPreco.PrecoUnitario =
								abastMomentaneamenteSemPreco.Bico.ObterPrecoUnitario(vigenciaAtual);

							Util.GerarLog(TiposLog.Automacao, String.Format(
								"Recebido abastecimento com preço zerado ou negativo (ID = {0}), atribuindo preço vigente ({3:c}) - Bico: {1} - Combustível: {2}",
								abastMomentaneamenteSemPreco.Id, abastMomentaneamenteSemPreco.Bico.Id, abastMomentaneamenteSemPreco.DescricaoCombustivel, abastMomentaneamenteSemPreco.PrecoUnitario));
						}
					}

					// A value of 0.02 or less is treated as missing and rebuilt from quantity and
					// price; for example 20 litres at 5.50 gives 110.00. A fueling whose price was
					// fixed but whose value is above 0.02 keeps its original value.
					if (abastMomentaneamenteSemPreco.ValorTotal <= 0.02)
					{
						if (abastMomentaneamenteSemPreco.Quantidade > 0 && abastMomentaneamenteSemPreco.PrecoUnitario > 0)
						{
							abastMomentaneamenteSemPreco.ValorTotal =
								Util.TruncarValor(abastMomentaneamenteSemPreco.Quantidade
								* abastMomentaneamenteSemPreco.PrecoUnitario, 2);

							Util.GerarLog(TiposLog.Automacao, String.Format(
								"Recebido abastecimento com valor zerado ou negativo (ID = {0}), recalculando valor ({3:c}) - Bico: {1} - Combustível: {2}",
								abastMomentaneamenteSemPreco.Id, abastMomentaneamenteSemPreco.Bico.Id, 
								abastMomentaneamenteSemPreco.DescricaoCombustivel, abastMomentaneamenteSemPreco.ValorTotal));
						}
						else
						{
							Util.GerarLog(TiposLog.Automacao, String.Format(
								"Recebido abastecimento com preço, valor e quantidade zerados ou negativos (ID = {0}), desprezando abastecimento - Bico: {1} - Combustível: {2}",
								abastMomentaneamenteSemPreco.Id, abastMomentaneamenteSemPreco.Bico.Id, 
								abastMomentaneamenteSemPreco.DescricaoCombustivel));
							saida.Remove(abastMomentaneamenteSemPreco);

							continue;
						}
					}
				}
			}

			return saida;
		}
		
		/// <summary>
		/// Convenience overload that drops the inconsistency message.
		/// </summary>
		public static IList PrepararAbastecimentosParaGeracaoVendaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes, List<ItemSaldoCupomRemanescente> itensSaldoRemanescente, bool baixaAutomaticaAbastecimentos)
		{
			string mensagemInconsistenciaVenda;

			return PrepararAbastecimentosParaGeracaoVendaAutomatica(abastecimentosPendentes, itensSaldoRemanescente, out mensagemInconsistenciaVenda, baixaAutomaticaAbastecimentos);
		}

		/// <summary>
		/// Convenience overload that drops the inconsistency message while still returning the
		/// tax-transparency message.
		/// </summary>
		public static IList PrepararAbastecimentosParaGeracaoVendaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes, List<ItemSaldoCupomRemanescente> itensSaldoRemanescente, out string mensagemLeiDeOlhoNoImposto, bool baixaAutomaticaAbastecimentos)
		{
			string mensagemInconsistenciaVenda = null;

			return PrepararAbastecimentosParaGeracaoVendaAutomatica(abastecimentosPendentes, itensSaldoRemanescente, out mensagemLeiDeOlhoNoImposto, baixaAutomaticaAbastecimentos, out mensagemInconsistenciaVenda);
		}

		/// <summary>
		/// Chooses the entities for one sale. With pending fuelings it returns a list of
		/// AbastecimentoPendente, otherwise a filtered list of ItemSaldoCupomRemanescente, and null
		/// when both inputs are empty. mensagemInconsistenciaVenda keeps only the last rejection
		/// reason, since each later rejection overwrites it.
		/// </summary>
		public static IList PrepararAbastecimentosParaGeracaoVendaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes, List<ItemSaldoCupomRemanescente> itensSaldoRemanescente, out string mensagemLeiDeOlhoNoImposto, bool baixaAutomaticaAbastecimentos, out string mensagemInconsistenciaVenda)
		{
			mensagemInconsistenciaVenda = null;

			double valorMaximoParaBicoEsseCombustivelBaixarAutomaticamente = 0;
			double valorMaximoParaEsseCombustivelBaixarAutomaticamente = 0;

			mensagemLeiDeOlhoNoImposto = null;
			IList listaEntidadesPagamentoAVendar = null;

			if (!Util.IsNullOrEmpty(abastecimentosPendentes))
			{
				// Sorting by integrated-payment code puts fuelings without one (code 0) first, so
				// an integrated one is normally reached after others are already in the list.
				abastecimentosPendentes = ordenarAbastecimentosParaBaixaAutomatica(abastecimentosPendentes);

				var listaAbastecimentosPendentesLocal = new List<AbastecimentoPendente>();

				var vendaTemporaria = new Data.Venda();

				foreach (AbastecimentoPendente abastecimentoPendente in abastecimentosPendentes)
				{
					// The per-sale count limit applies only to automatic settlement; manual
					// settlement considers every pending fueling.
					if (!baixaAutomaticaAbastecimentos || listaAbastecimentosPendentesLocal.Count < Sistema.QtdMaximaAbastecimentosPorVendaBaixaAutomatica)
					{
						valorMaximoParaBicoEsseCombustivelBaixarAutomaticamente = Util.ToDouble(LeituraPerfis.LerValorPerfilBico(PerfisLogicos.Bico_Quantidade_Máxima_Combustível_Baixar_Automatico, abastecimentoPendente.Bico.Id));
						valorMaximoParaEsseCombustivelBaixarAutomaticamente = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.Combustivel_Valor_Máximo_Abast_Baixar_Automático, abastecimentoPendente.Combustivel.Id));

						// In automatic mode the per-nozzle quantity limit applies only when
						// configured above zero, but the per-fuel value limit always applies, so a
						// fuel whose limit reads as 0 never settles automatically.
						if (baixaAutomaticaAbastecimentos && ((valorMaximoParaBicoEsseCombustivelBaixarAutomaticamente > 0 && abastecimentoPendente.Quantidade > valorMaximoParaBicoEsseCombustivelBaixarAutomaticamente) || (abastecimentoPendente.ValorTotal > valorMaximoParaEsseCombustivelBaixarAutomaticamente)))
						{
							continue;
						}

						// An integrated-payment fueling must be alone in its sale, so it is
						// skipped once any other fueling has been accepted.
						if (abastecimentoPendente.CodigoSistemaPagamentoIntegrado > 0 && listaAbastecimentosPendentesLocal.Count > 0)
						{
							mensagemInconsistenciaVenda = abastecimentoPendente.ObterDescricao() + "\r\n\r\nEsse abastecimento está vinculado a um sistema de pagamento automático, portanto não pode ser baixado juntamente com outros abastecimentos";

							Util.GerarLog(TiposLog.RenlaZa, string.Format("Descartado o abastecimento de valor {0:c} e  ID {1} pois ele está vinculado a um sistema de pagamento automático e portanto não pode ser baixado na mesma venda que outros abastecimentos", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id));

							continue;
						}

						// In multi-attendant mode every fueling must share the attendant of the
						// first accepted one, with a missing attendant counted as Id 0.
						if (listaAbastecimentosPendentesLocal.Count > 0 && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.General_PAFECF_Trabalha_Múltiplo_Atendente) == "s")
						{
							var codigoFuncionarioListaAtual = listaAbastecimentosPendentesLocal[0].Funcionario != null ? listaAbastecimentosPendentesLocal[0].Funcionario.Id : 0;
							var codigoFuncionarioAbastecimentoPendenteAtual = abastecimentoPendente.Funcionario != null ? abastecimentoPendente.Funcionario.Id : 0;

							if (codigoFuncionarioListaAtual != codigoFuncionarioAbastecimentoPendenteAtual)
							{
								mensagemInconsistenciaVenda = "A venda não pode conter abastecimentos realizados por funcionários diferentes";

								Util.GerarLog(TiposLog.RenlaZa, string.Format("Descartado o abastecimento de valor {0:c} e  ID {1} pois ele está vinculado a um atendente (ID {2}) diferente do atendente responsável pela venda (ID {3})", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id, codigoFuncionarioAbastecimentoPendenteAtual, codigoFuncionarioListaAtual));

								continue;
							}

						}

						string mensagemRetorno;
						bool inconsistenciaBloqueante;

						// Validation runs against the temporary sale, which holds the items
						// accepted so far, so each check sees the earlier choices.
						var entidadeValida = PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.AbastecimentoAutomacao, abastecimentoPendente, baixaAutomaticaAbastecimentos ? ModosIdentificacaoEntidadeItemVenda.IdentificacaoAutomatica : ModosIdentificacaoEntidadeItemVenda.IdentificacaoManual, out mensagemRetorno, vendaTemporaria, true, out inconsistenciaBloqueante);

						// The tax-transparency message is refreshed after every validation, so the
						// value returned is the one from the last fueling checked.
						mensagemLeiDeOlhoNoImposto = vendaTemporaria.MensagemLeiDeOlhoNoImposto;

						if (entidadeValida)
						{
							listaAbastecimentosPendentesLocal.Add(abastecimentoPendente);

							vendaTemporaria.Itens.Add(new ItemVenda
							                          {
													  	  AbastecimentoAutomacao = ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoPendente),
												  		  Quantidade = abastecimentoPendente.Quantidade,
												  		  PrecoUnitario = abastecimentoPendente.PrecoUnitario,
														  ValorTotal = Math.Round(abastecimentoPendente.ValorTotal, 2),
												 		  Combustivel = abastecimentoPendente.Combustivel,
												  		  Bico = abastecimentoPendente.Bico,
												  		  Situacao = SituacoesItemVenda.Vendido,
												  		  NumeroItem = (short)(vendaTemporaria.Itens.Count + 1)
															  });

							// Once an integrated-payment fueling is accepted, the sale is closed
							// to others. When it is the only pending fueling the loop ends without
							// setting a message.
							if (abastecimentoPendente.CodigoSistemaPagamentoIntegrado > 0)
							{
								if (abastecimentosPendentes.Count <= 1)
									break;

								mensagemInconsistenciaVenda = abastecimentoPendente.ObterDescricao() + "\r\n\r\nEsse abastecimento está vinculado a um sistema de pagamento automático, portanto não pode ser baixado juntamente com outros abastecimentos";

								Util.GerarLog(TiposLog.RenlaZa, string.Format("Descartando qualquer outro eventual abastecimento que seria baixado nessa mesma venda, pois o abastecimento de valor {0:c} e  ID {1} está vinculado a um sistema de pagamento automático e portanto não pode ser baixado na mesma venda que outros abastecimentos", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id));

								break;
							}
						}
						else
						{
							mensagemInconsistenciaVenda = abastecimentoPendente.ObterDescricao() + "\r\n\r\nNão foi possível baixar esse abastecimento" + (Util.IsNullOrTrimEmpty(mensagemRetorno) ? String.Empty : ("\r\n\r\n" + mensagemRetorno));
							Util.GerarLog(TiposLog.RenlaZa, string.Format("Baixa do abastecimento de valor {0:c} e ID {1} não permitida. Motivo: {2}", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id, mensagemRetorno ?? "Desconhecido"));

							// A blocking inconsistency stops building the sale and keeps what was
							// accepted; a non-blocking one only skips this fueling.
							if (inconsistenciaBloqueante)
								break;
							else
								continue;
						}
					}
					else
					{
						Util.GerarLog(TiposLog.RenlaZa, "Descartando qualquer outro eventual abastecimento que seria baixado nessa mesma venda, pois já foi atingido o limite de abastecimentos por venda de baixa automática (parametrizado no sistema)");

						break;
					}
				}

				listaEntidadesPagamentoAVendar = listaAbastecimentosPendentesLocal.ToList();
			}
			else if (!Util.IsNullOrEmpty(itensSaldoRemanescente))
			{
				double valorTotalItemSaldoRemanescente = 0;

				var saida = new List<ItemSaldoCupomRemanescente>();
				foreach (var itemSaldoRemanescente in itensSaldoRemanescente)
				{
					var itemVendaResumido = itemSaldoRemanescente.ItemVendaResumido;

					valorMaximoParaBicoEsseCombustivelBaixarAutomaticamente = Util.ToDouble(LeituraPerfis.LerValorPerfilBico(PerfisLogicos.Bico_Quantidade_Máxima_Combustível_Baixar_Automatico, itemVendaResumido.ItemVenda.Bico.Id));
					valorMaximoParaEsseCombustivelBaixarAutomaticamente = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.Combustivel_Valor_Máximo_Abast_Baixar_Automático, itemVendaResumido.ItemVenda.Bico.Tanque.Combustivel.Id));

					valorTotalItemSaldoRemanescente = Venda.CalcularValorTotalItem(itemVendaResumido.Quantidade, itemVendaResumido.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVendaResumido.ItemVenda.TipoEntidade));
					// A remaining-balance item is kept when its quantity is over 0.2, within the
					// nozzle limit (ignored when 0 or less) and its recalculated value is within
					// the fuel limit.
					if ((valorMaximoParaBicoEsseCombustivelBaixarAutomaticamente <= 0 || itemVendaResumido.Quantidade <= valorMaximoParaBicoEsseCombustivelBaixarAutomaticamente) && (itemVendaResumido.Quantidade > 0.2 && valorTotalItemSaldoRemanescente <= valorMaximoParaEsseCombustivelBaixarAutomaticamente))
						saida.Add(itemSaldoRemanescente);
				}

				listaEntidadesPagamentoAVendar = saida.ToList();
			}

			return listaEntidadesPagamentoAVendar;
		}

		/// <summary>
		/// Returns a new sorted list, ordered by integrated-payment code and, in multi-attendant
		/// mode, then by attendant Id (0 when missing), so one attendant's fuelings sit together.
		/// LINQ OrderBy is stable, so ties keep their incoming order.
		/// </summary>
		private static List<AbastecimentoPendente> ordenarAbastecimentosParaBaixaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes)
		{
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.General_PAFECF_Trabalha_Múltiplo_Atendente) == "s")
			{
				abastecimentosPendentes = abastecimentosPendentes
					.OrderBy(a => a.CodigoSistemaPagamentoIntegrado)
					.ThenBy(a => a.Funcionario != null ? a.Funcionario.Id : 0)
					.ToList();
			}
			else
			{
				abastecimentosPendentes = abastecimentosPendentes
					.OrderBy(a => a.CodigoSistemaPagamentoIntegrado)
					.ToList();
			}

			return abastecimentosPendentes;
		}

		/// <summary>
		/// Builds the shift meter readings for each nozzle, optionally lets the user review them,
		/// saves them as partial readings of the current shift, and returns them. It returns null
		/// if the user cancels the readings screen, and in that case nothing is saved.
		/// </summary>
		public static List<EncerranteTurno> AtualizarEncerrantesBicosTurno(Data.Caixa caixaAtual, MotivosSolicitacaoEncerrantes motivoSolicitacaoEncerrantes, string tituloJanela, bool apresentarTelas, bool processandoReplicacao)
		{
			var tipoLogAtualizacao = processandoReplicacao ? TiposLog.Replicacao : TiposLog.RenlaZa;

			if (Sistema.GerarLogsAdicionais)
				Util.GerarLog(tipoLogAtualizacao, "Atualizando encerrantes");

			if (apresentarTelas)
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo encerrantes");

			var ultimosEncerrantesBicos = new List<UltimoEncerranteBico>();
			// Last readings are loaded only when pumps are automated or readings are calculated
			// without automation; otherwise the empty list is passed on.
			var indCalculoEncerranteSemAutomacao = Melnorel.RenlaZa.Business.Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao();
			if (Sistema.UtilizaAutomacaoBombas || indCalculoEncerranteSemAutomacao)
				ultimosEncerrantesBicos = Bico.ObterUltimoEncerranteBicos(indCalculoEncerranteSemAutomacao);

			bool indForçarManutencaoBico = false;

			// At shift opening in the PDV with calculated readings, any nozzle lacking a last
			// reading forces the readings screen even when apresentarTelas is false.
			if (indCalculoEncerranteSemAutomacao && CacheDados.ExecutandoAplicativoPDV && motivoSolicitacaoEncerrantes == MotivosSolicitacaoEncerrantes.AbertudaTurno)
				indForçarManutencaoBico = verificarExistenciaBicosSemUltimoEncerrante(ultimosEncerrantesBicos);

			var encerrantesBicos = obterEncerrantesAberturaFechamento(caixaAtual, ultimosEncerrantesBicos);

			// The high-variation check with the maintenance prompt runs only in development mode
			// with automation and screens enabled.
			if (Sistema.ModoDesenvolvimento && Sistema.UtilizaAutomacaoBombas && apresentarTelas)
			{
				var indManutencaoBicoRegistrada = false;
				foreach (var encerranteTurnoBico in encerrantesBicos)
				{
					// Only nozzles whose final reading cannot be edited are checked, using the
					// latest automation reading as the current final value when one exists.
					if (!encerranteTurnoBico.EncerranteFinalEditavel)
					{

						var encerranteFinalAtual = encerranteTurnoBico.EncerranteFinal;
						UltimoEncerranteBico ultimoEncerranteBico = null;
						foreach (var ultimoEncerrante in ultimosEncerrantesBicos)
						{
							if (ultimoEncerrante.Bico.Id == encerranteTurnoBico.Bico.Id)
							{
								encerranteFinalAtual = ultimoEncerrante.UltimoEncerrante;
								ultimoEncerranteBico = ultimoEncerrante;
								break;
							}
						}

						if (!Util.IsNullOrEmpty(encerranteTurnoBico.ManutencoesBico))
						{
							verificarEncerranteFechamentoTurno_OrigemManutencaoBico(encerranteTurnoBico, ultimoEncerranteBico);
						}

						if (Bico.ValidarVendaMaximaBicoTurno(encerranteTurnoBico) == false)
						{
							if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format(
								"{0} - {1}\r\n\r\n" +
								"O encerrante deste bico sofreu uma variação muito grande durante este turno.\r\n\r\n" +
								"Houve manutenção nesse bico neste turno?\r\n\r\n" +
								"Em caso positivo, os dados da manutenção poderão ser registrados agora, para evitar que os cálculos de venda de combustíveis fiquem incorretos.",
								encerranteTurnoBico.Bico.BicoFormatado, encerranteTurnoBico.Bico.Tanque.Combustivel.Descricao), TiposMensagem.Pergunta))
							{
								var resultado = CacheDados.ComunicacaoUsuario.ApresentarTelaManutencaoBico(encerranteTurnoBico.Bico, encerranteTurnoBico.EncerranteInicial, encerranteFinalAtual);
								if (resultado.Resultado == TiposRetornoComunicacaoUsuario.Ok)
								{
									indManutencaoBicoRegistrada = true;
								}
							}
						}
					}
				}
				// After maintenance is registered, the readings are rebuilt so the maintenance
				// data takes part in the calculation, and nozzles still over the limit are
				// re-checked.
				if (indManutencaoBicoRegistrada)
				{
					// atualiza os encerrantes para abertura e fechamento
					encerrantesBicos = obterEncerrantesAberturaFechamento(caixaAtual, ultimosEncerrantesBicos);

					foreach (var encerranteTurnoBico in encerrantesBicos)
					{
						UltimoEncerranteBico ultimoEncerranteBico = null;
						foreach (var ultimoEncerrante in ultimosEncerrantesBicos)
						{
							if (ultimoEncerrante.Bico.Id == encerranteTurnoBico.Bico.Id)
							{
								ultimoEncerranteBico = ultimoEncerrante;
								break;
							}
						}

						if (Bico.ValidarVendaMaximaBicoTurno(encerranteTurnoBico) == false)
						{
							verificarEncerranteFechamentoTurno_OrigemManutencaoBico(encerranteTurnoBico, ultimoEncerranteBico);
						}
					}
				}
			}

			if (apresentarTelas || indForçarManutencaoBico)
			{
				if (indForçarManutencaoBico)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para emitir NFC-e dos abastecimentos, será necessário digitar ou conferir os encerrantes de todos os bicos na próxima tela", TiposMensagem.Informativa);
				}

				var resultado = CacheDados.ComunicacaoUsuario.SolicitarEncerrantesTurno(encerrantesBicos, motivoSolicitacaoEncerrantes, tituloJanela);
				if (resultado.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
				{
					return null;
				}

				// The user's edited list replaces the calculated one and is what gets saved and
				// returned.
				encerrantesBicos = resultado.Conteudo as List<EncerranteTurno>;
			}

			salvarEncerrantesParciaisTurnoAtual(caixaAtual, encerrantesBicos, processandoReplicacao, indForçarManutencaoBico);

			return encerrantesBicos;
		}

		/// <summary>
		/// Returns true when some nozzle has no last reading, and also when the reading list is
		/// null or empty. With pump automation on, only nozzles flagged BicoFora count as missing;
		/// without it, every nozzle does.
		/// </summary>
		private static bool verificarExistenciaBicosSemUltimoEncerrante(List<UltimoEncerranteBico> ultimosEncerrantesBicos)
		{
			if (Util.IsNullOrEmpty(ultimosEncerrantesBicos))
				return true;

			var numerosBicos = Sistema.Sessao.QueryOver<Data.Bico>()
				.SelectList(list => list
					.Select(b => b.Id)
					.Select(b => b.BicoFora))
				.List<object[]>();

			var indExisteBicoSemUltimoEncerrante = false;
			foreach (var numerosBico in numerosBicos)
			{
				// Projected columns come back untyped; unexpected types fall back to Id 0 and
				// false.
				var numeroBico = (numerosBico[0] as int?) ?? 0;
				var indBicoFora = (numerosBico[1] as bool?) ?? false;

				if (!ultimosEncerrantesBicos.Any(u => u.Bico.Id == numeroBico) && (!Sistema.UtilizaAutomacaoBombas || indBicoFora))
				{
					indExisteBicoSemUltimoEncerrante = true;
					break;
				}
			}

			return indExisteBicoSemUltimoEncerrante;
		}
	}
}
