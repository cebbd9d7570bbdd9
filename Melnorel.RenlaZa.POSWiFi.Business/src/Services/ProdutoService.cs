/*
 * Searches sellable products and combo offers and shapes them into the paged ProductResponse that
 * the terminal reads. The public search methods sort the search text into a mode (none, code,
 * barcode or description) and pass it to static query methods that use the shared Sistema.Sessao
 * NHibernate session. PreencherProductResponse then merges products and combos into one list,
 * builds kit and combo groups, and pages that merged list. Errors are logged through
 * CacheDados.gravaLogSmartPos and returned as null or as a partly filled response instead of being
 * thrown.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using Produto = Melnorel.RenlaZa.Data.Produto;
using ComboMix = Melnorel.RenlaZa.Data.ComboMix;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class ProdutoService
    {
        /// <summary>
        /// The checks run in order, and the first match wins. Text that Util.ToInt32 reads as a
        /// positive number becomes a code search, so "1234567" searches by Id, not by barcode.
        /// Barcode is used only for digit-only text longer than 6 characters that does not give a
        /// positive number, for example "0000000", which gives 0. Blank text lists everything. A
        /// null string also picks SemDado, but retornaListaProdutos returns null for it. groupID,
        /// pagina and limite are passed on only.
        /// </summary>
        public IList<Produto> ObterProdutos(string pesquisa, int groupID, int pagina, int limite)
        {
            try
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutos - Obtendo os produtos");

                ModosIdentificacaoEntidadeItemVenda itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.Descricao;

                if (Util.IsNullOrTrimEmpty(pesquisa))
                    itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.SemDado;
                else if (Util.ToInt32(pesquisa, -1) > 0)
                    itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.Codigo;
                else if ((pesquisa.Length > 6) && (Util.ObterApenasNumeros(pesquisa).Equals(pesquisa)))
                    itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.CodigoBarra;
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutos - Retornando os produtos");
                return retornaListaProdutos(pesquisa, itemModoPesquisa, groupID, pagina, limite);
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutos - Erro ao carregar os produtos.");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutos - Exception: " + ex.Message);
                // Any failure gives null. PreencherProductResponse handles a null product list by
                // logging it and carrying on with combos only.
                return null;
            }
        }

        /// <summary>
        /// Text that is a positive integer searches combos by Id. Blank text returns all combos.
        /// Any other non-blank text falls through to the description search, because a value of 11
        /// or more is already caught by the positive-number branch.
        /// </summary>
        public IList<ComboMix> ObterProdutosComboMix(string pesquisa)
        {
            try
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Obtendo os combos");
                ModosIdentificacaoEntidadeItemVenda itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.Descricao;

                if (Util.IsNullOrTrimEmpty(pesquisa))
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Selecionado para trazer todos os produtos");
                    itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.SemDado;
                }
                else if (Util.ToInt32(pesquisa, -1) > 0)
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Selecionado para trazer o código");
                    itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.Codigo;
                }
                else if (Util.ToInt32(pesquisa, -1) >= 11)
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Selecionado para trazer o código de Barras");
                    itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.CodigoBarra;
                }
                else
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Selecionado para trazer a descrição");
                    itemModoPesquisa = ModosIdentificacaoEntidadeItemVenda.Descricao;
                }
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Retornando os Combos");
                return RecuperaComboMix(pesquisa, itemModoPesquisa);

            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Erro ao carregar os Combos.");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/ObterProdutosComboMix - Exception: " + ex.Message);
                // The message is logged a second time without the prefix.
                CacheDados.gravaLogSmartPos(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null only when the database connection check fails. Otherwise it always returns
        /// a response, and if an exception occurs, the response holds whatever products were added
        /// before the failure. Products come first and combos after them, and paging is applied to
        /// that merged list.
        /// </summary>
        public ProductResponse PreencherProductResponse(IList<Produto> produtos, IList<ComboMix> comboMixes, int pagina, int limite, int qtdeRegistros, string serial)
        {
            if (!Sistema.ValidaConexaoBancoDados())
                return null;
            ProductResponse productResponse = new ProductResponse();
            try
            {
                productResponse.Products = new List<Product>();
                // This variable is reused across products and is reassigned only when a kit's
                // components are loaded.
                List<Componente> componentes = new List<Componente>();

                if (produtos != null)
                {
                    foreach (Produto p in produtos)
                    {
                        Product product = new Product();

                        product.Id = p.Id;
                        // Code holds the id as text, not a barcode.
                        product.Code = p.Id.ToString();
                        product.Name = p.Descricao;
                        if (Util.IsNullOrEmpty(p.DescricaoAbreviada))
                            product.Shortname = p.Descricao;
                        else
                            product.Shortname = p.DescricaoAbreviada;
                        product.Unit = p.SiglaUnidadeMedidaTributariaVenda;
                        product.UnitPrice = p.PrecoVendaVista;
                        // Checked once for every product and combo, using the terminal's serial.
                        product.RequestSalesman = SmartPOSService.isPrmSmartSolicitaAtendenteAtivo(serial);
                        product.GroupId = p.ProdutoNivel1.Id;
                        // "M" is the default. Only a kit whose component lookup returns at least
                        // one component is changed to "K" below.
                        product.Type = "M"; //simples

                        product.ComboGroups = new List<ComboGroup>();


                        // Each component becomes its own ComboGroup with a single GroupProduct,
                        // and the group's Quantity is the component quantity. For example, a kit
                        // of 2 drinks and 1 snack gives two groups, with quantities 2 and 1.
                        if (p.TipoKitProdutos != TiposKitProdutos.Nenhum)   //se é kit
                        {
                            if (p.QuantidadeComponentes > 0)   //se tem componentes
                            {
                                componentes = Melnorel.RenlaZa.Business.Produto.RecuperarComponentes(p);
                                if (!Util.IsNullOrEmpty(componentes))
                                {
                                    product.ComboGroups = new List<ComboGroup>();
                                    foreach (Componente comp in componentes)
                                    {
                                        ComboGroup gorupProductsObjeto = new ComboGroup();
                                        gorupProductsObjeto.GroupProducts = new List<GroupProduct>();
                                        gorupProductsObjeto.Quantity = (double)comp.Quantidade;

                                        // Set inside the loop, so a kit with no components
                                        // returned keeps type "M".
                                        product.Type = "K";

                                        GroupProduct objeto = new GroupProduct();
                                        objeto.Id = comp.ProdutoComponente.Id;
                                        objeto.Code = comp.ProdutoComponente.Id.ToString();
                                        objeto.Name = comp.ProdutoComponente.Descricao;
                                        objeto.Unit = comp.ProdutoComponente.SiglaUnidadeMedidaTributariaVenda;
                                        objeto.UnitPrice = comp.ProdutoComponente.PrecoVendaVista;
                                        gorupProductsObjeto.GroupProducts.Add(objeto);
                                        product.ComboGroups.Add(gorupProductsObjeto);
                                    }
                                }
                            }
                        }
                        productResponse.Products.Add(product);
                    }
                }
                else
                    CacheDados.gravaLogSmartPos("Erro ao carregar produtos");

                #region Itens Combo Mix
                if (comboMixes != null)
                {
                    foreach (ComboMix c in comboMixes)
                    {
                        // Acts as a flag. It becomes 2 as soon as any group offers more than one
                        // item, and that marks the combo as variable.
                        int maximoGrupo = 0;
                        Product product = new Product();

                        product.ComboGroups = new List<ComboGroup>();

                        product.Id = c.Id;
                        product.Code = c.Id.ToString();
                        product.Name = c.Descricao;
                        product.Shortname = c.Descricao;
                        product.Unit = "UN";
                        // The price is the combo's customized total, not a sum of its item prices.
                        product.UnitPrice = c.ValorTotalComboCustomizado;
                        product.RequestSalesman = SmartPOSService.isPrmSmartSolicitaAtendenteAtivo(serial);
                        product.Barcode = null;
                        product.GroupId = null;
                        product.Barcodes = new List<string>();

                        #region Retorna Grupos

                        // Grupos and Grupos.Itens are eager-fetched in RecuperaComboMix, so this
                        // loop does not lazy-load.
                        foreach (ComboGrupo items in c.Grupos)
                        {
                            ComboGroup itemGrupo = new ComboGroup();

                            itemGrupo.GroupProducts = new List<GroupProduct>();
                            itemGrupo.Quantity = (double)items.Quantidade;

                            // For example, a group with 3 alternative items makes the whole combo
                            // "KV". If every group has exactly one item, the combo stays "K".
                            if (items.Itens.Count > 1)
                            {
                                maximoGrupo = 2;
                            }

                            foreach (ComboGrupoItem item in items.Itens)
                            {
                                GroupProduct groupProductsObjeto = new GroupProduct();

                                groupProductsObjeto.Id = item.Produto.Id;
                                groupProductsObjeto.Code = item.Produto.Id.ToString();
                                groupProductsObjeto.Name = item.Produto.Descricao;
                                groupProductsObjeto.Unit = item.Produto.SiglaUnidadeMedidaTributariaVenda;
                                groupProductsObjeto.UnitPrice = item.Produto.PrecoVendaVista;

                                itemGrupo.GroupProducts.Add(groupProductsObjeto);
                            }
                            product.ComboGroups.Add(itemGrupo);
                        }
                        #endregion

                        if (maximoGrupo == 2)
                        {
                            product.Type = "KV"; // combo variavel
                        }
                        else
                        {
                            product.Type = "K";  // combo fixo      
                        }

                        productResponse.Products.Add(product);
                    }
                }
                #endregion
                // Paging runs only when the merged list is longer than limite. Otherwise
                // everything is returned with both pages set to 0. For example, with 25 items,
                // qtdeRegistros 25, limite 10 and pagina 2: items 11 to 20 are kept, pageMax is
                // ceil(2.5) = 3, NextPage is 3 and PrevPage is 1. A NextPage of 0 means there is
                // no next page. pageMax comes from the caller's qtdeRegistros, not from the list
                // length.
                if (productResponse.Products.Count > limite)
                {
                    productResponse.Products = productResponse.Products.Skip((pagina - 1) * limite).Take(limite).ToList();
                    int pageMax = (int)Math.Ceiling((double)qtdeRegistros / limite);
                    if (pagina + 1 <= pageMax)
                        productResponse.NextPage = pagina + 1;
                    else
                        productResponse.NextPage = 0;
                    productResponse.PrevPage = pagina - 1;
                }
                else
                {
                    productResponse.NextPage = 0;
                    productResponse.PrevPage = 0;
                }
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/PreencherProductResponse - Retorna lista de produtos");
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/PreencherProductResponse - Erro ao gerar lista de produtos");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/PreencherProductResponse - Exception: " + ex.Message);
            }
            return productResponse;
        }

        /// <summary>
        /// Collects a product's GTIN-flagged barcodes and keeps only those exactly 13 characters
        /// long. It returns null if the query throws.
        /// </summary>
        private List<string> retornaListaCodigoDeBarras(int produtoID)
        {
            try
            {
                List<string> retorno = new List<string>();

                var listCodigoBarras = Sistema.Sessao.QueryOver<CodigoBarraProduto>().Where(c => c.Produto.Id == produtoID &&
                                                                                  c.PadraoGTIN == true);

                var listCodigoBarrasResultado = listCodigoBarras.List();

                foreach (CodigoBarraProduto itemListaCodigoBarras in listCodigoBarrasResultado)
                {
                    if (itemListaCodigoBarras.CodigoBarra.Length == 13)
                        retorno.Add(itemListaCodigoBarras.CodigoBarra);
                }
                return listCodigoBarrasResultado != null ? retorno : null;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService - Erro carregar os códigos de barras");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService - Exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Every mode applies the same sellable filter: active, ClassificacaoNumerica 0 or 3,
        /// ReplicarParaCaixa and PermitirVenda. Every mode also sorts by Descricao. A null search
        /// text, a failed connection check or an unrecognised mode gives null.
        /// </summary>
        public static IList<Produto> retornaListaProdutos(string campoPesquisa, ModosIdentificacaoEntidadeItemVenda identificacaoEntidadePesquisa, int groupID, int pagina, int limite)
        {
            if (campoPesquisa == null)
                return null;

            #region Identifica se a conexão está ativa
            if (!Sistema.ValidaConexaoBancoDados())
                return null;
            #endregion

            // The text is uppercased before every comparison, so both the barcode equality test
            // and the description LIKE use the uppercase form.
            campoPesquisa = campoPesquisa.ToUpper();
            IList<Produto> interacao = new List<Produto>();
            if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.CodigoBarra)
            {
                Produto tabelaProduto = new Produto();
                CodigoBarraProduto tabelaCodigoBarraProduto = null;

                // Left-joins the product's barcodes, but the filter on the joined barcode means
                // only products owning that exact barcode are returned.
                interacao = Sistema.Sessao.QueryOver<Produto>(() => tabelaProduto).OrderBy(x => x.Descricao).Asc
                            .Where(x => x.Ativo && (x.ClassificacaoNumerica == 0 || x.ClassificacaoNumerica == 3) && x.ReplicarParaCaixa == true && x.PermitirVenda == true)
                            .Left.JoinQueryOver(c => c.CodigosBarras, () => tabelaCodigoBarraProduto)
                            .Where(c => c.CodigoBarra == campoPesquisa)
                            .List();

                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/RetornaListaProdutos - Pesquisou o item pelo código de barras");
                return interacao;
            }
            else if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.Codigo)
            {
                interacao = Sistema.Sessao.QueryOver<Produto>().OrderBy(x => x.Descricao).Asc.Where(x => x.Id ==
                                Util.ToInt32(campoPesquisa) && x.Ativo && (x.ClassificacaoNumerica == 0 || x.ClassificacaoNumerica == 3) && x.ReplicarParaCaixa == true
                                && x.PermitirVenda == true).List();
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/RetornaListaProdutos - Pesquisou o item pelo código");
                return interacao;
            }
            else if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.Descricao)
            {
                // For example, "oleo" becomes the pattern "%OLEO%", which matches anywhere in the
                // description.
                interacao = Sistema.Sessao.QueryOver<Produto>().OrderBy(x => x.Descricao).Asc.WhereRestrictionOn(x => x.Descricao).IsLike("%" + campoPesquisa + "%")
                            .Where(x => x.Ativo && (x.ClassificacaoNumerica == 0 || x.ClassificacaoNumerica == 3) && x.ReplicarParaCaixa == true && x.PermitirVenda == true).List();
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/RetornaListaProdutos - Pesquisou o item pelo nome");
                return interacao;
            }
            else if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.SemDado)
            {
                interacao = Sistema.Sessao.QueryOver<Produto>().OrderBy(x => x.Descricao).Asc
                            .Where(x => x.Ativo && (x.ClassificacaoNumerica == 0 || x.ClassificacaoNumerica == 3) && x.ReplicarParaCaixa == true && x.PermitirVenda == true).List();
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/ProdutoService/RetornaListaProdutos - Trouxe todos os itens");
                return interacao;
            }

            return null;
        }

        /// <summary>
        /// Builds one Criteria query that eager-joins groups and their items. Codigo adds an Id
        /// match and Descricao adds a contains-match on Descricao. SemDado and CodigoBarra add no
        /// restriction, so every combo is returned. No active or sellable filter is applied to
        /// combos.
        /// </summary>
        public static IList<ComboMix> RecuperaComboMix(string CampoPesquisa, ModosIdentificacaoEntidadeItemVenda identificacaoEntidadePesquisa)
        {
            if (CampoPesquisa == null)
                return null;
            #region Identifica se a conexão está ativa
            if (!Sistema.ValidaConexaoBancoDados())
                return null;
            #endregion
            CampoPesquisa = CampoPesquisa.ToUpper();
            IList<ComboMix> comboMixes = null;

            ICriteria criterio = Sistema.Sessao.CreateCriteria<ComboMix>()
                                                .SetFetchMode("Grupos", FetchMode.Eager)
                                                .SetFetchMode("Grupos.Itens", FetchMode.Eager);

            if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.Codigo)
                criterio.Add(Restrictions.IdEq(CampoPesquisa));
            if (identificacaoEntidadePesquisa == ModosIdentificacaoEntidadeItemVenda.Descricao)
                criterio.Add(Restrictions.Like("Descricao", CampoPesquisa, MatchMode.Anywhere));

            // The eager joins return one row per group item, so without DistinctRootEntity a combo
            // with 3 items would appear 3 times in the list.
            criterio.SetResultTransformer(NHibernate.Transform.Transformers.DistinctRootEntity);

            comboMixes = criterio.List<ComboMix>();

            return comboMixes;
        }
    }
}
