/*
 * Builds the figures for closing a register shift from the sales, calibrations and change records
 * passed in. The caller supplies empty or partly filled totals, dictionaries and lists.
 * obterDetalhesVendas walks each finalized sale once and adds into them, so repeated calls keep
 * adding to the same figures. For each sale it hands the payments to obterDetalhesPagamentos and
 * the change items to obterDetalhesTroco. A separate helper builds, but does not run, a projected
 * NHibernate query for cash-collection records.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.UI.Resources;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de regra de negócio para manipular as classes de Caixa
    /// </summary>
    public partial class Caixa
    {
        #region Métodos privados

        /// <summary>
        /// Obtém a criteria default para sempre retornar as mesmas propriedades das coletas de sangiras.
        /// </summary>
        /// <returns>Criteria montada apenas com as propriedades desejadas (ou seja, retorna apennas algumas propriedades).</returns>
        private static ICriteria obterCriteriaPesquisaColetaSangria()
        {
            #region Limpa a sessão e cria a criteria para a consulta das coletas de sangria

            // Collects the property paths the query returns, so only these columns are selected
            // instead of whole entities.
            List<IProjection> projections = new List<IProjection>();

            //Coleção de campos que eu quero recuperar
            projections.Add("this.Id".SetAlias());
            projections.Add("this.DataHoraEmissaoCPU".SetAlias());
            projections.Add("this.QuantidadeSangrias".SetAlias());
            projections.Add("this.ValorTotal".SetAlias());

            // The shared session is cleared first, and the criteria is then created on that same
            // cleared session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // The root alias of this criteria is "this", which is why every projected path starts
            // with "this." or with an alias created on it.
            ICriteria criteriaOriginal = Sistema.Sessao.CreateCriteria<ColetaSangria>();

            //Preenche os dados do Caixa que efetuou a emissão
            criteriaOriginal.CreateAlias("this.CaixaEmissao", "CaixaEmissao", JoinType.InnerJoin);
            projections.Add("CaixaEmissao.DataMovimento".SetAlias());
            projections.Add("CaixaEmissao.Turno".SetAlias());

            // The result transformer is built with the ColetaSangria type, so each projected row
            // comes back as that type instead of as an object array.
            criteriaOriginal.SetProjection(projections.ToArray())
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ColetaSangria)));

            #endregion
            // The criteria is returned without being run. Callers add their own restrictions or
            // ordering and then execute it.
            return criteriaOriginal;
        }

        /// <summary>
        /// Totals a shift's calibration records: their summed value and their summed item count.
        /// Both out values are set to zero before the empty check, so a null or empty list returns
        /// 0 and 0 instead of leaving them unassigned.
        /// </summary>
        private static void obterDetalhesAfericoes(List<Data.Afericao> afericoesCaixa, out int qtdItensAfericao, out double valorTotalAfericoes)
        {
            qtdItensAfericao = 0;
            valorTotalAfericoes = 0;

            if (Util.IsNullOrEmpty(afericoesCaixa))
                return;

            // Math.Round with two decimals uses .NET's default midpoint-to-even rule, so records
            // of 10.005 and 20.00 give 30.00 rather than 30.01 (floating point permitting).
            valorTotalAfericoes = Math.Round(afericoesCaixa.Sum(a => a.ValorTotal), 2);
            // Counts item lines, not records. Two calibrations with 2 and 3 items give
            // qtdItensAfericao = 5.
            qtdItensAfericao = afericoesCaixa.Sum(a => a.ItensAfericao.Count);
        }

        /// <summary>
        /// Adds one list of sales into every ref accumulator. Totals are added onto whatever the
        /// caller passed in, never reset, so each dictionary must already exist: a null one fails
        /// at its first ContainsKey. Withheld service tax (ValorISSRetido) is summed for every
        /// active item, whatever its kind. Each item goes to only one branch: product first, then
        /// service, then fuel. An item with none of the three still counts toward discounts,
        /// surcharges and tax.
        /// </summary>
        private static void obterDetalhesVendas(List<Data.Venda> vendas, ref int qtdVendasContemProdutoLoja, ref double valorTotalItensLoja, ref int qtdAbastecimentosVendidos, ref double valorTotalVendaCombustiveis, ref Dictionary<ClassesFormaPagamentoOrigemTroco, double> totaisTrocoParaCadaClassePgto,
                                               ref Dictionary<int, double> totaisVendaServicosNivel1, ref Dictionary<int, double> totaisVendaProdutosNivel1, ref Dictionary<int, double> totaisVendaProdutosNivel2, ref double valorTotalAcrescimos, ref double valorTotalDescontos, ref double valorAcrescimosClientePreferencial, ref double valorDescontosClientePreferencial,
                                               ref double valorTotalPgtoChequeAVista, ref double valorTotalPgtoChequePre, ref double valorTotalPgtoNotaPrazo, ref double valorTotalPagtoCartaFrete,
                                               ref Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFDebito, ref Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFCredito, ref Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoTEFOutros,
                                               ref Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSDebito, ref Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSCredito, ref Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSOutros,
                                               ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFDebito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFCredito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoTEFOutros,
                                               ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSDebito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSCredito, ref Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSOutros,
                                               ref Dictionary<int, ResumoVendas> listaResumoVendasProdutos, ref Dictionary<int, ResumoVendas> listaResumoVendasServicos,
                                               ref List<Data.Cheque> chequesAVista, ref List<Data.Cheque> chequesPre, ref List<DetalhePagamentoCartao> pgtosCartao, ref List<Data.Requisicao> notasPrazo, ref List<Data.CartaFrete> cartasFrete,
                                               ref Dictionary<string, ResumoVendaCombustiveisPorCombustivelBicoPreco> resumoVendaCombustiveis, ref Dictionary<int, double> totaisQtdVendaCombustivelPorBico, ref Dictionary<int, ResumoVendaCombustiveisPorAtendente> dicResumoVendaCombustiveisPorAtendente,
                                               ref List<DadosDescontoAcrescimo> listaDadosDescontosAcrescimos, ref Dictionary<int, double> ultimoPrecoPraticadoPorBico, ref Dictionary<FormasTroco, double> totaisTrocoPorForma, ref double valorDinheiroContabil, ref double valorTotalPgtoCrediario, ref List<Data.Requisicao> crediarios, ref double valorImpostoRetido)
        {
            // A null or empty list leaves every accumulator exactly as the caller passed it.
            if(Util.IsNullOrEmpty(vendas))
                return;

            // Sales in any other state are skipped, including their payments and change.
            foreach (Data.Venda venda in vendas.Where(v => v.Situacao == SituacoesVenda.Finalizada)) // Conta apenas as vendas finalizadas
            {
                // Set per sale. After all items are read, it adds one to
                // qtdVendasContemProdutoLoja, so that figure counts sales, not shop items.
                bool contemProdutoLoja = false;

                foreach (ItemVenda item in venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativo))
                {
                    bool necessitaArredondamento = Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, item.AditivoReagente);
                    // The line value depends on the item's entity type and its AditivoReagente
                    // flag. The product, service and discount branches below all use this value.
                    double valorTotalItemVenda = Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoUnitario, necessitaArredondamento);

                    // Separa os valores por departamento - o macro e micro o cálculo será separado
                    if (item.Produto != null && item.Produto.Id > 0)
                    {
                        // Zero is the bucket for products with no group. The second-level id is
                        // only read inside the first-level check, so a product with ProdutoNivel2
                        // but no ProdutoNivel1 lands under key 0 in both dictionaries.
                        int idProdutoNivel1 = 0;
                        int idProdutoNivel2 = 0;

                        if (item.Produto.ProdutoNivel1 != null && item.Produto.ProdutoNivel1.Id > 0)
                        {
                            idProdutoNivel1 = item.Produto.ProdutoNivel1.Id;

                            // "L" is compared without regard to case. Such items are added to
                            // valorTotalItensLoja and also, below, to the group totals, so shop
                            // value is included in both.
                            if (item.Produto.ProdutoNivel1.Tipo != null && item.Produto.ProdutoNivel1.Tipo.ToUpper() == "L")
                            {
                                contemProdutoLoja = true;
                                valorTotalItensLoja = Math.Round(valorTotalItensLoja + valorTotalItemVenda, 2);
                            }

                            if (item.Produto.ProdutoNivel2 != null && item.Produto.ProdutoNivel2.Id > 0)
                                idProdutoNivel2 = item.Produto.ProdutoNivel2.Id;
                        }

                        // Each dictionary gets its key with zero before the first use, then the
                        // line value is added and the running total is rounded to two decimals.
                        if (!totaisVendaProdutosNivel1.ContainsKey(idProdutoNivel1))
                            totaisVendaProdutosNivel1.Add(idProdutoNivel1, 0);

                        totaisVendaProdutosNivel1[idProdutoNivel1] = Math.Round((totaisVendaProdutosNivel1[idProdutoNivel1] + valorTotalItemVenda), 2);

                        if (!totaisVendaProdutosNivel2.ContainsKey(idProdutoNivel2))
                            totaisVendaProdutosNivel2.Add(idProdutoNivel2, 0);

                        totaisVendaProdutosNivel2[idProdutoNivel2] = Math.Round((totaisVendaProdutosNivel2[idProdutoNivel2] + valorTotalItemVenda), 2);

                        // A per-product summary is created the first time the product appears. Its
                        // description and group ids come from that first item and are not
                        // refreshed by later items.
                        if (!listaResumoVendasProdutos.ContainsKey(item.Produto.Id))
                            listaResumoVendasProdutos.Add(item.Produto.Id, new ResumoVendas()
                                {
                                    TipoEntidadeItemVenda = TiposEntidadeItemVenda.Produto,
                                    IdEntidadeItemVenda = item.Produto.Id,
                                    IdNivel1 = idProdutoNivel1,
                                    IdNivel2 = idProdutoNivel2,
                                    DescricaoEntidadeItemVenda = item.Produto.Descricao
                                });

                        // Quantity and value here are rounded to three decimals, unlike the two
                        // used for group totals.
                        listaResumoVendasProdutos[item.Produto.Id].TotalQuantidadeVendida = Math.Round((listaResumoVendasProdutos[item.Produto.Id].TotalQuantidadeVendida + item.Quantidade), 3);
                        listaResumoVendasProdutos[item.Produto.Id].TotalValorVendido = Math.Round((listaResumoVendasProdutos[item.Produto.Id].TotalValorVendido + valorTotalItemVenda), 3);
                    }
                    else if (item.Servico != null && item.Servico.Id > 0)
                    {
                        // A service with no ServicoNivel1 is totalled under key 0.
                        int idServicoNivel1 = 0;

                        if (item.Servico.ServicoNivel1 != null && item.Servico.ServicoNivel1.Id > 0)
                            idServicoNivel1 = item.Servico.ServicoNivel1.Id;

                        if (!totaisVendaServicosNivel1.ContainsKey(idServicoNivel1))
                            totaisVendaServicosNivel1.Add(idServicoNivel1, 0);

                        totaisVendaServicosNivel1[idServicoNivel1] = Math.Round((totaisVendaServicosNivel1[idServicoNivel1] + valorTotalItemVenda), 2);

                        // One summary per service id. Like products, it keeps the description from
                        // the first occurrence.
                        if (!listaResumoVendasServicos.ContainsKey(item.Servico.Id))
                            listaResumoVendasServicos.Add(item.Servico.Id, new ResumoVendas()
                                {
                                    TipoEntidadeItemVenda = TiposEntidadeItemVenda.Servico,
                                    IdEntidadeItemVenda = item.Servico.Id,
                                    IdNivel1 = idServicoNivel1,
                                    DescricaoEntidadeItemVenda = item.Servico.Descricao
                                });

                        listaResumoVendasServicos[item.Servico.Id].TotalQuantidadeVendida = Math.Round((listaResumoVendasServicos[item.Servico.Id].TotalQuantidadeVendida + item.Quantidade), 3);
                        listaResumoVendasServicos[item.Servico.Id].TotalValorVendido = Math.Round((listaResumoVendasServicos[item.Servico.Id].TotalValorVendido + valorTotalItemVenda), 3);
                    }
                    else if (item.Combustivel != null && item.Combustivel.Id > 0)
                    {
                        // Counts fuel item lines, not litres and not sales. A sale with two nozzle
                        // items adds 2.
                        qtdAbastecimentosVendidos = qtdAbastecimentosVendidos + 1;
                        // The value is computed again here with the additive flag forced to false.
                        // So this total may differ from the valorTotalItemVenda used in the
                        // per-nozzle, per-price and per-attendant summaries below.
                        valorTotalVendaCombustiveis = Math.Round(valorTotalVendaCombustiveis + Venda.CalcularValorTotalItem(item.Quantidade, item.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade, false)), 2);

                        // Litres per nozzle, rounded to three decimals. The first item on a nozzle
                        // is stored unrounded.
                        if (totaisQtdVendaCombustivelPorBico.ContainsKey(item.Bico.Id))
                            totaisQtdVendaCombustivelPorBico[item.Bico.Id] = Math.Round(totaisQtdVendaCombustivelPorBico[item.Bico.Id] + item.Quantidade, 3);
                        else
                            totaisQtdVendaCombustivelPorBico.Add(item.Bico.Id, item.Quantidade);

                        // Overwritten by each later item, so after the loop it holds the price of
                        // the last fuel item seen on that nozzle, in sale and item order.
                        if (!ultimoPrecoPraticadoPorBico.ContainsKey(item.Bico.Id))
                            ultimoPrecoPraticadoPorBico.Add(item.Bico.Id, item.PrecoUnitario);
                        else
                            ultimoPrecoPraticadoPorBico[item.Bico.Id] = item.PrecoUnitario;

                        // The key joins fuel, nozzle and unit price, so the same nozzle sold at
                        // two prices gives two summary rows. For example, fuel 3, nozzle 12 at
                        // 5.899 gives "0003|012|005.899". The decimal separator follows the
                        // current culture.
                        string chaveItemResumoCombustiveis = string.Format("{0:0000}|{1:000}|{2:000.000}", item.Combustivel.Id, item.Bico.Id, item.PrecoUnitario);

                        if (resumoVendaCombustiveis.ContainsKey(chaveItemResumoCombustiveis))
                        {
                            resumoVendaCombustiveis[chaveItemResumoCombustiveis].TotalQuantidadeVendida = Math.Round(resumoVendaCombustiveis[chaveItemResumoCombustiveis].TotalQuantidadeVendida + item.Quantidade, 3);
                            // Existing row: quantity is rounded to three decimals and value to
                            // two. A new row starts with the raw quantity and line value.
                            resumoVendaCombustiveis[chaveItemResumoCombustiveis].TotalValorVendido = Math.Round(resumoVendaCombustiveis[chaveItemResumoCombustiveis].TotalValorVendido + valorTotalItemVenda, 2);
                        }
                        else
                        {
                            resumoVendaCombustiveis.Add(chaveItemResumoCombustiveis, new ResumoVendaCombustiveisPorCombustivelBicoPreco()
                            {
                                IdCombustivel = item.Combustivel.Id,
                                IdBico = item.Bico.Id,
                                PrecoUnitario = item.PrecoUnitario,
                                DescricaoCombustivel = item.Combustivel.Descricao,
                                TotalQuantidadeVendida = item.Quantidade,
                                TotalValorVendido = valorTotalItemVenda
                            });
                        }

                        // Fuel items with no attendant, or with attendant id 0, are left out of
                        // the per-attendant summary but are still counted in every fuel total
                        // above.
                        if (item.Atendente != null && item.Atendente.Id > 0)
                        {
                            if (!dicResumoVendaCombustiveisPorAtendente.ContainsKey(item.Atendente.Id))
                            {
                                dicResumoVendaCombustiveisPorAtendente.Add(item.Atendente.Id, new ResumoVendaCombustiveisPorAtendente()
                                    {
                                        CodigoAtendente = item.Atendente.Codigo,
                                        NomeAtendente = item.Atendente.Nome,
                                        ItensResumoVendasPorCombustivel = new Dictionary<int, ItemResumoVendaCombustiveisPorAtendente>()
                                    });
                            }

                            // The attendant's item count goes up by one, litres are rounded to
                            // three decimals and value to two, using the same line value as the
                            // nozzle summary.
                            dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].QtdeItensAbastecimentoVendidos = dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].QtdeItensAbastecimentoVendidos + 1;
                            dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].QtdeTotalAbastecimentosVendidos = Math.Round(dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].QtdeTotalAbastecimentosVendidos + item.Quantidade, 3);
                            dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ValorTotalAbastecimentosVendidos = Math.Round(dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ValorTotalAbastecimentosVendidos + valorTotalItemVenda, 2);

                            // Inside each attendant, a second dictionary keyed by fuel id splits
                            // the same three figures by fuel. Its entry is created on first use.
                            if (!dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel.ContainsKey(item.Combustivel.Id))
                            {
                                dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel.Add(item.Combustivel.Id, new ItemResumoVendaCombustiveisPorAtendente()
                                    {
                                        IdCombustivel = item.Combustivel.Id,
                                        DescricaoCombustivel = item.Combustivel.Descricao
                                    });
                            }

                            dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel[item.Combustivel.Id].QtdeItensAbastecimento = dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel[item.Combustivel.Id].QtdeItensAbastecimento + 1;
                            dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel[item.Combustivel.Id].QtdeTotalAbastecimentos = Math.Round(dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel[item.Combustivel.Id].QtdeTotalAbastecimentos + item.Quantidade, 3);
                            dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel[item.Combustivel.Id].ValorTotalAbastecimentos = Math.Round(dicResumoVendaCombustiveisPorAtendente[item.Atendente.Id].ItensResumoVendasPorCombustivel[item.Combustivel.Id].ValorTotalAbastecimentos + valorTotalItemVenda, 2);
                        }
                    }

                    // Soma os valores de acrescimo e desconto, além de capturar os valores de desconto e acrescimo para clientes com preço especial
                    if (item.ValorDescontoAcrescimo > 0)
                    {
                        // Only items with a positive ValorDescontoAcrescimo reach this point. A
                        // type that is neither discount nor surcharge is ignored.
                        if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                        {
                            // One record per discounted item, so a sale with three discounted
                            // items yields three records with the same COO. With no fiscal
                            // document, NumeroDocumentoFiscal is 0.
                            listaDadosDescontosAcrescimos.Add(new DadosDescontoAcrescimo()
                                {
                                    COOCupomFiscal = venda.NumeroCOO,
                                    TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto,
                                    Valor = item.ValorDescontoAcrescimo,
                                    NomeTipoDocumentoFiscal = venda.NomeTipoDocumentoFiscal,
                                    NumeroDocumentoFiscal = venda.DocumentoFiscal != null ? venda.DocumentoFiscal.NumeroIdentificacaoDocumento : 0,
                                    TipoDocumentoFiscal = venda.TipoDocumentoFiscal,
                                });

                            // Every discount goes into the overall total. When the sale has a
                            // special-price customer with id above 0, it is also added to the
                            // preferential total, so that figure is a part of this one, not an
                            // extra amount.
                            valorTotalDescontos = Math.Round(valorTotalDescontos + item.ValorDescontoAcrescimo, 2);

                            if (venda.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id > 0)
                                valorDescontosClientePreferencial = Math.Round(valorDescontosClientePreferencial + item.ValorDescontoAcrescimo, 2);
                        }
                        else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                        {
                            // Same record layout as the discount case, marked as a surcharge.
                            listaDadosDescontosAcrescimos.Add(new DadosDescontoAcrescimo()
                                {
                                    COOCupomFiscal = venda.NumeroCOO,
                                    TipoDescontoAcrescimo = TiposDescontoAcrescimo.Acrescimo,
                                    Valor = item.ValorDescontoAcrescimo,
                                    NomeTipoDocumentoFiscal = venda.NomeTipoDocumentoFiscal,
                                    NumeroDocumentoFiscal = venda.DocumentoFiscal != null ? venda.DocumentoFiscal.NumeroIdentificacaoDocumento : 0,
                                    TipoDocumentoFiscal = venda.TipoDocumentoFiscal,
                                });

                            // As with discounts, preferential-customer surcharges are counted both
                            // here and in their own subtotal.
                            valorTotalAcrescimos = Math.Round(valorTotalAcrescimos + item.ValorDescontoAcrescimo, 2);

                            if (venda.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id > 0)
                                valorAcrescimosClientePreferencial = Math.Round(valorAcrescimosClientePreferencial + item.ValorDescontoAcrescimo, 2);
                        }
                    }

                    // Soma o ISSQN Retido
                    valorImpostoRetido = Math.Round(valorImpostoRetido + item.ValorISSRetido, 2);
                }

                // Incrementa a quantidade de vendas que possuem produtos da loja (para não mostrar os dados da tela em branco, já que os produtos da loja não geram impressão de comprovante em papel)
                if (contemProdutoLoja)
                    qtdVendasContemProdutoLoja = qtdVendasContemProdutoLoja + 1;

                #region Faz a validação dos totais por classe de forma de pagamento
                // Runs once per finalized sale, after its items, with that sale's payments and its
                // Caixa. The dictionaries and lists are passed as references and filled in place.
                // The scalar totals and the quantity dictionaries are passed by ref.
                obterDetalhesPagamentos(totaisTrocoParaCadaClassePgto, ref valorTotalPgtoChequeAVista, ref valorTotalPgtoChequePre, ref valorTotalPgtoNotaPrazo, ref valorTotalPagtoCartaFrete,
                                      totaisPgtoCartaoPorTipoCartaoTEFDebito, totaisPgtoCartaoPorTipoCartaoTEFCredito, totaisPgtoCartaoPorTipoCartaoTEFOutros,
                                      totaisPgtoCartaoPorTipoCartaoPOSDebito, totaisPgtoCartaoPorTipoCartaoPOSCredito, totaisPgtoCartaoPorTipoCartaoPOSOutros,
                                      ref qtdPgtosCartaoPorTipoCartaoTEFDebito, ref qtdPgtosCartaoPorTipoCartaoTEFCredito, ref qtdPgtosCartaoPorTipoCartaoTEFOutros,
                                      ref qtdPgtosCartaoPorTipoCartaoPOSDebito, ref qtdPgtosCartaoPorTipoCartaoPOSCredito, ref qtdPgtosCartaoPorTipoCartaoPOSOutros,
                                      chequesAVista, chequesPre, pgtosCartao, notasPrazo, cartasFrete, venda.Pagamentos.ToList(), venda.Caixa, ref valorTotalPgtoCrediario, crediarios);

                #endregion
                // Change is totalled per sale, so a sale's change items are always counted
                // together with its payments.
                obterDetalhesTroco(ref totaisTrocoPorForma, venda.ItensTroco.ToList());

                // The accounting cash total adds, for each sale, the amount
                // PDV.ObterValorRecebidoDinheiroLiquido returns for its payments and change. The
                // next line then adds what PDV.ObterValorTrocoHaver returns for its change items.
                // Each step is rounded to two decimals.
                valorDinheiroContabil = Math.Round(valorDinheiroContabil + PDV.ObterValorRecebidoDinheiroLiquido(venda.Pagamentos, venda.ItensTroco), 2);
                valorDinheiroContabil = Math.Round(valorDinheiroContabil + PDV.ObterValorTrocoHaver(venda.ItensTroco), 2);
            }
        }

        /// <summary>
        /// Totals a list of change items by change form. It is passed by ref so that a dictionary
        /// created here reaches the caller.
        /// </summary>
        private static void obterDetalhesTroco(ref Dictionary<FormasTroco, double> totaisTrocoPorForma, List<ItemTrocoOperacao> itensTroco)
        {
            // A null or empty list leaves the dictionary untouched, even if it is null.
            if (!Util.IsNullOrEmpty(itensTroco))
            {
                // The dictionary is only created when there is at least one item to add.
                if (totaisTrocoPorForma == null)
                    totaisTrocoPorForma = new Dictionary<FormasTroco, double>();

                foreach (ItemTrocoOperacao itemTroco in itensTroco)
                {
                    if (!totaisTrocoPorForma.ContainsKey(itemTroco.FormaTroco))
                        totaisTrocoPorForma.Add(itemTroco.FormaTroco, 0);

                    // Totals are per form and rounded to two decimals. For example, two items of
                    // the same form worth 5.00 and 2.50 give 7.50 under that form.
                    totaisTrocoPorForma[itemTroco.FormaTroco] = Math.Round(totaisTrocoPorForma[itemTroco.FormaTroco] + itemTroco.Valor, 2);
                }
            }
        }
        #endregion
    }
}
