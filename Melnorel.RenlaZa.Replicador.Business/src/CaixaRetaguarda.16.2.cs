/*
 * Builds NHibernate criteria queries that load the rows with given ids for a replicated table name
 * from the local session, and runs two replication tasks that use them. The first task pulls one
 * row from the back office and passes it to Processar as an inclusion. The second rewrites
 * pump-nozzle encerrantes for each coverage used by active PDVs. That pass temporarily switches
 * the global Sistema coverage and current caixa, then restores them. It is throttled by a
 * timestamp field.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Misc;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Data;

namespace Melnorel.RenlaZa.Replicador.Business
{
	public partial class CaixaRetaguarda
	{
		private DateTime dataHoraUltimaVerificacaoExistenciaParametroClassificacaoProdutoPFWin = DateTime.MinValue;

		/// <summary>
		/// The table name is matched after ToUpper, so "venda" and "VENDA" give the same query, and
		/// a null name throws NullReferenceException. Several names share one builder:
		/// TROCA_CLIENTE_VENDA, ATUALIZACAO_DOC_FISCAL and VINCULO_VENDA_NF all reload whole Venda
		/// rows.
		/// </summary>
		public ICriteria ObterInstrucao(string tabela, string[] ids)
		{
			switch (tabela.ToUpper())
			{
				case "ECF":
					return obterInstrucaoECF(ids);

				case "VENDA":
					return obterInstrucaoVenda(ids);

				case "CAIXA":
					return obterInstrucaoCaixa(ids);

				case "CAIXA_RESPONSAVEL":
					return obterInstrucaoCaixaResponsavel(ids);

				case "REDUCAOZ":
					return obterInstrucaoReducaoZ(ids);

				case "MOVIMENTO_CAIXA":
					return obterInstrucaoMovimentoCaixa(ids);

				case "AFERICAO":
					return obterInstrucaoAfericao(ids);

				case "HAVER_ADIANTAMENTO":
					return obterInstrucaoHaverAdiantamento(ids);

				case "QUITACAO":
					return obterInstrucaoQuitacao(ids);

				case "VENDA_LANCAMENTO_MANUAL":
					return obterInstrucaoVendaLancamentoManual(ids);

				case "TROCA_CLIENTE_VENDA":
					return obterInstrucaoVenda(ids);

				case "DETALHE_PGTO_CARTAO":
					return obterInstrucaoDetalhePgtoCartao(ids);

				case "MEDICAO_FISICA":
					return obterInstrucaoMedicaoFisica(ids);

				case "TRANSFERENCIA_ESTOQUE":
					return obterInstrucaoTransferenciaEstoque(ids);

				case "LOCAL_ESTOQUE_PRODUTO":
					return obterInstrucaoLocalEstoqueProduto(ids);

				case "TROCA_FORMAS_PGTO":
					return obterInstrucaoTrocaFormasPgto(ids);

				case "ATUALIZACAO_DOC_FISCAL":
					return obterInstrucaoVenda(ids);

				case "SITUACAO_NUMERO_PULADO_NFCE":
					return obterInstrucaoSituacaoNumeroPuladoNFCe(ids);

				case "VALE_GERADO":
					return obterInstrucaoValeGerado(ids);

				case "PRECO_COMBUSTIVEL":
					return obterInstrucaoPrecoCombustivel(ids);

				case "VINCULO_VENDA_NF":
					return obterInstrucaoVenda(ids);

				case "ESTOQUE_PROD_INI_DIA":
					return obterInstrucaoEstoqueProdutoInicialDia(ids);

				case "ESTOQUE_COMB_INI_DIA":
					return obterInstrucaoEstoqueCombustivelInicialDia(ids);

				case "PRIMEIRO_DOC_ECF_DIA":
					return obterInstrucaoPrimeiroDocumentoECFDia(ids);

				case "PEDIDO_LEITURA_TANQUES":
					return obterInstrucaoPedidoLeituraTanques(ids);

				// An unknown table name yields null instead of throwing, so callers must check the
				// result before executing it.
				default:
					return null;
			}
		}

		/// <summary>
		/// Like most builders below, this one returns an unexecuted criteria over the mapped
		/// entity, filtered by an IN on Id with the given string ids. The caller decides how to
		/// list the results.
		/// </summary>
		private ICriteria obterInstrucaoPedidoLeituraTanques(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(PedidoLeituraTanques));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoPrimeiroDocumentoECFDia(string[] ids)
		{
			// PRIMEIRO_DOC_ECF_DIA has no entity of its own and is served from InformacoesSistema
			// rows.
			var c = this.Sessao.CreateCriteria(typeof(InformacoesSistema));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoEstoqueCombustivelInicialDia(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(EstoqueCombustivelInicioDia));

			c.Add(Restrictions.In("Id", ids));
			return c;
		}

		private ICriteria obterInstrucaoEstoqueProdutoInicialDia(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(EstoqueProdutoInicioDia));

			c.Add(Restrictions.In("Id", ids));
			return c;
		}

		private ICriteria obterInstrucaoPrecoCombustivel(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(PrecoCombustivel));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoValeGerado(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(ValeGerado));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoSituacaoNumeroPuladoNFCe(string[] ids)
		{
			// SITUACAO_NUMERO_PULADO_NFCE reloads the NFCe entities themselves.
			var c = this.Sessao.CreateCriteria(typeof(NFCe));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoLocalEstoqueProduto(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(EstoqueProdutoLocal));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoTransferenciaEstoque(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(TransferenciaLocalEstoque));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoDetalhePgtoCartao(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(DetalhePagamentoCartao));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoMedicaoFisica(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(MedicaoFisica));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoQuitacao(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Quitacao));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoTrocaFormasPgto(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(TrocaFormasPagamento));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoHaverAdiantamento(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(HaverAdiantamento));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoVendaLancamentoManual(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.VendaLancamentoManual));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoECF(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.ECF));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoCaixa(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.Caixa));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoCaixaResponsavel(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.CaixaResponsavel));

			// Only these columns are selected, and the transformer builds CaixaResponsavel objects
			// from the aliases. The results are not session-tracked entities, and only the listed
			// properties are filled. The Caixa alias is declared after the projection; that works
			// because NHibernate resolves aliases when the query runs.
			c.SetProjection(
				"this.Id".SetAlias(),
				"this.Funcionario.Id".SetAlias(),
				"Caixa.Id".SetAlias(),
				"Caixa.PDV.Id".SetAlias(),
				"Caixa.DataMovimento".SetAlias(),
				"Caixa.Turno".SetAlias());

			c.Add(Restrictions.In("Id", ids));
			c.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.CaixaResponsavel)));

			// An inner join, so a responsible record without a Caixa is left out of the result.
			c.CreateAlias("this.Caixa", "Caixa", NHibernate.SqlCommand.JoinType.InnerJoin);

			return c;
		}

		private ICriteria obterInstrucaoMovimentoCaixa(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.MovimentoCaixa));
			c.Add(Restrictions.In("Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoAfericao(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.Afericao));
			// "this.Id" names the root entity's Id, the same property the other builders reach as
			// "Id".
			c.Add(Restrictions.In("this.Id", ids));

			return c;
		}

		private ICriteria obterInstrucaoReducaoZ(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.ReducaoZ));
			// Projected like CaixaResponsavel, with one row per partial totalizer. For example, a
			// reduction with three totalizers returns three rows before the transformer runs.
			c.SetProjection(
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
				"ECF.NumeroSerie".SetAlias(),
				"TotalizadoresParciais.Id".SetAlias(),
				"TotalizadoresParciais.TipoTotalizadorNumerico".SetAlias(),
				"TotalizadoresParciais.BaseCalculo".SetAlias(),
				"TotalizadoresParciais.ValorTotalizador".SetAlias(),
				"TotalizadoresParciais.Percentual".SetAlias()
			);
			c.Add(Restrictions.In("Id", ids));
			c.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.ReducaoZ)));
			// The left outer join keeps a reduction that has no partial totalizers, returning one
			// row with null totalizer columns. The ECF join below is inner, so reductions without
			// an ECF are dropped.
			c.CreateAlias("this.TotalizadoresParciais", "TotalizadoresParciais", NHibernate.SqlCommand.JoinType.LeftOuterJoin);
			c.CreateAlias("this.ECF", "ECF", NHibernate.SqlCommand.JoinType.InnerJoin);

			return c;
		}

		private ICriteria obterInstrucaoVenda(string[] ids)
		{
			var c = this.Sessao.CreateCriteria(typeof(Data.Venda));
			c.Add(Restrictions.In("this.Id", ids));
			// Sales whose SituacaoNumerica equals Pendente are excluded even when their id is
			// requested. The cast to short matches the mapped column type.
			c.Add(Restrictions.Not(Restrictions.Eq("this.SituacaoNumerica", (short)TiposSituacaoVenda.Pendente)));

			return c;
		}

		/// <summary>
		/// Pulls one row of the named table from the back office and applies it locally as an
		/// inclusion. It returns silently when the back office sends nothing usable.
		/// </summary>
		private void replicarItemAvulsoDeRetaguardaParaCaixa(string nomeTabelaPFWin, string id)
		{
			string comando = Replicador.Retaguarda.ObterInstrucao(nomeTabelaPFWin, new[] { id });
			DataSet ds = Replicador.ComunicacaoRetaguarda.ObterDados(comando);
			// Each level is checked in turn: the DataSet, its tables, the first table's rows and
			// the first row's values. A gap at any level stops the call, so the indexing below
			// cannot fail.
			if (ds == null || ds.IsEmpty() || ds.Tables.IsNullOrEmpty() || ds.Tables[0].Rows.IsNullOrEmpty()
              || ds.Tables[0].Rows[0].ItemArray.IsNullOrEmpty())
			{
				return;
			}

			var registroBD = ds.Tables[0].Rows[0].Field<object>(0);
			// The first column of the first row must convert through Util.ToInt32 to a value above
			// zero. A value of "0", a negative number or a null stops processing.
			if (registroBD == null || Util.ToInt32(registroBD.ToString()) <= 0)
			{
				return;
			}

			// Only the first row is used, even if the back-office query returned more.
			Processar(ds.Tables[0].Rows[0], nomeTabelaPFWin, id, TiposOperacaoReplicacao.Inc);
		}

		/// <summary>
		/// Time of the last completed encerrantes pass. Starting at MinValue makes the first
		/// unforced call pass the throttle.
		/// </summary>
		private DateTime dataHoraUltimaReplicacaoEncerrantes = DateTime.MinValue;
		/// <summary>
		/// Recomputes the nozzle encerrantes for each coverage in use by active PDVs, and only when
		/// pump automation is enabled. Every exception is logged here and not rethrown.
		/// </summary>
		internal void TratarReplicacaoEncerrantesBicos(bool replicacaoForcada)
		{
			try
			{
				// The throttle is in minutes. For example, with the last pass at 10:00 and a call
				// at 10:01:30, the 1.5-minute difference is below 2 and the call returns.
				double tempoMinimoUltimaTentativaReplicacao = 2; //Dois minutos
				if (!replicacaoForcada)
				{
					var dtHoje = DateTime.Now;
					var diferenca = dtHoje.Subtract(dataHoraUltimaReplicacaoEncerrantes);
					if (diferenca.TotalMinutes < tempoMinimoUltimaTentativaReplicacao)
					{
						return;
					}
				}

				// The automation flag is refreshed for the connection running replication before
				// it is read on the next line.
				Sistema.VerificarAtivacaoAutomacaoBombas(Replicador.IdConexaoBancoDadosExecutandoReplicacao);
				if (!Sistema.UtilizaAutomacaoBombas)
				{
					return;
				}

				// Early returns from here on leave the timestamp unchanged, so the next call is
				// not throttled.
				var lstPDVs = PDV.RecuperarPDVsAtivosUsandoEsteBancoDados();
				if (lstPDVs.IsNullOrEmpty())
				{
					if (Sistema.GerarLogsAdicionais)
					{
						Util.GerarLog(TiposLog.EsmaltecServer, "Não foi encontrado PDV ativo neste banco de dados");
					}

					return;
				}

				//Armazenar o caixa atual do CAIXA (DO RETAGUARDA)
				var caixaOriginal = Sistema.UltimoCaixa;
				// Both values are saved because the loop overwrites the global coverage and
				// current caixa.
				var cobOriginal = Sistema.Cobertura;

				//Recupero as coberturas sendo usadas pelos PDVs ativos
				var dicCoberturas = new Dictionary<int, Data.Cobertura>();
				// Coverages are deduplicated by Id. Two PDVs sharing coverage 5 give one entry,
				// and PDVs with no coverage or an Id of zero or less are ignored.
				foreach (var itemPDV in lstPDVs)
				{
					if (itemPDV.Cobertura != null
					  && itemPDV.Cobertura.Id > 0
					  && !dicCoberturas.ContainsKey(itemPDV.Cobertura.Id))
					{
						dicCoberturas.Add(itemPDV.Cobertura.Id, itemPDV.Cobertura);
					}
				}

				if (!dicCoberturas.IsNullOrEmpty())
				{
					foreach (var itemCobertura in dicCoberturas.Values)
					{
						// Each coverage is registered in Sistema before its responsible PDV's last
						// caixa is looked up. This is why the saved coverage is put back after the
						// loop.
						Sistema.RegistrarCobertura(itemCobertura);

						var ultimoCaixaPDVResponsavel = PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(byVendaVeiculo: true, bNivelT: false);
						// A coverage whose responsible caixa is missing or not open is skipped.
						// The other coverages are still processed.
						if (ultimoCaixaPDVResponsavel == null || ultimoCaixaPDVResponsavel.Status != TiposStatusCaixa.Aberto)
						{
							if (Sistema.GerarLogsAdicionais)
							{
								Util.GerarLog(TiposLog.EsmaltecServer, "O último caixa do PDV responsável pelos encerrantes não está aberto (Cobertura " + itemCobertura.Id.ToString() + ")");
							}
							continue;
						}

						//Colocar o caixa do PDV responsável pelos encerrantes
						Sistema.UltimoCaixa = ultimoCaixaPDVResponsavel;

						//Atualizar os encerrantes utilizados na cobertura: vai ser atualizado no último caixa aberto do PDV responsável pelos encerrantes
						Abastecimento.AtualizarEncerrantesBicosTurno(ultimoCaixaPDVResponsavel, MotivosSolicitacaoEncerrantes.Sistema,
						  String.Empty, bGeracaoLocal: false, atualizarEncerrantesTurnosAnteriores: true);
					}
				}
				else
				{
					// This message is written whether or not additional logging is enabled.
					Util.GerarLog(TiposLog.EsmaltecServer, "Replicação dos encerrantes NÃO foi realizada pois não foram encontradas coberturas ativas neste banco de dados");
				}

				//Recolocar a cobertura atual do RETAGUARDA
				Sistema.RegistrarCobertura(cobOriginal);

				//Recolocar o caixa original do CAIXA (DO RETAGUARDA)
				Sistema.UltimoCaixa = caixaOriginal;

				//Armazenar a data/hora de última replicação dos encerrantes (para colocar um timeout de replicação para evitar problemas de multiplas replicações em um intervalo muito curto)
				dataHoraUltimaReplicacaoEncerrantes = DateTime.Now;

				if (Sistema.GerarLogsAdicionais)
				{
					Util.GerarLog(TiposLog.EsmaltecServer, "Atualização dos encerrantes concluída (preparação para replicação)");
				}
			}
			catch (Exception e)
			{
				// The exception is only logged, so the caller cannot tell a failed pass from a
				// skipped one.
				Util.GerarLog(TiposLog.EsmaltecServer, "ERRO ao tratar replicação de encerrantes: " + Util.GetExceptionDetails(e));
			}
		}
	}
}
