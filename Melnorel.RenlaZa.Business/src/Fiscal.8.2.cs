/*
 * Loads sales, pre-accounts, manual-entry sales and Z reductions together with their joined
 * children, and supports the data-change control for registered tables. One helper counts a
 * table's rows, sums their Ids and finds or builds that table's control record. Another re-saves a
 * table's rows in batches, resuming after the last Id handled and flushing pending commands every
 * 50. Table info is looked up by type, falling back to a registered base type.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NHibernate.Transform;
using NHibernate.SqlCommand;
using NHibernate.Criterion;
using System.Reflection;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using System.Resources;
using NHibernate;
using AMS.Profile;
using System.Net.NetworkInformation;
using Melnorel.RenlaZa.Gaveta;
using Melnorel.RenlaZa.ImpressoraCheques;
using System.Linq.Expressions;
using System.ServiceModel;
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using System.Runtime.Remoting;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Rotinas ligadas a leitura dos equipamentos fiscais e exportação de dados
	/// </summary>
	public partial class Fiscal
	{
		#region Informações controle alteração dados da base de dados (CAD)

		private static List<PreConta> recuperarPreContasParaCalculoHashCodeTotaisTabelas()
		{
			var preContas = Sistema.Sessao.CreateCriteria<PreConta>()
				.CreateCriteria( "this.Itens", "Itens", JoinType.LeftOuterJoin )
				.SetResultTransformer( new DistinctRootEntityResultTransformer() )
				.List<PreConta>();

			return preContas.ToList();
		}

		private static List<VendaLancamentoManual> recuperarVendasLancamentoManualParaCalculoHashCodeTotaisTabelas()
		{
			var vendasLancamentoManual = Sistema.Sessao.CreateCriteria<VendaLancamentoManual>()
				.CreateCriteria( "this.Itens", "Itens", JoinType.LeftOuterJoin )
				.SetResultTransformer( new DistinctRootEntityResultTransformer() )
				.List<VendaLancamentoManual>();

			return vendasLancamentoManual.ToList();
		}

		private static List<Venda> recuperarVendasParaCalculoHashCodeTotaisTabelas()
		{
			var vendas = Sistema.Sessao.CreateCriteria<Venda>()
				.CreateCriteria( "this.Itens", "Itens", JoinType.LeftOuterJoin )
				.CreateCriteria( "this.Itens.Produto", "Produto", JoinType.LeftOuterJoin )
				.CreateCriteria( "this.Itens.Servico", "Servico", JoinType.LeftOuterJoin )
				.CreateCriteria( "this.Itens.Combustivel", "Combustivel", JoinType.LeftOuterJoin )
				.CreateCriteria( "this.Itens.Combustivel.Tipo", "TipoCombustivel", JoinType.LeftOuterJoin )
				.SetResultTransformer( new DistinctRootEntityResultTransformer() )
				.List<Venda>();

			return vendas.ToList();
		}

		private static List<ReducaoZ> recuperarReducoesZParaCalculoHashCodeTotaisTabelas()
		{
			var reducoesZ = Sistema.Sessao.CreateCriteria<ReducaoZ>()
				.CreateCriteria( "this.ECF", "ECF", JoinType.InnerJoin )
				.CreateCriteria( "this.TotalizadoresParciais", "TotalizadoresParciais", JoinType.LeftOuterJoin )
				.CreateCriteria( "this.TotalizadoresNF", "TotalizadoresNF", JoinType.LeftOuterJoin )
				.SetResultTransformer( new DistinctRootEntityResultTransformer() )
				.List<ReducaoZ>();

			return reducoesZ.ToList();
		}
			
		private static void calcularHashCodeTotaisLinhasTabela( InfoControleAlteracaoDadosTabela infoCADT, 
			List<ControleAlteracaoDados> controlesAlteracaoDados, 
			ref ControleAlteracaoDados cad, 
			ref long qtdLinhasFaixaTabela, 
			ref long somaIDsFaixaTabela )
		{
			// A null result is replaced by an empty list, so the count and the sum below both
			// become zero.
			var objetos = DAO.RecuperarLista( infoCADT.TipoDado, "Id", ( List<string> ) null );
			if ( objetos == null )
				objetos = new List<object>();
			PropertyInfo propriedadeId = infoCADT.TipoDado.GetProperty( "Id" );
			qtdLinhasFaixaTabela = objetos.Count;
			// Ids are widened to long before summing. Example: Ids 3, 5 and 9 give a count of 3
			// and a sum of 17.
			somaIDsFaixaTabela = objetos.Sum( obj => 
						Convert.ToInt64( propriedadeId.GetValue( obj, null ) ) );

			// Runs only after the count and sum are taken from the loaded objects.
			DAO.ForcarLimpezaSessaoAcessoBancoDados();

			// Looks for the table-wide record, with minimum date and no ECF. When none exists, one
			// is built with those same values and handed back through the ref parameter without
			// being saved here.
			cad = Fiscal.encontrarControleAlteracaoDadosEmLista( controlesAlteracaoDados, infoCADT.TipoDado , DateTime.MinValue, null );
			if ( cad == null )
			{
				cad = new ControleAlteracaoDados();
				cad.TabelaId = infoCADT.IdTabela;
				cad.Data = DateTime.MinValue;
				cad.ECF = null;
			}
		}

		private static void calcularHashCodesLinhasTabela( InfoControleAlteracaoDadosTabela infoCADT, 
			int qtdLinhasProcessadasLote, 
			ref int ultimoIDProcessado,
			out int qtdLinhasProcessadas,
			ref bool avancarProximaTabela,
			ref List<ComandoBD> comandosBD )
		{
			qtdLinhasProcessadas = 0;
			// Asks for the next batch, starting after the last Id processed and limited to the
			// batch size.
			var objetos = DAO.RecuperarLista( infoCADT.TipoDado, "Id", ( List<string> ) null, ultimoIDProcessado + 1, qtdLinhasProcessadasLote );
			if ( Util.IsNullOrEmpty( objetos ) )
			{
				// An empty batch marks this table as finished, so the caller moves on to the next
				// table.
				avancarProximaTabela = true;
				return;
			}

			PropertyInfo propriedadeId = infoCADT.TipoDado.GetProperty( "Id" );
			foreach ( object objeto in objetos )
			{
				comandosBD.Add(
					new ComandoBD()
					{
						Objeto = objeto,
						TipoComando = TipoComandoBD.Atualizar
					}
				);

				// Commands below 50 stay in the shared list for the caller to send, since the list
				// is passed by ref.
				if ( comandosBD.Count >= 50 )
				{
					// A cada 50 linhas faz um pacote e envia para o banco
					DAO.ExecutarComandosTransacionados( 
						comandosBD,
						Sistema.Sessao,
						false );

					comandosBD.Clear();
				}

				// Kept after each row so the next call resumes after it.
				ultimoIDProcessado = ( propriedadeId.GetValue( objeto, null ) as int? ).GetValueOrDefault();
				qtdLinhasProcessadas++;
			}
		}
		#endregion

		public static InfoControleAlteracaoDadosTabela ObterInformacoesControleAlteracaoDadosTabela( Type tipo )
		{
			// The table-info map is loaded on first use.
			if ( informacoesControleAlteracaoDadosTabela == null )
				carregarInformacoesControleAlteracaoDadosTabela();

			if ( !informacoesControleAlteracaoDadosTabela.ContainsKey( tipo ) )
			{
				InfoControleAlteracaoDadosTabela infoCADatabaseT = null;
				// The first registered type assignable from the requested one wins, in key
				// iteration order. Null is returned when none matches.
				foreach ( var type in informacoesControleAlteracaoDadosTabela.Keys )
					if ( type.IsAssignableFrom( tipo ) )
					{
						infoCADatabaseT = informacoesControleAlteracaoDadosTabela[ type ];
						break;
					}
				return infoCADatabaseT;
			}
			else
				return informacoesControleAlteracaoDadosTabela[ tipo ];
		}
	}
}
