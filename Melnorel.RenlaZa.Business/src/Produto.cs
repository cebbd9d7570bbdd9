/*
 * Static business layer for products in a point-of-sale cashier. It works through the shared
 * NHibernate session in Sistema.Sessao and through ComandoBD lists that
 * DAO.ExecutarComandosTransacionados applies in one transaction. Lookups turn typed text into a
 * product by barcode, scale label or ID, and are limited by the level-1 coverage rule built in
 * adicionarFiltroProdutoNivel1Cobertura. Stock changes go through AlterarEstoqueProduto, which
 * expands kits into their components recursively and updates total, reserved and shelf-location
 * stock. The shelf screen flow reads shelf stock, sales and transfers for the current shift, saves
 * the typed transfers and turns leftover balance into pre-bills or fiscal receipts. Two static
 * fields keep a cached product count and a lazily opened scale connection between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Melnorel.RenlaZa.Data;
using NHibernate;
using System.Data;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections;

namespace Melnorel.RenlaZa.Business {
	/// <summary>
	/// Holds no state apart from the two static fields below, so every method runs against whatever
	/// session, coverage and last cashier Sistema holds at call time.
	/// </summary>
	public static class Produto {
		/// <summary>
		/// Cached total product count that ConsultarEstoqueAtual(List&lt;int&gt;) uses to choose
		/// between an IN filter and loading every stock row; -1 means not yet counted, and once set
		/// it is not recounted in this class.
		/// </summary>
		private static int quantidadeAproximadaProdutosCadastrados = -1;
		/// <summary>
		/// Scale connection opened by iniciarComunicacaoBalanca on the first weight read and set
		/// back to null after a failed read, so the next read opens it again.
		/// </summary>
		private static ACBrFramework.BAL.ACBrBAL comunicacaoBalanca = null;

		/// <summary>
		/// Solicita a recuperação de um agendamento de alteração de preço de um produto
		/// A recuperação ocorre a partir da sessão atual de acesso ao banco de dados para que os objetos retornem também nessa sessão
		/// </summary>
		public static AgendamentoAlteracaoPreco RecuperarAgendamentoAlteracaoPrecoProduto(int idProduto){
			
			// Returns the first schedule tied to the product, or null when none exists; the null
			// check keeps schedules without a product from being dereferenced.
			AgendamentoAlteracaoPreco retorno = Sistema.Sessao.Query<AgendamentoAlteracaoPreco>().Where( a => a.Produto != null && a.Produto.Id == idProduto ).FirstOrDefault();

			return retorno;
		}

		/// <summary>
		/// Atualiza os preços dos produtos com base no que estiver agendado na entidade AgendamentoAlteracaoPreco, conforme o turno e data informados
		/// </summary>
		public static void RealizarAlteracaoPrecos(DateTime dataMovimento, int turno){		
		
			// Picks every schedule that is due: any earlier movement date, or the same date with a
			// shift number up to the given one. Example: for date D and shift 2, schedules (D-1,
			// 3), (D, 1) and (D, 2) are applied, and (D, 3) waits.
			List<AgendamentoAlteracaoPreco> listaAgendamentos = Sistema.Sessao.Query<AgendamentoAlteracaoPreco>()
				.Where( a => a.DataMovimento < dataMovimento || ( a.DataMovimento == dataMovimento && a.Turno <= turno ) )
				.ToList();

			// Each schedule adds two commands, so the product price update and the schedule
			// removal run in the same transaction below.
			List<ComandoBD> comandos = new List<ComandoBD>();

			foreach( AgendamentoAlteracaoPreco ag in listaAgendamentos ){

				//Este trecho abaixo não fica bonito, esperava mais do doutor Fluent Nhibernate hahaha
				//mas ate o momento era a solução mais usual
				ag.Produto.PrecoCusto = ag.PrecoCusto;
				ag.Produto.PrecoVendaPrazo = ag.PrecoPrazo;
				ag.Produto.PrecoVendaVista = ag.PrecoAVista;
			
				// The product is saved with the copied cost, credit and cash prices, and the
				// schedule is then deleted so the next call does not apply it again.
				comandos.Add(new ComandoBD(){
					Objeto = ag.Produto,
					TipoComando = TipoComandoBD.ctbdAlterar	
				});

				comandos.Add( new ComandoBD(){
					Objeto = ag,
					TipoComando = TipoComandoBD.ctbdExcluir
				});

			}

			DAO.ExecutarComandosTransacionados( comandos );

		}

		/// <summary>
		/// Keeps only products whose level-1 group has no coverage rows (available to every
		/// coverage) or has a row for the current coverage; the left outer join turns the no-rows
		/// case into a null Coberturas.Id. Pass false when the caller already created the
		/// ProdutoNivel1 alias, as obterCriteriaPesquisa does, because NHibernate rejects the same
		/// alias twice.
		/// </summary>
		private static ICriteria adicionarFiltroProdutoNivel1Cobertura(ICriteria criteria, bool adicionarAliasProdutoNivel1) {
			if (adicionarAliasProdutoNivel1) criteria.CreateAlias("this.ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);
			criteria.CreateAlias("this.ProdutoNivel1.Coberturas", "Coberturas", JoinType.LeftOuterJoin);
			criteria.Add(Restrictions.Or(Restrictions.IsNull("Coberturas.Id"), Restrictions.Eq("Coberturas.Cobertura.Id", Sistema.Cobertura.Id)));
			return criteria;
		}

		/// <summary>
		/// Solicita a recuperação de resultados de produto a partir do texto informado
		/// </summary>
		/// <param name="recuperacaoCompleta">Indica se deseja ir até o último nível de referência (lista de nivel1, nivel2, nivel3, lista de códigos de barra, etc, mas quanto mais completo mais lento)</param>
		public static List<Data.Produto> Recuperar( string texto, string campoOrdenacao, out ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out bool recuperacaoCompleta ){
			// The out flag is set to true and never lowered in this method, so the unproxy step at
			// the end runs whenever exactly one product is found.
			recuperacaoCompleta = true;

			modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.Descricao;

			// The text must not be null; trimming and upper-casing happen before any length or
			// digit check, so surrounding spaces do not block barcode or ID detection.
			texto = texto.Trim().ToUpper();

			IList<Data.Produto> listaProdutos = null;

			//Antes de pesquisar pela descrição do produto, verifica se é código de barras, e por último se é o id do produto
			if ( Util.IsNullOrEmpty(listaProdutos) && texto.Length > 6 && Util.ObterApenasNumeros(texto).Equals(texto)){
				// First attempt: text of 7 or more characters that Util.ObterApenasNumeros returns
				// unchanged (digits only) is matched exactly against the product's barcode list,
				// taking at most one product. Example: a 13-digit EAN is looked up here before any
				// other mode.
				ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>();
				criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);
				criteria.CreateAlias("CodigosBarras", "c");
				criteria.Add( Restrictions.Eq("c.CodigoBarra", texto ));
				criteria.SetMaxResults( 1 );
				listaProdutos = criteria.List<Data.Produto>();
				// The mode is reported as Codigo only if this branch ran; when it found nothing, a
				// later branch overwrites the mode or the final check resets it.
				modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.Codigo;
			}

			//Checagem para verificar aqueles produtos que são codigo de barras mas não tem 13 digitos padrão, com prefixo 2
			if(Util.IsNullOrEmpty(listaProdutos) && texto.Length == 13 && texto.StartsWith("2")){
				// Second attempt, for 13-character text starting with 2 that no barcode matched:
				// the product ID is read from the characters after the leading 2, as many as the
				// TamanhoCodigoProduto profile gives. Example: with a profile value of 5, text
				// 2001230004567 gives substring 00123 and ID 123.
				ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>();
				criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);
				criteria.Add( Restrictions.IdEq( Util.ToInt32(texto.Substring(1, Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TamanhoCodigoProduto)))) ));
				criteria.SetMaxResults( 1 );
				listaProdutos = criteria.List<Data.Produto>();	
				modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.CodigoBalanca; // Mudando o tipo para codigo de barras para o baliza o item de venda gerado a partir dessa leitura
			}
			
			// A third attempt treats the text as an ID only when it is a positive integer whose
			// string form equals the text, so 0123, -5 or 12A are not tried; -1 is passed as the
			// fallback for text that does not convert.
			int numero = Util.ToInt32(texto, -1);
			bool pareceNumero = numero > 0 && numero.ToString() == texto;
			// Runs only when the earlier attempts found nothing, so a number of 7 or more digits
			// that is no barcode can still match a product ID.
			if (Util.IsNullOrEmpty(listaProdutos) && pareceNumero) {
				ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>();
				criteria.Add(Restrictions.IdEq(texto));
				criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);
				criteria.SetMaxResults(1);
				listaProdutos = criteria.List<Data.Produto>();
				modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.ID;
			}

			// No match in any mode: the caller gets null rather than an empty list, and the mode
			// is put back to Descricao.
			if(Util.IsNullOrEmpty(listaProdutos)){
				modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.Descricao;
				return null;
			}


			//Caso tenha encontrado apenas 1 produto, trata o proxy
			if( recuperacaoCompleta && listaProdutos.Count == 1)
				listaProdutos[0] = DAO.UnproxyTree<Data.Produto>( listaProdutos[0] );


			// A new List is returned; when one product was found, its slot holds the object given
			// by DAO.UnproxyTree instead of the session proxy.
			return listaProdutos.ToList();

		}

    /// <summary>
    /// Unlike Recuperar, the barcode is used exactly as given, with no trimming, upper-casing,
    /// length or digit checks, and the single result goes through DAO.UnproxyTree.
    /// </summary>
    public static Data.Produto RecuperarPorCodigoBarras(string codBarras) {
      ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>()
        .CreateAlias("CodigosBarras", "c")
        .Add(Restrictions.Eq("c.CodigoBarra", codBarras))
        .SetMaxResults(1)
        ;

      // The coverage filter creates its own ProdutoNivel1 alias here because this criteria has not
      // joined it yet.
      criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);

      return DAO.UnproxyTree<Data.Produto>(criteria.UniqueResult<Data.Produto>());
    }

    /// <summary>
    ///   Pesquisar na tabela CBSIBS pelo Produto e UF
    /// </summary>
    public static CBSIBS RecuperarCBSIBS(Data.Produto produto, string uf) {
      // Pesquisar na tabela CBSIBS pelo Produto e UF
      ICriteria criteria = Sistema.Sessao.CreateCriteria<CBSIBS>()
        .Add(Restrictions.Eq("Produto", produto))
        .Add(Restrictions.Eq("UF", uf))
      ;

      // Retornar o registro
      return DAO.RecuperarObjetoUnicoComCriteria<CBSIBS>(Sistema.Sessao, criteria);
    }

    /// <summary>
    /// Same lookup as RecuperarCBSIBS but on the deferred table: one row per product and state
    /// code, fetched through DAO.RecuperarObjetoUnicoComCriteria.
    /// </summary>
    public static CBSIBSDiferido RecuperarCBSIBSDiferido(Data.Produto produto, string uf) {
      // Pesquisar na tabela CBSIBSDiferido pelo Produto e UF
      ICriteria criteria = Sistema.Sessao.CreateCriteria<CBSIBSDiferido>()
        .Add(Restrictions.Eq("Produto", produto))
        .Add(Restrictions.Eq("UF", uf))
      ;

      // Retornar o registro
      return DAO.RecuperarObjetoUnicoComCriteria<CBSIBSDiferido>(Sistema.Sessao, criteria);
    }

    /// <summary>
    /// Solicita a recuperação de um produto pelo Id
    /// </summary>
    public static Data.Produto RecuperarPorId( int id ){

			// The ID restriction and the coverage filter together mean a product outside the
			// current coverage is not returned even when the ID exists.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>()
				.Add(Restrictions.IdEq(id));

			criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);


			return DAO.UnproxyTree<Data.Produto>( criteria.UniqueResult<Data.Produto>() );

		}

		/// <summary>
		/// Level-1 groups fetched by ID get no coverage filter.
		/// </summary>
		public static ProdutoNivel1 RecuperarProdutoNivel1PorId( int id){
			ICriteria criteria = Sistema.Sessao.CreateCriteria<ProdutoNivel1>()
				.Add(Restrictions.IdEq(id));
			return DAO.UnproxyTree<ProdutoNivel1>( criteria.UniqueResult<ProdutoNivel1>() );
		}

		/// <summary>
		/// Solicita a recuperação de todos os produtos em ordenação informada
		/// </summary>
		public static List<Data.Produto> RecuperarTodos(string campoOrdenacao){

			// Barcodes are not joined by default, which keeps one projected row per product.
			return RecuperarTodos( campoOrdenacao, false );

		}


		/// <summary>
		/// Solicita a recuperação de todos os produtos em ordenação informada
		/// </summary>
		public static List<Data.Produto> RecuperarTodos(string campoOrdenacao, bool recuperarCodigosBarras){

			// Projection-only query: the transformer builds Produto objects holding just the
			// projected properties, and obterCriteriaPesquisa clears the session before building
			// it.
			ICriteria criteria = obterCriteriaPesquisa( recuperarCodigosBarras );
			criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Produto)));
			
			// False because obterCriteriaPesquisa already joined ProdutoNivel1 under that alias.
			criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, false);
			
			// Only active, cashier-replicated, sellable, non-consumable products are listed; the
			// same four conditions are repeated in the other listings below.
			criteria.Add( Restrictions.Eq( "Ativo", true ) );
			criteria.Add( Restrictions.Eq( "ReplicarParaCaixa", true ) );
			criteria.Add( Restrictions.Eq( "PermitirVenda", true ) );
			criteria.Add( Restrictions.Eq( "MaterialConsumo", false ) );

			// campoOrdenacao must name a mapped property of Produto, and the order is ascending.
			criteria.AddOrder( new NHibernate.Criterion.Order(campoOrdenacao, true) );

			IList<Data.Produto> listaProdutos = criteria.List<Data.Produto>();
			// An empty result gives null, not an empty list, so callers must test for null.
			if (Util.IsNullOrEmpty(listaProdutos))
				return null;

			return listaProdutos.ToList();

		}

		/// <summary>
		/// Solicita a recuperação de todos os produtos em ordenação informada
		/// </summary>
		public static List<Data.Produto> RecuperarTodosPropriedadesCompletas(string campoOrdenacao, bool recuperarApenasProdutosDestaCobertura){

			// Loads full entities instead of projections, so the objects are complete but the
			// query is heavier than RecuperarTodos.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>();

			// The coverage filter is optional here; with false, products of every coverage are
			// listed.
			if (recuperarApenasProdutosDestaCobertura) criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);

			criteria.Add( Restrictions.Eq( "Ativo", true ) );
			criteria.Add( Restrictions.Eq( "ReplicarParaCaixa", true ) );
			criteria.Add( Restrictions.Eq( "PermitirVenda", true ) );
			criteria.Add( Restrictions.Eq( "MaterialConsumo", false ) );

			criteria.AddOrder( new NHibernate.Criterion.Order(campoOrdenacao, true) );


			IList<Data.Produto> listaProdutos = criteria.List<Data.Produto>();
			if (Util.IsNullOrEmpty(listaProdutos))
				return null;

			return listaProdutos.ToList();

		}

		/// <summary>
		/// The null cast selects the overload taking products, which then applies no product
		/// restriction.
		/// </summary>
		public static List<EstoqueProdutoLocal> RecuperarTodosEstoquesReferentesCoberturaAtual() {
			return RecuperarEstoquesReferentesCoberturaAtual((List<Data.Produto>)null);
		}

		/// <summary>
		/// Recupera o estoque de todos os produtos referentes à cobertura atual (this).
		/// Caso informado o parâmetro produtos com a lista de produtos a serem considerados, não considera todo o estoque da cobertura atual
		/// </summary>
		public static List<EstoqueProdutoLocal> RecuperarEstoquesReferentesCoberturaAtual( List<Data.Produto> produtos ){

			// Stock rows per product and location, limited to locations of the current coverage
			// (Sistema.NumeroCobertura) and to sellable products.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>();
			
			// With no product list, the join carries no ID condition; otherwise the product IDs
			// are placed in the join's condition.
			if (Util.IsNullOrEmpty(produtos))
				criteria.CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin);
			else
				criteria.CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin, Restrictions.In("Produto.Id", produtos.Select(p => p.Id).ToArray() ));

			criteria.CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura));
			
			criteria.Add(Restrictions.Eq("Produto.Ativo", true));
			criteria.Add(Restrictions.Eq("Produto.ReplicarParaCaixa", true));
			criteria.Add(Restrictions.Eq("Produto.PermitirVenda", true));
			criteria.Add(Restrictions.Eq("Produto.MaterialConsumo", false));

			criteria.AddOrder( new NHibernate.Criterion.Order("Produto.Id", true));

			// Rows are ordered by product ID and returned through
			// DAO.RecuperarListaObjetosComCriteriaEUnproxyTree with depth 3.
			return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<EstoqueProdutoLocal>( Sistema.Sessao, criteria, 3 );
		}

		/// <summary>
		/// Variant filtered by level-2 IDs on the joined product; with null or empty input it lists
		/// all stock of the current coverage, like the other overload.
		/// </summary>
		public static List<EstoqueProdutoLocal> RecuperarEstoquesReferentesCoberturaAtual(List<int> idsProdutosNivel2)
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>();

			if (Util.IsNullOrEmpty(idsProdutosNivel2))
				criteria.CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin);
      else
				criteria.CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin, Restrictions.In("ProdutoNivel2.Id", idsProdutosNivel2));

			criteria.CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura));

			criteria.Add(Restrictions.Eq("Produto.Ativo", true));
			criteria.Add(Restrictions.Eq("Produto.ReplicarParaCaixa", true));
			criteria.Add(Restrictions.Eq("Produto.PermitirVenda", true));
			criteria.Add(Restrictions.Eq("Produto.MaterialConsumo", false));

			criteria.AddOrder(new Order("Produto.Id", true));

			return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<EstoqueProdutoLocal>(Sistema.Sessao, criteria, 3);
		}

		/// <summary>
		/// Builds the projection query used by RecuperarTodos: fixed product and level-1 columns,
		/// plus barcode columns when requested.
		/// </summary>
		private static ICriteria obterCriteriaPesquisa(bool recuperarCodigosBarras) {

			//Limpa a sessão atual de acesso ao banco de dados na interface para que futuros resultados pesquisados sejam novos objetos, evitando conflitos
			//Será limpo na anterior de acesso ao banco de produtos pois assim todos os outros objetos relacionados (DependentObjects + Codigos barras + Seções + Limpar novamente seção) terá resultados atualizados
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			//Para otimizar os resultados, este método recupera apenas as propriedades necessárias para exibição
			List<IProjection> projecoes = new List<IProjection>(){
				Projections.Property("this.Id").SetAlias("this.Id"),
				Projections.Property("this.Descricao").SetAlias("this.Descricao"),
				Projections.Property("this.DescricaoAbreviada").SetAlias("this.DescricaoAbreviada"),
				Projections.Property("this.UnidadeVenda").SetAlias("this.UnidadeVenda"),
				Projections.Property("this.CT").SetAlias("this.CT"),
				Projections.Property("this.PercentualICMS").SetAlias("this.PercentualICMS"),
				Projections.Property("this.PercentualReducaoICMS").SetAlias("this.PercentualReducaoICMS"),
				Projections.Property("this.CTO").SetAlias("this.CTO"),
				Projections.Property("this.PrecoVendaVista").SetAlias("this.PrecoVendaVista"),
				Projections.Property("this.PrecoVendaPrazo").SetAlias("this.PrecoVendaPrazo"),
				Projections.Property("this.Ativo").SetAlias("this.Ativo"),
				Projections.Property("this.CodigoNCM").SetAlias("this.CodigoNCM"),
				Projections.Property("this.QuantidadeComponentes").SetAlias("this.QuantidadeComponentes"),
				Projections.Property("this.PermitirVenda").SetAlias("this.PermitirVenda"),
				Projections.Property("this.MaterialConsumo").SetAlias("this.MaterialConsumo"),
				Projections.Property("ProdutoNivel1.Id").SetAlias("ProdutoNivel1.Id"),
				Projections.Property("ProdutoNivel1.Descricao").SetAlias("ProdutoNivel1.Descricao")
			};


			// The inner join drops products without a level-1 group and provides the alias the
			// level-1 projections depend on.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>()
				.CreateAlias("ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);
			

			// With barcodes, the left outer join gives one row per barcode, so a product with
			// three barcodes comes back as three projected rows, while a product with none still
			// appears once.
			if (recuperarCodigosBarras) {
				criteria.CreateAlias("CodigosBarras", "CodigosBarras", JoinType.LeftOuterJoin);
				projecoes.Add(Projections.Property("CodigosBarras.Id").SetAlias("CodigosBarras.Id"));
				projecoes.Add(Projections.Property("CodigosBarras.CodigoBarra").SetAlias("CodigosBarras.CodigoBarra"));
			}


			// The projection is set after every alias exists, so the barcode properties can
			// resolve.
			criteria.SetProjection(projecoes.ToArray());


			return criteria;

		}

		/// <summary>
		///   Converter o CT em formato de objeto (TiposTributacaoItemVenda) para o CT em int (TiposCT)
		/// </summary>
		/// <param name="tipoTributo">Objeto TiposTributacaoItemVenda para ser convertido em TiposCT</param>
		/// <returns>Retorna o TiposCT referente ao TiposTributacaoItemVenda passado por parâmetro</returns>
		public static TiposCT ConverterTributoEmCT(TiposTributacaoItemVenda tipoTributo) {
			// Maps each item tax type to its CT; ITVNaoTributado and any value not listed fall to
			// the non-taxed CT.
			TiposCT ct;

			// Converter o CT em formato de objeto para o CT em int 
			switch (tipoTributo) {
				case TiposTributacaoItemVenda.ITVIcmsInternoTodoDispositivo:
					ct = TiposCT.CTTributacaoStrInternoTodosDispositivos;
					break;
				case TiposTributacaoItemVenda.ITVICMSNaoTributado:
					ct = TiposCT.CTTributacaoStrIcmsNaoTributado;
					break;
				case TiposTributacaoItemVenda.ITVIcmsExterno:
					ct = TiposCT.CTTributacaoStrExterno;
					break;
				case TiposTributacaoItemVenda.ITVIcmsIsento:
					ct = TiposCT.CTTributacaoStrIsento;
					break;
				case TiposTributacaoItemVenda.ITVIcmsSubstituicaoTributaria:
					ct = TiposCT.CTTributacaoStrSubstituicaoTributaria;
					break;
				case TiposTributacaoItemVenda.ITVISSQN:
					ct = TiposCT.CTTributacaoStrISSQN;
					break;
				case TiposTributacaoItemVenda.ITVNaoTributado:
				default:
					ct = TiposCT.CTTributacaoStrNaoTributado;
					break;
			}

			return ct;
		}

    /// <summary>
    /// Components are loaded once per product object: after the first query the list and the
    /// ListaComponentesConsultada flag stay on the product, and later calls return that list
    /// without reading the database again.
    /// </summary>
    public static List<Componente> RecuperarComponentes(Data.Produto produtoPai) {
      if (produtoPai.ListaComponentesConsultada)
        return produtoPai.ListaComponentes;

      // The inner join on ProdutoComponente keeps only component rows that have a component
      // product.
      ICriteria criteria = Sistema.Sessao.CreateCriteria<Componente>()
        .CreateAlias("ProdutoComponente", "ProdutoComponente", JoinType.InnerJoin)
        .Add(Restrictions.Eq("ProdutoPai", produtoPai));

      List<Componente> lista = criteria.List<Componente>().ToList();


      produtoPai.ListaComponentes = lista;
      produtoPai.ListaComponentesConsultada = true;

      return lista;
    }

    /// <summary>
    /// Retorna a lista de produtos que possuem componentes informando apenas os valores ID e QuantidadeComponentes
    /// </summary>
    /// <returns></returns>
    public static List<Data.Produto> RecuperarProdutosComComponentes() {
      // Only products with a component count above zero are returned, as full entities.
      ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>()
        .Add(Restrictions.Gt("QuantidadeComponentes", 0))
      ;

      return criteria.List<Data.Produto>().ToList();
    }

		/// <summary>
		/// Solicita a consulta da quantidade atual de estoque de um produto no banco de dados
		/// </summary>
		public static double ConsultarEstoqueAtual(int idProduto) {
			// Defaults to the total quantity, without subtracting reserved stock.
			return ConsultarEstoqueAtual ( idProduto, false );
		}

    /// <summary>
    /// Solicita a consulta da quantidade atual de estoque de um produto no banco de dados
    /// </summary>
    public static double ConsultarEstoqueAtual(int idProduto, bool subtrairEstoqueReservado) {
      // Reads one stock row through a four-property projection; the transformer builds the
      // EstoqueProduto instead of loading a session entity.
      ICriteria criteria = Sistema.Sessao.CreateCriteria<EstoqueProduto>()
				.SetProjection(new IProjection[]{
					Projections.Property("this.Id").SetAlias("this.Id"), 
					Projections.Property("this.Quantidade").SetAlias("this.Quantidade"),
					Projections.Property("this.QuantidadeReservada").SetAlias("this.QuantidadeReservada"), 
					Projections.Property("this.Produto.Id").SetAlias("this.Produto.Id"),
				})
          .Add(Restrictions.Eq("Produto.Id", idProduto))
          .SetMaxResults(1)
				.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(EstoqueProduto)))
				;

			EstoqueProduto retorno = criteria.UniqueResult<EstoqueProduto>();

      // A product with no stock row counts as zero stock.
      if (retorno == null)
        return 0;

      // With the flag, QuantidadeRealDisponivel is used instead of Quantidade; both are rounded to
      // three decimals, so 2.00049 gives 2.
      if ( subtrairEstoqueReservado )
        return Math.Round( retorno.QuantidadeRealDisponivel, 3 );

      return Math.Round( retorno.Quantidade, 3 );
    }

    /// <summary>
    /// Shorthand for a plain stock change: no sale item, not a kit component and not a
    /// cancellation, so no kit movement record can be written.
    /// </summary>
    public static void AlterarEstoqueProduto(Data.Produto produto, double quantidadeAlteradaEstoqueTotal, double quantidadeAlteradaEstoqueReservado, EstoqueProdutoLocal estoqueProdutoLocal, List<Componente> componentesKit, Data.Funcionario atendente) {
			AlterarEstoqueProduto(produto, quantidadeAlteradaEstoqueTotal, quantidadeAlteradaEstoqueReservado, estoqueProdutoLocal, componentesKit, atendente, null, false, false);
		}

    /// <summary>
    /// Adiciona ou subtrai quantidade no estoque atual do produto (conforme parametro informado) no banco de dados
    /// </summary>
    public static void AlterarEstoqueProduto(Data.Produto produto, double quantidadeAlteradaEstoqueTotal, double quantidadeAlteradaEstoqueReservado, EstoqueProdutoLocal estoqueProdutoLocal, List<Componente> componentesKit, Data.Funcionario atendente, ItemVenda itemVenda, bool alterandoEstoqueComponenteKit, bool cancelandoVendaProduto) {

      //Faz um tratamento para caso a lista de componentes do kit esteja nula, dar lazy load na lista de componentes do kit (para poder atualizar o estoque dos componentes)
      if (Util.IsNullOrEmpty(componentesKit) && produto.TipoKitProdutos != TiposKitProdutos.ktpNaoEKit && produto.QuantidadeComponentes > 0) 
        componentesKit = RecuperarComponentes(produto);
      


      // A kit never changes its own stock: when a component list exists (passed in, or loaded
      // above for a kit with components), the change goes to each component instead. Example: a
      // change of -2 on a kit whose component has Quantidade 3 becomes -6 on that component,
      // rounded to three decimals.
      if (!Util.IsNullOrEmpty(componentesKit)) {

				//Quando o produto é um kit de produtos, o estoque do produto não é considerado, apenas o estoque dos produtos componentes

				foreach (Componente c in componentesKit) {
					
					//Condições para que o estoque por local esteja habilitado, seja gravado e também atualizado na interface
					//Com base no número do PDV do atendente
					//Recupera o local de estoque correspondente a cobertura do PDV, e mais especificamente a prateleira do atendente
					//Acontece aqui pois é realmente o produto nivel 2 os que estão localizados nas prateleiras
					//Mas em teoria apenas os kits (estoque pai) que são agrupados, os componentes continuam com suas características individuais
					EstoqueProdutoLocal estoqueLocalComponente = null;
					// Each component gets its own shelf stock row only when the
					// HabilitarEstoquePorPrateleira profile is s; the kit's own
					// estoqueProdutoLocal is never forwarded, so without the profile only total
					// stock changes for components.
					if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarEstoquePorPrateleira) == "s")
						estoqueLocalComponente = RecuperarLocalEstoqueReferenteProdutoAtendente(c.ProdutoComponente, atendente);

					//Faz um tratamento para caso a lista de componentes do kit esteja nula, dar lazy load na lista de componentes do kit (para poder atualizar o estoque dos componentes)
					List<Componente> componentesKitComponente = null;
					// Nested kits load their own components, so the recursion below goes down
					// every level until it reaches products without components.
					if (c.ProdutoComponente.TipoKitProdutos != TiposKitProdutos.ktpNaoEKit && c.ProdutoComponente.QuantidadeComponentes > 0)
						componentesKitComponente = RecuperarComponentes(c.ProdutoComponente);

					// The recursive call is flagged as a component change, which is what allows a
					// kit movement record for the component's shelf location.
					AlterarEstoqueProduto(c.ProdutoComponente, Math.Round(quantidadeAlteradaEstoqueTotal * c.Quantidade, 3), Math.Round(quantidadeAlteradaEstoqueReservado * c.Quantidade, 3), estoqueLocalComponente, componentesKitComponente, atendente, itemVenda, true, cancelandoVendaProduto );
				}
			} else {

				// Non-kit path: reads the stock row, applies both deltas and saves, with up to
				// three attempts.
				EstoqueProduto informacoesEstoque = null;

				//Realiza mais de 1 tentativa, para fazer nova tentativa de atualização caso seja gerado algum erro na BD na atualização, como por exemplo uma tentativa em paralelo
				int maxTentativas = 3;
				double quantidadeLocalOriginal = estoqueProdutoLocal != null ? estoqueProdutoLocal.Quantidade : 0;
				double quantidadeReservadaLocalOriginal = estoqueProdutoLocal != null ? estoqueProdutoLocal.QuantidadeReservada : 0;
				// An exception in any step waits 200 ms and tries again; only the third failure is
				// logged, and the method then goes on without raising the error.
				for (int numeroTentativa = 1; numeroTentativa <= maxTentativas; numeroTentativa++) {

					try {

						List<ComandoBD> comandos = new List<ComandoBD>();

						List<int> listaIdsProdutos = new List<int>();
						listaIdsProdutos.Add(produto.Id);
						if (Sistema.GerarLogsAdicionais)
							Util.GerarLog(TiposLog.tplInformacao, "Vai consultar estoque atual de produto");
						// The stock row is read again on every attempt through the list overload,
						// which filters by the single ID.
						informacoesEstoque = ConsultarEstoqueAtual(listaIdsProdutos).FirstOrDefault();
						if (Sistema.GerarLogsAdicionais)
							Util.GerarLog(TiposLog.tplInformacao, "Consultou estoque atual de produto");

						// A product with no stock row is left unchanged: the loop ends and nothing
						// is saved, not even the shelf stock.
						if (informacoesEstoque == null){
              break;
            }

						// Example: quantity 10 with total delta -2.5, and reserved 1 with reserved
						// delta -1.5, give quantity 7.5 and reserved -0.5, which the check below
						// raises to 0.
						informacoesEstoque.Quantidade = Math.Round(informacoesEstoque.Quantidade + quantidadeAlteradaEstoqueTotal, 3);
						informacoesEstoque.QuantidadeReservada = Math.Round(informacoesEstoque.QuantidadeReservada + quantidadeAlteradaEstoqueReservado, 3);
						informacoesEstoque.DataHoraUltimaAlteracao = DateTime.Now;
            if (informacoesEstoque.QuantidadeReservada < 0 )
              informacoesEstoque.QuantidadeReservada = 0;

            comandos.Add(new ComandoBD(informacoesEstoque, TipoComandoBD.ctbdAlterar));

						// Shelf stock is touched only when a row was passed and at least one delta
						// is not zero.
						if (estoqueProdutoLocal != null && ( quantidadeAlteradaEstoqueTotal != 0 || quantidadeAlteradaEstoqueReservado != 0 ) ) {
              //Vai atualizar também o estoque do local do estoque caso exista registro para ele com produto específico e cobertura específica
              
              estoqueProdutoLocal.Quantidade = Math.Round(quantidadeLocalOriginal + quantidadeAlteradaEstoqueTotal, 3);
              estoqueProdutoLocal.QuantidadeReservada = Math.Round(quantidadeReservadaLocalOriginal + quantidadeAlteradaEstoqueReservado, 3);
              if(estoqueProdutoLocal.QuantidadeReservada < 0 )
                estoqueProdutoLocal.QuantidadeReservada = 0;

              // The kit movement record that may follow is prepared only for component changes of
              // a sale item with a non-zero total delta outside a cancellation, so cancelling
              // leaves the recorded movement as it was.
              comandos.Add(new ComandoBD(estoqueProdutoLocal, TipoComandoBD.ctbdAlterar));

              //Cria o registro da movimentação da baixa de estoque do kit, para que armazenar o resumo das quantidades de cada componente que compõem cada kit vendido
              if (itemVenda != null && alterandoEstoqueComponenteKit && quantidadeAlteradaEstoqueTotal != 0 && !cancelandoVendaProduto)
                prepararComandoRegistroMovimentacaoEstoqueLocalComponenteKit(itemVenda, estoqueProdutoLocal, quantidadeAlteradaEstoqueTotal, ref comandos); 

            }
							
						if(Sistema.GerarLogsAdicionais)
							Util.GerarLog(TiposLog.tplInformacao, "Vai efetivar comandos de atualização de estoque");
						// The stock row, the shelf row and any movement record are written in one
						// transaction.
						DAO.ExecutarComandosTransacionados(comandos);
						if(Sistema.GerarLogsAdicionais)
							Util.GerarLog(TiposLog.tplInformacao, "Efetivou comandos de atualização de estoque");
					} catch (Exception ex) {
						Thread.Sleep(200);
						if (numeroTentativa >= maxTentativas)
							Util.GerarLog(TiposLog.tplInformacao, "ERRO ATUALIZANDO ESTOQUE DE PRODUTOS: " + ex.Message);
						continue;
					}
					// Reached only after a successful save, ending the retries.
					break;
				}

				if (Sistema.GerarLogsAdicionais)
					Util.GerarLog(TiposLog.tplInformacao, "Finalizando atualização de estoque");

				//Executa o Evict para evitar problemas de atualizar a entidade em algum momento posterior sem o efetivo controle de transações realizado para efetuar as alterações necessarias (problema com sincronização que ocorre)
				try {
					// Eviction runs only when DAO.LazyLoad is on; an error while evicting is
					// logged and does not stop the method.
					if (DAO.LazyLoad) {
						if (informacoesEstoque != null)
							Sistema.Sessao.Evict(informacoesEstoque);
            if (estoqueProdutoLocal != null)
              Sistema.Sessao.Evict(estoqueProdutoLocal);
					}
				} catch (Exception ex) {
					Util.GerarLog(TiposLog.tplInformacao, "ERRO na atualização de estoque, ao tentar remover os objetos da sessão: " + Util.GetExceptionDetails( ex ));
				}
				if (Sistema.GerarLogsAdicionais)
					Util.GerarLog(TiposLog.tplInformacao, "Finalizou atualização de estoque");

			}
			
		}

    /// <summary>
    /// Keeps one movement row per sale item, component and location, adding to it on each stock
    /// change. The stock delta is negated, so a decrease of 6 is recorded as 6 moved, and a second
    /// decrease of 2 on the same row makes it 8.
    /// </summary>
    private static void prepararComandoRegistroMovimentacaoEstoqueLocalComponenteKit(ItemVenda itemVenda, EstoqueProdutoLocal estoqueProdutoLocal, double quantidadeAlteradaEstoqueTotal, ref List<ComandoBD> comandos) {

      ICriteria criteria = Sistema.Sessao.CreateCriteria<MovimentoEstoqueLocalComponentesKits>()
        .Add( Restrictions.Eq("ItemVenda", itemVenda ))
        .Add( Restrictions.Eq("ProdutoComponente", estoqueProdutoLocal.Produto ))
        .Add( Restrictions.Eq("LocalEstoque", estoqueProdutoLocal.LocalEstoque))
        .SetMaxResults(1)
      ;

      // At most one existing row is taken for the item, component and location.
      MovimentoEstoqueLocalComponentesKits movimentoLocalEstoque = criteria.UniqueResult<MovimentoEstoqueLocalComponentesKits>();

      quantidadeAlteradaEstoqueTotal *= -1;

      if (movimentoLocalEstoque != null) {
        movimentoLocalEstoque.QuantidadeMovimentada = Math.Round(movimentoLocalEstoque.QuantidadeMovimentada + quantidadeAlteradaEstoqueTotal, 3 );
        comandos.Add(new ComandoBD(movimentoLocalEstoque, TipoComandoBD.ctbdAlterar));
      }else {
        movimentoLocalEstoque = new MovimentoEstoqueLocalComponentesKits {
          ItemVenda = itemVenda,
          ProdutoComponente = estoqueProdutoLocal.Produto,
          LocalEstoque = estoqueProdutoLocal.LocalEstoque,
          QuantidadeMovimentada = quantidadeAlteradaEstoqueTotal
        };
        comandos.Add(new ComandoBD(movimentoLocalEstoque, TipoComandoBD.ctbdInserir));
      }

    }


    /// <summary>
    /// Uses the session passed in instead of Sistema.Sessao, so callers can read a sale item's kit
    /// movement rows inside their own session.
    /// </summary>
    public static IList<MovimentoEstoqueLocalComponentesKits> RecuperarMovimentacaoEstoqueLocalComponentesKit(ISession sessao, ItemVenda itemVenda) {

      ICriteria criteria = sessao.CreateCriteria<MovimentoEstoqueLocalComponentesKits>()
        .Add(Restrictions.Eq("ItemVenda", itemVenda))
      ;

      return criteria.List<MovimentoEstoqueLocalComponentesKits>();

    }


    /// <summary>
    /// Solicita a consulta da quantidade atual de estoque de um produto no banco de dados, no local de estoque referente à cobertura atual
    /// </summary>
    /// <param name="idProduto"></param>
    /// <returns></returns>
    public static EstoqueProdutoLocal ConsultarEstoqueAtualReferenteCoberturaAtual(int idProduto) {
			// Returns the first stock row of the product in any location of the current coverage,
			// or null; with several locations in one coverage only one of them is returned.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>()
					.Add(Restrictions.Eq("this.Produto.Id", idProduto))
					.CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
				.SetMaxResults(1);
			return (EstoqueProdutoLocal)criteria.UniqueResult();
		}

    /// <summary>
    /// Solicita a consulta da quantidade atual de estoque de um produto no banco de dados, no local de estoque referente à cobertura passada por parametro
    /// </summary>
    /// <param name="idProduto"></param>
    /// <param name="numeroPDV">Número do PDV para poder recuperar o número da cobertura que o PDV pertence</param>
    /// <returns></returns>
    public static EstoqueProdutoLocal ConsultarEstoqueAtualReferenteCoberturaPDVEspecifico(int idProduto, int numeroPDV) {
      // Subquery giving the coverage of the PDV with the given ID, compared with each location's
      // coverage in the join.
      DetachedCriteria dcRecuperarCoberturaComNumYRej = DetachedCriteria.For<Data.PDV>()
         .Add(Restrictions.IdEq(numeroPDV))
         .SetProjection(Projections.Alias(Projections.Property("Cobertura.Id"), "Cobertura.Id"));

      ICriteria criteria = Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>()
        .Add(Restrictions.Eq("this.Produto.Id", idProduto))
        .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Subqueries.PropertyEq("LocalEstoque.Cobertura.Id" , dcRecuperarCoberturaComNumYRej))
          .SetMaxResults(1)
      ;

      // Null when the PDV's coverage has no stock row for the product.
      return criteria.UniqueResult<EstoqueProdutoLocal>();
    }

    /// <summary>
    /// Solicita a consulta da quantidade atual de estoque de um produto no banco de dados, no local específico de armazenamento em uma determinada cobertura
    /// </summary>
    public static EstoqueProdutoLocal ConsultarEstoqueAtualPorLocalEstoque(int idProduto, int idLocalEstoque) {
      // Direct lookup by product and location IDs, with no coverage or sellability filter.
      ICriteria criteria = Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>()
          .Add(Restrictions.Eq("this.Produto.Id", idProduto))
          .Add(Restrictions.Eq("this.LocalEstoque.Id", idLocalEstoque))
          .SetMaxResults(1);
      return criteria.UniqueResult<EstoqueProdutoLocal>();
    }

    /// <summary>
    /// Consulta o estoque de uma lista de produtos
    /// </summary>
    public static List<EstoqueProduto> ConsultarEstoqueAtual(List<int> idsProdutos) {
      ICriteria criteria;
      if (DAO.LazyLoad) {
        criteria = Sistema.Sessao.CreateCriteria<EstoqueProduto>();
      } else {
        criteria = Sistema.Sessao.CreateCriteria<EstoqueProduto>();
      }

      // For several IDs the filter depends on size: the product count is read once and cached, and
      // IN is used only when the IDs are fewer than half the products and at most 1500. Example:
      // with 10000 products, 800 IDs use IN, while 3000 IDs load every stock row and leave
      // matching by product to the caller.
      if (idsProdutos.Count > 1) {
        // Avaliar se somente getThen carregar os objetos necessários (baixa quantidade de produtos ativos) ou se será melhor carregar todo o estoque do setor por questões de performance
        if (quantidadeAproximadaProdutosCadastrados == -1) {
          ICriteria criteriaRecuperarQtdAproximadaProdutosCad = Sistema.Sessao.CreateCriteria<Data.Produto>()
              .SetProjection(Projections.Count("Id"));
          quantidadeAproximadaProdutosCadastrados = criteriaRecuperarQtdAproximadaProdutosCad.UniqueResult<int>();
        }
        if (idsProdutos.Count < (quantidadeAproximadaProdutosCadastrados / 2) && idsProdutos.Count <= 1500)
          criteria.Add(Restrictions.In("Produto.Id", idsProdutos.ToArray()));
      } else {
        // One ID uses a plain equality filter; the list must not be empty.
        criteria.Add(Restrictions.Eq("Produto.Id", idsProdutos[0]));
      }
      return criteria.List<EstoqueProduto>().ToList();
    }

    /// <summary>
    /// Recupera todos os produtos que sao do ticket car dedicado, para atualizacao da tabela de estoca no swe da pdc
    /// </summary>
    /// <returns></returns>
    public static List<ProdutoTicket> ObterProdutosTicketCarTEFDedicado() {
      // Builds ticket entries for active products whose level-1 group has a positive ticket code.
      List<ProdutoTicket> listaProdutos = new List<ProdutoTicket>();

      ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>()
        .SetProjection(
                    Projections.Property("this.Id").SetAlias("this.Id"),
                Projections.Property("this.Descricao").SetAlias("this.Descricao"),
                Projections.Property("this.PrecoVendaVista").SetAlias("this.PrecoVendaVista"),
                Projections.Property("this.Ativo").SetAlias("this.Ativo"),
                Projections.Property("ProdutoNivel1.CodigoTicketTefDedicado").SetAlias("ProdutoNivel1.CodigoTicketTefDedicado")
        )
        .CreateAlias("ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);

      // Projection plus transformer gives partial Produto objects holding only the five projected
      // values, with ProdutoNivel1 filled from its alias.
      criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Produto)));

      criteria.Add(Restrictions.Eq("this.Ativo", true));
      criteria.Add(Restrictions.IsNotNull("ProdutoNivel1.CodigoTicketTefDedicado"));
      criteria.Add(Restrictions.Gt("ProdutoNivel1.CodigoTicketTefDedicado", 0));

      IList<Data.Produto> produtos = criteria.List<Data.Produto>();
      if(!Util.IsNullOrEmpty(produtos)) {
        foreach(Data.Produto p in produtos) {
          ProdutoTicket produtoTicket = new ProdutoTicket();
          // The entry ID is the fiscal item code from Venda.ObterCodigoFiscalItem rather than the
          // product ID, and a missing price or ticket code becomes 0.
          produtoTicket.Id = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.tevProduto, p);
          produtoTicket.Descricao = p.Descricao;
          produtoTicket.CodHost = p.ProdutoNivel1.CodigoTicketTefDedicado.GetValueOrDefault();
          produtoTicket.PrecoUnitario = p.PrecoVendaVista.GetValueOrDefault();

          listaProdutos.Add(produtoTicket);


        }
      }

      return listaProdutos;
    }

    /// <summary>
    /// Recupera toda a lista de produtos nivel 1 de todas as coberturas
    /// </summary>
    /// <returns></returns>
    public static List<ProdutoNivel1> RecuperarTodosProdutoNivel1() {
      // By default, level-1 groups of every coverage are listed.
      return RecuperarTodosProdutoNivel1(false);
    }

    /// <summary>
    /// Recupera toda a lista de produtos nivel 1 destinadas para cobertura,
    /// dependendo do parâmetro apenasDisponiveisParaEstaCobertura ele retornará 
    /// todos os cadastrados no sistema como tal ou apenas os destinados a cobertura atual.
    /// </summary>
    /// <returns></returns>
    public static List<ProdutoNivel1> RecuperarTodosProdutoNivel1(bool apenasDisponiveisParaEstaCobertura) {
      ICriteria criteria = Sistema.Sessao.CreateCriteria<ProdutoNivel1>()
        .AddOrder(new Order("Id", true));
      // Same coverage rule as adicionarFiltroProdutoNivel1Cobertura, applied straight to level-1
      // groups: no coverage rows, or a row for the current coverage.
      if (apenasDisponiveisParaEstaCobertura) {
        criteria.CreateAlias("this.Coberturas", "Coberturas", JoinType.LeftOuterJoin);
        criteria.Add(Restrictions.Or(Restrictions.IsNull("Coberturas.Id"), Restrictions.Eq("Coberturas.Cobertura.Id", Sistema.Cobertura.Id)));
      }
      return criteria.List<ProdutoNivel1>().ToList();
    }

    public static List<ProdutoNivel2> RecuperarProdutosNivel2ContemProdutosEstoqueCoberturaAtual() {
      // Subquery of distinct level-2 IDs of sellable products that have a stock row in any
      // location of the current coverage; the outer query returns those level-2 groups ordered by
      // ID, unproxied to depth 2.
      DetachedCriteria dcRecuperarProdutoNiveis = DetachedCriteria.For<EstoqueProdutoLocal>()
        .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin)
        .CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin)
        .Add(Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
        .Add(Restrictions.Eq("Produto.Ativo", true))
        .Add(Restrictions.Eq("Produto.ReplicarParaCaixa", true))
        .Add(Restrictions.Eq("Produto.PermitirVenda", true))
        .Add(Restrictions.Eq("Produto.MaterialConsumo", false))
      .SetProjection(Projections.Distinct(Projections.Property("Produto.ProdutoNivel2.Id")));
      ICriteria criteria = Sistema.Sessao.CreateCriteria<ProdutoNivel2>()
        .Add(Subqueries.PropertyIn("Id", dcRecuperarProdutoNiveis))
        .AddOrder(new Order("Id", true));

      return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ProdutoNivel2>(Sistema.Sessao, criteria, 2);
    }


    public static List<ProdutoNivel2> RecuperarTodosProdutoNivel2() {
      return RecuperarTodosProdutoNivel2(false);
    }

    /// <summary>
    /// With the flag, a level-2 group is kept only when its level-1 group passes the coverage rule.
    /// </summary>
    public static List<ProdutoNivel2> RecuperarTodosProdutoNivel2(bool apenasDisponiveisParaEstaCobertura) {
      ICriteria criteria = Sistema.Sessao.CreateCriteria<ProdutoNivel2>()
        .AddOrder(new Order("Id", true));
      if (apenasDisponiveisParaEstaCobertura) {
        criteria.CreateAlias("this.ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);
        criteria.CreateAlias("this.ProdutoNivel1.Coberturas", "Coberturas", JoinType.LeftOuterJoin);
        criteria.Add(Restrictions.Or(Restrictions.IsNull("Coberturas.Id"), Restrictions.Eq("Coberturas.Cobertura.Id", Sistema.Cobertura.Id)));
      }
      return criteria.List<ProdutoNivel2>().ToList();
    }

    /// <summary>
    /// Recupera o CodigoBarraProduto a partir de um código de barras passado por parâmetro
    /// </summary>
    /// <param name="codigoBarras"></param>
    /// <returns></returns>
    public static CodigoBarraProduto RecuperarCodigoBarrasProduto(string codigoBarras) {

      // Returns a partial barcode object with its ID, code and the product's ID and description,
      // or null when the code is unknown.
      ICriteria criteria = Sistema.Sessao.CreateCriteria<CodigoBarraProduto>();
      criteria.CreateAlias("this.Produto", "Produto", JoinType.InnerJoin);
      criteria.SetProjection(
        Projections.Property("Id").SetAlias("Id"),
        Projections.Property("CodigoBarra").SetAlias("CodigoBarra"),
        Projections.Property("Produto.Id").SetAlias("Produto.Id"),
        Projections.Property("Produto.Descricao").SetAlias("Produto.Descricao")
      );

      criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(CodigoBarraProduto)));

      criteria.Add(Restrictions.Eq("CodigoBarra", codigoBarras));

      CodigoBarraProduto cbProduto = criteria.UniqueResult<CodigoBarraProduto>();
      return cbProduto;
    }

    /// <summary>
    /// Recupera uma lista de CodigoBarraProduto a partir de códigos de barras passados por parâmetro
    /// </summary>
    public static List<CodigoBarraProduto> RecuperarCodigosBarrasProdutos(List<string> codigosBarras) {

      // Batch version using IN over all the given codes; returns null instead of an empty list
      // when none match.
      ICriteria criteria = Sistema.Sessao.CreateCriteria<CodigoBarraProduto>();
      criteria.CreateAlias("this.Produto", "Produto", JoinType.InnerJoin);
      criteria.SetProjection(
        Projections.Property("Id").SetAlias("Id"),
        Projections.Property("CodigoBarra").SetAlias("CodigoBarra"),
        Projections.Property("Produto.Id").SetAlias("Produto.Id"),
        Projections.Property("Produto.Descricao").SetAlias("Produto.Descricao")
      );

      criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(CodigoBarraProduto)));

      criteria.Add(Restrictions.In("CodigoBarra", codigosBarras));

      IList<CodigoBarraProduto> cbProduto = criteria.List<CodigoBarraProduto>();
      if (cbProduto == null || cbProduto.Count == 0)
        return null;

      return cbProduto.ToList();
    }

    /// <summary>
    /// No row limit (0 leaves out FIRST) and no description filter.
    /// </summary>
    public static List<DadosProdutoConsulta> RecuperarDadosProdutosConsulta() {
      return RecuperarDadosProdutosConsulta(0, null);
    }

    /// <summary>
    /// Recupera uma lista de DadosProdutoConsulta a partir de filtros de ordenação, descrição e quantidade de resultados máxmios
    /// </summary>
    public static List<DadosProdutoConsulta> RecuperarDadosProdutosConsulta(int maxResults, string descricaoLike) {
      // Each space-separated word becomes its own LIKE condition joined with AND, and each word is
      // bound as a parameter. Example: ARROZ TIPO adds conditions on :palavra0 and :palavra1 with
      // %ARROZ% and %TIPO%, so both words must appear, in any order.
      string whereDescricao = string.Empty;
      List<string> valoresFiltroDescricao = new List<string>();
      if (!Util.IsNullOrTrimEmpty(descricaoLike))
      {
        string[] palavrasFiltro = descricaoLike.Split(new char[] { ' ' });
        foreach (string palavra in palavrasFiltro) {
          whereDescricao += $" AND p.descricao like :palavra{ valoresFiltroDescricao.Count }";
          valoresFiltroDescricao.Add("%" + palavra + "%");
        }
      }
      // Raw Firebird SQL: FIRST n limits rows when maxResults is positive, the coverage ID is
      // written in as a number, and the description words stay parameters; the coverage rule is
      // the same as in the criteria queries.
      string query = $@"
                select {(maxResults > 0 ? "FIRST " + maxResults.ToString() : string.Empty)}
                  p.produto_id,
                  p.descricao,
                  p.descricao_abreviada,
                  ep.quantidade,
                  p.und_venda,
                  p.ct,
                  p.per_icms,
                  p.per_reducao_icms,
                  p.qtd_componentes,
                  p.codigo_ncm,
                  pn1.descricao as descri_pn1,
                  p.prc_ven_vista,
                  p.prc_ven_prazo,
                  ep.quantidade_reservada,
                  p.codigo_cest
                  from produto p
                  left join estoque_produto ep on p.produto_id = ep.produto_id
                  left join produto_nivel1 pn1 on p.produto_nivel1_id = pn1.produto_nivel1_id
                  left join produto_nivel1_cobertura pn1c on pn1.produto_nivel1_id = pn1c.produto_nivel1_id
                  where p.sn_ativo = 1 and p.sn_permitir_venda = 1 and p.sn_material_consumo = 0 and p.REPLICAR_CAIXA = 1 and (pn1c.produto_nivel1_cobertura_id is null or pn1c.cobertura_id = {Sistema.Cobertura.Id}){whereDescricao}
                  order by p.descricao
            ";

      // The session is cleared so this consultation does not mix with entities cached by earlier
      // work.
      DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
      var queryResult = Sistema.Sessao.CreateSQLQuery(query);
      for (int indiceParametro = 0; indiceParametro < valoresFiltroDescricao.Count; indiceParametro++)
        queryResult.SetParameter("palavra" + indiceParametro.ToString(), valoresFiltroDescricao[indiceParametro]);
      // Rows come back as object arrays whose indexes follow the select list, so changing the
      // select means changing the indexes below.
      IList result = queryResult.List();
      List<DadosProdutoConsulta> listaRetorno = new List<DadosProdutoConsulta>();
      foreach(object[] row in result)
      {
        DadosProdutoConsulta dados = new DadosProdutoConsulta();
        dados.Id = (row[0] as int?).GetValueOrDefault();
        dados.Descricao = row[1] as string;
        dados.DescricaoAbreviada = row[2] as string;
        if (dados.DescricaoAbreviada != null)
          dados.DescricaoAbreviada = dados.DescricaoAbreviada.Trim();
        // Shown stock is quantity minus reserved, from indexes 3 and 13, with missing values taken
        // as 0. Example: 12 and 2.5 give 9.5.
        dados.EstoqueAtualColunaGrid = Math.Round((row[3] as double?).GetValueOrDefault() - (row[13] as double?).GetValueOrDefault(), 3);
        dados.UnidadeVenda = row[4] as int?;
        dados.CT = (row[5] as int?).GetValueOrDefault();
        dados.PercentualICMS = row[6] as double?;
        dados.PercentualReducaoICMS = row[7] as double?;
        dados.QuantidadeComponentes = (row[8] as int?).GetValueOrDefault();
        dados.CodigoNCM = row[9] as string;
        dados.DescricaoTipoProdutoNivel1 = row[10] as string;
        dados.PrecoVendaVista = row[11] as double?;
        dados.PrecoVendaPrazo = row[12] as double?;
        dados.CodigoCEST = row[14] as string;
        listaRetorno.Add(dados);
      }

      return listaRetorno;
    }

    /// <summary>
    /// Retorna um dicionario contendo os IDs e as quantidades do produto recuperadas na tabela
    /// transferencia_local_estoque no turno atual até o momento
    /// </summary>
    public static Dictionary<int, double> ObterQuantidadeTotalProdutosTransferidosNoTurno(List<int> idsProdutos) {
      // Sums the transfers of the current date, shift and coverage per product, as signed
      // quantities keyed by product ID.
      Dictionary<int, double> retorno = new Dictionary<int, double>();
      // IDs are sent in chunks of at most 1500 per IN condition, and each full chunk is removed
      // from the caller's list, so the list passed in loses those IDs. Example: 3200 IDs run as
      // 1500, 1500 and 200, leaving the last 200 in the caller's list.
      int quantidadeMaximaCondicaoIn = 1500;
      bool encerrar = false;
      do {
        ICriteria criteria = Sistema.Sessao.CreateCriteria<TransferenciaLocalEstoque>()
          .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
            .Add(Restrictions.Eq("this.DataMovimento", Sistema.UltimoCaixa.DataMovimento))
            .Add(Restrictions.Eq("this.Turno", (int) Sistema.UltimoCaixa.Turno));
        // With no IDs, one query takes every transfer of the shift that has a product.
        if (Util.IsNullOrEmpty(idsProdutos)) {
          criteria
            .Add(Restrictions.IsNotNull("this.Produto"))
            .Add(Restrictions.Gt("this.Produto.Id", 0));
          encerrar = true;
        } else {
          List<int> idsProdutosCondicaoIn;
          if (idsProdutos.Count > quantidadeMaximaCondicaoIn) {
            idsProdutosCondicaoIn = idsProdutos.GetRange(0, quantidadeMaximaCondicaoIn);
            idsProdutos.RemoveRange(0, quantidadeMaximaCondicaoIn);
          } else {
            idsProdutosCondicaoIn = idsProdutos;
            encerrar = true;
          }
          criteria
            .Add(Restrictions.In("this.Produto.Id", idsProdutosCondicaoIn));
        }
        criteria.SetProjection(
          Projections.ProjectionList()
            .Add(Projections.Property("this.Produto.Id").SetAlias("this.Produto.Id"))
            .Add(Projections.Property("this.TipoOperacaoNumerico").SetAlias("this.TipoOperacaoNumerico"))
            .Add(Projections.Property("this.Quantidade").SetAlias("this.Quantidade")));
        IList result = criteria.List();
        // Operation type 2 is stored as a negative quantity; every other type counts as positive.
        foreach (object[] row in result) {
          int idProduto = Util.ToInt32(row[0].ToString());
          double quantidade = Util.ToDouble(row[2].ToString());
          if (Util.ToInt16(row[1].ToString()) == 2)
            quantidade *= -1;
          retorno[idProduto] = retorno.ContainsKey(idProduto) ? retorno[idProduto] + quantidade : quantidade;
        }
      } while (!encerrar);
      return retorno;
    }

    /// <summary>
    /// Saves the transfers typed for the shift: each product's transfer is created, updated or
    /// deleted, and shelf stock moves only by the difference from what was already saved.
    /// </summary>
    private static void efetivarTransferenciasLocalEstoque(List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas) {
      LocalEstoque localEstoque = Produto.RecuperarLocalEstoqueReferenteCoberturaAtual();

      // Without a location for the current coverage, the user is told and nothing is saved.
      if(localEstoque == null) {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível efetivar as transferências, pois não foi encontrado o local de estoque referente à cobertura atual", TiposMensagem.tpmErro);
        return;
      }

      List<TransferenciaLocalEstoque> transferenciasJaExistentes = RecuperarTransferenciasEstoqueJaExistentes(listaTransferenciasLancadas);
      List<EstoqueProdutoLocal> estoquesProdutosLocalEstoque = recuperarEstoquesReferentesCoberturaAtual(listaTransferenciasLancadas);

			List<ComandoBD> comandos = new List<ComandoBD>();
			foreach ( EstoqueProdutoLocalResumoTurno item in listaTransferenciasLancadas ){
        // Products with no shelf stock row in the current coverage are skipped.
        EstoqueProdutoLocal estoqueProdutoLocal = obterEstoqueLocalRespectivoProduto(estoquesProdutosLocalEstoque, item.Produto.Id);

        //Caso chegue até este ponto, deveria ter algo bem errado, pois no fluxo não deveria encontrar nenhuma transferência sem os dados de estoque
        //Ao encontrar, descarta os registros
        if(estoqueProdutoLocal == null)
          continue;

        // The difference between the typed relative quantity and the one already saved decides the
        // shelf stock change. Example: saved +5 and typed +8 give +3; typed 0 with saved +5 gives
        // -5 and deletes the transfer.
        double quantidadeRelativaJaRecuperadaBD = 0;
        double quantidadeRelativaDigitadaNaGrid = item.QtdTransferidaDigitadaGridRelativa;

        TransferenciaLocalEstoque transfJaExistente = obterTransferenciaLocalEstoqueRespectivaProduto(transferenciasJaExistentes, item.Produto.Id);
        if (transfJaExistente != null)
          quantidadeRelativaJaRecuperadaBD = transfJaExistente.QuantidadeRelativa;

        //A redução da qtd apresentada da transferência ocorreu, efetivando o valor resultado, seja para criar a transferência ou reduzir o estoque, da forma correta
        double diferenca = Math.Round( quantidadeRelativaDigitadaNaGrid - quantidadeRelativaJaRecuperadaBD, 3);
        // Zero typed means no transfer for the shift: an existing one is deleted and none is
        // created.
        if (quantidadeRelativaDigitadaNaGrid == 0) {
          if (transfJaExistente != null)
            comandos.Add(new ComandoBD(transfJaExistente, TipoComandoBD.ctbdExcluir));
        } else {
          //O produto tem um novo saldo de estoque
          TransferenciaLocalEstoque novaTransf = transfJaExistente != null ? transfJaExistente : new TransferenciaLocalEstoque() {
            DataMovimento = Sistema.UltimoCaixa.DataMovimento,
            Turno = (int) Sistema.UltimoCaixa.Turno,
            LocalEstoque = localEstoque,
            Produto = item.Produto,
          };
          // The transfer keeps the typed operation type and the absolute quantity, the direction
          // being carried by the type, as the negative sign for type 2 in
          // ObterQuantidadeTotalProdutosTransferidosNoTurno shows; it is saved through
          // ctbdRegistrarNaFilaReplicacao.
          novaTransf.TipoOperacao = item.TipoOperacaoDigitadoGrid.GetValueOrDefault();
          novaTransf.Quantidade = Math.Abs(quantidadeRelativaDigitadaNaGrid);
          novaTransf.ColocarNaFilaReplicacao = true;
          comandos.Add(new ComandoBD(novaTransf, TipoComandoBD.ctbdRegistrarNaFilaReplicacao));
        }

        //Só altera o estoque diretamente caso alguma diferença tenha sido gerada, pois caso contrário a lógica de alteração de estoque irá se repetir
        if (diferenca != 0) {
          estoqueProdutoLocal.Quantidade = Math.Round(estoqueProdutoLocal.Quantidade + diferenca, 3);
          // Only the difference is added, so saving the same grid twice changes stock once.
          comandos.Add(new ComandoBD(estoqueProdutoLocal, TipoComandoBD.ctbdAlterar));
        }

      }

			// All transfer and stock commands go in one transaction, which is skipped when nothing
			// changed.
			if (comandos.Count > 0)
				DAO.ExecutarComandosTransacionados( comandos );

		}

    /// <summary>
    /// Linear search by product ID; null when the product has no stock row in the list.
    /// </summary>
    private static EstoqueProdutoLocal obterEstoqueLocalRespectivoProduto(List<EstoqueProdutoLocal> estoquesProdutosLocalEstoque, int idProduto) {

      EstoqueProdutoLocal retorno = null;

      retorno = estoquesProdutosLocalEstoque.FirstOrDefault(e => e.Produto.Id == idProduto);

      return retorno;
    }

    /// <summary>
    /// Turns the grid rows into the product list expected by
    /// RecuperarEstoquesReferentesCoberturaAtual.
    /// </summary>
    private static List<EstoqueProdutoLocal> recuperarEstoquesReferentesCoberturaAtual(List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas) {
      return RecuperarEstoquesReferentesCoberturaAtual(listaTransferenciasLancadas.Select(t => t.Produto).ToList());
    }

		/// <summary>
		/// First transfer of the product in the list, or null.
		/// </summary>
		private static TransferenciaLocalEstoque obterTransferenciaLocalEstoqueRespectivaProduto(List<TransferenciaLocalEstoque> listaTransferencias, int idProduto) {
			TransferenciaLocalEstoque retorno = null;

			retorno = listaTransferencias.FirstOrDefault( t => t.Produto.Id == idProduto );

			return retorno;
		}

		/// <summary>
		/// Transfers already saved for the current coverage, movement date and shift, limited to
		/// the grid's products.
		/// </summary>
		private static List<TransferenciaLocalEstoque> RecuperarTransferenciasEstoqueJaExistentes( List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas ){

			ICriteria criteria = Sistema.Sessao.CreateCriteria<TransferenciaLocalEstoque>()
				.CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
				.Add( Restrictions.Eq( "this.DataMovimento", Sistema.UltimoCaixa.DataMovimento ) )
				.Add( Restrictions.Eq( "this.Turno", (int)Sistema.UltimoCaixa.Turno ) )
				.Add( Restrictions.In( "this.Produto.Id", listaTransferenciasLancadas.Select( t => t.Produto.Id ).ToArray() ) );

			return criteria.List<TransferenciaLocalEstoque>().ToList();

		}

		/// <summary>
		/// First stock location of the current coverage, or null when it has none.
		/// </summary>
		public static LocalEstoque RecuperarLocalEstoqueReferenteCoberturaAtual(){
			ICriteria criteria = Sistema.Sessao.CreateCriteria<LocalEstoque>()
				.Add(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura))
				.SetMaxResults(1);

			return (LocalEstoque)criteria.UniqueResult();
		}

		/// <summary>
		/// Stores the count typed for each shelf stock row with one shared timestamp;
		/// RecuperarMovimentacaoEstoquesPrateleiraNesteTurno brings that count back for 30 minutes
		/// afterwards.
		/// </summary>
		public static void ArmazenarQuantidadeContadaProdutosEstoqueLocal(List<EstoqueProdutoLocalResumoTurno> listaItens){
			List<ComandoBD> comandos = new List<ComandoBD>();

			List<EstoqueProdutoLocal> estoquesProdutosLocalEstoqueCoberturaAtual = RecuperarEstoquesReferentesCoberturaAtual( listaItens.Select( i => i.Produto ).ToList() );

			DateTime agora = DateTime.Now;
			foreach (EstoqueProdutoLocal e in estoquesProdutosLocalEstoqueCoberturaAtual){

				e.DataHoraUltimaContagem = agora;
				// Each stock row was fetched for a product taken from listaItens, so a matching
				// item is expected; First throws if none matches.
				e.UltimaQtdContada = listaItens.First( i => i.Produto.Id == e.Produto.Id ).QtdContadaDigitadaGrid;

				comandos.Add(new ComandoBD(e, TipoComandoBD.ctbdAlterar ));

			}

			DAO.ExecutarComandosTransacionados(comandos);

		}

		/// <summary>
		/// Runs the shelf screen from start to end: checks location and stock, asks permission,
		/// shows the grid, saves typed transfers and sends leftover balance to pre-bills or fiscal
		/// receipts. canceladoPeloUsuario becomes true whenever the flow stops on a refusal or an
		/// unfinished step.
		/// </summary>
		public static void ApresentarTelaTransferenciasLocalEstoque(bool fechandoCaixa, bool tratarSaldoRemanescente, out bool canceladoPeloUsuario ){
			canceladoPeloUsuario = false;
			// The session is cleared so the screen starts from database values rather than cached
			// entities.
			Sistema.Sessao.Clear();

		  // On the PDA build, PreConta.AtualizarDadosUltimoCaixaAberto runs first; the date and
		  // shift in Sistema.UltimoCaixa are what the transfer queries below filter by.
		  if (CacheDados.ExecutandoAplicativoPDA)
        PreConta.AtualizarDadosUltimoCaixaAberto();


      LocalEstoque localEstoque = Produto.RecuperarLocalEstoqueReferenteCoberturaAtual();
			// While the cashier is being closed, a missing location or missing stock ends the flow
			// with no message.
			if (localEstoque == null)
			{
				if (!fechandoCaixa)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe um local de estoque referente a esta cobertura", TiposMensagem.tpmInformacao);
				return;
			}

			List<EstoqueProdutoLocal> produtosLocalEstoqueCoberturaAtual = RecuperarTodosEstoquesReferentesCoberturaAtual();
			if (Util.IsNullOrEmpty(produtosLocalEstoqueCoberturaAtual)) {
				if (!fechandoCaixa)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhum produto vinculado a este local de estoque (cobertura/prateleira)", TiposMensagem.tpmInformacao);
				return;
			}

			// Permission is asked before the screen only for a normal transfer; when remaining
			// balance is handled, it is asked later and only if transfers were typed.
			if (!tratarSaldoRemanescente) {
				if (!verificarPermissaoAcessoTransferenciaEstoque()) {
					canceladoPeloUsuario = true;
					return;
				}
			}

			// Rows are sorted by the OrdemExibicaoProdPrateleira profile before they are shown.
			produtosLocalEstoqueCoberturaAtual = OrdenarProdutosPrateleiraConformeParametro(produtosLocalEstoqueCoberturaAtual);

			RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarTelaTransferenciasLocalEstoque(fechandoCaixa, tratarSaldoRemanescente, produtosLocalEstoqueCoberturaAtual);

			if (retorno.Resultado!=TiposRetornoComunicacaoUsuario.OK){
				canceladoPeloUsuario = true;
				return;
			}


			// The screen returns two lists in Conteudo: index 0 holds the typed transfers and
			// index 1 the remaining balance.
			List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas = ( retorno.Conteudo as List<Object> )[0] as List<EstoqueProdutoLocalResumoTurno>;
			List<EstoqueProdutoLocalResumoTurno> listaSaldoRemanescente		 = ( retorno.Conteudo as List<Object> )[1] as List<EstoqueProdutoLocalResumoTurno>;


			//Transferências de estoque
			//-------------------------------------------
			if ( ! Util.IsNullOrEmpty(listaTransferenciasLancadas) ){

				if (tratarSaldoRemanescente){
					if (!verificarPermissaoAcessoTransferenciaEstoque()) {
						canceladoPeloUsuario = true;
						return;
					}
				}

				efetivarTransferenciasLocalEstoque( listaTransferenciasLancadas );

				// The message is built in singular or plural from the count.
				if (!fechandoCaixa){
					bool plural = listaTransferenciasLancadas.Count > 1;

					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK( string.Format("A{0} transferência{0} de estoque fo{1} efetivada{0}", plural ? "s" : string.Empty, plural ? "ram" : "i" ), TiposMensagem.tpmInformacao );
				}
			}




			//Saldo remanescente, criando pré contas ou cupons fiscais
			//-------------------------------------------
			if ( ! Util.IsNullOrEmpty(listaSaldoRemanescente) ){


				// The PDA build always makes pre-bills; otherwise the user chooses only when
				// fichas exist and pre-bills for remaining balance are permitted, and fiscal
				// receipts are used in every other case.
				bool gerarAsPreContas = false;

				if (CacheDados.ExecutandoAplicativoPDA)
					gerarAsPreContas = true;
				else if (Sistema.ExistemFichasCadastradas && PreConta.VerificarPermissaoGeracaoPreContasSaldoRemanescenteProdutos()){
					//Deixa o usuário escolher se deseja gerar os cupons fiscais ou pré contas
					List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes>();
					opcoes.Add(new ItemListaOpcoes(1, "Imprimir cupons fiscais"));
					opcoes.Add(new ItemListaOpcoes(2, "Gerar pré contas"));

					retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Saldo Remanescente", opcoes, true, false, "Escolha o destino dos saldos remanescentes");
					if(retorno.Resultado!=TiposRetornoComunicacaoUsuario.OK){
						canceladoPeloUsuario = true;
						return;
					}

					ItemListaOpcoes itemSelecionado =  ((ItemListaOpcoes)retorno.Conteudo);
					// Option 2 means pre-bills and option 1 fiscal receipts.
					gerarAsPreContas = itemSelecionado.Id == 2;
				}

				// Venda.DividirCupomSaldoRemanescenteProdutos splits the balance into groups, each
				// becoming one pre-bill or handed to the receipt screen; an empty result ends the
				// flow as cancelled.
				List<List<ItemVendaResumido>> gruposItens = Venda.DividirCupomSaldoRemanescenteProdutos(listaSaldoRemanescente);
				if (Util.IsNullOrEmpty(gruposItens)) {
					canceladoPeloUsuario = true;
					return;
				}

				if (gerarAsPreContas) {
					List<int> numerosFichasGeradas = new List<int>();

					bool saldoSuficienteFichasDisponiveis = false;
					// Each group is saved in its own transaction, so groups handled before the
					// fichas run out stay saved.
					foreach (List<ItemVendaResumido> grupo in gruposItens) {

						//PreContas para os produtos a serem repostos (saldo remanescente)
						List<ComandoBD> comandos = new List<ComandoBD>();
						Data.PreConta preConta = new Data.PreConta();
						preConta.DataHoraInicioOperacaoCPU = DateTime.Now;
						preConta.Situacao = SituacoesVenda.vndIniciada;

						foreach (ItemVendaResumido ivr in grupo) {
							ItemPreConta ipc = new ItemPreConta();

							// Items are numbered from 1 in the order they are added.
							ipc.NumeroItem = (short)( preConta.Itens.Count + 1 );
							ipc.Produto = ivr.ItemVenda.Produto;
							ipc.Quantidade = ivr.ItemVenda.Quantidade;
							ipc.PrecoUnitario = ivr.ItemVenda.PrecoUnitario;
							// The item total comes from Venda.CalcularValorTotalItem, with
							// rounding decided by
							// Sistema.VerificarNecessidadeArredondarValorTotalItem.
							ipc.ValorTotal = Venda.CalcularValorTotalItem(ipc.Quantidade, ipc.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(ipc.TipoEntidade, ipc.AditivoReagente) );
							ipc.Situacao = SituacoesItemVenda.siiAberta;
							ipc.IntegradorPreConta = IntegradoresPreConta.itpcAutonomo;

							//Preenche o local de estoque, tirando proveito da mesma consulta no banco de dados
							EstoqueProdutoLocal estoqueLocal = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(ipc.Produto, ipc.Atendente);
							// Only the location ID is kept on the item, and the stock row is
							// evicted so the session does not hold it while the pre-bill is
							// inserted.
							if (estoqueLocal!=null && estoqueLocal.Id>0){

								if (estoqueLocal.LocalEstoque != null && estoqueLocal.LocalEstoque.Id>0) {
									ipc.IdLocalEstoque = estoqueLocal.LocalEstoque.Id;
                }
								Sistema.Sessao.Evict(estoqueLocal);

							}

							ipc.PreConta = preConta;
							preConta.Itens.Add(ipc);

							//Solicita a inclusão do item da pré conta
							ComandoBD comando = new ComandoBD(ipc, TipoComandoBD.ctbdInserir);
							comandos.Add(comando);

						}

						// The pre-bill total is the sum of its items rounded to two decimals.
						preConta.ValorTotalLiquido = Math.Round(preConta.Itens.Sum(i => i.ValorTotal), 2);
						//Atualiza a ficha
						Data.FichaPreConta fichaPreConta = FichaPreConta.RecuperarPrimeiraFichaLivreReservadaSaldoRemanescente();
						// A pre-bill is saved only when a free ficha reserved for remaining
						// balance exists; that ficha becomes occupied and points to the new
						// pre-bill.
						if( fichaPreConta != null) {
							fichaPreConta.Situacao = SituacoesFichaPreConta.sfcOcupada;
							fichaPreConta.PreConta = preConta;

							ComandoBD comandoInserirPreConta = new ComandoBD(preConta, TipoComandoBD.ctbdInserir);
							comandos.Add(comandoInserirPreConta);

							//Solicita a alteração da ficha
							ComandoBD comandoAlterarFicha = new ComandoBD(fichaPreConta, TipoComandoBD.ctbdAlterar);
							comandos.Add(comandoAlterarFicha);

							//Solicita as alterações no BD
							DAO.ExecutarComandosTransacionados(comandos);

							//Passa pelos itens da pré conta, atualizando o estoque e os contadores de PF-SOA pendentes
							foreach (ItemPreConta itemPreConta in preConta.Itens){

								EstoqueProdutoLocal estoqueLocal = null;
								if (itemPreConta.IdLocalEstoque > 0)
									estoqueLocal = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemPreConta.Produto, itemPreConta.Atendente );

								// Each item adds its quantity to reserved stock with zero change
								// to total stock; the location row is looked up only when the item
								// got a location ID.
								Produto.AlterarEstoqueProduto(itemPreConta.Produto, 0, itemPreConta.Quantidade, estoqueLocal, null, itemPreConta.Atendente);

								if (estoqueLocal != null)
									Sistema.Sessao.Evict(estoqueLocal);
							}

							//Atualiza a lista de fichas geradas para apresentar ao usuário
							numerosFichasGeradas.Add( fichaPreConta.Id );
						} else {
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foram encontradas fichas livres suficientes para a emissão de todo o saldo remanescente.\r\n\r\nAs fichas devem ser cadastradas como 'Reservada para saldo remanescente de produtos da prateleira/cobertura'.", TiposMensagem.tpmAtencao);
							// The flag named saldoSuficienteFichasDisponiveis is set to true when
							// the fichas ran out; after the summary it makes the method end as
							// cancelled.
							saldoSuficienteFichasDisponiveis = true;
							break;
						}
					}


					//Apresenta as fichas geradas para a impressão das mesmas
					if (Util.IsNullOrEmpty(numerosFichasGeradas)) {
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi gerada nenhuma pré conta referente aos saldos remanescentes", TiposMensagem.tpmAtencao);
					} else {
						// Ficha numbers are sorted and at most the first 15 are listed, with the
						// message noting that limit.
						numerosFichasGeradas.Sort();
						List<int> numerosFichasApresentar = numerosFichasGeradas.Count > 15 ? numerosFichasGeradas.GetRange( 0, 15 ) : numerosFichasGeradas;

						List<string> descricaoNumerosFichas = new List<string>();
						foreach (int i in numerosFichasApresentar)
							descricaoNumerosFichas.Add("Ficha " + i.ToString());

						bool plural = numerosFichasGeradas.Count > 1;
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
							string.Format(
								"Fo{0} gerada{1} {2} pré conta{1} referente{1} aos saldos remanescentes dos produtos da prateleira/cobertura.\r\n" +
								"Veja abaixo o{1} número{1} da{1}{5} ficha{1}, e utilize a consulta de pré contas abertas para conferir os detalhes {3} pré conta gerada.\r\n\r\n" +
								"{4}",
								plural ? "ram" : "i",
								plural ? "s" : string.Empty,
								numerosFichasGeradas.Count,
								plural ? "de cada" : "da",
								string.Join("\r\n", descricaoNumerosFichas),
								numerosFichasGeradas.Count > 15 ? " 15 primeiras" : string.Empty
							),
							TiposMensagem.tpmAtencao
						);
					}

					if (saldoSuficienteFichasDisponiveis) {
						canceladoPeloUsuario = true;
						return;
					}


				}

				else {

					//Cupons fiscais
					List<GrupoItensSaldoRemanescente> gruposItensSaldo = new List<GrupoItensSaldoRemanescente>();
					//Monta os objetos para serem apresentados à tela de acompanhamento da emissão
					//Encontra os grupos referentes a cada produto
					foreach (var item in listaSaldoRemanescente){
						// One receipt group per product, priced at its cash price; products
						// without a positive price are not sent to the emission screen.
						GrupoItensSaldoRemanescente novoGrupo = new GrupoItensSaldoRemanescente();
						novoGrupo.Produto = item.Produto;
						novoGrupo.PrecoUnitario = item.Produto.PrecoVendaVista.GetValueOrDefault();
						if(novoGrupo.PrecoUnitario > 0)
							gruposItensSaldo.Add(novoGrupo);
						// The group's items are all balance items of that product gathered from
						// every split group.
						novoGrupo.ItensVenda = gruposItens.SelectMany( g => g.Where( iv => iv.ItemVenda.Produto.Id == item.Produto.Id) ).ToList();
					}

					// Receipt emission runs inside the follow-up screen, and only an OK result
					// counts as done.
					RetornoComunicacaoUsuario retornoAcompanhamentoEmissao = CacheDados.ComunicacaoUsuario.ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente( gruposItensSaldo, Sistema.UltimoCaixa, ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.mosrOperadorCaixa, gruposItens );

					if (retornoAcompanhamentoEmissao.Resultado == TiposRetornoComunicacaoUsuario.OK){
						//Parece que tudo foi impresso corretamente
						//Neste caso não é necessário incluir comandos no BD de wBST para a redução de estoque do local da prateleira, pois isso já acontece no backoffice.
					} else {//Opção principal não foi efetivada (impressão dos comprovantes de venda)
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão dos cupons de saldo remanescente não foi concluída.", TiposMensagem.tpmAtencao);
						canceladoPeloUsuario = true;
						return;
					}
				}

			}//if saldo remanescente


		

		}

		/// <summary>
		/// Conforme o parâmetro de sistema habilitado, solicita a confirmação da senha do atendente que realizará esta movimentação
		/// </summary>
		/// <returns></returns>
		private static bool verificarPermissaoAcessoTransferenciaEstoque(){
			// The profile value is read as a number and compared with OpcoesPermissao: opNao
			// blocks, values below opLivre need a password, and opLivre or above pass with no
			// check.
			Int32 habilitadoTransfEstoque = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirTransferenciaEstoque));
			if (habilitadoTransfEstoque == (int)OpcoesPermissao.opNao){
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A transferência de estoque não é permitida neste terminal");
				return false;
			}

			if (habilitadoTransfEstoque < (int)OpcoesPermissao.opLivre){
				PapeisUsuario papel = PapeisUsuario.caixa;

				// The role defaults to caixa; the two authorization options raise it to
				// atendenteAutorizador or gerenteDePDV.
				if (habilitadoTransfEstoque == (int)OpcoesPermissao.opSolicitarAutorizacaoAtendente)
					papel = PapeisUsuario.atendenteAutorizador;
				else if (habilitadoTransfEstoque == (int)OpcoesPermissao.opSolicitarAutorizacaoGerente)
					papel = PapeisUsuario.gerenteDePDV;


				Data.Usuario usuarioLicencaLiberada = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Transferência de Estoque", papel );
				if (usuarioLicencaLiberada == null)
					return false;

				// A granted release is written to the audit trail with the releasing user's ID.
				Auditoria.Registrar("Transferência de Estoque", OperacoesTrilhaAuditoria.ctaLiberacaoGerenteSupervisor, usuarioLicencaLiberada.Id );
			}


			return true;

		}


		/// <summary>
		/// Returns a new sorted list for profile values 1 to 3 and for the exposure-order case;
		/// unknown values also fall to the exposure order.
		/// </summary>
		public static List<EstoqueProdutoLocal> OrdenarProdutosPrateleiraConformeParametro(List<EstoqueProdutoLocal> listaProdutos) {
			switch (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OrdemExibicaoProdPrateleira))) {
				case 1://Ordenação por descrição
					listaProdutos = listaProdutos.OrderBy(p => p.Produto.Descricao).ToList();
					break;
				case 2://Produto nivel1 e depois descrição do produto
					listaProdutos = listaProdutos.OrderBy( p => p.Produto.ProdutoNivel1.Descricao ).ThenBy( p => p.Produto.Descricao ).ToList();
					break;
				case 3://Produto nivel2 e depois descrição do produto
					listaProdutos = listaProdutos.OrderBy(p => p.Produto.ProdutoNivel2.Descricao).ThenBy(p => p.Produto.Descricao).ToList();
					break;
				case (int)PerfisLogicosValores.OrdemExibicaoProdPrateleiraValorOrdemExibicao:
				default://Ordenação por ordem de exposição da prateleira e depois descrição do produto
					listaProdutos = listaProdutos.OrderBy(p => p.OrdemExposicao).ThenBy(p => p.Produto.Descricao).ToList();
					break;
			}

			return listaProdutos;
		}

		/// <summary>
		/// Saves every row passed in, whether or not its order changed.
		/// </summary>
		public static void SalvarAlteracoesOrdemExposicaoProdutosPrateleira(List<EstoqueProdutoLocal> listaProdutos) {
			List<Object> objetosComando = listaProdutos.Cast<Object>().ToList();
			DAO.SalvarListaObjetos(objetosComando);
		}

    /// <summary>
    /// Desconsidera produtos com estoques realmente zerados...
    /// </summary>
    /// <param name="produtosLocalEstoqueCoberturaAtual"></param>
    /// <returns></returns>
    public static List<EstoqueProdutoLocalResumoTurno> RecuperarMovimentacaoEstoquesPrateleiraNesteTurno(List<EstoqueProdutoLocal> produtosLocalEstoqueCoberturaAtual, bool ignorarProdutosComMovimentacaoZerada){
			//Recupera a quantidade dos produtos que já foram vendidos neste turno
			//Estranho, mas como o estoque pode ter sido alterado pela menos na cobertura atual deste local de estoque, os usuários não querem perder essa informação
			//Então é feita a consulta conforme as vendas existentes na BD postgres
			Dictionary<int, double> vendidosLocalEstoqueEsteTurno = Venda.ObterQuantidadeTotalProdutosVendidosNoTurno( produtosLocalEstoqueCoberturaAtual.Select(p => p.Produto.Id).ToList(), produtosLocalEstoqueCoberturaAtual[0].LocalEstoque.Id, true, true);
			//E recupera a quantidade dos produtos que foi transferida de/para este local de estoque
			Dictionary<int, double> transferidosLocalEstoqueEsteTurno = ObterQuantidadeTotalProdutosTransferidosNoTurno( produtosLocalEstoqueCoberturaAtual.Select(p => p.Produto.Id).ToList() );

			// The sales query above reads the location from the first row, so the list must not be
			// empty and its rows are taken to share one location; one timestamp serves the
			// 30-minute count check for every row.
			DateTime agora = DateTime.Now;
			int indice = -1;
			List<EstoqueProdutoLocalResumoTurno> retorno = new List<EstoqueProdutoLocalResumoTurno>();
			foreach (EstoqueProdutoLocal e in produtosLocalEstoqueCoberturaAtual) {
				EstoqueProdutoLocalResumoTurno itemInventario = new EstoqueProdutoLocalResumoTurno() {
					IdEstoqueProdutoLocal = e.Id,
					Produto = e.Produto,
					QtdAtualRecuperadaBD = e.QuantidadeRealDisponivel,
					QtdVendida = vendidosLocalEstoqueEsteTurno.ContainsKey(e.Produto.Id) ? vendidosLocalEstoqueEsteTurno[e.Produto.Id] : 0,
					QtdTransferidaRecuperadaBDRelativa = transferidosLocalEstoqueEsteTurno.ContainsKey(e.Produto.Id) ? transferidosLocalEstoqueEsteTurno[e.Produto.Id] : 0,
					OrdemExposicaoPrateleira = e.OrdemExposicao,
					QtdReposicao = e.QuantidadeReposicao
				};
				// Reserved quantity counts as sold. Example: 4 sold in the shift plus 1.5 reserved
				// shows 5.5.
				itemInventario.QtdVendida = Math.Round(itemInventario.QtdVendida + e.QuantidadeReservada, 3);

				// With the PreencherQtdContadaPrateleiraComQtdCalculada profile set to s, the grid
				// count is prefilled with the calculated current quantity; otherwise a count saved
				// less than 30 minutes ago is brought back.
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreencherQtdContadaPrateleiraComQtdCalculada) == "s")
					itemInventario.QtdContadaDigitadaGrid = itemInventario.NovaQtdAtualCalculada;
				else if (agora.Subtract(e.DataHoraUltimaContagem).TotalMinutes < 30)
					itemInventario.QtdContadaRecuperadaBD = e.UltimaQtdContada;

				//Desconsidera produtos com estoques realmente zerados...
				if (ignorarProdutosComMovimentacaoZerada
				    && itemInventario.QtdInicialTurno == 0
				    && itemInventario.QtdTransferidaRecuperadaBDRelativa == 0
				    && itemInventario.QtdVendida == 0
				    && itemInventario.QtdAtualRecuperadaBD == 0
				  )
				  continue;

				// IndiceNaLista numbers only the kept rows from 0, so skipped products leave no
				// gaps.
				itemInventario.IndiceNaLista = ++indice;
				retorno.Add(itemInventario);
			}
			return retorno;
		}

	/// <summary>
	/// Completa os dados da quantidade atual de estoque, considerando todo o estoque da cobertura do caixa
	/// </summary>
	/// <param name="listaResumoEstoque"></param>
	/// <returns></returns>
	public static List<EstoqueProdutoLocalResumoTurno> CompletarDadosEstoqueAtual(List<EstoqueProdutoLocalResumoTurno> listaResumoEstoque) {
		//Recupera o saldo de estoque total dos produtos
		List<EstoqueProduto> listaEstoques = Produto.ConsultarEstoqueAtual(listaResumoEstoque.Select(i => i.Produto.Id).ToList());
		// Total stock is read in one call for all products; rows without a stock record keep their
		// previous QtdEstoqueTotalRecuperadaBD.
		EstoqueProduto estoqueProcurado;
		foreach (EstoqueProdutoLocalResumoTurno i in listaResumoEstoque) {
			estoqueProcurado = listaEstoques.FirstOrDefault(ep => ep.Produto.Id == i.Produto.Id);
			if (estoqueProcurado != null)
				i.QtdEstoqueTotalRecuperadaBD = estoqueProcurado.QuantidadeRealDisponivel;
		}

		return listaResumoEstoque;
	}

	/// <summary>
	/// Builds the shelf report as plain text sized to the printer's column count: a description
	/// column plus four numeric columns whose widths grow to fit the longest value.
	/// </summary>
	public static string GerarRelatorioEstoquePrateleiraImpressaoECF(List<EstoqueProdutoLocalResumoTurno> listaResumoEstoque, bool planilhaContagem){
			int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

      IDictionary<int, int> tamanhoColunas = new Dictionary<int, int>();
			// Every numeric column starts at width 3, the length of the header labels.
			tamanhoColunas.Add(1, 3);
      tamanhoColunas.Add(2, 3);
      tamanhoColunas.Add(3, 3);
      tamanhoColunas.Add(4, 3);

      foreach( EstoqueProdutoLocalResumoTurno i in listaResumoEstoque) {
        // The counting sheet sizes only column 1, from the refill quantity; columns 2 to 4 stay at
        // 3 for the empty boxes.
        if (planilhaContagem) {
          if (i.QtdReposicao.ToString().Length > tamanhoColunas[1])
            tamanhoColunas[1] = i.QtdReposicao.ToString().Length;
        } else {
          if (i.QtdInicialTurno.ToString().Length > tamanhoColunas[1])
            tamanhoColunas[1] = i.QtdInicialTurno.ToString().Length;
          if (i.QtdTransferidaRecuperadaBDRelativa.ToString().Length > tamanhoColunas[2])
            tamanhoColunas[2] = i.QtdTransferidaRecuperadaBDRelativa.ToString().Length;
          if (i.QtdVendida.ToString().Length > tamanhoColunas[3])
            tamanhoColunas[3] = i.QtdVendida.ToString().Length;
          if (i.QtdAtualRecuperadaBD.ToString().Length > tamanhoColunas[4])
            tamanhoColunas[4] = i.QtdAtualRecuperadaBD.ToString().Length;
        }
      }

			// Description width is what remains after the four numeric columns and their four
			// separators. Example: 48 columns with widths 3, 3, 3 and 3 leave 48 - (12 + 4) = 32.
			int numeroColunasDescricao = numeroColunas - ( tamanhoColunas.Sum(x => x.Value ) + 4 );

			StringBuilder sb = new StringBuilder();
			sb.AppendLine(Util.CentralizarTexto( "=============================================", numeroColunas));

      if (planilhaContagem)
        sb.AppendLine(Util.CentralizarTexto("* PLANILHA DE CONTAGEM - PRATELEIRA/COBERTURA *", numeroColunas));
			else
				sb.AppendLine(Util.CentralizarTexto("* POSIÇÃO DE ESTOQUE - PRATELEIRA/COBERTURA *", numeroColunas));

      sb.AppendLine(Util.CentralizarTexto( "=============================================", numeroColunas));


      sb.AppendLine();

			// Header lines are cut to the column count so long coverage names do not wrap.
			sb.AppendLine( Util.SubstringEx(string.Format("DATA MOV: {0:dd/MM/yyyy} TN:{1} PDV:{2} COB: {3}", Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, Sistema.UltimoCaixa.NumeroPDV, Sistema.Cobertura.Descricao), numeroColunas).PadRight(numeroColunas) );
			sb.AppendLine();

			sb.AppendLine(Util.SubstringEx(string.Format("Emitido em {0:dd/MM/yyyy} às {0:HH:mm}", DateTime.Now), numeroColunas).PadLeft(numeroColunas));

			string tituloColunaAgrupamentoItens = "ORDEM DE EXIBIÇÃO";
			// The column header is printed once at the top for the exposure-order and description
			// orderings; for level-1 or level-2 ordering the loop prints it at each group change
			// instead.
			int ordemExibicaoPrateleira = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.OrdemExibicaoProdPrateleira));
			if (ordemExibicaoPrateleira == (int)PerfisLogicosValores.OrdemExibicaoProdPrateleiraValorDescricaoDoProduto)
				tituloColunaAgrupamentoItens = "PRODUTO";

      if (ordemExibicaoPrateleira==(int)PerfisLogicosValores.OrdemExibicaoProdPrateleiraValorOrdemExibicao || ordemExibicaoPrateleira == (int)PerfisLogicosValores.OrdemExibicaoProdPrateleiraValorDescricaoDoProduto)
				montarCabecalhoGrupoItensRelatorioEstoquePrateleira(ref sb, tituloColunaAgrupamentoItens, numeroColunas, planilhaContagem, tamanhoColunas);

      int idProdutoNivel1 = 0;
      int idProdutoNivel2 = 0;
			foreach (EstoqueProdutoLocalResumoTurno i in listaResumoEstoque){

				// A new header is printed when the level-1 or level-2 ID differs from the previous
				// row, which needs the rows of one group to be consecutive.
				if (ordemExibicaoPrateleira==(int)PerfisLogicosValores.OrdemExibicaoProdPrateleiraValorProdutoNivel1 && idProdutoNivel1 != i.Produto.ProdutoNivel1.Id)
					montarCabecalhoGrupoItensRelatorioEstoquePrateleira( ref sb, i.Produto.ProdutoNivel1.Descricao, numeroColunas, planilhaContagem, tamanhoColunas );
				else if (ordemExibicaoPrateleira == (int)PerfisLogicosValores.OrdemExibicaoProdPrateleiraValorProdutoNivel2 && idProdutoNivel2 != i.Produto.ProdutoNivel2.Id)
					montarCabecalhoGrupoItensRelatorioEstoquePrateleira( ref sb, i.Produto.ProdutoNivel2.Descricao, numeroColunas, planilhaContagem, tamanhoColunas );

				// Counting sheet rows show ID and description, the refill quantity and three empty
				// three-character boxes.
				if (planilhaContagem) {
					sb.AppendLine(
						string.Format("{0}|{1}|   |   |   "
							, Util.SubstringEx(i.Produto.Id.ToString() + " " + i.Produto.Descricao, numeroColunasDescricao).PadRight(numeroColunasDescricao)
              , Util.SubstringEx(i.QtdReposicao.ToString(), tamanhoColunas[1]).PadLeft(tamanhoColunas[1])
						)
					);
        } else {
					sb.AppendLine(
						string.Format("{0}|{1}|{2}|{3}|{4}"
							, Util.SubstringEx(i.Produto.Id.ToString() + " " + i.Produto.Descricao, numeroColunasDescricao).PadRight(numeroColunasDescricao)
              , Util.SubstringEx(i.QtdInicialTurno.ToString( ), tamanhoColunas[1]).PadLeft(tamanhoColunas[1])
              , Util.SubstringEx(i.QtdTransferidaRecuperadaBDRelativa.ToString( ), tamanhoColunas[2]).PadLeft(tamanhoColunas[2])
              , Util.SubstringEx(i.QtdVendida.ToString( ), tamanhoColunas[3]).PadLeft(tamanhoColunas[3])
              , Util.SubstringEx(i.QtdAtualRecuperadaBD.ToString( ), tamanhoColunas[4]).PadLeft(tamanhoColunas[4])
						)
					);
				}

        // The previous group IDs are updated after every row so the next comparison sees them.
        idProdutoNivel1 = i.Produto.ProdutoNivel1.Id;
        idProdutoNivel2 = i.Produto.ProdutoNivel2.Id;

      }
      
      sb.AppendLine(new string('-', numeroColunas));

			string retorno = sb.ToString();
			

			return retorno;
		}

		/// <summary>
		/// Prints a separator, the group title padded so the column labels line up with the data
		/// columns, and a ruler with a plus sign at each column boundary.
		/// </summary>
		private static void montarCabecalhoGrupoItensRelatorioEstoquePrateleira(ref StringBuilder sb, string tituloColuna, int numeroColunas, bool planilhaContagem, IDictionary<int, int> tamanhoColunas ){

			string cabecalhoTitulosColunas;
			if (planilhaContagem)
				cabecalhoTitulosColunas = string.Format( "|{0}|{1}|{2}|{3}"
																								, Util.CentralizarTexto("Qtd", tamanhoColunas[1])
                                                , Util.CentralizarTexto( "Cx1", tamanhoColunas[2] )
                                                , Util.CentralizarTexto( "Cx2", tamanhoColunas[3] )
                                                , Util.CentralizarTexto( "Cx3", tamanhoColunas[4] )
																								);
      else
				cabecalhoTitulosColunas = string.Format( "|{0}|{1}|{2}|{3}"
																								, Util.CentralizarTexto("Ant", tamanhoColunas[1])
                                                , Util.CentralizarTexto( "Tra", tamanhoColunas[2] )
                                                , Util.CentralizarTexto( "Ven", tamanhoColunas[3] )
                                                , Util.CentralizarTexto( "Fin", tamanhoColunas[4] )
																								);

			string cabecalhoTitulosLinhasHorizontais = string.Format( "+{0}+{1}+{2}+{3}"
																								, new string( '-', tamanhoColunas[1])
                                                , new string( '-', tamanhoColunas[2] )
                                                , new string( '-', tamanhoColunas[3] )
                                                , new string( '-', tamanhoColunas[4] )
			);

			sb.AppendLine(new string('-', numeroColunas));

			// The label block is four separators plus the column widths, so the title width equals
			// numeroColunasDescricao in GerarRelatorioEstoquePrateleiraImpressaoECF and the
			// columns align.
			sb.AppendLine( Util.SubstringEx(tituloColuna, numeroColunas - cabecalhoTitulosColunas.Length ).PadRight(numeroColunas - cabecalhoTitulosColunas.Length) + cabecalhoTitulosColunas );
			sb.AppendLine( new string('-', numeroColunas - cabecalhoTitulosLinhasHorizontais.Length) + cabecalhoTitulosLinhasHorizontais );

		}

		/// <summary>
		/// Retorna um objeto EstoqueProdutoLocal conforme a cobertura do atendente, o produto informado e também o número do PDV de transferência do atendente, caso informado
		/// </summary>
		/// <param name="produto">Produto a ser recuperado o local de estoque</param>
		/// <param name="atendente">Atendente para recuperar apenas o saldo de estoque na sua cobertura, exceto quando a transf. seja para um PDV (caixa) específico</param>
		public static EstoqueProdutoLocal RecuperarLocalEstoqueReferenteProdutoAtendente(Data.Produto produto, Data.Funcionario atendente) {
			//Recupera o local do estoque referente à cobertura do PDV
			//Acontece aqui pois é realmente o produto nivel 2 os que estão localizados nas prateleiras
			if (atendente != null && atendente.NumeroPDVTransferencia.GetValueOrDefault() > 0)
				return ConsultarEstoqueAtualReferenteCoberturaPDVEspecifico(produto.Id, (atendente.NumeroPDVTransferencia.GetValueOrDefault()));
			else
				return ConsultarEstoqueAtualReferenteCoberturaAtual(produto.Id);
		}


		/// <summary>
		/// Reads a weight from the scale, opening the connection on first use, and returns it as a
		/// double on success. A read exception closes and clears the connection so the next call
		/// opens it again, while a negative weight is reported as an error without closing it.
		/// </summary>
		public static ResultadoMetodo AcionarLeituraPesoBalanca() {

			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento( "Obtendo peso do produto" );

			ResultadoMetodo resultado = new ResultadoMetodo( true );

			if (comunicacaoBalanca == null)
				resultado = iniciarComunicacaoBalanca();
			
			if (resultado.Sucesso){
				decimal peso = decimal.MinValue;

				try {
					// LePeso receives 3000, the wait limit in milliseconds given to the library.
					peso = comunicacaoBalanca.LePeso(3000);
				} catch (Exception ex) {
					string msgErro = "Erro na leitura de peso da balança.\r\n\r\nDetalhes: " + Util.GetExceptionDetails( ex );
					Util.GerarLog(TiposLog.tplInformacao, msgErro);

					resultado.Sucesso = false;
					resultado.Mensagem = msgErro;
				}
				
				if (resultado.Sucesso){
					if(peso < 0){
						string msgErro = "Erro na leitura de peso da balança.\r\n\r\nDetalhes: Peso negativo";
						Util.GerarLog(TiposLog.tplInformacao, msgErro );

						resultado.Sucesso = false;
						resultado.Mensagem = msgErro;
					} else
						resultado.Resultado = (double) peso;
				} else {
					//Fecha a comunicação para que seja reiniciada na próxima leitura
					try {
						comunicacaoBalanca.Desativar();
					} catch (Exception emFechar) {
						Util.GerarLog( TiposLog.tplInformacao, "ERRO ao desativar a comunicação com a balança: " + Util.GetExceptionDetails(emFechar) );
					} finally {
					  // Cleared in finally so that even a failed Desativar forces a new connection
					  // next time.
					  comunicacaoBalanca = null;
					}

				}


			}

			// The status message shown at the start is hidden on every path, failures included.
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

			return resultado;

		}

		/// <summary>
		/// Creates and activates the scale from two profiles: model 0 and 1 select two ModeloBal
		/// values and any other value selects Nenhum, and the port text is upper-cased and trimmed.
		/// On any exception the field is cleared and the failure is returned rather than raised.
		/// </summary>
		private static ResultadoMetodo iniciarComunicacaoBalanca() {
			ResultadoMetodo resultado = new ResultadoMetodo( true );

			try {
				int modeloBalanca = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModeloBalanca));
				string portaBalanca = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ComunicacaoBalanca).ToUpper().Trim();

				comunicacaoBalanca = new ACBrFramework.BAL.ACBrBAL();
				if (modeloBalanca == 0)
					comunicacaoBalanca.Modelo = ACBrFramework.BAL.ModeloBal.Filizola;
				else if (modeloBalanca==1)
					comunicacaoBalanca.Modelo = ACBrFramework.BAL.ModeloBal.Toledo;
				else
					comunicacaoBalanca.Modelo = ACBrFramework.BAL.ModeloBal.Nenhum;

				comunicacaoBalanca.Porta = portaBalanca;
				comunicacaoBalanca.Ativar();
			} catch (Exception ex) {
        comunicacaoBalanca = null;
        resultado.Sucesso = false;
        resultado.Mensagem = "Não foi possível iniciar a comunicação com a balança.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex);
				Util.GerarLog(TiposLog.tplInformacao, "ERRO ao iniciar comunicação com balança: " + resultado.Mensagem);
			}

			return resultado;
		}


		/// <summary>
		/// Returns null for a null search text. All filters are joined with AND, and the
		/// description-or-abbreviation LIKE match is always added, so a barcode or ID search must
		/// also match the text in a description.
		/// </summary>
		public static IList<Data.Produto> RecuperarProdutoSimples( string CampoPesquisa, ModosIdentificacaoEntidadeItemVenda identificacaoEntidadePesquisa, int groupID, int pagina, int limite )
		{
			if (CampoPesquisa == null)
				return null;

			CampoPesquisa = CampoPesquisa.ToUpper();

			IList<Data.Produto> listaProdutos = null;

			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>();
			criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);
			// Barcode mode joins the barcode list and needs the exact code.
			if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.Codigo) {
				criteria.CreateAlias("CodigosBarras", "c");
				criteria.Add(Restrictions.Eq("c.CodigoBarra", CampoPesquisa));
			}
			// A positive groupID limits the results to that level-2 group.
			if (groupID > 0){
				criteria.CreateAlias("ProdutoNivel2", "n2");
				criteria.Add(Restrictions.Eq("n2.Id", groupID));
			}
			if(identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.ID) {
				criteria.Add(Restrictions.IdEq( CampoPesquisa ));
			}
			// The upper-cased text is matched anywhere in the description or the abbreviated
			// description.
			ICriterion descricaoBusca = Restrictions.Like("Descricao", CampoPesquisa, MatchMode.Anywhere);
			ICriterion descricaoAbreviadaBusca = Restrictions.Like("DescricaoAbreviada", CampoPesquisa, MatchMode.Anywhere);
			AbstractCriterion orCriterion = Restrictions.Or(descricaoBusca,descricaoAbreviadaBusca);
			
			criteria.Add(orCriterion);
			listaProdutos = criteria.List<Data.Produto>();

			return listaProdutos;
		}

	}
}
