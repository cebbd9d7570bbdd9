/*
 * Builds the monthly closing-stock XML for the last day of the previous month, with one Produto
 * entry per fuel and per product giving stock, tax situation, rate, unit price and that month's
 * purchase totals. GerarXMLEstoqueMensal_PAFECF loads the start-of-day stocks and the previous
 * month's purchases grouped by item. For each item it calls obterValoresTotaisComprasPeriodo to
 * sum the purchases whose group key matches that item. The finished document is written through
 * salvarArquivoXmlPAF, and only if that succeeds is an ArquivoBlocoXPAFECF record marked as
 * waiting for transmission saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;


namespace Melnorel.RenlaZa.Business{
    public partial class Fiscal {
        /// <summary>
        /// Returns true only when the XML file was written and the record saved; on false this
        /// method persists nothing. Every date is derived from today, so the reference month is
        /// always the month before the one it runs in.
        /// </summary>
        public static Boolean GerarXMLEstoqueMensal_PAFECF() {
            // The first day of the current month minus one day gives the last day of the previous
            // month. Run on any day in March, this is the last day of February, and it becomes
            // DataReferencia in both the XML and the stored record.
            DateTime dataUltimoDiaMesAnterior = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
            IList<EstoqueProdutoInicioDia> listaEstoquesProdutos = EstoqueInicioDia.RecuperarTodosEstoquesProdutosInicioDia();
            IList<EstoqueCombustivelInicioDia> listaEstoquesCombustiveis = EstoqueInicioDia.RecuperarTodosEstoquesCombustiveisInicioDia();

            // The values are the reverse of what the names suggest: dataInicio holds the last day
            // and dataFim the first day of that month. The query below therefore receives the
            // first day as its first argument and the last day as its second, covering the whole
            // previous month.
            DateTime dataInicio = dataUltimoDiaMesAnterior,
                     dataFim = new DateTime(dataUltimoDiaMesAnterior.Year, dataUltimoDiaMesAnterior.Month, 1);

            // Purchases come back grouped by a string key. The lookup later matches fuels by
            // CodigoFiscal and products by their Id as text, so the keys produced here must use
            // those forms for any totals to be found.
            var comprasAgrupadas = Compra.RecuperarComprasAgrupadas(dataFim, dataInicio);

            // These are shared across both loops, but every switch branch assigns both values, so
            // nothing carries over from one item to the next.
            String tributacaoICMS = String.Empty;
            String aliquotaICMS = String.Empty;
            Double quantidade = 0;
            XElement elemEstoque = new XElement("Estoque", new XAttribute("Versao", "1.0"));
            XElement elemMensagem = new XElement("Mensagem");
            XElement elemEstabelecimento = new XElement("Estabelecimento");
            // Only the digits of the state registration are kept.
            elemEstabelecimento.Add(new XElement("Ie", Util.ObterApenasNumeros(Sistema.Empresa.InscricaoEstadual)));
            XElement elemPafEcf = new XElement("PafEcf");

            elemPafEcf.Add(new XElement("NumeroCredenciamento", obterNumeroCredenciamentoPAFECF()));

            XElement elemDadosEstoque = new XElement("DadosEstoque");

            elemDadosEstoque.Add(new XElement("DataReferencia", dataUltimoDiaMesAnterior.ToString("yyyy-MM-dd")));

            XElement elemListaProdutos = new XElement("Produtos");

            // Filled for each item through out parameters by obterValoresTotaisComprasPeriodo,
            // which resets them to zero before summing.
            Double qtdTotalAquisicao;
            Double valorTotalAquisicao;
            Double valorTotalICMSDebitoFornecedor;
            Double valorTotalBaseCalculoICMSST;
            Double valorTotalICMSST;
            foreach (EstoqueCombustivelInicioDia estoqueCombustivelInicioDia in listaEstoquesCombustiveis) {
                // Fuels whose type Id is 4 are left out of the report entirely.
                if (estoqueCombustivelInicioDia.Combustivel.Tipo.Id == 4) continue;
                PrecoCombustivel precoCombustivel = Combustivel.RecuperarPrecoVigente(estoqueCombustivelInicioDia.Combustivel);
                // A missing or unsaved price is replaced by a new PrecoCombustivel so the reads
                // below never dereference null.
                if (precoCombustivel == null || precoCombustivel.Id <= 0) precoCombustivel = new PrecoCombustivel();
                // Maps the fuel's CT to the situation text. Only full ICMS taxation carries a
                // rate, taken from the current price, and any unlisted CT value falls back to not
                // taxed.
                switch ((TiposCT)estoqueCombustivelInicioDia.Combustivel.CT) {
                    case TiposCT.IsentoDeICMS:
                        tributacaoICMS = "Isento";
                        aliquotaICMS = String.Empty;
                        break;
                    case TiposCT.InexistenciaDeOperacoes:
                    case TiposCT.ImunesDeImpostos:
                        tributacaoICMS = "Nao tributado";
                        aliquotaICMS = String.Empty;
                        break;
                    case TiposCT.ICMSSubstituicaoTributaria:
                        tributacaoICMS = "Substituicao tributaria";
                        aliquotaICMS = String.Empty;
                        break;
                    case TiposCT.TributadoIntegral:
                        tributacaoICMS = "Tributado pelo ICMS";
                        aliquotaICMS = Util.ToString(precoCombustivel.PercentualICMS.GetValueOrDefault(), "0.00", true);
                        break;
                    default:
                        tributacaoICMS = "Nao tributado";
                        aliquotaICMS = String.Empty;
                        break;
                }
                // Rounded to three places to match the 0.000 output; for example, 1234.56789
                // becomes 1234.568.
                quantidade = Math.Round(estoqueCombustivelInicioDia.Quantidade, 3);

                // Passing true makes the totals use ItemCompra.Quantidade rather than
                // QuantidadeTotalUnidades.
                obterValoresTotaisComprasPeriodo(comprasAgrupadas,
                                                 estoqueCombustivelInicioDia.Combustivel.CodigoFiscal,
                                                 true,
                                                 out qtdTotalAquisicao,
                                                 out valorTotalAquisicao,
                                                 out valorTotalICMSDebitoFornecedor,
                                                 out valorTotalBaseCalculoICMSST,
                                                 out valorTotalICMSST);

                String codigoNCM = estoqueCombustivelInicioDia.Combustivel.CodigoNCM;
                // A blank NCM is sent as 00 so the element is never empty.
                if (codigoNCM.IsNullOrTrimEmpty()) codigoNCM = "00";

                XElement elemItem = new XElement("Produto");
                elemItem.Add(new XElement("Descricao", estoqueCombustivelInicioDia.Combustivel.Descricao));
                // Fuels never carry a GTIN.
                elemItem.Add(new XElement("CodigoGTIN", String.Empty));
                elemItem.Add(new XElement("CodigoCEST", estoqueCombustivelInicioDia.Combustivel.CodigoCEST ?? String.Empty));
                elemItem.Add(new XElement("CodigoNCMSH", codigoNCM));
                elemItem.Add(new XElement("CodigoProprio", estoqueCombustivelInicioDia.Combustivel.CodigoFiscal));
                // The sign is dropped here and reported separately in SituacaoEstoque; a stock of
                // -5.5 is written as 5.500 with Negativo.
                elemItem.Add(new XElement("Quantidade", Util.ToString(Math.Abs(quantidade), "0.000", true)));
                elemItem.Add(new XElement("QuantidadeTotalAquisicao", Util.ToString(qtdTotalAquisicao, "0.000", true)));
                elemItem.Add(new XElement("Unidade", estoqueCombustivelInicioDia.Combustivel.Tipo.SiglaUnidadeMedida));
                elemItem.Add(new XElement("ValorUnitario", Util.ToString(precoCombustivel.PrecoVendaVista.GetValueOrDefault(), "0.000", true)));
                elemItem.Add(new XElement("ValorTotalAquisicao", Util.ToString(valorTotalAquisicao, "0.00", true)));
                elemItem.Add(new XElement("ValorTotalICMSDebitoFornecedor", Util.ToString(valorTotalICMSDebitoFornecedor, "0.00", true)));
                elemItem.Add(new XElement("ValorBaseCalculoICMSST", Util.ToString(valorTotalBaseCalculoICMSST, "0.00", true)));
                elemItem.Add(new XElement("ValorTotalICMSST", Util.ToString(valorTotalICMSST, "0.00", true)));
                elemItem.Add(new XElement("SituacaoTributaria", tributacaoICMS));
                elemItem.Add(new XElement("Aliquota", aliquotaICMS));
                // True when rounding changed the value: 1234.56789 gives true, while 1234.5 gives
                // false.
                elemItem.Add(new XElement("IsArredondado", estoqueCombustivelInicioDia.Quantidade != quantidade ? "true" : "false"));
                // Fuel is always reported as third-party.
                elemItem.Add(new XElement("Ippt", "Terceiros"));
                // This uses the unrounded quantity, so a stock of exactly zero counts as Positivo.
                elemItem.Add(new XElement("SituacaoEstoque", estoqueCombustivelInicioDia.Quantidade >= 0 ? "Positivo" : "Negativo"));
                elemListaProdutos.Add(elemItem);
            }
            foreach (EstoqueProdutoInicioDia estoqueProdutoInicioDia in listaEstoquesProdutos) {
                // Same CT mapping as for fuels, except that the rate comes from the product itself
                // rather than from a price record.
                switch ((TiposCT)estoqueProdutoInicioDia.Produto.CT) {
                    case TiposCT.IsentoDeICMS:
                        tributacaoICMS = "Isento";
                        aliquotaICMS = String.Empty;
                        break;
                    case TiposCT.InexistenciaDeOperacoes:
                    case TiposCT.ImunesDeImpostos:
                        tributacaoICMS = "Nao tributado";
                        aliquotaICMS = String.Empty;
                        break;
                    case TiposCT.ICMSSubstituicaoTributaria:
                        tributacaoICMS = "Substituicao tributaria";
                        aliquotaICMS = String.Empty;
                        break;
                    case TiposCT.TributadoIntegral:
                        tributacaoICMS = "Tributado pelo ICMS";
                        aliquotaICMS = Util.ToString(estoqueProdutoInicioDia.Produto.PercentualICMS.GetValueOrDefault(), "0.00", true);
                        break;
                    default:
                        tributacaoICMS = "Nao tributado";
                        aliquotaICMS = String.Empty;
                        break;
                }
                String codigoBarrasGTIN = String.Empty;
                // The first barcode flagged as GTIN is used; if there are no barcodes or none is
                // flagged, the element stays empty.
                if (!Util.IsNullOrEmpty(estoqueProdutoInicioDia.Produto.CodigosBarras) &&
                        estoqueProdutoInicioDia.Produto.CodigosBarras.Any(c => c.PadraoGTIN)) codigoBarrasGTIN = estoqueProdutoInicioDia.Produto.CodigosBarras.First(c => c.PadraoGTIN).CodigoBarra;
                quantidade = Math.Round(estoqueProdutoInicioDia.Quantidade, 3);

                // Products are matched by Id as text, not by a fiscal code, and passing false
                // selects unit counts for the quantity totals.
                obterValoresTotaisComprasPeriodo(comprasAgrupadas,
                                                 estoqueProdutoInicioDia.Produto.Id.ToString(),
                                                 false,
                                                 out qtdTotalAquisicao,
                                                 out valorTotalAquisicao,
                                                 out valorTotalICMSDebitoFornecedor,
                                                 out valorTotalBaseCalculoICMSST,
                                                 out valorTotalICMSST);

                String codigoNCM = estoqueProdutoInicioDia.Produto.CodigoNCM;
                if (codigoNCM.IsNullOrTrimEmpty()) codigoNCM = "00";

                XElement elemItem = new XElement("Produto");
                elemItem.Add(new XElement("Descricao", estoqueProdutoInicioDia.Produto.Descricao));
                elemItem.Add(new XElement("CodigoGTIN", codigoBarrasGTIN));
                elemItem.Add(new XElement("CodigoCEST", estoqueProdutoInicioDia.Produto.CodigoCEST ?? String.Empty));
                elemItem.Add(new XElement("CodigoNCMSH", codigoNCM));
                elemItem.Add(new XElement("CodigoProprio", estoqueProdutoInicioDia.Produto.Id));
                elemItem.Add(new XElement("Quantidade", Util.ToString(Math.Abs(quantidade), "0.000", true)));
                elemItem.Add(new XElement("QuantidadeTotalAquisicao", Util.ToString(qtdTotalAquisicao, "0.000", true)));
                elemItem.Add(new XElement("Unidade", estoqueProdutoInicioDia.Produto.SiglaUnidadeMedida));
                elemItem.Add(new XElement("ValorUnitario", Util.ToString(estoqueProdutoInicioDia.Produto.PrecoVendaVista.GetValueOrDefault(), "0.000", true)));
                elemItem.Add(new XElement("ValorTotalAquisicao", Util.ToString(valorTotalAquisicao, "0.00", true)));
                elemItem.Add(new XElement("ValorTotalICMSDebitoFornecedor", Util.ToString(valorTotalICMSDebitoFornecedor, "0.00", true)));
                elemItem.Add(new XElement("ValorBaseCalculoICMSST", Util.ToString(valorTotalBaseCalculoICMSST, "0.00", true)));
                elemItem.Add(new XElement("ValorTotalICMSST", Util.ToString(valorTotalICMSST, "0.00", true)));
                elemItem.Add(new XElement("SituacaoTributaria", tributacaoICMS));
                elemItem.Add(new XElement("Aliquota", aliquotaICMS));
                elemItem.Add(new XElement("IsArredondado", estoqueProdutoInicioDia.Quantidade != quantidade ? "true" : "false"));
                // Only an IPPT of exactly P is reported as Proprio; any other value, including
                // null, becomes Terceiros.
                elemItem.Add(new XElement("Ippt", estoqueProdutoInicioDia.Produto.IPPT == "P" ? "Proprio" : "Terceiros"));
                elemItem.Add(new XElement("SituacaoEstoque", estoqueProdutoInicioDia.Quantidade >= 0 ? "Positivo" : "Negativo"));
                elemListaProdutos.Add(elemItem);
            }

            // The nesting order fixes the document shape: Estoque/Mensagem holds Estabelecimento,
            // PafEcf and DadosEstoque, and DadosEstoque contains DataReferencia followed by
            // Produtos.
            elemDadosEstoque.Add(elemListaProdutos);

            elemMensagem.Add(elemEstabelecimento);
            elemMensagem.Add(elemPafEcf);
            elemMensagem.Add(elemDadosEstoque);

            elemEstoque.Add(elemMensagem);
            
            //documento XML
            var xmlDocument = new XDocument(elemEstoque);
            // Serialized on a single line without indentation; this exact string is both written
            // to the file and stored as Conteudo.
            string xml = xmlDocument.ToString(SaveOptions.DisableFormatting);

            // The record is built before saving because obterNomeArquivoXML_PAFECF derives the
            // file name from it. The next status check is set five minutes ahead.
            var arquivoXMLPAFECF = new ArquivoBlocoXPAFECF { TipoArquivo = TiposArquivoXmlPAF.EstoqueMensalPAFECF,
                                                           Situacao = SituacoesArquivoBlocoXPAFECF.WaitingForTransmission,
                                                           Conteudo = xml,
                                                           DataReferencia = dataUltimoDiaMesAnterior,
                                                           DataHoraProximaConsulta = DateTime.Now.AddMinutes(5)
                                                         };

            string nomeArquivo = obterNomeArquivoXML_PAFECF(arquivoXMLPAFECF);

            // The database record is saved only after the file save reports success, so a failed
            // write leaves no pending record behind.
            if (salvarArquivoXmlPAF(TiposArquivoXmlPAF.EstoqueMensalPAFECF, 
                                    SituacaoTransmissaoArquivoXmlPAF.WaitingForTransmission,
                                    xml,
                                    false,
                                    nomeArquivo)) {
                DAO.Salvar(arquivoXMLPAFECF);
                return true;
            } else return false;
        }

        /// <summary>
        /// Sums the purchases of one item from the grouped list. All five outputs start at zero and
        /// stay zero when the list is null or no group has a key equal to codigoFiscal. If keys
        /// repeat, only the first matching group is used.
        /// </summary>
        private static void obterValoresTotaisComprasPeriodo(IEnumerable<IGrouping<string, ItemCompra>> itensCompradosAgrupados, 
                                                             string codigoFiscal,
                                                             bool isCombustivel,
                                                             out Double qtdTotalAquisicao, 
                                                             out Double valorTotalAquisicao,
                                                             out Double valorTotalICMSDebitoFornecedor,
                                                             out Double valorTotalBaseCalculoICMSST,
                                                             out Double valorTotalICMSST) {
            qtdTotalAquisicao = 0; 
            valorTotalAquisicao = 0;
            valorTotalICMSDebitoFornecedor = 0;
            valorTotalBaseCalculoICMSST = 0;
            valorTotalICMSST = 0;

            if (itensCompradosAgrupados != null) {
                IGrouping<string, ItemCompra> itensCompradosAgrupado = itensCompradosAgrupados.FirstOrDefault(g => g.Key == codigoFiscal);

                if (itensCompradosAgrupado != null) {
                    // The group is materialized once so the several sums below iterate a list
                    // instead of re-enumerating the group.
                    List<ItemCompra> itensAgrupados = itensCompradosAgrupado.ToList();

                    // Total value, supplier ICMS and ICMS-ST are summed the same way for fuels and
                    // products.
                    valorTotalAquisicao = itensAgrupados.Sum(i => i.ValorTotal);
                    valorTotalICMSDebitoFornecedor = itensAgrupados.Sum(i => i.ValorICMS);
                    valorTotalICMSST = itensAgrupados.Sum(i => i.ValorICMSSubstituicaoTributaria);

                    // Fuels count Quantidade, while other products count QuantidadeTotalUnidades.
                    if (isCombustivel) {
                        qtdTotalAquisicao = itensAgrupados.Sum(i => i.Quantidade);
                        // Each item's base is rounded to cents before summing: 1000.5 × 4.123 =
                        // 4125.0615 adds 4125.06, so the total can differ from rounding the
                        // overall product once.
                        valorTotalBaseCalculoICMSST = itensAgrupados.Sum(i => Math.Round(i.Quantidade * i.PrecoRetencao, 2));
                    } else {
                        qtdTotalAquisicao = itensAgrupados.Sum(i => i.QuantidadeTotalUnidades);
                        // The same per-item rounding is applied to the unit count.
                        valorTotalBaseCalculoICMSST = itensAgrupados.Sum(i => Math.Round(i.QuantidadeTotalUnidades * i.PrecoRetencao, 2));
                    }
                }
            }
        }
    }
}
