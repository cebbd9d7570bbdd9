/*
 * Builds NHibernate criteria that select calibrations, Z reports with their ECF and partial
 * totalizers, and sales by id. It pulls one back-office row into the terminal as an insert and
 * refreshes nozzle meter totals. The meter refresh is throttled per database connection through a
 * timestamp map. It then walks each distinct cover of the active PDVs, temporarily switching the
 * global current cover and last till so each update runs against that cover's open till, and puts
 * both back afterwards.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;

namespace Melnorel.RenlaZa.Replicador.Business
{
	public partial class CaixaRetaguarda
	{
		/// <summary>
		/// Returns the criteria without running it, limited to calibrations whose Id is in ids.
		/// </summary>
		private ICriteria obterInstrucaoAfericao(string[] ids)
		{
			ICriteria instrucao = Sessao.CreateCriteria<Afericao>().
			Add(Restrictions.In("this.Id", ids));
			return instrucao;
		}

		/// <summary>
		/// Projects aliased scalar columns of the report, its ECF and its partial totalizers, and
		/// the transformer rebuilds ReducaoZ objects from those aliases rather than loading full
		/// entities.
		/// </summary>
		private ICriteria obterInstrucaoReducaoZ(string[] ids)
		{
			ICriteria instrucao = Sessao.CreateCriteria<ReducaoZ>()
			.SetProjection(
				"Id".SetAlias(),
				"DataMovimento".SetAlias(),
				"ContadorOrdemOperacao".SetAlias(),
				"ContadorReinicioOperacao".SetAlias(),
				"ContadorReducaoZ".SetAlias(),
				"ContadorCupomFiscal".SetAlias(),
				"NumeroECF".SetAlias(),
				"DataHoraEmissao".SetAlias(),
				"NumeroUsuarioECF".SetAlias(),
				"TotalGeral".SetAlias(),
				"TotalVendaBruta".SetAlias(),
				"NumeroReducoesRestantes".SetAlias(),
				"this.ECF.Id".SetAlias(),
				"ECF.NomeFabricante".SetAlias(),
				"ECF.Modelo".SetAlias(),
				"ECF.Tipo".SetAlias(),
				"ECF.NumeroSerie".SetAlias(),
				"ECF.NumeroECF".SetAlias(),
				"ECF.VersaoFirmware".SetAlias(),
				"ECF.DataHoraGravacaoFirmware".SetAlias(),
				"ECF.DataHoraGravacaoUsuario".SetAlias(),
				"ECF.NumeroUsuario".SetAlias(),
				"ECF.ContadorReinicioOperacao".SetAlias(),
				"TotalizadoresParciais.Id".SetAlias(),
				"TotalizadoresParciais.TipoTotalizadorNumerico".SetAlias(),
				"TotalizadoresParciais.BaseCalculo".SetAlias(),
				"TotalizadoresParciais.ValorTotalizador".SetAlias(),
				"TotalizadoresParciais.Percentual".SetAlias()
			)
			.Add(Restrictions.In("Id", ids))
			.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ReducaoZ)));
			// A left outer join keeps reports that have no partial totalizers, while a report with
			// several totalizers yields one row per totalizer.
			instrucao.CreateAlias("this.TotalizadoresParciais", "TotalizadoresParciais", JoinType.LeftOuterJoin);
			// This is an inner join, so a report without an ECF is left out of the result.
			instrucao.CreateAlias("this.ECF", "ECF");
			return instrucao;
		}

		private ICriteria obterInstrucaoVenda(string[] ids)
		{
			ICriteria instrucao = Sessao.CreateCriteria<Venda>();
			instrucao.Add(Restrictions.In("this.Id", ids));
			// Together with the next restriction, Normal sales are excluded and sales still being
			// finalized (EmFinalizacao) are kept only when their sale type is PDVVinculado, while
			// every other status passes, the finished sale (Finalizada) included.
			instrucao.Add(Restrictions.Not(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesVenda.Normal)));
			instrucao.Add(Restrictions.Or(Restrictions.Not(Restrictions.Eq("this.SituacaoNumerica", 
				(short)SituacoesVenda.EmFinalizacao)),
				Restrictions.And(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesVenda.EmFinalizacao), Restrictions.Eq("this.TipoVendaNumerico", (short)TiposVenda.PDVVinculado))
			));
			return instrucao;
		}
		/// <summary>
		/// Fetches one back-office row by id through the statement built for the named table. It
		/// hands the row to Processar as an insert only when the first column of the first row
		/// converts to a positive record id; otherwise nothing happens.
		/// </summary>
		private void replicarItemAvulsoDeRetaguardaParaCaixa(string nomeTabelaPFWin, string id)
		{
			string instrucao = Replicador.Retaguarda.ObterInstrucao(nomeTabelaPFWin, new string[] { id });
			DataSet dados = ComunicacaoRetaguarda.ObterDados(instrucao);
			if ((dados != null) && (!dados.IsEmpty()) && (!dados.Tables.IsNullOrEmpty()) && (!dados.Tables[0].Rows.IsNullOrEmpty()) && (!dados.Tables[0].Rows[0].ItemArray.IsNullOrEmpty())) {
				object stringIdDados = dados.Tables[0].Rows[0].Field<Object>(0);
				if (stringIdDados != null) { 
					int idRegistro = Util.ToInt32(stringIdDados.ToString());
					if (idRegistro > 0) { 
						Processar(dados.Tables[0].Rows[0], nomeTabelaPFWin, id, TiposOperacaoReplicacao.Insert);
					}
				}
			}
		}

		private Boolean existeParametroClassificacaoProdutoPFWin = false;
		private DateTime dataHoraUltimaVerificacaoExistenciaParametroClassificacaoProdutoPFWin = DateTime.MinValue;

		/// <summary>
		/// Holds the last meter replication time for each database connection id and is created on
		/// first use. A connection id not yet present starts at DateTime.MinValue, so its first
		/// call always passes the throttle.
		/// </summary>
		private Dictionary<int, DateTime> dataHoraUltimaReplicacaoEncerrantes = null;

		internal void TratarReplicacaoEncerrantesBicos(bool replicacaoForcada)
		{
			try
			{
				// Verifica necessidade de atualizar encerrantes dos bicos em CNETRetaguarda (C->R) para replicar.
				if (this.dataHoraUltimaReplicacaoEncerrantes == null)
				{
					this.dataHoraUltimaReplicacaoEncerrantes = new Dictionary<int, DateTime>();
				}
				if (!this.dataHoraUltimaReplicacaoEncerrantes.ContainsKey(CacheDados.IdConexaoBancoDadosExecutandoReplicacao))
				{
					this.dataHoraUltimaReplicacaoEncerrantes.Add(CacheDados.IdConexaoBancoDadosExecutandoReplicacao, DateTime.MinValue);
				}
				double segundosNovaReplicacaoEncerrantes = 2;
				double minutosDesdeUltimaReplicacaoEncerrantes = DateTime.Now.Subtract(this.dataHoraUltimaReplicacaoEncerrantes[CacheDados.IdConexaoBancoDadosExecutandoReplicacao]).TotalMinutes;
				// Skips when not forced and the last run was under 2 minutes ago, since the value
				// is compared against TotalMinutes. For example, a gap of 1.5 minutes returns,
				// while 2.5 minutes runs. A zero or negative gap, such as after the clock moving
				// back, does not skip.
				if ((!replicacaoForcada) && (minutosDesdeUltimaReplicacaoEncerrantes > 0) && (minutosDesdeUltimaReplicacaoEncerrantes < segundosNovaReplicacaoEncerrantes))
				{
					return;
				}
				// The time is recorded before the automation and PDV checks, so a run that then
				// finds automation off or no active PDV still counts toward the throttle.
				this.dataHoraUltimaReplicacaoEncerrantes[CacheDados.IdConexaoBancoDadosExecutandoReplicacao] = DateTime.Now;

				if (Sistema.GerarLogsAdicionais)
					Util.GerarLog(TiposLog.Replicacao, "Verificando necessidade de replicação dos encerrantes (sentido C->R)");
				// Refreshes the automation flag for this connection before it is read below.
				Sistema.VerificarAtivacaoAutomacaoBombas(Replicador.IdConexaoBancoDadosExecutandoReplicacao);
				if (!Sistema.UtilizaAutomacaoBombas)
				{
					if (Sistema.GerarLogsAdicionais)
						Util.GerarLog(TiposLog.Replicacao, "Não vai replicar encerrantes pois a automação de bombas não está ativa");
					return;
				}

				// Obtem os PDVs ativos que utilizam este banco de dados
				var pdvsAtivos = RenlaZa.Business.PDV.RecuperarPDVsAtivosUsandoEsteBancoDados();
				if (Util.IsNullOrEmpty(pdvsAtivos))
				{
					if (Sistema.GerarLogsAdicionais)
						Util.GerarLog(TiposLog.Replicacao, "Não foi encontrado PDV ativo neste banco de dados");
					return;
				}

				// Guarda último caixa e a cobertura e assim atualiza o mínimo possível.
				var caixaOriginal = Sistema.UltimoCaixa;
				var coberturaOriginal = Sistema.Cobertura;

				// Obtém as coberturas dos PDVs ativos.
				var coberturasPDV = new Dictionary<int, Data.Cobertura>();
				foreach (var pdv in pdvsAtivos)
				{
					// PDVs with no cover or a cover Id of zero or less are ignored, and a cover
					// shared by several PDVs is processed only once.
					if (pdv.Cobertura != null && pdv.Cobertura.Id > 0)
					{
						if (coberturasPDV.ContainsKey(pdv.Cobertura.Id))
							continue;
						coberturasPDV.Add(pdv.Cobertura.Id, pdv.Cobertura);
					}
				}
				try
				{
				if (!Util.IsNullOrEmpty(coberturasPDV))
				{
					// Atualiza encerrantes dos bicos em CNETRetaguarda.
					foreach (var cobertura in coberturasPDV.Values)
					{
						// The cover is registered before the lookup below, which chooses the till
						// among this cover's participants.
						Sistema.RegistrarCobertura(cobertura);
						// Pega o PDV com último caixa aberto entre os participantes da cobertura.
						var ultimoCaixaPDVResponsavelFechamentoEncerrantes = RenlaZa.Business.PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(true, false);
						// A cover whose responsible till is missing or not open is skipped, and
						// its meters are left unchanged.
						if (ultimoCaixaPDVResponsavelFechamentoEncerrantes == null || ultimoCaixaPDVResponsavelFechamentoEncerrantes.Status != TiposStatusCaixa.Aberto)
						{
							if (Sistema.GerarLogsAdicionais)
								Util.GerarLog(TiposLog.Replicacao, "O último caixa do PDV responsável pelos encerrantes não está aberto (Cobertura " + cobertura.Id.ToString() + ")");
							continue;
						}
						// Points the global last till at this cover's till before the meter update
						// runs.
						Sistema.UltimoCaixa = ultimoCaixaPDVResponsavelFechamentoEncerrantes;
						Abastecimento.AtualizarEncerrantesBicosTurno(ultimoCaixaPDVResponsavelFechamentoEncerrantes, MotivosSolicitacaoEncerrantes.ReplicacaoPeriodicaDosEncerrantes, String.Empty, false, true);
					}
				}
				else
				{
					// This is logged even when additional logging is off.
					Util.GerarLog(TiposLog.Replicacao, "Replicação dos encerrantes NÃO foi realizada pois não foram encontradas coberturas ativas neste banco de dados");
				}

				}
				finally
				{
					// Restaura último caixa e a cobertura originais.
					Sistema.RegistrarCobertura(coberturaOriginal);
					Sistema.UltimoCaixa = caixaOriginal;
				}

				if (Sistema.GerarLogsAdicionais)
					Util.GerarLog(TiposLog.Replicacao, "Atualização dos encerrantes concluída (preparação para replicação)");
			}
			catch (Exception e)
			{
				// Every exception ends here and is only logged, so the caller never receives a
				// failure from this method.
				Util.GerarLog(TiposLog.Replicacao, "ERRO ao tratar replicação de encerrantes: " + Util.GetExceptionDetails(e));
			}
		}

	}
}
