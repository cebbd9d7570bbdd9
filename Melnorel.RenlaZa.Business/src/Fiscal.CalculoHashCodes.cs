/*
 * Part of the Fiscal class that gathers data for integrity checks and change-control hashes. The
 * loaders fetch each root entity together with its child collections in one query. Two helpers
 * work on a whole table: one counts and sums its row ids and finds or creates that table's
 * ControleAlteracaoDados record, and the other re-saves rows page by page, queuing update commands
 * and running them every 50. Both helpers rely on per-type table information that is loaded once
 * and looked up by type, falling back to a base type when needed.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.SqlCommand;

using Melnorel.RenlaZa.Data;

using Melnorel.RenlaZa.Business;

using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using Melnorel.RenlaZa.ImpressoraCheques;

using Fb = FirebirdSql.Data.FirebirdClient;

namespace Melnorel.RenlaZa.Business
{
	public partial class Fiscal
	{
		#region Funções Privadas

		private static List<Data.PreConta> recuperarPreContasParaCalculoHashCodeTotaisTabelas()
		{
			// Buscamos dados de PreConta e seus itens.

			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.PreConta))
				.CreateCriteria("this.Itens", "Itens", JoinType.LeftOuterJoin)
				.SetResultTransformer(new DistinctRootEntityResultTransformer());

			// The item join returns one row per item, so without the distinct-root transformer a
			// PreConta with three items would appear three times in the list.
			List<Data.PreConta> preContas = criteria.List<Data.PreConta>().ToList();

			return preContas;
		}
		
		private static List<Data.VendaLancamentoManual> recuperarVendasLancamentoManualParaCalculoHashCodeTotaisTabelas()
		{
			// Buscamos dados de VendaLancamentoManual e seus itens.

			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.VendaLancamentoManual))
				.CreateCriteria("this.Itens", "Itens", JoinType.LeftOuterJoin)
				.SetResultTransformer(new DistinctRootEntityResultTransformer());

			List<Data.VendaLancamentoManual> vendasLancamentoManual = criteria.List<Data.VendaLancamentoManual>().ToList();

			return vendasLancamentoManual;
		}
		
		private static List<Data.Venda> recuperarVendasParaCalculoHashCodeTotaisTabelas()
		{
			// Buscamos dados de Venda e seus itens, os produtos, combustíveis e serviços associados aos itens, e os combustíveis e seus tipos.

			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.Venda))
				.CreateCriteria("this.Itens", "Itens", JoinType.LeftOuterJoin)
				.CreateCriteria("this.Itens.Produto", "Produto", JoinType.LeftOuterJoin)
				.CreateCriteria("this.Itens.Servico", "Servico", JoinType.LeftOuterJoin)
				.CreateCriteria("this.Itens.Combustivel", "Combustivel", JoinType.LeftOuterJoin)
				.CreateCriteria("this.Itens.Combustivel.Tipo", "TipoCombustivel", JoinType.LeftOuterJoin)
				.SetResultTransformer(new DistinctRootEntityResultTransformer());

			// Four chained left joins multiply rows per item, and the transformer collapses them
			// back to one Venda each. Items with no product, service or fuel are still kept.
			List<Data.Venda> vendas = criteria.List<Data.Venda>().ToList();

			return vendas;
		}
		
		private static List<Data.ReducaoZ> recuperarReducoesZParaCalculoHashCodeTotaisTabelas()
		{
			// Buscamos dados de ReducaoZ, seu ECF e suas listas de TotalizadoresParciais e TotalizadoresNF.

			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.ReducaoZ))
				.CreateCriteria("this.ECF", "ECF", JoinType.InnerJoin)
				.CreateCriteria("this.TotalizadoresParciais", "TotalizadoresParciais", JoinType.LeftOuterJoin)
				.CreateCriteria("this.TotalizadoresNF", "TotalizadoresNF", JoinType.LeftOuterJoin)
				.SetResultTransformer(new DistinctRootEntityResultTransformer());

			List<Data.ReducaoZ> reducoesZ = criteria.List<Data.ReducaoZ>().ToList();

			return reducoesZ;
		}

		private static void calcularHashCodeTotaisLinhasTabela(InfoControleAlteracaoDadosTabela infoCADT, List<Data.ControleAlteracaoDados> controlesAlteracaoDados, ref Data.ControleAlteracaoDados cad, ref long qtdLinhasFaixaTabela, ref long somaIDsFaixaTabela)
		{
			// Every table handled here must expose an int property named Id, because the cast
			// below unboxes it as int.
			var propriedadeId = infoCADT.TipoDado.GetProperty("Id");

			var linhasFaixaTabela = DAO.RecuperarLista(infoCADT.TipoDado, "Id", null);

			if ( linhasFaixaTabela == null )
				linhasFaixaTabela = new List<object>();
				
			qtdLinhasFaixaTabela = linhasFaixaTabela.Count;

			// Each id is widened to long before summing, so large tables cannot overflow an int.
			// For example, ids 1, 2 and 5 give a count of 3 and a sum of 8.
			somaIDsFaixaTabela = linhasFaixaTabela.Sum(l => (long)((int)propriedadeId.GetValue(l, null)));

			// The whole table was just loaded into the session, so it is cleared before
			// continuing.
			DAO.ForcarLimpezaSessaoAcessoBancoDados();

			// Recuperando ou criando o ControleAlteracaoDados que contém os hash codes calculados para esta tabela.

			cad = encontrarControleAlteracaoDadosEmLista(controlesAlteracaoDados, infoCADT.TipoDado, DateTime.MinValue, null);

			// A new record is only built here and returned through the ref parameter, so saving it
			// is left to the caller.
			if ( cad == null )
			{
				cad = new Data.ControleAlteracaoDados();
				cad.TabelaId = infoCADT.IdTabela;
				cad.Data = DateTime.MinValue;
				cad.ECF = null;
			}
		}

		private static void calcularHashCodesLinhasTabela(InfoControleAlteracaoDadosTabela infoCADT, int qtdLinhasProcessadasLote, ref int ultimoIDProcessado, out int qtdLinhasProcessadas, ref bool avancarProximaTabela, ref List<Data.ComandoBD> comandosBD)
		{
			qtdLinhasProcessadas = 0;

			// Recuperando lote de linhas da tabela.

			var linhasTabela = DAO.RecuperarLista(infoCADT.TipoDado, "Id", null, ultimoIDProcessado + 1, qtdLinhasProcessadasLote);

			// An empty page means the table is finished. qtdLinhasProcessadas stays 0 and the
			// caller moves to the next table.
			if ( Util.IsNullOrEmpty(linhasTabela) )
			{
				avancarProximaTabela = true;
				return;
			}

			var propriedadeId = infoCADT.TipoDado.GetProperty("Id");

			foreach ( var l in linhasTabela )
			{
				comandosBD.Add(new ComandoBD() { Objeto = l, TipoComando = TipoComandoBD.Atualizar });

				// The commands are run in groups of 50. Up to 49 pending commands remain in
				// comandosBD and carry over into the next call.
				if ( comandosBD.Count >= 50 )
				{
					DAO.ExecutarComandosTransacionados(comandosBD, Sistema.Sessao, false);
					comandosBD.Clear();
				}

				// After a page with ids 101 to 150, this holds 150, so the next call starts at
				// 151.
				ultimoIDProcessado = (propriedadeId.GetValue(l, null) as int?).GetValueOrDefault();
				qtdLinhasProcessadas++;
			}
		}
		
		#endregion
		
		#region Informações sobre Tabelas: Requeridas para Controle de Alteração de Dados
		
		public static InfoControleAlteracaoDadosTabela ObterInformacoesControleAlteracaoDadosTabela(Type tipo)
		{
			// The table information is loaded on first use and then reused.
			if ( informacoesControleAlteracaoDadosTabela == null )
				carregarInformacoesControleAlteracaoDadosTabela();

			if ( !informacoesControleAlteracaoDadosTabela.ContainsKey(tipo) )
			{
				// Verificando se existe algum tipo base que combine com este tipo.

				InfoControleAlteracaoDadosTabela iCADT = null;

				// When the exact type is missing, the first key that the type can be assigned to
				// is used. If no key matches, null is returned.
				foreach ( Type key in informacoesControleAlteracaoDadosTabela.Keys )
				{
					if ( key.IsAssignableFrom(tipo) )
					{
						iCADT = informacoesControleAlteracaoDadosTabela[key];
						break;
					}
				}

				return iCADT;
			}

			return informacoesControleAlteracaoDadosTabela[tipo];
		}
		
		#endregion
	}
}
