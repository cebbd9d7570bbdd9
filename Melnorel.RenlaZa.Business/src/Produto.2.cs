/*
 * Business operations over products for the point of sale: lookup by barcode, scale barcode or
 * internal id, product listings limited to the current coverage, stock queries and stock changes
 * that recurse into kit components, shift-level shelf transfers and counts, the shelf report
 * printed on the ECF, and scale weight reading. Most queries run on the shared Sistema.Sessao
 * session and filter by Sistema.Cobertura or Sistema.NumeroCobertura, while writes are gathered as
 * ComandoBD lists and committed together through DAO.ExecutarComandosTransacionados.
 * ApresentarTelaTransferenciasLocalEstoque drives the shelf flow: it loads the local stock rows,
 * shows the screen, applies the typed transfers through efetivarTransferenciasLocalEstoque, and
 * then turns the remaining balances into pré contas or coupons. Two static fields keep state
 * across calls: a cached product count used to decide whether stock queries filter by id, and a
 * lazily opened scale connection that is dropped after a failed read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Data;
using System.Text;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Business
{
    public static class Produto
    {

        /// <summary>
        /// Returns the first scheduled price change for the product with this id, or null when
        /// there is none; no ordering is applied, so if several are scheduled for the same product
        /// any one of them may come back.
        /// </summary>
        public static AgendamentoAlteracaoPreco RecuperarAgendamentoAlteracaoPrecoProduto(int idProduto)
        {
            return DAO.Query<AgendamentoAlteracaoPreco>(Sistema.Sessao).Where(a => a.Produto != null && a.Produto.Id == idProduto).FirstOrDefault();
        }

        /// <summary>
        /// Applies every scheduled price change that is due up to the given shift. A schedule dated
        /// before dataMovimento is always due; one on the same date is due when its turno is at
        /// most the given one, so for turno 2 shifts 1 and 2 of that date are applied but shift 3
        /// is not. Each due schedule copies its three prices onto its product.
        /// </summary>
        public static void RealizarAlteracaoPrecos(DateTime dataMovimento, int turno)
        {
            var agendamentos = DAO.Query<AgendamentoAlteracaoPreco>(Sistema.Sessao).Where(a => a.DataMovimento < dataMovimento || (a.DataMovimento == dataMovimento && a.Turno <= turno)).ToList();
            var comandos = new List<ComandoBD>();
            foreach (var agendamento in agendamentos)
            {
                agendamento.Produto.PrecoCusto = agendamento.PrecoCusto;
                agendamento.Produto.PrecoVendaPrazo = agendamento.PrecoPrazo;
                agendamento.Produto.PrecoVendaVista = agendamento.PrecoAVista;
                // The product update and the schedule deletion go into the same command list, so
                // the price change and the removal of its schedule are committed in one
                // transaction.
                comandos.Add(new ComandoBD() { Objeto = agendamento.Produto, TipoComando = TipoComandoBD.Atualizar });
                comandos.Add(new ComandoBD() { Objeto = agendamento, TipoComando = TipoComandoBD.Excluir });
            }
            DAO.ExecutarComandosTransacionados(comandos);
        }

        #region métodos de criação de filtro

        /// <summary>
        /// Cria um filtro que exclui os produtos nivel 1 com cobertura diferente da atual
        /// </summary>
        /// <param name="adicionarAliasProdutoNivel1">Em alguns casos o alias para ProdutoNivel1 pode já ter sido criado. Mande false aqui, nestes casos, para evitar a exception de criação do alias duplicado.</param>
        private static ICriteria adicionarFiltroProdutoNivel1Cobertura(ICriteria criteria, bool adicionarAliasProdutoNivel1)
        {
            if (adicionarAliasProdutoNivel1)
                criteria.CreateAlias("this.ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);
            // The left join keeps products whose level-1 group has no coverage rows at all
            // (Coberturas.Id is null) and products whose group lists the current coverage; groups
            // whose rows name only other coverages are dropped.
            criteria.CreateAlias("this.ProdutoNivel1.Coberturas", "Coberturas", JoinType.LeftOuterJoin);
            criteria.Add(Restrictions.Or(Restrictions.IsNull("Coberturas.Id"), Restrictions.Eq("Coberturas.Cobertura.Id", Sistema.Cobertura.Id)));
            return criteria;
        }

        #endregion

        #region métodos de recuperação de produtos

        /// <summary>
        /// Este método objetiva recuperar da tabela de produtos as entidades que correspondem ao código de barras ou Id do produto passado
        /// </summary>
        /// <param name="texto">Pode ser o Id ou código de barras do produto que está sendo pesquisado</param>
        public static List<Data.Produto> Recuperar(string texto, string campoOrdenacao, out ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out bool recuperacaoCompleta)
        {
            recuperacaoCompleta = true;
            modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.NaoIdentificado;

            texto = texto.Trim().ToUpper();

            //0 - pesquisa padrão = recupera Produtos por código de barras
            IList<Data.Produto> resultado = null;
            // The three lookups run in order, each only when the previous ones found nothing: an
            // all-digit text longer than six characters is first tried as a registered barcode,
            // then a 13-character text starting with 2 as a scale barcode, then a positive integer
            // as the product id. modoIdentificacao records which lookup produced the result.
            if (Util.IsNullOrEmpty(resultado)
                && texto.Length > 6
                && Util.ObterApenasNumeros(texto).Equals(texto))
            {
                ICriteria criteria = adicionarFiltroProdutoNivel1Cobertura(Sistema.Sessao.CreateCriteria<Data.Produto>(), true);
                criteria.CreateAlias("CodigosBarras", "c");
                criteria.Add(Restrictions.Eq("c.CodigoBarra", texto));
                criteria.SetMaxResults(1);
                resultado = criteria.List<Data.Produto>();
                modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.CodigoBarraEAN;
            }

            //1 - pesquisa Produto com código de barras inciando com o padrão de 'Balança' (2)
            if (Util.IsNullOrEmpty(resultado)
                && texto.Length == 13
                && texto.StartsWith("2"))
            {
                ICriteria criteria = adicionarFiltroProdutoNivel1Cobertura(Sistema.Sessao.CreateCriteria<Data.Produto>(), true);
                // The scale barcode carries the product id right after the leading 2, with the
                // id's length read from the BalancaTamanhoIdProduto profile; with a length of 5,
                // the text 2001230004567 yields the substring 00123 and so id 123.
                criteria.Add(Restrictions.IdEq(Util.ToInt32(
                    texto.Substring(1, Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BalancaTamanhoIdProduto))))));
                criteria.SetMaxResults(1);
                resultado = criteria.List<Data.Produto>();
                modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.CodigoBarraBalanca;
            }

            //2 - pesquisa Produto por id
            int idProd = Util.ToInt32(texto, -1);
            // The text counts as an id only when the parsed value is positive and prints back
            // exactly as the text, so leading zeros fail: 0123 parses to 123, whose string form
            // differs, and no id lookup runs.
            bool textoNumerico = idProd > 0 && idProd.ToString() == (texto);
            if (Util.IsNullOrEmpty(resultado) && textoNumerico)
            {
                ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>();
                criteria.Add(Restrictions.IdEq(texto));
                criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);
                criteria.SetMaxResults(1);
                resultado = criteria.List<Data.Produto>();
                modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.CodigoInterno;
            }

            // When no lookup matches, the mode is reset to NaoIdentificado and null is returned
            // rather than an empty list, so callers must test for null.
            if (Util.IsNullOrEmpty(resultado))
            {
                modoIdentificacao = ModosIdentificacaoEntidadeItemVenda.NaoIdentificado;
                return null;
            }

            // recuperacaoCompleta is set to true at the start, so a single result is always
            // replaced by the tree returned from DAO.UnproxyTree before the list is copied and
            // returned.
            if (recuperacaoCompleta
                && resultado.Count == 1)
                resultado[0] = DAO.UnproxyTree<Data.Produto>(resultado[0]);

            return resultado.ToList<Data.Produto>();
        }

        /// <summary>
        /// Recupera produto pelo código de barras.
        /// </summary>
        /// <param name="codBarras">Código de barras que será pesquisado.</param>
        public static Data.Produto RecuperarPorCodigoBarras(string codBarras)
        {
            // Joins CodigosBarras, applies the coverage filter, takes at most one product and
            // passes it through DAO.UnproxyTree; when nothing matches, the as cast hands null to
            // UnproxyTree.
            return DAO.UnproxyTree<Data.Produto>(
                adicionarFiltroProdutoNivel1Cobertura(
                Sistema.Sessao
                    .CreateCriteria<Data.Produto>()
                    .CreateAlias("CodigosBarras", "c")
                    .Add(Restrictions.Eq("c.CodigoBarra", codBarras))
                    .SetMaxResults(1)
                , true
                ).UniqueResult() as 
                Data.Produto);
        }

        /// <summary>
        /// Recupera o produto pelo id.
        /// </summary>
        /// <param name="id">Identificação (id) do produto a ser consultado</param>
        public static Data.Produto RecuperarPorId(int id)
        {
            // Same shape as the barcode lookup but restricted by primary key; a product whose
            // level-1 group is limited to other coverages is not found even though the id exists.
            return DAO.UnproxyTree<Data.Produto>(
                adicionarFiltroProdutoNivel1Cobertura(
                Sistema.Sessao
                    .CreateCriteria<Data.Produto>()
                    .Add(Restrictions.IdEq(id))
                , true
                ).UniqueResult() as 
                Data.Produto);
        }

        /// <summary>
        /// Método retorna todos os produtos sem nenhum filtro.
        /// </summary>
        /// <param name="campoOrdenacao">String com o nome dos campos que serão usados na ordenação dos resultados. O método adiciona ordenação ascendente.</param>
        public static List<Data.Produto> RecuperarTodos(string campoOrdenacao)
        {
            // Delegates with recuperarCodigosBarras false, so only product and level-1 columns are
            // projected.
            return RecuperarTodos(campoOrdenacao, false);
        }

        /// <summary>
        /// Método retorna todos os produtos sem nenhum filtro, tendo a opção de recuperar os códigos de barras dos produtos.
        /// </summary>
        /// <param name="campoOrdenacao">String com o nome dos campos que serão usados na ordenação dos resultados. O método adiciona ordenação ascendente.</param>
        /// <param name="recuperarCodigosBarras">Informe se os códigos de barras de cada produto devem ser recuperados (um produto pode ter 0, 1 ou mais códigos de barras)</param>
        public static List<Data.Produto> RecuperarTodos(string campoOrdenacao, bool recuperarCodigosBarras)
        {

            // obterCriteriaPesquisa has already created the ProdutoNivel1 alias, which is why
            // false is passed to the coverage filter; the FullAliasToBeanResultTransformer then
            // builds Data.Produto instances from the aliased projected columns instead of loading
            // full entities.
            ICriteria criteria = adicionarFiltroProdutoNivel1Cobertura(obterCriteriaPesquisa(recuperarCodigosBarras)
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Produto))), false);
            // Only products with Ativo, ReplicarParaCaixa and PermitirVenda true and
            // MaterialConsumo false are listed, sorted ascending by campoOrdenacao.
            criteria.Add(Restrictions.Eq("Ativo", true));
            criteria.Add(Restrictions.Eq("ReplicarParaCaixa", true));
            criteria.Add(Restrictions.Eq("PermitirVenda", true));
            criteria.Add(Restrictions.Eq("MaterialConsumo", false));
            criteria.AddOrder(new Order(campoOrdenacao, true));

            IList<Data.Produto> resultado = criteria.List<Data.Produto>();
            // An empty result is reported as null, not as an empty list.
            if (Util.IsNullOrEmpty(resultado))
                return null;

            return resultado.ToList<Data.Produto>();
        }

        /// <summary>
        /// Método retorna todos os produtos sem nenhum filtro, recuperando suas propriedades como entidade completa
        /// (Ao contrário do RecuperarTodos, onde as propriedades dos produtos são recuperadas como se usassem o attribute export do Reflector.NET
        /// e os códigos de barras são recuperados apenas de forma opcional)
        /// </summary>
        /// <param name="campoOrdenacao">String com o nome dos campos que serão usados na ordenação dos resultados. O método adiciona ordenação ascendente.</param>
        /// <param name="recuperarApenasProdutosDestaCobertura">Informe se apenas os produtos dessa cobertura devem ser recuperados
        /// (um produto pode ser de uso exclusivo de uma cobertura de uma rede de lojas, de uma cobertura de uma central ou de qualquer cobertura)</param>
        public static List<Data.Produto> RecuperarTodosPropriedadesCompletas(string campoOrdenacao, bool recuperarApenasProdutosDestaCobertura)
        {
            // Unlike RecuperarTodos, full entities are loaded without projection, and the coverage
            // filter is applied only on request; the same four product rules and null-on-empty
            // behaviour follow.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>();
            if (recuperarApenasProdutosDestaCobertura)
            {
                criteria = adicionarFiltroProdutoNivel1Cobertura(criteria, true);
            }
            criteria.Add(Restrictions.Eq("Ativo", true));
            criteria.Add(Restrictions.Eq("ReplicarParaCaixa", true));
            criteria.Add(Restrictions.Eq("PermitirVenda", true));
            criteria.Add(Restrictions.Eq("MaterialConsumo", false));
            criteria.AddOrder(new Order(campoOrdenacao, true));

            IList<Data.Produto> resultado = criteria.List<Data.Produto>();
            if (Util.IsNullOrEmpty(resultado))
                return null;

            return resultado.ToList<Data.Produto>();
        }

        /// <summary>
        /// Método objetiva recuperar os estoques de todos os produtos referentes à cobertura atual
        /// </summary>
        public static List<EstoqueProdutoLocal> RecuperarTodosEstoquesReferentesCoberturaAtual()
        {
            // The cast selects the Data.Produto overload, since a bare null would be ambiguous
            // between the two list overloads; null there means no product filter.
            return RecuperarEstoquesReferentesCoberturaAtual((List<Data.Produto>)null);
        }

        /// <summary>
        /// Método objetiva recuperar os estoques de todos os produtos passados por parêmetro, restringindo à cobertura atual
        /// </summary>
        public static List<EstoqueProdutoLocal> RecuperarEstoquesReferentesCoberturaAtual(List<Data.Produto> produtos)
        {
            // A null or empty product list joins every product; otherwise the join is limited to
            // the given ids. The LocalEstoque join keeps only stock rows whose location belongs to
            // the current coverage, so a product stocked only elsewhere is absent from the result.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>();
            if (Util.IsNullOrEmpty(produtos))
                criteria.CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin);
            else
                criteria.CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin, Restrictions.In("Produto.Id", produtos.Select(p => p.Id).ToArray<int>()));

            criteria.CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura));
            criteria.Add(Restrictions.Eq("Produto.Ativo", true));
            criteria.Add(Restrictions.Eq("Produto.ReplicarParaCaixa", true));
            criteria.Add(Restrictions.Eq("Produto.PermitirVenda", true));
            criteria.Add(Restrictions.Eq("Produto.MaterialConsumo", false));
            criteria.AddOrder(new Order("Produto.Id", true));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<EstoqueProdutoLocal>(Sistema.Sessao, criteria, 3);
        }

        /// <summary>
        /// Same query as the overload above, but the filter is on the product's ProdutoNivel2 id,
        /// so every stock row whose product belongs to one of the given level-2 groups is returned;
        /// a null or empty list returns all of them.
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
        /// Método auxiliar gerador do criteria básico usado para a consulta de produtos
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(bool recuperarCodigosBarras)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // Each property is projected under an alias through the SetAlias extension, so the
            // alias-to-bean transformer set by the caller can map the column back onto the
            // matching Data.Produto property, including the nested ProdutoNivel1 fields.
            List<IProjection> listaProjections = new List<IProjection>() { 
                        "this.Id".SetAlias(),
                        "this.Descricao".SetAlias(),
                        "this.DescricaoAbreviada".SetAlias(),
                        "this.UnidadeVenda".SetAlias(),
                        "this.CT".SetAlias(),
                        "this.PercentualICMS".SetAlias(),
                        "this.PercentualReducaoICMS".SetAlias(),
                        "this.CTO".SetAlias(),
                        "this.PrecoVendaVista".SetAlias(),
                        "this.PrecoVendaPrazo".SetAlias(),
                        "this.Ativo".SetAlias(),
                        "this.CodigoNCM".SetAlias(),
                        "this.QuantidadeComponentes".SetAlias(),
                        "this.PermitirVenda".SetAlias(),
                        "this.MaterialConsumo".SetAlias(),
                        "ProdutoNivel1.Id".SetAlias(),
                        "ProdutoNivel1.Descricao".SetAlias(),
            };
            // The inner join means a product without a level-1 group never appears; barcodes use a
            // left join, so products without any barcode still appear, and a product with several
            // barcodes produces one row per barcode.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Produto>()
                                .CreateAlias("ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);
            if (recuperarCodigosBarras)
            {
                criteria.CreateAlias("CodigosBarras", "CodigosBarras", JoinType.LeftOuterJoin);
                listaProjections.Add("CodigosBarras.Id".SetAlias());
                listaProjections.Add("CodigosBarras.CodigoBarra".SetAlias());
            }
            criteria.SetProjection(listaProjections.ToArray());

            return criteria;
        }
        #endregion

        #region conversões de tributação

        /// <summary>
        /// Método auxiliar que converte um tipo de Tributação numa CT
        /// </summary>
        public static TiposCT ConverterTributoEmCT(TiposTributacaoItemVenda tipoTributo)
        {
            // NTributado is both the starting value and the result for any tributação value the
            // switch does not list, so an unlisted enum member maps to NTributado.
            TiposCT tipoCT = TiposCT.NTributado;

            switch (tipoTributo)
            {
                case TiposTributacaoItemVenda.ICMS:
                    tipoCT = TiposCT.ICMS;
                    break;

                case TiposTributacaoItemVenda.ST:
                    tipoCT = TiposCT.Substituicao;
                    break;

                case TiposTributacaoItemVenda.ISENTO:
                    tipoCT = TiposCT.Isento;
                    break;

                case TiposTributacaoItemVenda.ISSQN:
                    tipoCT = TiposCT.ISSQN;
                    break;

                case TiposTributacaoItemVenda.NAO_TRIBUTADO:
                    tipoCT = TiposCT.NTributado;
                    break;
            }

            return tipoCT;
        }

        #endregion

        #region métodos relacionados a componentes de produtos


        /// <summary>
        /// Recupera a lista de componentes de um produto pai.
        /// </summary>
        public static List<Componente> RecuperarComponentes(Data.Produto produtoPai)
        {
            //se os componentes deste produto pai foram recuperados, encerra
            if (produtoPai.ListaComponentesConsultada)
                return produtoPai.ListaComponentes;

            // Component rows are loaded with ProdutoComponente joined. The list, even when empty,
            // is stored on produtoPai and ListaComponentesConsultada is set, so a later call on
            // the same object returns it without querying; a fresh Produto instance queries again.
            List<Componente> partesRecProd = Sistema.Sessao.CreateCriteria<Componente>()
                .CreateAlias("ProdutoComponente", "ProdutoComponente", JoinType.InnerJoin)
                .Add(Restrictions.Eq("ProdutoPai", produtoPai)).List<Componente>()
                .ToList<Componente>();

            //sinaliza na variavel
            produtoPai.ListaComponentes = partesRecProd;
            produtoPai.ListaComponentesConsultada = true;

            return partesRecProd;
        }

        /// <summary>
        /// Este método verifica na tabela de componentes a existência de produtos
        /// pais (produtos que são kits).
        /// </summary>
        public static List<Data.Produto> RecuperarProdutosComComponentes()
        {
            // Kits are recognised only by a positive QuantidadeComponentes on the product, and no
            // coverage or Ativo filter is applied.
            return Sistema.Sessao.CreateCriteria<Data.Produto>()
                .Add(Restrictions.Gt("QuantidadeComponentes", 0)).List<Data.Produto>()
                .ToList<Data.Produto>();
        }

        #endregion

        #region métodos que verificam Estoque

        /// <summary>
        /// Método responsável por verificar o estoque do produto informado.
        /// </summary>
        public static double ConsultarEstoqueAtual(int idProduto)
        {
            // Delegates with subtrairEstoqueReservado false, returning the gross quantity.
            return ConsultarEstoqueAtual(idProduto, false);
        }

        /// <summary>
        /// Método responsável por verificar o estoque do produto informado.
        /// </summary>
        public static double ConsultarEstoqueAtual(int idProduto, bool subtrairEstoqueReservado)
        {
            // Only four columns are projected onto a transient EstoqueProduto, so the result is
            // not a session-tracked entity; SetMaxResults(1) keeps one row if several exist for
            // the product.
            EstoqueProduto estoqueAtual =
                Sistema.Sessao.CreateCriteria<EstoqueProduto>()
                .SetProjection("this.Id".SetAlias(),
                "this.Quantidade".SetAlias(),
                "this.QuantidadeReservada".SetAlias(),
                "this.Produto.Id".SetAlias())
                .Add(Restrictions.Eq("Produto.Id", idProduto))
                .SetMaxResults(1)
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(EstoqueProduto)))
                .UniqueResult<EstoqueProduto>();

            // A product with no stock row reads as zero. Otherwise the chosen quantity is rounded
            // to three decimals, so 2.34567 becomes 2.346; QuantidadeRealDisponivel is the value
            // used when reserved stock must be deducted.
            if (estoqueAtual == null)
                return 0;
            else
            {
                if (subtrairEstoqueReservado)
                    return Math.Round(estoqueAtual.QuantidadeRealDisponivel, 3);
                else
                    return Math.Round(estoqueAtual.Quantidade, 3);
            }
        }

        /// <summary>
        /// Método Responsável por atualizar o estoque de um produto, com base na
        /// quantidade alterada pelo método de efetivação de vendas. Este método aceita
        /// parâmetros com valores negativos.
        /// </summary>
        /// <param name="produto">Instância do Objeto contendo os dados do produto que será modificado.</param>
        /// <param name="quantidadeAlteradaEstoqueTotal">Quantidade alterada pela venda.</param>
        public static void AlterarEstoqueProduto(
            Data.Produto produto,
            double quantidadeAlteradaEstoqueTotal,
            double quantidadeAlteradaEstoqueReservado,
            EstoqueProdutoLocal estoqueProdutoLocal,
            List<Componente> componentesKit,
            Funcionario atendente)
        {
            // Convenience overload with no sale item, not flagged as a kit component and not a
            // cancellation, so no kit movement record is written.
            AlterarEstoqueProduto(produto, quantidadeAlteradaEstoqueTotal, quantidadeAlteradaEstoqueReservado,
                estoqueProdutoLocal, componentesKit, atendente, null, false, false);
        }

        /// <summary>
        /// Método Responsável por atualizar o estoque de um produto, com base na
        /// quantidade alterada pelo método de efetivação de vendas. Este método aceita
        /// parâmetros com valores negativos.
        /// </summary>
        /// <param name="produto">Instância do Objeto contendo os dados do produto que será modificado.</param>
        /// <param name="quantidadeAlteradaEstoqueTotal">Quantidade alterada pela venda.</param>
        public static void AlterarEstoqueProduto(
            Data.Produto produto, 
            double quantidadeAlteradaEstoqueTotal, 
            double quantidadeAlteradaEstoqueReservado, 
            EstoqueProdutoLocal estoqueProdutoLocal, 
            List<Componente> componentesKit, 
            Funcionario atendente,
            ItemVenda itemVenda,
            bool alterandoEstoqueComponenteKit,
            bool cancelandoVendaProduto)
        {            
            // When the caller passes no component list, a product marked as a kit with a positive
            // component count loads its components; other products go straight to the stock
            // update.
            if (Util.IsNullOrEmpty(componentesKit) && produto.TipoKitProdutos != TiposKitProdutos.NAO_E_KIT && produto.QuantidadeComponentes > 0)
                componentesKit = RecuperarComponentes(produto);
            
            //estoque total do produto e do local
            if (!Util.IsNullOrEmpty(componentesKit))
            {
                // A kit never changes its own stock: each component receives the change multiplied
                // by its Quantidade and rounded to three decimals, and then the method returns.
                // Selling 2 kits (total change -2) whose component has Quantidade 3 changes that
                // component by -6. Nested kits recurse the same way through componentesCompParte.
                foreach (Componente compParte in componentesKit)
                {
                    EstoqueProdutoLocal epl = null;
                    // The component's location stock row is looked up only when the
                    // EstoqueDiferenciadoPartesKits profile is s; otherwise epl stays null and the
                    // recursive call updates only the component's global stock.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EstoqueDiferenciadoPartesKits) == "s")
                        epl = RecuperarLocalEstoqueReferenteProdutoAtendente(compParte.ProdutoComponente, atendente);

                    List<Componente> componentesCompParte = null;
                    if (compParte.ProdutoComponente.TipoKitProdutos != TiposKitProdutos.NAO_E_KIT && compParte.ProdutoComponente.QuantidadeComponentes > 0)
                        componentesCompParte = RecuperarComponentes(compParte.ProdutoComponente);

                    AlterarEstoqueProduto(compParte.ProdutoComponente,
                        Math.Round(quantidadeAlteradaEstoqueTotal * compParte.Quantidade, 3),
                        Math.Round(quantidadeAlteradaEstoqueReservado * compParte.Quantidade, 3),
                        epl,
                        componentesCompParte,
                        atendente, itemVenda, true, cancelandoVendaProduto);
                }
                return;
            }

            EstoqueProduto estoqueAtualProduto = null;
            int numMaxTentativas = 3;
            // The local quantities are captured once, before the retry loop, and every attempt
            // recomputes from these originals, so a retry after a failed commit does not apply the
            // change to the local row twice.
            double quantidadeLocalOriginal = estoqueProdutoLocal != null ? estoqueProdutoLocal.Quantidade : 0;
            double quantidadeReservadaLocalOriginal = estoqueProdutoLocal != null ? estoqueProdutoLocal.QuantidadeReservada : 0;
            //tenta gravar o estoque até 3 vezes antes de gerar o erro no log
            int i = 1;
            // Up to three attempts are made. Each attempt reads the global stock again, applies
            // the deltas and commits the global and local rows together. A failure waits 200 ms
            // and tries again, and only the third failure is logged; the method then returns
            // normally without throwing.
            while (i <= numMaxTentativas)
            {
                try
                {
                    List<ComandoBD> comandosBD = new List<ComandoBD>();
                    List<int> idsProdutos = new List<int> { produto.Id };

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Vai consultar estoque atual de produto");

                    estoqueAtualProduto = ConsultarEstoqueAtual(idsProdutos).FirstOrDefault();

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Consultou estoque atual de produto");

                    // With no global stock row for the product the loop ends at once and nothing
                    // is written, not even the local row.
                    if (estoqueAtualProduto == null)
                        break;

                    //atualiza saldo global
                    estoqueAtualProduto.Quantidade = Math.Round(
                        estoqueAtualProduto.Quantidade + quantidadeAlteradaEstoqueTotal, 3);
                    
                    // Reserved stock is clamped at zero: a reserved quantity of 1 with a change of
                    // -3 is stored as 0, not -2. The total quantity has no such floor and may go
                    // negative.
                    estoqueAtualProduto.QuantidadeReservada = Math.Round(
                        estoqueAtualProduto.QuantidadeReservada + quantidadeAlteradaEstoqueReservado, 3);
                    if (estoqueAtualProduto.QuantidadeReservada < 0)
                        estoqueAtualProduto.QuantidadeReservada = 0;
                    
                    estoqueAtualProduto.DataHoraUltimaAlteracao = DateTime.Now;
                    comandosBD.Add(new ComandoBD(estoqueAtualProduto, TipoComandoBD.Atualizar));

                    //atualiza saldo local
                    if (estoqueProdutoLocal != null)
                    {
                        // The local row is written only when at least one delta is non-zero, and
                        // its reserved quantity is clamped at zero in the same way.
                        if (quantidadeAlteradaEstoqueTotal != 0 || quantidadeAlteradaEstoqueReservado != 0)
                        {
                            estoqueProdutoLocal.Quantidade = Math.Round(
                                quantidadeLocalOriginal + quantidadeAlteradaEstoqueTotal, 3);

                            estoqueProdutoLocal.QuantidadeReservada = Math.Round(
                                quantidadeReservadaLocalOriginal + quantidadeAlteradaEstoqueReservado, 3);
                            if (estoqueProdutoLocal.QuantidadeReservada < 0)
                                estoqueProdutoLocal.QuantidadeReservada = 0;

                            comandosBD.Add(new ComandoBD(estoqueProdutoLocal, TipoComandoBD.Atualizar));

                            //para controlar estoque de cada local de estoque e seus produtos componentes de um kit, para ajustar no fechamento de caixa
                            if (itemVenda != null && alterandoEstoqueComponenteKit && quantidadeAlteradaEstoqueTotal != 0 && !cancelandoVendaProduto)
                                prepararComandoRegistroMovimentacaoEstoqueLocalComponenteKit(itemVenda, estoqueProdutoLocal, quantidadeAlteradaEstoqueTotal, ref comandosBD);
                        }
                    }

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Vai efetivar comandos de atualização de estoque");

                    // Global row, local row and any component movement commit in one transaction,
                    // so either all are stored or the whole attempt counts as failed.
                    DAO.ExecutarComandosTransacionados(comandosBD);

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Erro, "Efetivou comandos de atualização de estoque");
                }
                catch (Exception ex)
                {
                    System.Threading.Thread.Sleep(200);
                    i++;
                    if (i > numMaxTentativas)
                        Util.GerarLog(TiposLog.Erro, "ERRO ATUALIZANDO ESTOQUE DE PRODUTOS: " + ex.Message);
                    continue;
                }
                break;
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Erro, "Finalizando atualização de estoque");

            // Eviction runs even after all three attempts failed, and an error here is only
            // logged, never thrown.
            try
            {
                //durante a atualização de estoque os objetos que consultamos podem acabar sendo persistidos *pelo CRUD*
                //como o estoqueAtualProduto e o estoqueProdutoLocal não são alterados, mas já existem (e já estão existindo) atualizações deles
                //na sessão, devemos limpar da sessão, ou pode ocorrer de dar erro da sessão tentar lançar um IUD comprometendo estoque
                //por isso estamos usando evict.
                //Evict os objetos da sessão quando Lazy load está ligado, para garantir maior estabilidade aos estoques
                if (DAO.LazyLoad)
                {
                    if (estoqueAtualProduto != null)
                        Sistema.Sessao.Evict(estoqueAtualProduto);
                    if (estoqueProdutoLocal != null)
                        Sistema.Sessao.Evict(estoqueProdutoLocal);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na atualização de estoque, ao tentar remover os objetos da sessão: " + Util.GetExceptionDetails(ex));
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Erro, "Finalizou atualização de estoque");
        }

        /// <summary>
        /// Records how much of a kit component left a stock location for one sale item. The change
        /// is negated first, so a sale that lowers stock by 6 adds 6 to QuantidadeMovimentada. An
        /// existing row for the same item, component and location accumulates; otherwise a new row
        /// is inserted. The command is only appended to the caller's list and is committed with the
        /// stock update.
        /// </summary>
        private static void prepararComandoRegistroMovimentacaoEstoqueLocalComponenteKit(
            ItemVenda itemVenda, 
            EstoqueProdutoLocal estoqueProdutoLocal,
            double quantidadeAlteradaEstoqueTotal, 
            ref List<ComandoBD> comandos)
        {
            MovimentoEstoqueLocalComponentesKits movimentoEstoqueLocalComponentesKits = Sistema.Sessao
                .CreateCriteria<MovimentoEstoqueLocalComponentesKits>()
                .Add(Restrictions.Eq("ItemVenda", itemVenda))
                .Add(Restrictions.Eq("ProdutoComponente", estoqueProdutoLocal.Produto))
                .Add(Restrictions.Eq("LocalEstoque", estoqueProdutoLocal.LocalEstoque))
                .SetMaxResults(1).UniqueResult<MovimentoEstoqueLocalComponentesKits>();

            quantidadeAlteradaEstoqueTotal *= -1;

            if (movimentoEstoqueLocalComponentesKits != null)
            {
                movimentoEstoqueLocalComponentesKits.QuantidadeMovimentada =
                    Math.Round(movimentoEstoqueLocalComponentesKits.QuantidadeMovimentada + quantidadeAlteradaEstoqueTotal, 
                        3);
                comandos.Add(new ComandoBD(movimentoEstoqueLocalComponentesKits, TipoComandoBD.Atualizar));
            }
            else
            {
                movimentoEstoqueLocalComponentesKits = new MovimentoEstoqueLocalComponentesKits()
                {
                    ItemVenda = itemVenda,
                    ProdutoComponente = estoqueProdutoLocal.Produto,
                    LocalEstoque = estoqueProdutoLocal.LocalEstoque,
                    QuantidadeMovimentada = quantidadeAlteradaEstoqueTotal,
                };
                comandos.Add(new ComandoBD(movimentoEstoqueLocalComponentesKits, TipoComandoBD.Inserir));
            }
        }

        /// <summary>
        /// Método que recupera todos os registros que representam movimentos de estoque de produtos nos locais de estoque,
        /// feito por itens de venda referentes aos produtos componentes de kits que estão sendo vendidos (por PDVs de outras coberturas, pois 
        /// na cobertura atual os componentes são descontados individualmente a cada venda. Todavia os kits vendidos por PDVs de outras
        /// coberturas podem ter o controle de estoque por componentes ligado, pois este parâmetro é unificado entre todas
        /// as redes de lojas (coberturas) e todos os produtos)
        /// </summary>
        public static IList<MovimentoEstoqueLocalComponentesKits> RecuperarMovimentacaoEstoqueLocalComponentesKit(
            ISession sessao,
            ItemVenda itemVenda)
        {
            // Uses the session passed in rather than Sistema.Sessao, returning every movement row
            // recorded for the given sale item.
            return sessao.CreateCriteria<MovimentoEstoqueLocalComponentesKits>()
                .Add(Restrictions.Eq("ItemVenda", itemVenda)).List<MovimentoEstoqueLocalComponentesKits>();
        }

        /// <summary>
        /// Método que retorna o registro de estoque por local de estoque de um produto atualmente referente à cobertura na qual estamos
        /// </summary>
        public static EstoqueProdutoLocal ConsultarEstoqueAtualReferenteCoberturaAtual(int idProduto)
        {
            // Picks one stock row of the product at a location belonging to the current coverage;
            // SetMaxResults(1) keeps one when several locations qualify, and null comes back when
            // none does.
            return Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>().Add(Restrictions.Eq("this.Produto.Id", idProduto))
                .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
                .SetMaxResults(1).UniqueResult<EstoqueProdutoLocal>();
        }

        /// <summary>
        /// Método que retorna o registro de estoque por local de estoque de um produto atualmente referente ao PDV enviado por parâmetro.
        /// Utilizado para controlar o estoque de produtos do AutoAtendimento (o PDV de cada TAA deve vender produtos diferentes dos outros TAAs).
        /// </summary>
        public static EstoqueProdutoLocal ConsultarEstoqueAtualReferenteCoberturaPDVEspecifico(int idProduto, int numeroPDV)
        {
            // The subquery yields the coverage id of the PDV with the given number, so the stock
            // row is taken from a location of that PDV's coverage instead of the current one.
            DetachedCriteria subqueryCoberturasPDVEspecifico = DetachedCriteria.For<PDV>()
                .Add(Restrictions.IdEq(numeroPDV))
                .SetProjection("Cobertura.Id".SetAlias());

            return Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>().Add(Restrictions.Eq("this.Produto.Id", idProduto))
                .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, Subqueries.PropertyEq("LocalEstoque.Cobertura.Id", subqueryCoberturasPDVEspecifico))
                .SetMaxResults(1).UniqueResult<EstoqueProdutoLocal>();
        }

        public static EstoqueProdutoLocal ConsultarEstoqueAtualPorLocalEstoque(int idProduto, int idLocalEstoque)
        {
            // Direct lookup by product id and location id, returning null when the product has no
            // stock row at that location.
            return Sistema.Sessao.CreateCriteria<EstoqueProdutoLocal>().Add(Restrictions.Eq("this.Produto.Id", idProduto))
                .Add(Restrictions.Eq("this.LocalEstoque.Id", idLocalEstoque))
                .SetMaxResults(1).UniqueResult<EstoqueProdutoLocal>();
        }

        public static List<EstoqueProduto> ConsultarEstoqueAtual(List<int> idsProdutos)
        {
            ICriteria criteria;
            if (DAO.LazyLoad)
            {
                // o unproxy aqui gerava muitas consultas posteriormente, mantendo estoques proxies podemos fazer count de
                // quantidade de estoues sem consultar nenhum, após o count as instâncias dos estoques são semelhantes ao unproxy
                // por ter sido feito por classe e não por coluna a famosa classe {Versão Reduzida}.
                criteria = Sistema.Sessao.CreateCriteria<EstoqueProduto>();
            }
            else {
                criteria = Sistema.Sessao.CreateCriteria<EstoqueProduto>();
            }
            // A single id uses an equality filter, and the list must hold at least one id, since
            // an empty list fails on idsProdutos[0]. For several ids the IN filter is added only
            // when they are fewer than half of all products and at most 1500; otherwise every
            // EstoqueProduto row is loaded. With 4000 products, 1200 ids get the IN filter, while
            // 2500 ids load all rows.
            if (idsProdutos.Count > 1)
            {
                // The product count is queried once and then kept in the static field for the life
                // of the process, so products added later do not move the threshold.
                if (quantidadeAproximadaProdutosCadastrados == -1)
                    quantidadeAproximadaProdutosCadastrados = Sistema.Sessao.CreateCriteria<Data.Produto>()
                        .SetProjection(Projections.Count("Id")).UniqueResult<int>();
                if (idsProdutos.Count < (quantidadeAproximadaProdutosCadastrados / 2)
                    && idsProdutos.Count <= 1500)
                    criteria.Add(Restrictions.In("Produto.Id", idsProdutos.ToArray()));
            }
            else
                criteria.Add(Restrictions.Eq("Produto.Id", idsProdutos[0]));

            return criteria.List<EstoqueProduto>().ToList<EstoqueProduto>();
        }

        #endregion

        #region métodos relacionados a TEF Dedicado

        /// <summary>
        /// Método que obtém produtos (produtos nivel 1 que tenham código de ticket) para permitir o uso do TEF Dedicado
        /// na movimentação de caixa. Assim o operador poderá passar o ticket de produtos para fazer a movimentação.
        /// </summary>
        public static List<ProdutoTicket> ObterProdutosTicketCarTEFDedicado()
        {
            // Builds the product list for the TEF Dedicado ticket flow, covering only active
            // products whose level-1 group has a ticket code greater than zero. Rows are projected
            // onto lightweight Data.Produto objects. Each becomes a ProdutoTicket whose Id is the
            // fiscal item code from Venda.ObterCodigoFiscalItem and whose price is the cash price,
            // or 0 when absent. The list returned is never null, only possibly empty.
            List<ProdutoTicket> listaProdutosTicket = new List<ProdutoTicket>();

            var criteria = Sistema.Sessao
                .CreateCriteria<Data.Produto>()
                .SetProjection(
                    "this.Id".SetAlias(),
                    "this.Descricao".SetAlias(),
                    "this.PrecoVendaVista".SetAlias(),
                    "this.Ativo".SetAlias(),
                    "ProdutoNivel1.CodigoTicketTefDedicado".SetAlias()
                )
            .CreateAlias("ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);
            criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Produto)));
            criteria.Add(Restrictions.Eq("this.Ativo", true));
            criteria.Add(Restrictions.IsNotNull("ProdutoNivel1.CodigoTicketTefDedicado"));
            criteria.Add(Restrictions.Gt("ProdutoNivel1.CodigoTicketTefDedicado", 0));

            IList<Data.Produto> produtos = criteria.List<Data.Produto>();

            if (!Util.IsNullOrEmpty(produtos))
            {
                foreach (var produto in produtos)
                {
                    ProdutoTicket pt = new ProdutoTicket();
                    pt.Id = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, produto);
                    pt.Descricao = produto.Descricao;
                    pt.CodHost = produto.ProdutoNivel1.CodigoTicketTefDedicado.GetValueOrDefault();
                    pt.PrecoUnitario = produto.PrecoVendaVista.GetValueOrDefault();

                    listaProdutosTicket.Add(pt);
                }
            }

            return listaProdutosTicket;
        }

        #endregion             

        #region métodos X

        public static List<ProdutoNivel1> RecuperarTodosProdutoNivel1()
        {
            return RecuperarTodosProdutoNivel1(false);
        }

        public static List<ProdutoNivel1> RecuperarTodosProdutoNivel1(bool apenasDisponiveisParaEstaCobertura)
        {
            // Level-1 groups ordered by id; the optional coverage filter keeps groups with no
            // coverage rows or with a row for the current coverage, matching the rule
            // adicionarFiltroProdutoNivel1Cobertura applies to products.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ProdutoNivel1>().AddOrder(new Order("Id", true));
            if (apenasDisponiveisParaEstaCobertura)
            {
                criteria.CreateAlias("this.Coberturas", "Coberturas", JoinType.LeftOuterJoin);
                criteria.Add(Restrictions.Or(Restrictions.IsNull("Coberturas.Id"), Restrictions.Eq("Coberturas.Cobertura.Id", Sistema.Cobertura.Id)));
            }
            return criteria.List<ProdutoNivel1>().ToList<ProdutoNivel1>();
        }

        public static List<ProdutoNivel2> RecuperarProdutosNivel2ContemProdutosEstoqueCoberturaAtual()
        {
            // The subquery collects the distinct level-2 ids of products that pass the Ativo,
            // ReplicarParaCaixa, PermitirVenda and MaterialConsumo rules and have a stock row at a
            // location of the current coverage. Only level-2 groups in that set are returned,
            // ordered by id.
            DetachedCriteria subqueryMembrosPromocao = DetachedCriteria.For<EstoqueProdutoLocal>()
                .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin)
                .CreateCriteria("this.Produto", "Produto", JoinType.InnerJoin)
                .Add(Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
                .Add(Restrictions.Eq("Produto.Ativo", true))
                .Add(Restrictions.Eq("Produto.ReplicarParaCaixa", true))
                .Add(Restrictions.Eq("Produto.PermitirVenda", true))
                .Add(Restrictions.Eq("Produto.MaterialConsumo", false))
                .SetProjection(Projections.Distinct(Projections.Property("Produto.ProdutoNivel2.Id")));

            ICriteria criteria = Sistema.Sessao.CreateCriteria<ProdutoNivel2>()
                .Add(Subqueries.PropertyIn("Id", subqueryMembrosPromocao))
                .AddOrder(new Order("Id", true));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ProdutoNivel2>(Sistema.Sessao, criteria, 2);
        }

        public static List<ProdutoNivel2> RecuperarTodosProdutoNivel2()
        {
            return RecuperarTodosProdutoNivel2(false);
        }

        public static List<ProdutoNivel2> RecuperarTodosProdutoNivel2(bool apenasDisponiveisParaEstaCobertura)
        {
            // With the coverage filter, level-2 groups are judged by the coverage rows of their
            // level-1 group, keeping those without rows or with the current coverage.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ProdutoNivel2>().AddOrder(new Order("Id", true));
            if (apenasDisponiveisParaEstaCobertura)
            {
                criteria.CreateAlias("this.ProdutoNivel1", "ProdutoNivel1", JoinType.InnerJoin);
                criteria.CreateAlias("this.ProdutoNivel1.Coberturas", "Coberturas", JoinType.LeftOuterJoin);
                criteria.Add(Restrictions.Or(Restrictions.IsNull("Coberturas.Id"), Restrictions.Eq("Coberturas.Cobertura.Id", Sistema.Cobertura.Id)));
            }
            return criteria.List<ProdutoNivel2>().ToList<ProdutoNivel2>();
        }

        public static CodigoBarraProduto RecuperarCodigoBarrasProduto(string codigoBarras)
        {
            // Only the barcode id and text plus the product id and description are projected, so
            // the returned object carries a partly filled Produto; UniqueResult expects at most
            // one row for the barcode text.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<CodigoBarraProduto>();
            criteria.CreateAlias("this.Produto", "Produto", JoinType.InnerJoin);
            criteria.SetProjection("Id".SetAlias(),
                "CodigoBarra".SetAlias(),
                "Produto.Id".SetAlias(),
                "Produto.Descricao".SetAlias());
            criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(CodigoBarraProduto)));
            criteria.Add(Restrictions.Eq("CodigoBarra", codigoBarras));

            return criteria.UniqueResult<CodigoBarraProduto>();
        }

        public static List<CodigoBarraProduto> RecuperarCodigosBarrasProdutos(List<string> codigosBarras)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<CodigoBarraProduto>();
            criteria.CreateAlias("this.Produto", "Produto", JoinType.InnerJoin);
            criteria.SetProjection("Id".SetAlias(),
                "CodigoBarra".SetAlias(),
                "Produto.Id".SetAlias(),
                "Produto.Descricao".SetAlias());
            criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(CodigoBarraProduto)));
            // All barcode texts are matched in one IN filter, and an empty result is returned as
            // null.
            criteria.Add(Restrictions.In("CodigoBarra", codigosBarras));

            IList<CodigoBarraProduto> resultado = criteria.List<CodigoBarraProduto>();

            if (resultado == null || resultado.Count == 0)
                return null;

            return resultado.ToList<CodigoBarraProduto>();
        }

        public static List<DadosProdutoConsulta> RecuperarDadosProdutosConsulta()
        {
            // No row limit and no description filter.
            return RecuperarDadosProdutosConsulta(0, null);
        }

        public static List<DadosProdutoConsulta> RecuperarDadosProdutosConsulta(int maxResults, string descricaoLike)
        {
            // Each space-separated word of descricaoLike adds an AND LIKE condition bound to its
            // own named parameter, so every word must appear somewhere in the description.
            // Splitting on single spaces means two consecutive spaces produce an empty word, which
            // binds %% and matches any description.
            string descricaoLikeQuery = string.Empty;
            string[] palavrasDescricao = new string[0];
            if (!Util.IsNullOrTrimEmpty(descricaoLike))
            {
                palavrasDescricao = descricaoLike.Split(new char[] { ' ' });
                for (int indice = 0; indice < palavrasDescricao.Length; indice++)
                {
                    descricaoLikeQuery += " AND p.descricao like :palavra" + indice.ToString();
                }
            }
            // Native SQL with format placeholders: {0} becomes FIRST n when maxResults is
            // positive, {1} the current coverage id and {2} the word conditions. Left joins keep
            // products without a stock row or level-1 group, and the coverage test accepts
            // products whose group has no coverage row or one for the current coverage. The column
            // order fixes the indexes read below.
            string sqlConsultaProdutos =
            string.Format(@"
                select {0}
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
                  ep.quantidade_reservada
                  from produto p
                  left join estoque_produto ep on p.produto_id = ep.produto_id
                  left join produto_nivel1 pn1 on p.produto_nivel1_id = pn1.produto_nivel1_id
                  left join produto_nivel1_cobertura pn1c on pn1.produto_nivel1_id = pn1c.produto_nivel1_id
                  where p.sn_ativo = 1 and p.sn_permitir_venda = 1 and p.sn_material_consumo = 0 and p.REPLICAR_CAIXA = 1 and (pn1c.produto_nivel1_cobertura_id is null or pn1c.cobertura_id = {1}){2}
                  order by p.descricao
            ", maxResults > 0 ? "FIRST " + maxResults.ToString() : string.Empty, Sistema.Cobertura.Id, descricaoLikeQuery);
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            var query = Sistema.Sessao.CreateSQLQuery(sqlConsultaProdutos);
            // Each word is wrapped in % so it matches anywhere in the text; for descricaoLike AGUA
            // 500 the parameters are palavra0 = %AGUA% and palavra1 = %500%.
            for (int indice = 0; indice < palavrasDescricao.Length; indice++)
                query.SetString("palavra" + indice.ToString(), "%" + palavrasDescricao[indice] + "%");
            var consulta = query.List();
            List<DadosProdutoConsulta> resultado = new List<DadosProdutoConsulta>();
            // Each row is an object array in select order. Nullable columns fall back through as
            // casts, so a null value, or one of another runtime type, reads as null or 0. Grid
            // stock is quantidade minus quantidade_reservada (index 3 minus index 13) rounded to
            // three decimals: 10 and 2.5 give 7.5, and a product without a stock row shows 0.
            foreach (object[] l in consulta)
            {
                DadosProdutoConsulta p = new DadosProdutoConsulta();
                p.Id = (l[0] as int?) ?? 0;
                p.Descricao = l[1] as string;
                p.DescricaoAbreviada = l[2] as string;
                if (p.DescricaoAbreviada != null)
                    p.DescricaoAbreviada = p.DescricaoAbreviada.Trim();
                p.EstoqueAtualColunaGrid = Math.Round(((l[3] as double?) ?? 0) - ((l[13] as double?) ?? 0), 3);
                p.UnidadeVenda = l[4] as int?;
                p.CT = (l[5] as int?) ?? 0;
                p.PercentualICMS = l[6] as double?;
                p.PercentualReducaoICMS = l[7] as double?;
                p.QuantidadeComponentes = (l[8] as int?) ?? 0;
                p.CodigoNCM = l[9] as string;
                p.DescricaoTipoProdutoNivel1 = l[10] as string;
                p.PrecoVendaVista = l[11] as double?;
                p.PrecoVendaPrazo = l[12] as double?;
                resultado.Add(p);
            }
            return resultado;
        }

        #endregion

        #region métodos de movimentações do turno de local de estoque da cobertura atual

        /// <summary>
        /// Recupera a quantidade total de cada produto passado por parâmetro (convertida em valores decimais), que foi transferida no turno atual
        /// </summary>
        public static Dictionary<int, double> ObterQuantidadeTotalProdutosTransferidosNoTurno(List<int> idsProdutos)
        {
            // Sums this shift's transfers per product id at locations of the current coverage,
            // using the last cash register's DataMovimento and Turno. Transfers with
            // TipoOperacaoNumerico 2 count negative and all others positive, so a transfer of 5
            // plus a type-2 transfer of 3 gives 2 for that product.
            Dictionary<int, double> dadosRetornar = new Dictionary<int, double>();

            // Ids are queried in windows of 1500. Each pass removes its window from the caller's
            // list, so 3200 ids are consumed in passes of 1500, 1500 and 200, and the caller's
            // list is left holding only the last 200 ids.
            int tamanhoJanela = 1500;
            bool realizadoUltimaConsulta = false;
            do
            {
                var criteria = Sistema.Sessao.CreateCriteria<TransferenciaLocalEstoque>()
                    .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin, 
                        Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
                    .Add(Restrictions.Eq("this.DataMovimento", Sistema.UltimoCaixa.DataMovimento))
                    .Add(Restrictions.Eq("this.Turno", (int)Sistema.UltimoCaixa.Turno));
                // A null or empty list runs a single pass over every transfer that has a product.
                if (Util.IsNullOrEmpty(idsProdutos))
                {
                    criteria.Add(Restrictions.IsNotNull("this.Produto"));
                    criteria.Add(Restrictions.Gt("this.Produto.Id", 0));
                    realizadoUltimaConsulta = true;
                }
                else
                {
                    List<int> idsJanela;
                    if (idsProdutos.Count > tamanhoJanela)
                    {
                        idsJanela = idsProdutos.GetRange(0, tamanhoJanela);
                        idsProdutos.RemoveRange(0, tamanhoJanela);
                    }
                    else
                    {
                        idsJanela = idsProdutos;
                        realizadoUltimaConsulta = true;
                    }
                    criteria.Add(Restrictions.In("this.Produto.Id", idsJanela));
                }
                criteria.SetProjection(
                    Projections.ProjectionList()
                        .Add("this.Produto.Id".SetAlias())
                        .Add("this.TipoOperacaoNumerico".SetAlias())
                        .Add("this.Quantidade".SetAlias())
                    );

                foreach (var t in criteria.List<object[]>())
                {
                    int idProd = Util.ToInt32(t[0].ToString());
                    double quantidade = Util.ToDouble(t[2].ToString());
                    if (Util.ToInt16(t[1].ToString()) == 2)
                        quantidade *= -1;
                    dadosRetornar[idProd] = dadosRetornar.ContainsKey(idProd) ? dadosRetornar[idProd] + quantidade : quantidade;
                }
            }
            while (!realizadoUltimaConsulta);

            return dadosRetornar;
        }

        private static void efetivarTransferenciasLocalEstoque(List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas)
        {
            // Without a stock location for the current coverage, only an error message is shown
            // and nothing is written.
            LocalEstoque localEstoqueAtual = RecuperarLocalEstoqueReferenteCoberturaAtual();
            if (localEstoqueAtual == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "Não foi possível efetivar as transferências, pois não foi encontrado o local de estoque referente à cobertura atual", 
                    TiposMensagem.Erro);
                return;
            }

            List<TransferenciaLocalEstoque> listaTransferenciasExistentes = RecuperarTransferenciasEstoqueJaExistentes(listaTransferenciasLancadas);
            List<EstoqueProdutoLocal> listaEstoquesProdutoLocal = recuperarEstoquesReferentesCoberturaAtual(listaTransferenciasLancadas);

            List<ComandoBD> comandosBD = new List<ComandoBD>();
            foreach (var tl in listaTransferenciasLancadas)
            {
                // Entries whose product has no stock row at the current coverage are skipped
                // entirely.
                EstoqueProdutoLocal espl = obterEstoqueLocalRespectivoProduto(listaEstoquesProdutoLocal, tl.Produto.Id);

                if (espl != null)
                {
                    double qtdTransf = 0;
                    double qtdNovaInformada = tl.QtdTransferidaDigitadaGridRelativa;

                    TransferenciaLocalEstoque tle = obterTransferenciaLocalEstoqueRespectivaProduto(listaTransferenciasExistentes, tl.Produto.Id);
                    if (tle != null)
                        qtdTransf = tle.QuantidadeRelativa;

                    // The typed value replaces the shift's earlier transfer, so only the
                    // difference moves the local stock: an earlier relative 5 retyped as 8 adds 3,
                    // and retyped as 0 deletes the transfer and subtracts 5.
                    double diferenca = Math.Round(qtdNovaInformada - qtdTransf, 3);

                    if (qtdNovaInformada == 0)
                    {
                        if (tle != null) //se não tem mais nada lançado, excluir
                            comandosBD.Add(new ComandoBD(tle, TipoComandoBD.Excluir));
                    }
                    else
                    {
                        // The transfer stores the absolute quantity and the operation type chosen
                        // on the grid. InserirOuAtualizar covers both a new row for this shift and
                        // the existing one, and ColocarNaFilaReplicacao is set on every save.
                        TransferenciaLocalEstoque tt = tle;
                        if (tt == null)
                        {
                            tt = new TransferenciaLocalEstoque();
                            tt.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                            tt.Turno = (int)Sistema.UltimoCaixa.Turno;
                            tt.LocalEstoque = localEstoqueAtual;
                            tt.Produto = tl.Produto;
                        }
                        tt.TipoOperacao = tl.TipoOperacaoDigitadoGrid.GetValueOrDefault();
                        tt.Quantidade = Math.Abs(qtdNovaInformada);
                        tt.ColocarNaFilaReplicacao = true;
                        comandosBD.Add(new ComandoBD(tt, TipoComandoBD.InserirOuAtualizar));
                    }

                    if (diferenca != 0)
                    {
                        espl.Quantidade = Math.Round(espl.Quantidade + diferenca, 3);
                        comandosBD.Add(new ComandoBD(espl, TipoComandoBD.Atualizar));
                    }
                }
            }
            // Deletions, transfer saves and stock updates commit in one transaction, and nothing
            // runs when no entry produced a command.
            if (comandosBD.Count > 0) DAO.ExecutarComandosTransacionados(comandosBD);
        }

        private static EstoqueProdutoLocal obterEstoqueLocalRespectivoProduto(
            List<EstoqueProdutoLocal> estoquesProdutosLocalEstoque, int idProduto)
        {
            return estoquesProdutosLocalEstoque.FirstOrDefault(e => e.Produto.Id == idProduto);
        }

        private static List<EstoqueProdutoLocal> recuperarEstoquesReferentesCoberturaAtual(
            List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas)
        {
            // Reuses the public stock query, filtered to the screen's products and the current
            // coverage.
            return Produto.RecuperarEstoquesReferentesCoberturaAtual(listaTransferenciasLancadas.Select(t => t.Produto).ToList());
        }

        private static TransferenciaLocalEstoque obterTransferenciaLocalEstoqueRespectivaProduto(
            List<TransferenciaLocalEstoque> listaTransferencias, int idProduto)
        {
            return listaTransferencias.FirstOrDefault(t => t.Produto.Id == idProduto);
        }

        private static List<TransferenciaLocalEstoque> RecuperarTransferenciasEstoqueJaExistentes(
            List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas)
        {
            // Loads this shift's existing transfers at the current coverage for the screen's
            // products, so efetivarTransferenciasLocalEstoque can work with differences instead of
            // adding new rows.
            return Sistema.Sessao
                .CreateCriteria<TransferenciaLocalEstoque>()
                .CreateCriteria("this.LocalEstoque", "LocalEstoque", JoinType.InnerJoin,
                    Restrictions.Eq("LocalEstoque.Cobertura.Id", Sistema.NumeroCobertura))
                .Add(Restrictions.Eq("this.DataMovimento", Sistema.UltimoCaixa.DataMovimento))
                .Add(Restrictions.Eq("this.Turno", (int)Sistema.UltimoCaixa.Turno))
                .Add(Restrictions.In("this.Produto.Id", listaTransferenciasLancadas.Select(t => t.Produto.Id).ToArray()))
                .List<TransferenciaLocalEstoque>().ToList<TransferenciaLocalEstoque>();
        }

        public static LocalEstoque RecuperarLocalEstoqueReferenteCoberturaAtual()
        {
            // One location of the current coverage, or null when the coverage has none.
            return Sistema.Sessao.CreateCriteria<LocalEstoque>().Add(Restrictions.Eq("this.Cobertura.Id", Sistema.NumeroCobertura)).SetMaxResults(1).UniqueResult<LocalEstoque>();
        }

        public static void ArmazenarQuantidadeContadaProdutosEstoqueLocal(List<EstoqueProdutoLocalResumoTurno> listaItens)
        {
            // Every matching local stock row gets the same timestamp and the counted quantity
            // typed for its product, and all rows commit together.
            // RecuperarMovimentacaoEstoquesPrateleiraNesteTurno reuses a count stamped less than
            // 30 minutes earlier.
            List<ComandoBD> comandos = new List<ComandoBD>();
            List<EstoqueProdutoLocal> listaEstoqueProdutosLocais = RecuperarEstoquesReferentesCoberturaAtual(listaItens.Select(i => i.Produto).ToList());
            DateTime agora = DateTime.Now;
            foreach (EstoqueProdutoLocal epl in listaEstoqueProdutosLocais)
            {
                epl.DataHoraUltimaContagem = agora;
                epl.UltimaQtdContada = listaItens.First(i => i.Produto.Id == epl.Produto.Id).QtdContadaDigitadaGrid;
                comandos.Add(new ComandoBD(epl, TipoComandoBD.Atualizar));
            }
            DAO.ExecutarComandosTransacionados(comandos);
        }

        public static void ApresentarTelaTransferenciasLocalEstoque(bool fechandoCaixa, bool tratarSaldoRemanescente, out bool canceladoPeloUsuario)
        {
            // canceladoPeloUsuario starts false and is set to true wherever the user, a denied
            // permission, missing fichas or an unfinished coupon emission stops the flow; the
            // early returns for a missing location or an empty product list leave it false.
            canceladoPeloUsuario = false;
            //limpa a sessão para recuperar os dados atualizados
            Sistema.Sessao.Clear();

            //se estamos na pda, reatualiza a classe PreConta.UltimoCaixaAberto
            if (CacheDados.ExecutandoAplicativoPDA)
                PreConta.AtualizarDadosUltimoCaixaAberto();

            // Neither missing-data case shows a message while the cash register is being closed;
            // the flow simply ends.
            if (RecuperarLocalEstoqueReferenteCoberturaAtual() == null)
            {
                if (!fechandoCaixa)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        "Não existe um local de estoque referente a esta cobertura", TiposMensagem.Sucesso);
                return;
            }

            List<EstoqueProdutoLocal> listaProdutos = RecuperarTodosEstoquesReferentesCoberturaAtual();
            if (Util.IsNullOrEmpty(listaProdutos))
            {
                if (!fechandoCaixa)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        "Não existe nenhum produto vinculado a este local de estoque (cobertura/prateleira)", TiposMensagem.Sucesso);
                return;
            }

            // Without tratarSaldoRemanescente, permission is checked before the screen opens; with
            // it, the check is postponed and made only if transfers were actually typed.
            if (!tratarSaldoRemanescente)
                if (!verificarPermissaoAcessoTransferenciaEstoque())
                {
                    canceladoPeloUsuario = true;
                    return;
                }

            listaProdutos = OrdenarProdutosPrateleiraConformeParametro(listaProdutos);

            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarTelaTransferenciasLocalEstoque(fechandoCaixa, tratarSaldoRemanescente, listaProdutos);
            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmacao)
            {
                canceladoPeloUsuario = true;
                return;
            }

            // The screen returns a two-element object list: index 0 holds the typed transfers and
            // index 1 the products whose remaining balance must be sold.
            List<EstoqueProdutoLocalResumoTurno> listaTransferenciasLancadas = (retorno.Conteudo as List<object>)[0] as List<EstoqueProdutoLocalResumoTurno>;
            List<EstoqueProdutoLocalResumoTurno> listaResumoProdutosUsadosEmSaldoRemanescente = (retorno.Conteudo as List<object>)[1] as List<EstoqueProdutoLocalResumoTurno>;

            if (!Util.IsNullOrEmpty(listaTransferenciasLancadas))
            {
                if (tratarSaldoRemanescente && !verificarPermissaoAcessoTransferenciaEstoque())
                {
                    canceladoPeloUsuario = true;
                    return;
                }
                efetivarTransferenciasLocalEstoque(listaTransferenciasLancadas);
                if (!fechandoCaixa)
                {
                    // One transfer prints A transferência de estoque foi efetivada; two or more
                    // print As transferências de estoque foram efetivadas.
                    bool plural = listaTransferenciasLancadas.Count > 1;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("A{0} transferência{0} de estoque fo{1} efetivada{0}", plural ? "s" : string.Empty,
                        plural ? "ram" : "i"), TiposMensagem.Sucesso);
                }
            }
            if (!Util.IsNullOrEmpty(listaResumoProdutosUsadosEmSaldoRemanescente))
            {
                // On the PDA application the balance always becomes pré contas. Elsewhere the user
                // is asked only when fichas exist and the pre-account permission holds, and in
                // every other case coupons are emitted.
                bool gerarPreContasSaldoRemanescente = false;

                List<List<ItemVendaResumido>> listaGruposItensPorCupom;

                if (CacheDados.ExecutandoAplicativoPDA)
                {
                    gerarPreContasSaldoRemanescente = true;
                }
                else
                    if (Sistema.ExistemFichasCadastradas
                    && PreConta.VerificarPermissaoGeracaoPreContasSaldoRemanescenteProdutos())
                {
                    List<ItemListaOpcoes> itensListaOpcoes = new List<ItemListaOpcoes>();
                    itensListaOpcoes.Add(new ItemListaOpcoes(1, "Imprimir cupons fiscais"));
                    itensListaOpcoes.Add(new ItemListaOpcoes(2, "Gerar pré contas"));
                    retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Saldo Remanescente", itensListaOpcoes, true, false, "Escolha o destino dos saldos remanescentes");
                    if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmacao)
                    {
                        canceladoPeloUsuario = true;
                        return;
                    }

                    gerarPreContasSaldoRemanescente = (retorno.Conteudo as ItemListaOpcoes).Id == 2;
                }

                // The balance items are split into groups, one per coupon or pre-account, and an
                // empty split is treated as a cancellation.
                listaGruposItensPorCupom = Venda.DividirCupomSaldoRemanescenteProdutos(listaResumoProdutosUsadosEmSaldoRemanescente);
                if (Util.IsNullOrEmpty(listaGruposItensPorCupom))
                {
                    canceladoPeloUsuario = true;
                    return;
                }

                //vamos criar as pré contas e distribuir os itens por fichas livres reservadas para saldos remanescentes
                if (gerarPreContasSaldoRemanescente)
                {
                    List<int> ids = new List<int>();
                    bool geracaoPreCancelada = false;
                    // Each group becomes one open PreConta whose items are numbered 1, 2, 3 in
                    // insertion order and whose total is rounded to two decimals.
                    foreach (List<ItemVendaResumido> listaItensPreContaAtual in listaGruposItensPorCupom)
                    {
                        List<ComandoBD> comandosBD = new List<ComandoBD>();
                        Data.PreConta preContaAtual = new Data.PreConta();
                        preContaAtual.DataHoraInicioOperacaoCPU = DateTime.Now;
                        preContaAtual.Situacao = SituacoesVenda.EmAberto;
                        foreach (ItemVendaResumido itemTI in listaItensPreContaAtual)
                        {
                            ItemPreConta itemPreContaAtual = new ItemPreConta();
                            itemPreContaAtual.NumeroItem = (short)(preContaAtual.Itens.Count + 1);
                            itemPreContaAtual.Produto = itemTI.ItemVenda.Produto;
                            itemPreContaAtual.Quantidade = itemTI.ItemVenda.Quantidade;
                            itemPreContaAtual.PrecoUnitario = itemTI.ItemVenda.PrecoUnitario;
                            itemPreContaAtual.ValorTotal = Venda.CalcularValorTotalItem(itemPreContaAtual.Quantidade, itemPreContaAtual.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemPreContaAtual.TipoEntidade));
                            itemPreContaAtual.Situacao = SituacoesItemVenda.Concluido;
                            itemPreContaAtual.IntegradorPreConta = IntegradoresPreConta.SaldosRemanescentesProdutos;

                            //guarda qual local de estoque funcionou para esse produto
                            EstoqueProdutoLocal epl = RecuperarLocalEstoqueReferenteProdutoAtendente(itemPreContaAtual.Produto, itemPreContaAtual.Atendente);

                            if (epl != null && epl.Id > 0)
                            {
                                if (epl.LocalEstoque != null && epl.LocalEstoque.Id > 0)
                                    itemPreContaAtual.IdLocalEstoque = epl.LocalEstoque.Id;
                                Sistema.Sessao.Evict(epl);
                            }

                            itemPreContaAtual.PreConta = preContaAtual;
                            preContaAtual.Itens.Add(itemPreContaAtual);
                            comandosBD.Add(new ComandoBD(itemPreContaAtual, TipoComandoBD.Inserir));
                        }
                        preContaAtual.ValorTotalLiquido = Math.Round(preContaAtual.Itens.Sum(i => i.ValorTotal), 2);

                        // Each pre-account needs its own free ficha reserved for remaining
                        // balances, and the pre-account, its items and the ficha update commit
                        // together. When fichas run out, groups already committed stay saved, a
                        // warning is shown, and the flow ends as cancelled after the summary.
                        Data.FichaPreConta ficha = FichaPreConta.RecuperarPrimeiraFichaLivreReservadaSaldoRemanescente();
                        if (ficha != null)
                        {
                            ficha.Situacao = SituacoesFichaPreConta.EmUso;
                            ficha.PreConta = preContaAtual;
                            comandosBD.Add(new ComandoBD(preContaAtual, TipoComandoBD.Inserir));
                            comandosBD.Add(new ComandoBD(ficha, TipoComandoBD.Atualizar));
                            DAO.ExecutarComandosTransacionados(comandosBD);

                            foreach (var itPC in preContaAtual.Itens)
                            {
                                EstoqueProdutoLocal epl = null;
                                if (itPC.IdLocalEstoque > 0) //guarda qual foi o local de estoque que foi utilizado para esta venda
                                {
                                    epl = RecuperarLocalEstoqueReferenteProdutoAtendente(itPC.Produto, itPC.Atendente);
                                }

                                // After the commit each item reserves its quantity: the total
                                // change is 0 and the reserved change is the item quantity,
                                // applied to the global stock and, when a location was recorded,
                                // to that location row.
                                Produto.AlterarEstoqueProduto(itPC.Produto,
                                    0,
                                    itPC.Quantidade,
                                    epl,
                                    null,
                                    itPC.Atendente);

                                if (epl != null)
                                    Sistema.Sessao.Evict(epl);
                            }
                            ids.Add(ficha.Id);
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foram encontradas fichas livres suficientes para a emissão de todo o saldo remanescente.\r\n\r\nAs fichas devem ser cadastradas como 'Reservada para saldo remanescente de produtos da prateleira/cobertura'.", TiposMensagem.Atencao);
                            geracaoPreCancelada = true;
                            break;
                        }
                    }

                    if (Util.IsNullOrEmpty(ids))
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi gerada nenhuma pré conta referente aos saldos remanescentes", TiposMensagem.Atencao);
                    else
                    {
                        ids.Sort();
                        // Ficha numbers are sorted and at most the first 15 are listed; with more
                        // than 15 the message adds 15 primeiras, and the singular and plural
                        // wording switches on whether more than one pre-account was generated.
                        List<int> idsReduzidoParaApresentar = ids.Count > 15 ? ids.GetRange(0, 15) : ids;
                        List<string> strIds = new List<string>();
                        foreach (int i in idsReduzidoParaApresentar)
                            strIds.Add("Ficha " + i.ToString());

                        bool plural = ids.Count > 1;
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Fo{0} gerada{1} {2} pré conta{1} referente{1} aos saldos remanescentes dos produtos da prateleira/cobertura.\r\nVeja abaixo o{1} número{1} da{1}{5} ficha{1}, e utilize a consulta de pré contas abertas para conferir os detalhes {3} pré conta gerada.\r\n\r\n{4}",
                            plural ? "ram" : "i", plural ? "s" : string.Empty, ids.Count, plural ? "de cada" : "da", string.Join("\r\n", strIds), ids.Count > 15 ? " 15 primeiras" : string.Empty), TiposMensagem.Atencao);
                    }
                    if (geracaoPreCancelada)
                    {
                        canceladoPeloUsuario = true;
                        return;
                    }
                }
                else
                {
                    // Coupon path: one group per balance product, priced at its cash price. Only
                    // groups with a positive price are added to the list shown, while
                    // listaGruposItensPorCupom is passed on whole.
                    List<GrupoItensSaldoRemanescente> listaGruposItens = new List<GrupoItensSaldoRemanescente>();
                    foreach (EstoqueProdutoLocalResumoTurno lancElt in listaResumoProdutosUsadosEmSaldoRemanescente)
                    {
                        GrupoItensSaldoRemanescente gr = new GrupoItensSaldoRemanescente();
                        gr.Produto = lancElt.Produto;
                        gr.PrecoUnitario = lancElt.Produto.PrecoVendaVista.GetValueOrDefault();
                        if (gr.PrecoUnitario > 0)
                            listaGruposItens.Add(gr);

                        // The group was already added to the list above, so assigning ItensVenda
                        // afterwards still reaches the listed object; the items are every
                        // coupon-group item for this product.
                        gr.ItensVenda = listaGruposItensPorCupom
                            .SelectMany(t => t)
                            .Where(iv => iv.ItemVenda.Produto.Id == lancElt.Produto.Id)
                            .ToList();

                    }
                    retorno = CacheDados.ComunicacaoUsuario.ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(
                        listaGruposItens, Sistema.UltimoCaixa, ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CriacaoEmissao,
                        listaGruposItensPorCupom);

                    // Any result from the emission screen other than confirmation is reported to
                    // the user and treated as a cancellation.
                    if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmacao)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão dos cupons de saldo remanescente não foi concluída.", TiposMensagem.Atencao);
                        canceladoPeloUsuario = true;
                        return;
                    }
                }
            }
        }

        private static bool verificarPermissaoAcessoTransferenciaEstoque()
        {
            // The AcessoTransferenciaEstoque profile sets the gate: 0 forbids transfers on this
            // terminal, 1 asks an Operador password, 3 a Supervisor password, any other value
            // below 4 (such as 2) a Caixa password, and 4 or more allows without asking. A
            // released transfer is written to the audit trail with the releasing user's id.
            int nivelAcesso = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AcessoTransferenciaEstoque));

            if (nivelAcesso == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A transferência de estoque não é permitida neste terminal");
                return false;
            }
            else if (nivelAcesso < 4)
            {
                PapeisUsuario papel = PapeisUsuario.Caixa;
                if (nivelAcesso == 1)
                    papel = PapeisUsuario.Operador;
                else if (nivelAcesso == 3)
                    papel = PapeisUsuario.Supervisor;

                Usuario usuarioResponsavelPelaTransferencia = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Transferência de Estoque", papel);
                if (usuarioResponsavelPelaTransferencia == null)
                    return false;

                Auditoria.Registrar("Transferência de Estoque", OperacoesTrilhaAuditoria.Backup, usuarioResponsavelPelaTransferencia.Id);
            }

            return true;
        }

        /// <summary>
        /// Método que recebe uma lista de produtos prateleira (local de estoque) e os ordena conforme parâmetro do sistema
        /// </summary>
        public static List<EstoqueProdutoLocal> OrdenarProdutosPrateleiraConformeParametro(List<EstoqueProdutoLocal> listaProdutos)
        {
            // Profile 1 sorts by product description, 2 by level-1 then product description, 3 by
            // level-2 then product description; 0 and any other value sort by OrdemExposicao then
            // description. A new list is returned and the input list keeps its order.
            switch (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModoExibicaoProdutosEstoquePrateleira)))
            {
                case 0://ordem de exibição
                default:
                    listaProdutos = listaProdutos.OrderBy(p => p.OrdemExposicao).ThenBy(p => p.Produto.Descricao).ToList();
                    break;
                case 1://ordem alfabética de produto
                    listaProdutos = listaProdutos.OrderBy(p => p.Produto.Descricao).ToList();
                    break;
                case 2://nível 1 + descricao produto
                    listaProdutos = listaProdutos.OrderBy(p => p.Produto.ProdutoNivel1.Descricao).ThenBy(p => p.Produto.Descricao).ToList();
                    break;
                case 3://nível 2 + descricao produto
                    listaProdutos = listaProdutos.OrderBy(p => p.Produto.ProdutoNivel2.Descricao).ThenBy(p => p.Produto.Descricao).ToList();
                    break;
            }
            return listaProdutos;
        }

        public static void SalvarAlteracoesOrdemExposicaoProdutosPrateleira(List<EstoqueProdutoLocal> listaProdutos)
        {
            // Saves every row of the list, including rows whose OrdemExposicao did not change.
            DAO.SalvarListaObjetos(listaProdutos.Cast<object>().ToList());
        }

        public static List<EstoqueProdutoLocalResumoTurno> RecuperarMovimentacaoEstoquesPrateleiraNesteTurno(
            List<EstoqueProdutoLocal> produtosLocalEstoqueCoberturaAtual,
            bool ignorarProdutosComMovimentacaoZerada)
        {
            //inicializa os dados que serão acumulados
            var produtoQuantidadeVendidaNoTurno = Venda.ObterQuantidadeTotalProdutosVendidosNoTurno(
                produtosLocalEstoqueCoberturaAtual.Select(p => p.Produto.Id).ToList(),
                produtosLocalEstoqueCoberturaAtual[0].LocalEstoque.Id, true, true);
            // Sold quantities come from Venda for the location of the first row, so the list must
            // not be empty. Transferred quantities come from
            // ObterQuantidadeTotalProdutosTransferidosNoTurno, which gets its own freshly built id
            // list, so its windowing does not touch the list sent to Venda.
            Dictionary<int, double> produtoQuantidadeRecebidaPelaLojaNoTurno =
                Produto.ObterQuantidadeTotalProdutosTransferidosNoTurno(
                    produtosLocalEstoqueCoberturaAtual.Select(p => p.Produto.Id).ToList());

            DateTime agora = DateTime.Now;
            int indiceImpressaoNaLista = -1;
            List<EstoqueProdutoLocalResumoTurno> resultado = new List<EstoqueProdutoLocalResumoTurno>();
            foreach (EstoqueProdutoLocal eplnt in produtosLocalEstoqueCoberturaAtual)
            {
                // A product missing from either dictionary gets 0 for that figure.
                EstoqueProdutoLocalResumoTurno eplt = new EstoqueProdutoLocalResumoTurno()
                {
                    IdEstoqueProdutoLocal = eplnt.Id,
                    Produto = eplnt.Produto,
                    QtdAtualRecuperadaBD = eplnt.QuantidadeRealDisponivel,
                    QtdVendida = produtoQuantidadeVendidaNoTurno.ContainsKey(eplnt.Produto.Id) ? produtoQuantidadeVendidaNoTurno[eplnt.Produto.Id] : 0,
                    QtdTransferidaRecuperadaBDRelativa = produtoQuantidadeRecebidaPelaLojaNoTurno.ContainsKey(eplnt.Produto.Id) ? produtoQuantidadeRecebidaPelaLojaNoTurno[eplnt.Produto.Id] : 0,
                    OrdemExposicaoPrateleira = eplnt.OrdemExposicao,
                    QtdReposicao = eplnt.QuantidadeReposicao
                };
                // Reserved local stock is counted as already sold: 4 sold this shift plus 1.5
                // reserved shows 5.5.
                eplt.QtdVendida = Math.Round(eplt.QtdVendida + eplnt.QuantidadeReservada, 3);

                // With the ControlarEstoqueAoReiniciarZeradoPrateleira profile set to s, the
                // counted quantity is prefilled from the calculated new quantity; otherwise a
                // count stored less than 30 minutes ago is reused and older counts are ignored.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControlarEstoqueAoReiniciarZeradoPrateleira) == "s")
                    eplt.QtdContadaDigitadaGrid = eplt.NovaQtdAtualCalculada;
                else
                    if (agora.Subtract(eplnt.DataHoraUltimaContagem).TotalMinutes < 30)
                    eplt.QtdContadaRecuperadaBD = eplnt.UltimaQtdContada;

                //compila informações
                if (!ignorarProdutosComMovimentacaoZerada || eplt.QtdInicialTurno != 0 || eplt.QtdTransferidaRecuperadaBDRelativa != 0
                    || eplt.QtdVendida != 0 || eplt.QtdAtualRecuperadaBD != 0)
                {
                    // With ignorarProdutosComMovimentacaoZerada, a product is listed only when its
                    // initial, transferred, sold or current quantity is non-zero; listed rows get
                    // consecutive IndiceNaLista values starting at 0.
                    eplt.IndiceNaLista = ++indiceImpressaoNaLista;
                    resultado.Add(eplt);
                }
            }
            return resultado;
        }

        public static List<EstoqueProdutoLocalResumoTurno> CompletarDadosEstoqueAtual(
            List<EstoqueProdutoLocalResumoTurno> listaResumoEstoque)
        {
            // Fills QtdEstoqueTotalRecuperadaBD with the global available quantity. The stock
            // query can return rows for all products when the list is large, so each entry is
            // matched by product id, and entries without a global row keep their previous value.
            List<EstoqueProduto> listaEstoqueAtual = ConsultarEstoqueAtual(listaResumoEstoque.Select(i => i.Produto.Id).ToList());
            foreach (EstoqueProdutoLocalResumoTurno elt in listaResumoEstoque)
            {
                EstoqueProduto ep = listaEstoqueAtual.FirstOrDefault(ep2 => ep2.Produto.Id == elt.Produto.Id);
                if (ep != null)
                    elt.QtdEstoqueTotalRecuperadaBD = ep.QuantidadeRealDisponivel;
            }
            return listaResumoEstoque;
        }

        public static string GerarRelatorioEstoquePrateleiraImpressaoECF(
            List<EstoqueProdutoLocalResumoTurno> listaResumoEstoque, bool planilhaContagem)
        {
            //constrói uma string com a posição de estoque da prateleira, para impressão
            int width = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(Util.CentralizarTexto("=============================================", width));
            if (planilhaContagem)
                sb.AppendLine(Util.CentralizarTexto("* PLANILHA DE CONTAGEM - PRATELEIRA/COBERTURA *", width));
            else
                sb.AppendLine(Util.CentralizarTexto("* POSIÇÃO DE ESTOQUE - PRATELEIRA/COBERTURA *", width));
            sb.AppendLine(Util.CentralizarTexto("=============================================", width));
            sb.AppendLine();
            sb.AppendLine(Util.SubstringEx(String.Format("DATA MOV: {0:dd/MM/yyyy} TN:{1} PDV:{2} COB: {3}", Sistema.UltimoCaixa.DataMovimento,
                Sistema.UltimoCaixa.Turno, Sistema.UltimoCaixa.NumeroPDV, Sistema.Cobertura.Descricao), width).PadRight(width));
            sb.AppendLine();
            sb.AppendLine(Util.SubstringEx(String.Format("Emitido em {0:dd/MM/yyyy} às {0:HH:mm}", DateTime.Now), width).PadLeft(width));

            string tituloOrdenacao = "ORDEM DE EXIBIÇÃO";
            // Profiles 0 and 1 print one column header at the top, titled ORDEM DE EXIBIÇÃO or
            // PRODUTO. Profiles 2 and 3 print a header whenever the level-1 or level-2 id differs
            // from the previous line, which needs the list sorted by that level. Other values
            // print no header.
            int parametroOrdenacao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModoExibicaoProdutosEstoquePrateleira));
            if (parametroOrdenacao == 1)
                tituloOrdenacao = "PRODUTO";
            if (parametroOrdenacao == 0 || parametroOrdenacao == 1)
                montarCabecalhoGrupoItensRelatorioEstoquePrateleira(ref sb, tituloOrdenacao, width, planilhaContagem);

            int ultPr1 = 0;
            int ultPr2 = 0;
            foreach (var lanc in listaResumoEstoque)
            {
                if (parametroOrdenacao == 2 && ultPr1 != lanc.Produto.ProdutoNivel1.Id)
                    montarCabecalhoGrupoItensRelatorioEstoquePrateleira(ref sb, lanc.Produto.ProdutoNivel1.Descricao, width, planilhaContagem);
                else if (parametroOrdenacao == 3 && ultPr2 != lanc.Produto.ProdutoNivel2.Id)
                    montarCabecalhoGrupoItensRelatorioEstoquePrateleira(ref sb, lanc.Produto.ProdutoNivel2.Descricao, width, planilhaContagem);

                // The counting sheet prints the replenishment quantity and leaves the three box
                // columns blank; the position report prints the initial, transferred, sold and
                // current quantities.
                if (planilhaContagem)
                    sb.AppendLine(String.Format("{0}|{1}|   |   |   ",
                        Util.SubstringEx(lanc.Produto.Id.ToString() + " " + lanc.Produto.Descricao, width - 16).PadRight(width - 16),
                        Util.SubstringEx(lanc.QtdReposicao.ToString(), 3).PadLeft(3)));
                else
                    sb.AppendLine(String.Format("{0}|{1}|{2}|{3}|{4}",
                        Util.SubstringEx(lanc.Produto.Id.ToString() + " " + lanc.Produto.Descricao, width - 16).PadRight(width - 16),
                        Util.SubstringEx(lanc.QtdInicialTurno.ToString(), 3).PadLeft(3),
                        Util.SubstringEx(lanc.QtdTransferidaRecuperadaBDRelativa.ToString(), 3).PadLeft(3),
                        Util.SubstringEx(lanc.QtdVendida.ToString(), 3).PadLeft(3),
                        Util.SubstringEx(lanc.QtdAtualRecuperadaBD.ToString(), 3).PadLeft(3)));

                // The previous group ids are updated after every line whatever the profile, and
                // they start at 0, so the first line opens a group when grouping is active.
                ultPr1 = lanc.Produto.ProdutoNivel1.Id;
                ultPr2 = lanc.Produto.ProdutoNivel2.Id;
            }
            sb.AppendLine(new string('-', width));
            return sb.ToString();
        }

        private static void montarCabecalhoGrupoItensRelatorioEstoquePrateleira(
            ref StringBuilder sb, string tituloColuna, int numeroColunas, bool planilhaContagem)
        {
            // The column titles |Qtd|Cx1|Cx2|Cx3 and |Ant|Tra|Ven|Fin and the rule
            // +---+---+---+--- are each 16 characters. The title is therefore padded to
            // numeroColunas minus 16, and the dashed line ends exactly above the column
            // separators.
            string tituloColunas;
            if (planilhaContagem)
                tituloColunas = "|Qtd|Cx1|Cx2|Cx3";
            else
                tituloColunas = "|Ant|Tra|Ven|Fin";
            string dimColunas = "+---+---+---+---";
            sb.AppendLine(new string('-', numeroColunas));
            sb.AppendLine(Util.SubstringEx(tituloColuna, numeroColunas - tituloColunas.Length).PadRight(numeroColunas - tituloColunas.Length) + tituloColunas);
            sb.AppendLine(new string('-', numeroColunas - dimColunas.Length) + dimColunas);
        }

        /// <summary>
        /// Método que recupera o registro de estoque por local de estoque de um produto atualmente, levando à cobertura atual,
        /// em caso de existência da propriedade informando que a transferência é referente a um PDV de outra cobertura
        /// (caso de TAAs, que usam PDVs de cobertura diferente da cobertura do referente naquela rede de lojas)
        /// </summary>
        public static EstoqueProdutoLocal RecuperarLocalEstoqueReferenteProdutoAtendente(Data.Produto produto, Funcionario atendente)
        {
            // An attendant with a positive NumeroPDVTransferencia takes stock from a location of
            // that PDV's coverage; a null attendant, or one without that number, uses the current
            // coverage.
            if (atendente != null)
            {
                if (atendente.NumeroPDVTransferencia.GetValueOrDefault() > 0)
                    return ConsultarEstoqueAtualReferenteCoberturaPDVEspecifico(produto.Id, atendente.NumeroPDVTransferencia.GetValueOrDefault());
            }
            return ConsultarEstoqueAtualReferenteCoberturaAtual(produto.Id);
        }

        #endregion

        #region Métodos para uso de balança 

        /// <summary>
        /// Cached product count for ConsultarEstoqueAtual, where -1 means not yet queried.
        /// </summary>
        static int quantidadeAproximadaProdutosCadastrados = -1;

        /// <summary>
        /// Scale connection shared by every reading; null means it must be opened before the next
        /// read.
        /// </summary>
        static ACBrFramework.BAL.ACBrBAL comunicacaoBalanca = null;

        public static ResultadoMetodo AcionarLeituraPesoBalanca()
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo peso do produto");

            ResultadoMetodo resultado = new ResultadoMetodo(true);

            // The connection is opened on the first read and reused by later reads.
            if (comunicacaoBalanca == null)
                resultado = iniciarComunicacaoBalanca();

            if (resultado.Sucesso)
            {
                decimal pesoProduto = -1;
                try
                {
                    // LePeso is called with 3000. An exception fails the result with a logged
                    // message, and a negative weight fails it the same way.
                    pesoProduto = comunicacaoBalanca.LePeso(3000);
                }
                catch (Exception ex)
                {
                    String erro = "Erro na leitura de peso da balança.\r\n\r\n" +
                                  "Detalhes: " + Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, erro);
                    resultado.Sucesso = false;
                    resultado.Mensagem = erro;
                }

                if (resultado.Sucesso)
                {
                    if (pesoProduto < 0)
                    {
                        String erro = "Erro na leitura de peso da balança.\r\n\r\n" +
                                      "Detalhes: Peso negativo";
                        Util.GerarLog(TiposLog.Erro, erro);
                        resultado.Sucesso = false;
                        resultado.Mensagem = erro;
                    }
                    else
                        resultado.Resultado = (double)pesoProduto;
                }
                else
                {
                    // After an exception during reading, the connection is deactivated and set to
                    // null even if deactivation throws, so the next call opens a fresh one. A
                    // negative weight is reported but leaves the connection open.
                    try
                    {
                        comunicacaoBalanca.Desativar();
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Erro, "ERRO ao desativar a comunicação com a balança: " + Util.GetExceptionDetails(ex));
                    }
                    finally
                    {
                        comunicacaoBalanca = null;
                    }
                }
            }
            // The status message is hidden on every path, failures included.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return resultado;
        }

        private static ResultadoMetodo iniciarComunicacaoBalanca()
        {
            var retorno = new ResultadoMetodo(true);
            try
            {                
                // BalancaModelo 0 and 1 select two specific ModeloBal values and any other number
                // selects balNenhum; the port name comes from BalancaPorta, upper-cased and
                // trimmed.
                var modelo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BalancaModelo));
                var porta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BalancaPorta).ToUpper().Trim();

                comunicacaoBalanca = new ACBrFramework.BAL.ACBrBAL();
                if (modelo == 0)
                    comunicacaoBalanca.Modelo = ACBrFramework.BAL.ModeloBal.balFilizola;
                else if (modelo == 1)
                    comunicacaoBalanca.Modelo = ACBrFramework.BAL.ModeloBal.balToledo;
                else
                    comunicacaoBalanca.Modelo = ACBrFramework.BAL.ModeloBal.balNenhum;

                comunicacaoBalanca.Porta = porta;

                comunicacaoBalanca.Ativar();
            }
            catch (Exception ex)
            {
                // On any setup failure the partly built instance is discarded, so the next reading
                // starts over from scratch.
                comunicacaoBalanca = null;
                retorno.Sucesso = false;
                retorno.Mensagem = "Não foi possível iniciar a comunicação com a balança.\r\n\r\n" +
                                   "Detalhes: " + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO ao iniciar comunicação com balança: " + retorno.Mensagem);
            }

            return retorno;
        }

        #endregion

    }
}
