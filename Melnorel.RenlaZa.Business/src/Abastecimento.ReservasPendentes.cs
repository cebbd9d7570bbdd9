/*
 * Manages pending pump dispensings (AbastecimentoPendente rows). It builds the projection used to
 * list them, reserves them for a terminal and explains why a reservation was refused. It also
 * releases reservations, deletes old consumed rows and reads nozzle states from the pump
 * controller. A reservation is a conditional UPDATE that succeeds only while a row is still
 * waiting and has no terminal; when it matches nothing, the row is reloaded and
 * tratarSituacaoAbastecimentoPendente turns its current state into a permission or a refusal
 * message. All terminals share one PDV_ID column: PDA terminals are stored as their number plus
 * 2000, and numbers above 1000 are read back as remote terminals. The nozzle-state methods share
 * the static webClient, enderecoServidorPFCBI and datasetXML fields, which
 * inicializarDadosConexaoPFCBI fills on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.SqlCommand;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

using System.Net;
using System.IO;
using System.Data;

namespace Melnorel.RenlaZa.Business
{
	public partial class Abastecimento
	{

		#region [Métodos Privados]

		/// <summary>
		/// Monta critério da query principal da tela de pesquisa de abastecimentos pendentes
		/// </summary>
		/// <param name="apenasCamposPrincipais">
		/// faz com que o critério seja montado apenas com os campos principais de Bico, Combustível, Funcionário e Produto.
		/// </param>
		private static ICriteria obterCriteriaPesquisa(bool apenasCamposPrincipais)
		{
			// Every join in both forms is a left outer join, so a dispensing with no nozzle, fuel,
			// employee, product or agreement customer is still returned, with those projected
			// values null.
			if (apenasCamposPrincipais)
			{
				// Each projected column is aliased with its dotted property path, for example
				// c.Descricao as Combustivel.Descricao. In this short form the alias p stands for
				// Produto.
				return Sistema.Sessao.CreateCriteria<AbastecimentoPendente>()
							.CreateAlias("Bico", "b", JoinType.LeftOuterJoin)
							.CreateAlias("Combustivel", "c", JoinType.LeftOuterJoin)
							.CreateAlias("Funcionario", "f", JoinType.LeftOuterJoin)
							.CreateAlias("Produto", "p", JoinType.LeftOuterJoin)
							.CreateAlias("Combustivel.Tipo", "t", JoinType.LeftOuterJoin)
							.SetProjection(
								Extensions.SetAlias("Id"),
								Extensions.SetAlias("DataHora"),
								Extensions.SetAlias("DataHoraAutomacao"),
								Extensions.SetAlias("Quantidade"),
								Extensions.SetAlias("PrecoUnitario"),
								Extensions.SetAlias("ValorTotal"),
								Extensions.SetAlias("b.Id", "Bico.Id"),
							Extensions.SetAlias("c.Id", "Combustivel.Id"),
							Extensions.SetAlias("c.Descricao", "Combustivel.Descricao"),
							Extensions.SetAlias("f.Id", "Funcionario.Id"),
							Extensions.SetAlias("f.Codigo", "Funcionario.Codigo"),
							Extensions.SetAlias("f.Nome", "Funcionario.Nome"),
							Extensions.SetAlias("p.Id", "Produto.Id"),
							Extensions.SetAlias("p.Descricao", "Produto.Descricao"),
							Extensions.SetAlias("t.Id", "Combustivel.Tipo.Id"),
							Extensions.SetAlias("t.UnidadeMedida", "Combustivel.Tipo.UnidadeMedida"),
							Extensions.SetAlias("p.UnidadeVenda", "Produto.UnidadeVenda")
							);
			}

			// In the full form the alias p is ClienteConveniado and the product is prod, unlike
			// the short form. Restrictions a caller adds must use the alias that matches the form
			// it asked for.
			return Sistema.Sessao.CreateCriteria<AbastecimentoPendente>()
						.CreateAlias("Bico", "b", JoinType.LeftOuterJoin)
						.CreateAlias("Bico.Tanque", "bt", JoinType.LeftOuterJoin)
						.CreateAlias("Bico.Cobertura", "bc", JoinType.LeftOuterJoin)
						.CreateAlias("Bico.Bomba", "bb", JoinType.LeftOuterJoin)
						.CreateAlias("Combustivel", "c", JoinType.LeftOuterJoin)
						.CreateAlias("Combustivel.Tipo", "t", JoinType.LeftOuterJoin)
						.CreateAlias("ClienteConveniado", "p", JoinType.LeftOuterJoin)
						.CreateAlias("Funcionario", "f", JoinType.LeftOuterJoin)
						.CreateAlias("AbastecimentoAutomacao", "a", JoinType.LeftOuterJoin)
						.CreateAlias("Produto", "prod", JoinType.LeftOuterJoin)
						.SetProjection(
							Extensions.SetAlias("Id"),
							Extensions.SetAlias("DataHora"),
							Extensions.SetAlias("DataHoraAutomacao"),
							Extensions.SetAlias("EncerranteInicial"),
							Extensions.SetAlias("EncerranteFinal"),
							Extensions.SetAlias("NumeroCartaoDescontoAcrescimo"),
							Extensions.SetAlias("PercentualDescontoAcrescimo"),
							Extensions.SetAlias("ValorDescontoAcrescimo"),
							Extensions.SetAlias("Quantidade"),
							Extensions.SetAlias("NumeroPDV"),
							Extensions.SetAlias("PrecoUnitario"),
							Extensions.SetAlias("ManutencaoBicoDetectadaNumerico"),
							Extensions.SetAlias("a.Id", "AbastecimentoAutomacao.Id"),
							Extensions.SetAlias("ValorTotal"),
							Extensions.SetAlias("SituacaoNumerica"),
							Extensions.SetAlias("CodigoSistemaPagamentoIntegrado"),
							Extensions.SetAlias("NSUTransacaoSistemaIntegrado"),
							Extensions.SetAlias("CPF_CNPJ_ClienteTransacaoSistemaIntegrado"),
							Extensions.SetAlias("b.Id", "Bico.Id"),
							Extensions.SetAlias("b.AutomacaoPonto", "Bico.AutomacaoPonto"),
							Extensions.SetAlias("b.AutomacaoBico", "Bico.AutomacaoBico"),
							Extensions.SetAlias("b.BicoFora", "Bico.BicoFora"),
							Extensions.SetAlias("b.TipoVenda", "Bico.TipoVenda"),
							Extensions.SetAlias("bc.Id", "Bico.Cobertura.Id"),
							Extensions.SetAlias("bc.Descricao", "Bico.Cobertura.Descricao"),
							Extensions.SetAlias("bb.Id", "Bico.Bomba.Id"),
							Extensions.SetAlias("bt.Id", "Bico.Tanque.Id"),
							Extensions.SetAlias("c.Id", "Combustivel.Id"),
							Extensions.SetAlias("c.Descricao", "Combustivel.Descricao"),
							Extensions.SetAlias("c.Abreviacao", "Combustivel.Abreviacao"),
							Extensions.SetAlias("c.CodigoTicketTefDiscado", "Combustivel.CodigoTicketTefDiscado"),
							Extensions.SetAlias("c.CodigoTicketTefDedicado", "Combustivel.CodigoTicketTefDedicado"),
							Extensions.SetAlias("c.CT", "Combustivel.CT"),
							Extensions.SetAlias("c.CodigoNCM", "Combustivel.CodigoNCM"),
							Extensions.SetAlias("c.CodigoCEST", "Combustivel.CodigoCEST"),
							Extensions.SetAlias("c.CTO", "Combustivel.CTO"),
							Extensions.SetAlias("c.CSTPisCofinsNumerica", "Combustivel.CSTPisCofinsNumerica"),
							Extensions.SetAlias("c.CodigoANP", "Combustivel.CodigoANP"),
							Extensions.SetAlias("c.IdContaContabilCreditoRevenda", "Combustivel.IdContaContabilCreditoRevenda"),
							Extensions.SetAlias("c.IdContaContabilCreditoConsumo", "Combustivel.IdContaContabilCreditoConsumo"),
							Extensions.SetAlias("c.PercentualICMSEfetivo", "Combustivel.PercentualICMSEfetivo"),
							Extensions.SetAlias("c.PercentualReducaoICMSEfetivo", "Combustivel.PercentualReducaoICMSEfetivo"),
							Extensions.SetAlias("c.PercentualICMSFCP", "Combustivel.PercentualICMSFCP"),
							Extensions.SetAlias("c.CodigoBeneficioFiscal", "Combustivel.CodigoBeneficioFiscal"),
							Extensions.SetAlias("t.Id", "Combustivel.Tipo.Id"),
							Extensions.SetAlias("t.UnidadeMedida", "Combustivel.Tipo.UnidadeMedida"),
							Extensions.SetAlias("p.Id", "ClienteConveniado.Id"),
							Extensions.SetAlias("p.Codigo", "ClienteConveniado.Codigo"),
							Extensions.SetAlias("p.Nome", "ClienteConveniado.Nome"),
							Extensions.SetAlias("f.Id", "Funcionario.Id"),
							Extensions.SetAlias("f.Codigo", "Funcionario.Codigo"),
							Extensions.SetAlias("f.Nome", "Funcionario.Nome"),
							Extensions.SetAlias("DivergenciaEncerranteDetectada"),
							Extensions.SetAlias("prod.Id", "Produto.Id"),
							Extensions.SetAlias("prod.Descricao", "Produto.Descricao")
						);
		}

		#endregion

		#region [Métodos Públicos]

		#region [Métodos para controle de encerrantes pendentes de turnos fechados]

		/// <summary>
		/// Verifica se é permitido venda para o abastecimento pendente, com base no encerrante inicial do bico. E garantindo que
		/// nenhum abastecimento pendente do turno anterior foi deixado de ser vendido pelo caixa que era o responsável as
		/// fechar os encerrantes do turno anterior
		/// </summary>
		public static bool VerificarAbastecimentoFeitoTurnoFechado(Data.Bico bico, int idAbastecimentoPendente)
		{
			// The method picks the cash session whose shift closed the nozzle readings and asks
			// Bico for the id of the nozzle's last dispensing in the previous shift. The sale is
			// allowed only when the pending id is not above that id. For example, with a cut-off
			// of 500, dispensing 498 or 500 returns true and 501 returns false.
			int idAbastecimentoPendenteTurnoAnterior = 0;
			Data.Caixa ultimoCaixa = null;

			// A PDV application that is itself marked responsible for closing the readings uses
			// the last cash session known to the system, without any further lookup.
			if (CacheDados.ExecutandoAplicativoPDV && PDV.VerificarPDVResponsavelFechamentoEncerrantes())
			{
				//Como esse PDV é responsável pelos fechamentos de encerrantes, utiliza-se os dados do último caixa de qualquer PDV
				ultimoCaixa = Sistema.UltimoCaixa;
			}
			else
			{

				if (CacheDados.ExecutandoAplicativoPDA)
				{
					//Recupera o PDV que controla as movimentações comerciais. E recupera o último turno dele
					if (bico.Cobertura == null || bico.Cobertura.Id <= 0)
					{
						// A nozzle passed in without its coverage is reloaded by id from the
						// session, so that its Cobertura can be read.
						bico = Sistema.Sessao.QueryOver<Data.Bico>().Where(b => b.Id == bico.Id).SingleOrDefault();
					}
					
					// Without a coverage no responsible PDV can be found. ultimoCaixa then stays
					// null, and that null is what reaches
					// ObterIdUltimoAbastecimentoBicoTurnoAnterior.
					if (bico.Cobertura != null && bico.Cobertura.Id > 0)
					{
						int idCoberturaBico = bico.Cobertura.Id;
						// Every PDV of the nozzle's coverage is a candidate. An empty list leaves
						// ultimoCaixa null as well.
						var listaPDVsDaCobertura = Sistema.Sessao.QueryOver< Data.PDV>().Where(p => p.Cobertura.Id == idCoberturaBico).List().ToList();
						if (!Util.IsNullOrEmpty(listaPDVsDaCobertura))
						{
							//Recupera qual é o id do PDV responsável por essa cobertura, no aplicativo de PDA
							Data.PDV pdvResponsavelPelaCobertura = listaPDVsDaCobertura.FirstOrDefault(p => p.ResponsavelFechamentoEncerrantes);

							//Se não localizou nenhum com uma marcação de PDV responsável, busca pelo PDV que obteve a última venda da lista: ordena por Data da última venda decrescente
							if (pdvResponsavelPelaCobertura == null)
							{
								// When no PDV is flagged, the one with the latest
								// DataHoraUltimaVenda is taken. For example, PDVs whose last sales
								// were at 10:00 and 14:30 yield the 14:30 one.
								pdvResponsavelPelaCobertura = listaPDVsDaCobertura.OrderByDescending(p => p.DataHoraUltimaVenda).FirstOrDefault();
							}

							// The list is not empty here, so one of the two choices above always
							// supplies the PDV whose last cash session is read.
							ultimoCaixa = Caixa.RecuperarDadosBasicosUltimoCaixaPDV(pdvResponsavelPelaCobertura.Id);
						}
					}
				}
				else
				{
					//É o aplicativo de PDV ou de Gerente em um Posto onde não existe a marcação de que um dos PDVs é responsável por gerenciar as operações NÃO COMERCIAIS (encerrrantes, fechamentos de caixa, prestações de contas, etc)
					//Portanto, retorna o último caixa na data de qualquer PDV da rede, pois é ele o responsável por operar as operações NÃO COMERCIAIS.
					ultimoCaixa = PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(false, true);
				}
			}

			// On the PDA path ultimoCaixa may still be null at this point, when no coverage or no
			// PDV was found.
			idAbastecimentoPendenteTurnoAnterior = Bico.ObterIdUltimoAbastecimentoBicoTurnoAnterior(bico, ultimoCaixa, Sistema.Sessao);

			return idAbastecimentoPendente <= idAbastecimentoPendenteTurnoAnterior;
		}

		#endregion

		/// <summary>
		/// Verifica o status dos abastecimentos na lista fornecida, reservando para este terminal os que estiverem disponíveis.
		/// </summary>
		/// <param name="abastecimentos">Lista de abastecimentos que será consultada</param>
		public static List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> VerificarSituacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos)
		{
			// Delegates with baixaAutomaticaAbastecimento false, which ends up reserving for
			// Sistema.NumeroTerminal.
			return VerificarSituacaoAbastecimentosPendentes(abastecimentos, false);
		}

		/// <summary>
		/// Verifica o status dos abastecimentos na lista fornecida. Caso o estado seja disponível, também realiza a reserva do abastecimento para este terminal
		/// </summary>
		/// <param name="abastecimentos">Lista de abastecimentos que será consultada</param>
		/// <param name="baixaAutomaticaAbastecimento">Parâmetro repassado à sobrecarga que realiza a consulta</param>
		public static List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> VerificarSituacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos, bool baixaAutomaticaAbastecimento)
		{
			// Passes this terminal's plain number. The PDA offset is added by the next overload,
			// not here.
			return VerificarSituacaoAbastecimentosPendentes(abastecimentos, baixaAutomaticaAbastecimento, Sistema.NumeroTerminal);
		}

		/// <summary>
		/// Verifica o status dos abastecimentos na lista fornecida. Caso o estado seja disponível, também realiza a reserva do abastecimento
		/// </summary>
		/// <param name="abastecimentos">Lista de abastecimentos que será consultada</param>
		/// <param name="baixaAutomaticaAbastecimento">Parâmetro não utilizado na consulta</param>
		/// <param name="numeroPDVouTerminal">Número do PDV ou terminal remoto para reservar os abastecimentos. O número do PDA será considerado conforme a regra atual: somado a 2000</param>
		public static List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> VerificarSituacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos, bool baixaAutomaticaAbastecimento, short numeroPDVouTerminal)
		{
			// PDA reservations are stored as the terminal number plus 2000, so PDA 3 writes PDV_ID
			// 2003. tratarSituacaoAbastecimentoPendente and LiberarReservaAbastecimentoPendente
			// depend on this same offset.
			if (CacheDados.ExecutandoAplicativoPDA) numeroPDVouTerminal += 2000;

			List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> resultados = new List<ResultadoSolicitacaoAcessoExclusivoAbastecimento>();

			// Each dispensing is tried on its own, so one call can reserve some entries and refuse
			// others. The result list has one entry per input, in input order.
			for (int i = 0; i <= abastecimentos.Count - 1; i++)
			{
				AbastecimentoPendente abastecimento = abastecimentos[i];
				// The WHERE clause makes the database decide who gets the row. It changes to
				// Trancado only while it is still AguardandoAbertura (or null) and unassigned
				// (PDV_ID 0 or null), so when two terminals ask for the same dispensing only the
				// first UPDATE to reach the row matches it.
				string sql = string.Format("UPDATE ABASTECIMENTO_PENDENTE SET SITUACAO = {0}, PDV_ID = {1} WHERE ABASTECIMENTO_PENDENTE_ID = {2} AND (SITUACAO = {3} OR SITUACAO IS NULL) AND (PDV_ID = 0 OR PDV_ID IS NULL)"
					, (int)SituacoesAbastecimentoPendente.Trancado, numeroPDVouTerminal, abastecimento.Id, (int)SituacoesAbastecimentoPendente.AguardandoAbertura);


				int linhasAfetadas = DAO.ExecutarSQL(sql);

				ResultadoSolicitacaoAcessoExclusivoAbastecimento resultado;

				// A count above zero means this call took the row, so the in-memory object is
				// updated to match instead of being reloaded.
				if (linhasAfetadas > 0)
				{
					//Como a instrução de atualização foi executada, a situação foi modificada.
					abastecimento.Situacao = SituacoesAbastecimentoPendente.Trancado;
					abastecimento.NumeroPDV = numeroPDVouTerminal;

					resultado = new ResultadoSolicitacaoAcessoExclusivoAbastecimento();
					resultado.Abastecimento = abastecimento;
					resultado.VendaPermitida = true;

				}
				else
				{
					//Busca a situação atual do abastecimento no banco de dados e trata para liberar ou não o acesso exclusivo para o mesmo
					AbastecimentoPendente ap = Abastecimento.RecuperarPorId(abastecimento.Id);

					// Zero rows means the row is held, sold, deleted or in another state. It is
					// reloaded, and the answer comes from its current state; this also covers a
					// row this same terminal reserved earlier, which is then allowed.
					resultado = tratarSituacaoAbastecimentoPendente(ap, numeroPDVouTerminal);

				}

				resultados.Add(resultado);

			}//fim da iteração for da lista de abastecimentos

			return resultados;
		}

		/// <summary>
		/// Verifca o status de um único abastecimento, obtendo a informação no banco de dados
		/// </summary>
		public static ResultadoSolicitacaoAcessoExclusivoAbastecimento ConsultarSituacaoAbastecimentoPendente(int id, short numeroPDVouTerminal)
		{
			//Busca a situação atual do abastecimento no banco de dados e trata para liberar ou não o acesso exclusivo para o mesmo
			AbastecimentoPendente ap = Abastecimento.RecuperarPorId(id);

			// This only reads and never changes the row. numeroPDVouTerminal is compared as given,
			// so a PDA caller must pass its number with the 2000 offset already added.
			return tratarSituacaoAbastecimentoPendente(ap, numeroPDVouTerminal);
		}

		/// <summary>
		/// Builds a result that starts as refused and is switched to allowed only in the cases
		/// below. A null ap means the row no longer exists, which is reported as already sold.
		/// </summary>
		private static ResultadoSolicitacaoAcessoExclusivoAbastecimento tratarSituacaoAbastecimentoPendente(AbastecimentoPendente ap, short numeroPDVouTerminal)
		{
			string nomeTerminalAtual = "PDV";

			// A missing row gives 0, which keeps the PDV label.
			int numeroPDV = ap?.NumeroPDV ?? 0;

			// The stored PDV_ID is split into a label and a display number: 2003 gives PDA 3, 1005
			// gives terminal remoto 5, and 7 stays PDV 7. The PDA test must come first, because
			// any value above 2000 is also above 1000.
			if (numeroPDV > 2000)
			{
				nomeTerminalAtual = "PDA";
				numeroPDV -= 2000;
			}
			else if (numeroPDV > 1000)
			{
				nomeTerminalAtual = "terminal remoto";
				numeroPDV -= 1000;
			}

			ResultadoSolicitacaoAcessoExclusivoAbastecimento resultado = new ResultadoSolicitacaoAcessoExclusivoAbastecimento();

			resultado.VendaPermitida = false;
			resultado.Abastecimento = ap;

			if (ap == null)
			{
				resultado.MensagemAcessoNegado = "Esse abastecimento já foi encerrado (vendido).";

			}
			else
			{
				if (ap.Situacao == SituacoesAbastecimentoPendente.Trancado)
				{
					// Ownership is checked against the raw stored value, so 2003 matches only a
					// caller that passed 2003. A dispensing tied to a PAA client card with PDV_ID
					// 0 may be sold by any terminal. Otherwise the message names the holder, or
					// says another terminal when PDV_ID is 0 or negative.
					if (ap.NumeroPDV == numeroPDVouTerminal || (ap.NumeroCartaoClientePAA != null && ap.NumeroPDV == 0))
						resultado.VendaPermitida = true;
					else
						resultado.MensagemAcessoNegado = string.Format("Esse abastecimento já foi selecionado{0}.", (ap.NumeroPDV <= 0 ? " por outro terminal" : " pelo " + nomeTerminalAtual + " " + numeroPDV.ToString()));

				}
				else if (ap.Situacao == SituacoesAbastecimentoPendente.AguardandoAbertura)
				{
					// Reaching this state after a failed reservation means the row was waiting but
					// its PDV_ID was neither 0 nor null, so the reservation UPDATE did not match
					// it.
					resultado.MensagemAcessoNegado = "Esse abastecimento não foi selecionado para venda.";

				}
				else if (ap.Situacao == SituacoesAbastecimentoPendente.Consumido)
				{
					// Consumed dispensings tied to a PAA client card stay sellable. Other consumed
					// ones are refused, and the message names the holder, decoded as above, when
					// PDV_ID is positive.
					if (ap.NumeroCartaoClientePAA != null)
						resultado.VendaPermitida = true;
					else 
						resultado.MensagemAcessoNegado = string.Format("Esse abastecimento já foi encerrado (vendido){0}.", (ap.NumeroPDV <= 0 ? string.Empty : " pelo " + nomeTerminalAtual + " " + numeroPDV.ToString()));

				}
				else
				{
					// Any other situation is refused, and the message shows the raw
					// SituacaoNumerica value.
					resultado.MensagemAcessoNegado = string.Format("Esse abastecimento apresenta uma situação desconhecida: {0}.", ap.SituacaoNumerica);
				}
			}

			return resultado;
		}

		/// <summary>
		/// Exclui abastecimentos pendentes do terminal que foram consumidos já a algum tempo
		/// </summary>
		/// <param name="idVendaFinalizada">Número da venda que acabou de ser finalizada</param>
		public static void ExcluirAbastecimentosPendentesAntigos(int idVendaFinalizada)
		{
			// The log lines are written before the automation check, so they appear even when
			// nothing is deleted.
			if (CacheDados.ExecutandoAplicativoPOSWiFi)
				CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Abastecimento/ExcluirAbastecimentosPendentesAntigos - Excluindo abastecimentos antigos");

			CacheDados.gravaLogPaa("/Abastecimento/ExcluirAbastecimentosPendentesAntigos - Excluindo abastecimentos antigos");

			if (!Sistema.UtilizaAutomacaoBombas) return;
			string sql = null;
			// Only rows sold more than ten sales ago are deleted. With idVendaFinalizada 150,
			// minVenda is 140, so consumed rows of this terminal with VENDA_ID from 1 to 139 are
			// removed and those of the ten latest sales are kept.
			int minVenda = idVendaFinalizada - 10;

			// When minVenda is below 2 (idVendaFinalizada below 12), no VENDA_ID is both above 0
			// and below it, so the method returns without running any SQL.
			if (minVenda < 2) return;

			// Only consumed rows that carry a sale id are touched, so waiting or reserved rows of
			// this terminal are left alone. PDV_ID is matched against the plain terminal number,
			// with no PDA offset.
			sql = string.Format("DELETE FROM ABASTECIMENTO_PENDENTE WHERE PDV_ID = {0} AND VENDA_ID > 0 AND VENDA_ID < {1} AND SITUACAO = {2}",
				Sistema.NumeroTerminal,
				minVenda,
				(int)SituacoesAbastecimentoPendente.Consumido);

			// On the POS Wi-Fi application the same statement is rebuilt with
			// Sistema.NumeroTerminalPOSWiFi in place of Sistema.NumeroTerminal.
			if (CacheDados.ExecutandoAplicativoPOSWiFi)
				sql = string.Format("DELETE FROM ABASTECIMENTO_PENDENTE WHERE PDV_ID = {0} AND VENDA_ID > 0 AND VENDA_ID < {1} AND SITUACAO = {2}",
					Sistema.NumeroTerminalPOSWiFi,
					minVenda,
					(int)SituacoesAbastecimentoPendente.Consumido);

			if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Limpando abastecimentos pendentes: " + sql);

			int linhasAfetadas = DAO.ExecutarSQL(sql);
			if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Concluiu limpeza dos abastecimentos pendentes. Linhas afetadas: " + linhasAfetadas.ToString());
		}

		public static void ExcluirAbastecimentosPendentesAntigosNaoVendidos()
		{
		}


		/// <summary>
		/// Faz update da coluna SITUACAO para 0 e PDV_ID para 0, para os abastecimentos reservados para este terminal
		/// </summary>
		public static void LiberarReservasAbastecimentosPendentes()
		{
			// Passes Sistema.NumeroTerminal, plus the 2000 offset on the PDA application, matching the
			// value the reservation stored.
			short numeroPDVouTerminal = Sistema.NumeroTerminal;
			if (CacheDados.ExecutandoAplicativoPDA) numeroPDVouTerminal += 2000;
			LiberarReservasAbastecimentosPendentes(numeroPDVouTerminal);
		}


		/// <summary>
		/// Faz update da coluna SITUACAO para 0 e PDV_ID para 0, em que a SITUACAO não seja 2 e PDV_ID seja igual ao terminal informado, desde que não seja cliente conveniado no pista
		/// </summary>
		public static void LiberarReservasAbastecimentosPendentes(short numeroPDVouTerminal)
		{
			// Does nothing when pump automation is off.
			if (!Sistema.UtilizaAutomacaoBombas) return;

			// Every non-consumed row held by the given number goes back to AguardandoAbertura with
			// PDV_ID and VENDA_ID set to 0, which lets the reservation UPDATE match it again. Rows
			// with a PAA client card number are kept. The number is matched exactly as given.
			string sql = string.Format("UPDATE ABASTECIMENTO_PENDENTE SET SITUACAO = {0}, PDV_ID = 0, VENDA_ID = 0 WHERE PDV_ID = {1} AND SITUACAO <> {2} AND NUM_CARTAO_CLIENTE_PAA IS NULL",
				(int)SituacoesAbastecimentoPendente.AguardandoAbertura,
				numeroPDVouTerminal,
				(int)SituacoesAbastecimentoPendente.Consumido);

			if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Liberando abastecimentos pendentes reservados para este Terminal: " + sql);
			int linhasAfetadas = DAO.ExecutarSQL(sql);
			if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Concluiu liberação dos abastecimentos pendentes reservados para este Terminal. Linhas afetadas: " + linhasAfetadas.ToString());
		}

		/// <summary>
		/// Libera a reserva do abastecimento pendente reservado para este terminal via id na sessão atual
		/// </summary>
		/// <param name="id">Id do abastecimento pendente na tabela ABASTECIMENTO_PENDENTE</param>
		public static void LiberarReservaAbastecimentoPendente(int id)
		{
			// Uses the current session and passes true for both limparSessao and usarTransacao.
			LiberarReservaAbastecimentoPendente(id, Sistema.Sessao, true, true);
		}

		/// <summary>
		/// Libera a reserva do abastecimento pendente reservado para este terminal via id
		/// </summary>
		/// <param name="id">Id do abastecimento pendente na tabela ABASTECIMENTO_PENDENTE</param>
		public static void LiberarReservaAbastecimentoPendente(int id, ISession sessao, bool limparSessao, bool usarTransacao)
		{
			// Like the parameterless LiberarReservasAbastecimentosPendentes, this method adds the 2000
			// PDA offset itself, matching the value the reservation stored, so only a row held by this
			// terminal is released.
			int numeroPDVouTerminal = Sistema.NumeroTerminal;
			if (CacheDados.ExecutandoAplicativoPDA) numeroPDVouTerminal += 2000;

			// A row held by another terminal, or already consumed, does not match and is left
			// unchanged. Unlike the bulk release, rows with a PAA card number are not excluded
			// here.
			string sql = string.Format("UPDATE ABASTECIMENTO_PENDENTE SET SITUACAO = {0}, PDV_ID = 0, VENDA_ID = 0 WHERE ABASTECIMENTO_PENDENTE_ID = {1} AND PDV_ID = {2} AND SITUACAO <> {3}",
				(int)SituacoesAbastecimentoPendente.AguardandoAbertura,
				id,
				numeroPDVouTerminal,
				(int)SituacoesAbastecimentoPendente.Consumido);

			if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Liberando abastecimento pendente reservado para este terminal: " + sql);
			// sessao, limparSessao and usarTransacao are passed straight to DAO.ExecutarSQL, so a
			// caller can run the release inside its own session.
			int linhasAfetadas = DAO.ExecutarSQL(sql, sessao, limparSessao, usarTransacao);
			if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Concluiu liberação do abastecimento pendente reservado para este terminal. Linhas afetadas: " + linhasAfetadas.ToString());
		}

		#region [Situação Bicos e Tanques (PFCBI)]
	
		/// <summary>
		/// Reads the PFCBI profile values and creates the shared webClient. Callers run it only
		/// while webClient is null, so later changes to the profile values are not picked up while
		/// webClient is set.
		/// </summary>
		private static void inicializarDadosConexaoPFCBI()
		{
			string senha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PFCBI_Senha);
			// A stored password is decrypted before use. An empty or blank one is kept as read.
			if (!Util.IsNullOrTrimEmpty(senha))
				senha = Sistema.DescriptografarSenha(senha);

			enderecoServidorPFCBI = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PFCBI_EnderecoServidor);
		
			string porta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PFCBI_PortaServidor);
			// The port is appended only when it converts to a positive number. For example, a host
			// with port 8080 becomes host:8080, and an empty or zero port leaves the address
			// unchanged.
			if (Util.ToInt32(porta) > 0) enderecoServidorPFCBI += (":" + porta); 
			
			webClient = new WebClient();
			// Uses HTTP Basic authentication with an empty user name: the encoded text is a colon
			// followed by the password, in the system's default encoding.
			webClient.Headers["Authorization"] = "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(":" + senha));

			Util.GerarLog(TiposLog.Eventos, "Iniciando conexão com PFCBI: Servidor = " + enderecoServidorPFCBI);

		}

		/// <summary>
		/// Método para testar o acesso ao PFCBI sendo utilizado: seja localmente para o mesmo computador rodando o caixa, ou remotamente.
		/// </summary>
		public static bool TestarConexaoHTTP_PFCBI()
		{
			try
			{
			
				// In development mode, the presence of the local XML file counts as a working
				// connection, with no network access.
				if (Sistema.ModoDesenvolvimento)
				{
					//Utiliza-se dados de arquivos locais ao invés de buscar pela Rede, e faz com que retorne sucesso (true)
					if (File.Exists("c:\\estados_bicos.xml"))
						return true;
				}

				//Prepara o ambiente para conexões com o PFCBI
				if (webClient == null) inicializarDadosConexaoPFCBI();
			
				// An empty server address means PFCBI is not configured, and the test returns
				// false.
				if (Util.IsNullOrTrimEmpty(enderecoServidorPFCBI))
					return false;

				string uriEstadosBicos = "http://" + enderecoServidorPFCBI + "/estados_bicos.xml";
				
				Util.GerarLog(TiposLog.Eventos, "Testando acesso ao endereço: " + uriEstadosBicos);

				// Success only means the XML could be opened; its content is neither read nor
				// checked. Any exception, including one raised while setting up the connection, is
				// logged and returned as false.
				Stream stream = webClient.OpenRead(uriEstadosBicos); 
				stream.Close();
			
				return true;

			}
			catch (Exception ex)
			{
				Util.GerarLog(TiposLog.Debug, "Erro no teste de conexão com PFCBI: " + Util.GetExceptionDetails(ex));		

				//Se der erro, não tem como acessar o PFCBI
				return false;
			}
		}
	
		/// <summary>
		/// Método que consulta (via http) o webservice do PFCBI, e recupera a situação atual de cada bico de combustível do posto. O parâmetro PFCBI_EnderecoServidor 
		/// deve ser configurado com o IP de onde está o sistema do PFCBI (pode ser localhost, 127.0.0.1, e outros). E o parâmetro PFCBI_Senha deverá estar configurado também. Se o endereço do servidor estiver vazio, o
		/// retorno será uma coleção vazia
		/// </summary>
		public static List<BicoSituacao> ObterSituacaoBicos()
		{
			// Returns an empty list rather than throwing when the address is missing, the download
			// fails or the XML lacks the nozzle table.
			if (Sistema.GerarLogsAdicionais)
				Util.GerarLog(TiposLog.Eventos, "Iniciando consulta da situação dos bicos");

			//Cria a lista de bicos a ser retornada
			List<BicoSituacao> situacoesBicos = new List<BicoSituacao>();

			//Prepara o ambiente para conexões com o PFCBI
			if (webClient == null) inicializarDadosConexaoPFCBI();

			// An unconfigured address returns the empty list, so a caller cannot tell it apart
			// from a controller with no nozzles.
			if (Util.IsNullOrTrimEmpty(enderecoServidorPFCBI))
			{
				return situacoesBicos;
			}
			else
			{
				Stream stream = null;
				// deveEncerrarPFCBI marks that the local development file will be loaded instead
				// of an HTTP response.
				bool deveEncerrarPFCBI = false;

				if (Sistema.ModoDesenvolvimento)
				{
					//Utiliza-se dados de arquivos locais ao invés de buscar pela Rede. 
					if (File.Exists("c:\\estados_bicos.xml"))
						deveEncerrarPFCBI = true;
				}

				if (!deveEncerrarPFCBI)
				{
					string uriEstadosBicos = "http://" + enderecoServidorPFCBI + "/estados_bicos.xml";


					Util.GerarLog(TiposLog.Eventos, "Baixando XML do endereço: " + uriEstadosBicos);

					try
					{
						// A network error is logged and the empty list is returned; the exception
						// is not rethrown.
						stream = webClient.OpenRead(uriEstadosBicos);
					}
					catch (Exception ex)
					{
						Util.GerarLog(TiposLog.Eventos, "ERRO ao consultar a situação dos bicos: " + Util.GetExceptionDetails(ex));

						//Se deu erro, retorna com a lista de bicos vazios			
						return situacoesBicos;
					
					}
				}

				
				if (Sistema.GerarLogsAdicionais && stream != null)
				{
					//Clona o stream para poder ler do mesmo mais de uma vez (e sem falhar porque está com problema de Stream Cannot Seek)
					stream = Util.CopyStream(stream);

					//Da um jeito para conseguir gravar o retorno para depuração (ReadLine ou ReadToEnd) - método padrão causava erro "Stream CannotSeek"
					StreamReader r = new StreamReader(stream);
					Util.GerarLog(TiposLog.Eventos, "Retorno do comando de leitura da situação dos bicos:\r\n" + r.ReadToEnd(), TiposLogComunicacao.HTTP);
					
					//Restaura a posição de leitura no StreamReader original para 0, e deve passar para a instrução de carregamento XML = ReadXML
					stream.Position = 0;
				}

				// datasetXML is a shared static field replaced on every call, so after the method
				// returns it holds the last document loaded.
				datasetXML = new DataSet();

				//O arquivo deve ser um XML - estados_bicos.xml
				if (stream != null)
				{
					try
					{
						datasetXML.ReadXml(stream);
					}
					finally
					{
						stream.Close();
						stream.Dispose();
					}
				}
				else if (deveEncerrarPFCBI)
					datasetXML.ReadXml(@"c:\estados_bicos.xml");

				// Nozzle states come from the fifth table that ReadXml produced (index 4); with
				// fewer tables the list stays empty. In each row, column 0 is the nozzle number
				// and column 1 its state, so a row 3, 1 becomes NumeroBico 3 with Situacao
				// (SituacoesBico)1.
				if (datasetXML.Tables.Count >= 5)
				{
					//Percorre os registro da tabela de Bicos e adiciona na lista que deve ser retornada
					foreach (DataRow dr in datasetXML.Tables[4].Rows)
					{
						try
						{
							situacoesBicos.Add(new BicoSituacao() 
								{ NumeroBico = Util.ToInt32(dr[0].ToString()), Situacao=(SituacoesBico) Util.ToInt32(dr[1].ToString()) }
							);
						}
						catch (Exception ex)
						{
							// A row that fails to convert is logged and skipped, so the remaining
							// nozzles are still returned.
							Util.GerarLog(TiposLog.Eventos, "Erro ao tratar o retorno do comando de leitura da situação dos bicos: " + Util.GetExceptionDetails(ex));
						}
					}
				}

				if (Sistema.GerarLogsAdicionais)
					Util.GerarLog(TiposLog.Eventos, "Terminou consulta da situação dos bicos");
			
				return situacoesBicos;

			}
		}

		#endregion

		#endregion
	}
}
