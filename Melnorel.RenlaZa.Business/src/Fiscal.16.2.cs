/*
 * Builds the monthly stock XML for PAF-ECF as of the last day of the previous month, then hands it
 * to the XML saver. Start-of-day stock for fuels (excluding GNV) and for products is read, and
 * each item's purchases for that month are totalled by obterValoresTotaisComprasPeriodo. Each item
 * becomes one Produto element holding description, codes, quantity, prices, tax totals, tax status
 * and stock sign. Fuels are emitted before products, all under a single Produtos node. The file
 * name is derived from the finished document before saving, and the save result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
  /// <summary>
  /// Recursos e config. fiscais
  /// </summary>
  public partial class Fiscal
  {
    /// <summary>
    /// Gerar XML mensal de estoque para apresentar no PAF-ECF
    /// </summary>
    /// <returns></returns>
    public static bool GerarXMLEstoqueMensal_PAFECF()
    {
      //Obter data fim do periodo
      // - Motivo de Reestruturacao:  Corrigido para que o arquivo estoque mensal/diario seja gerado considerando o ultimo dia do mes anterior como periodo final e nao o primeiro dia do mes atual
      //Solicitacao Fiscal: Corrigir gerador do arquivo de estoque mensal do PAF-ECF
      DateTime dataFim = (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).AddDays(-1);

      //Obter estoques produtos e combustiveis
      IList<EstoqueProdutoInicioDia> estoquesProdutos = EstoqueInicioDia.RecuperarTodosEstoquesProdutosInicioDia();
      // Both stock lists are read before the month's purchases, and the purchases are fetched once
      // and shared by every item in both loops.
      List<EstoqueCombustivelInicioDia> estoquesCombustiveis = EstoqueInicioDia.RecuperarTodosEstoquesCombustiveisInicioDia();

      //Obter os itens de compra do produto e combustivel que foram comprados no mes da data fim (utilizar os itens agrupados pelo código do produto)
      DateTime dataInicio = new DateTime(dataFim.Year, dataFim.Month, 1);

      // The period runs from the first to the last day of the month before today. In the first
      // month of a year, AddDays(-1) crosses into the previous year, and dataInicio follows that
      // year and month. Groups are keyed by a string code that must match CodigoFiscal for fuels
      // and Produto.Id as text for products.
      IEnumerable<IGrouping<String, ItemCompra>> itensCompradosAgrupados = Compra.RecuperarComprasAgrupadas(dataInicio, dataFim);

      //Montar estrutura padrao do XML
      string txtSituacaoTributaria = string.Empty;
      string txtAliquota = string.Empty;
      // Shared across both loops. Every switch branch sets both text fields, and this value is
      // recomputed for each item, so nothing carries over from the previous item.
      double quantidadeArredondada = 0;

      // The tree is built bottom-up and joined only after both loops. The final shape is Estoque >
      // Mensagem > Estabelecimento, PafEcf, DadosEstoque, with DataReferencia and Produtos inside
      // DadosEstoque.
      XElement xml = new XElement("Estoque", new XAttribute("Versao", "1.0"));
      XElement mensagem = new XElement("Mensagem");
      XElement estabelecimento = new XElement("Estabelecimento");
      estabelecimento.Add(new XElement("Ie", Util.ObterApenasNumeros(Sistema.Empresa.InscricaoEstadual)));
      XElement pafEcf = new XElement("PafEcf");
      pafEcf.Add(new XElement("NumeroCredenciamento", obterNumeroCredenciamentoPAFECF()));
      XElement dadosEstoque = new XElement("DadosEstoque");
      // DataReferencia is the period end (dataFim), not the generation date.
      dadosEstoque.Add(new XElement("DataReferencia", dataFim.ToString("yyyy-MM-dd")));
      XElement produtos = new XElement("Produtos");

      // Placeholders for the out parameters; the helper resets all five to zero on every call, so
      // no totals leak between items.
      double qtdTotalAquisicao = 0;
      double valorTotalAquisicao = 0;
      double valorTotalICMSDebitoFornecedor = 0;
      double valorTotalBaseCalculoICMSST = 0;
      double valorTotalICMSST = 0;

      foreach (EstoqueCombustivelInicioDia estoque in estoquesCombustiveis)
      {
        // GNV fuels are left out of the file entirely.
        if (estoque.Combustivel.Tipo.Id != (int)TiposCombustivel.GNV)
        {
          PrecoCombustivel preco = Combustivel.RecuperarPrecoVigente(estoque.Combustivel);
          // With no current price, an empty price is used, so PercentualICMS and PrecoVendaVista
          // fall back to their default through GetValueOrDefault.
          if (Util.IsNull(preco) || preco.Id <= 0)
            preco = new PrecoCombustivel();

          #region Regras de Tributacao NFC-e(CSOSN)

          // Only IcmsNormal yields an Aliquota value. Every other status, including unknown CT
          // values, leaves it empty.
          switch ((TiposCT)estoque.Combustivel.CT)
          {
            case TiposCT.Isento:
              txtSituacaoTributaria = "Isento";
              txtAliquota = string.Empty;
              break;
            case TiposCT.Substituicao:
              txtSituacaoTributaria = "Substituicao tributaria";
              txtAliquota = string.Empty;
              break;
            case TiposCT.IcmsNormal:
              txtSituacaoTributaria = "Tributado pelo ICMS";
              txtAliquota = Util.ToString(preco.PercentualICMS.GetValueOrDefault(), "0.00", true);
              break;
            case TiposCT.NaoTributavel:
            case TiposCT.Vazio:
              txtSituacaoTributaria = "Nao tributado";
              txtAliquota = string.Empty;
              break;
            default:
              txtSituacaoTributaria = "Nao tributado";
              txtAliquota = string.Empty;
              break;
          }

          #endregion

          // - Solicitacao de Melhoria: Arredondar a quantidade do estoque para 3 casas
          quantidadeArredondada = Math.Round(estoque.Quantidade, 3);

          // Fuels are matched to purchase groups by CodigoFiscal, and the true flag makes the
          // helper use litre-style Quantidade rather than unit totals.
          obterValoresTotaisComprasPeriodo(itensCompradosAgrupados, estoque.Combustivel.CodigoFiscal, true,
                                                   out qtdTotalAquisicao, out valorTotalAquisicao, out valorTotalICMSDebitoFornecedor, out valorTotalBaseCalculoICMSST, out valorTotalICMSST);

          #region Tags para o combustivel

          //Solicitacao de Melhoria: Garantir que todos os campos são preechidos e também que nenhum esteja vazio para o NCM
          string codigoNCM = estoque.Combustivel.CodigoNCM;
          // An NCM that is null, empty or whitespace is sent as "00" so the tag is never blank.
          if (Util.IsNullOrTrimEmpty(codigoNCM))
            codigoNCM = "00";

          XElement itemCombustivel = new XElement("Produto");
          itemCombustivel.Add(new XElement("Descricao", estoque.Combustivel.Descricao));
          // Fuels never carry a GTIN; the tag is still written empty to keep the element layout
          // the same as products.
          itemCombustivel.Add(new XElement("CodigoGTIN", string.Empty));
          itemCombustivel.Add(new XElement("CodigoCEST", (estoque.Combustivel.CodigoCEST ?? string.Empty)));
          itemCombustivel.Add(new XElement("CodigoNCMSH", codigoNCM));
          itemCombustivel.Add(new XElement("CodigoProprio", estoque.Combustivel.CodigoFiscal));
          // Quantity is written without sign, and the sign goes to SituacaoEstoque instead. For
          // example, -3.2 becomes "3.200" with "Negativo".
          itemCombustivel.Add(new XElement("Quantidade", Util.ToString(Math.Abs(quantidadeArredondada), "0.000", true)));
          itemCombustivel.Add(new XElement("QuantidadeTotalAquisicao", Util.ToString(qtdTotalAquisicao, "0.000", true)));
          itemCombustivel.Add(new XElement("Unidade", estoque.Combustivel.Tipo.SiglaUnidadeMedida));
          itemCombustivel.Add(new XElement("ValorUnitario", Util.ToString(preco.PrecoVendaVista.GetValueOrDefault(), "0.000", true)));
          itemCombustivel.Add(new XElement("ValorTotalAquisicao", Util.ToString(valorTotalAquisicao, "0.00", true)));
          itemCombustivel.Add(new XElement("ValorTotalICMSDebitoFornecedor", Util.ToString(valorTotalICMSDebitoFornecedor, "0.00", true)));
          itemCombustivel.Add(new XElement("ValorBaseCalculoICMSST", Util.ToString(valorTotalBaseCalculoICMSST, "0.00", true)));
          itemCombustivel.Add(new XElement("ValorTotalICMSST", Util.ToString(valorTotalICMSST, "0.00", true)));
          itemCombustivel.Add(new XElement("SituacaoTributaria", txtSituacaoTributaria));
          itemCombustivel.Add(new XElement("Aliquota", txtAliquota));
          // IsArredondado compares the raw and rounded values. For example, 12.34567 rounds to
          // 12.346 and gives "true", while 5.5 gives "false".
          itemCombustivel.Add(new XElement("IsArredondado", (estoque.Quantidade != quantidadeArredondada ? "true" : "false")));
          // Fuels are always reported with IPPT Terceiros.
          itemCombustivel.Add(new XElement("Ippt", "Terceiros"));
          // - Solicitacao Fiscal: Corrigir envio da situacao do estoque para diferenciar os positivos dos negativos
          itemCombustivel.Add(new XElement("SituacaoEstoque", (estoque.Quantidade >= 0 ? "Positivo" : "Negativo")));

          // Fuel elements are appended before any product element, so fuels always appear first in
          // Produtos.
          produtos.Add(itemCombustivel);

          #endregion
        }
      }

      foreach (EstoqueProdutoInicioDia estoque in estoquesProdutos)
      {
        #region Regras de Tributacao NFC-e(CSOSN)

        // Same mapping as for fuels, except the ICMS rate comes from the product itself rather
        // than from a current price.
        switch ((TiposCT)estoque.Produto.CT)
        {
          case TiposCT.Isento:
            txtSituacaoTributaria = "Isento";
            txtAliquota = string.Empty;
            break;
          case TiposCT.Substituicao:
            txtSituacaoTributaria = "Substituicao tributaria";
            txtAliquota = string.Empty;
            break;
          case TiposCT.IcmsNormal:
            txtSituacaoTributaria = "Tributado pelo ICMS";
            txtAliquota = Util.ToString(estoque.Produto.PercentualICMS.GetValueOrDefault(), "0.00", true);
            break;
          case TiposCT.NaoTributavel:
          case TiposCT.Vazio:
            txtSituacaoTributaria = "Nao tributado";
            txtAliquota = string.Empty;
            break;
          default:
            txtSituacaoTributaria = "Nao tributado";
            txtAliquota = string.Empty;
            break;
        }

        #endregion

        #region Obter GTIN do produto
        // GTIN is the first barcode flagged PadraoGTIN; with no barcodes or no flagged one it
        // stays empty.
        string codigoGTIN_EAN = string.Empty;
        if (!Util.IsNullOrEmpty(estoque.Produto.CodigosBarras))
        {
          //Obter o GTIN pelo campo padrão
          if (estoque.Produto.CodigosBarras.Any(c => c.PadraoGTIN == true))
            codigoGTIN_EAN = estoque.Produto.CodigosBarras.First(c => c.PadraoGTIN == true).CodigoBarra;
        }
        #endregion

        // - Solicitacao de Melhoria: Arredondar a quantidade do estoque para 3 casas
        quantidadeArredondada = Math.Round(estoque.Quantidade, 3);

        // Products are matched by Id converted to text, and the false flag makes the helper use
        // QuantidadeTotalUnidades.
        obterValoresTotaisComprasPeriodo(itensCompradosAgrupados, estoque.Produto.Id.ToString(), false,
                                         out qtdTotalAquisicao, out valorTotalAquisicao, out valorTotalICMSDebitoFornecedor, out valorTotalBaseCalculoICMSST, out valorTotalICMSST);

        #region Tags para o produto
        //Solicitacao de Melhoria: Garantir que todos os campos são preechidos e também que nenhum esteja vazio para o NCM
        string codigoNCM = estoque.Produto.CodigoNCM;
        if (Util.IsNullOrTrimEmpty(codigoNCM))
          codigoNCM = "00";

        XElement itemProduto = new XElement("Produto");
        itemProduto.Add(new XElement("Descricao", estoque.Produto.Descricao));
        itemProduto.Add(new XElement("CodigoGTIN", codigoGTIN_EAN));
        itemProduto.Add(new XElement("CodigoCEST", (estoque.Produto.CodigoCEST ?? string.Empty)));
        itemProduto.Add(new XElement("CodigoNCMSH", codigoNCM));
        // CodigoProprio for products is the internal Id, while fuels use CodigoFiscal, and each
        // must match the key used in the purchase groups.
        itemProduto.Add(new XElement("CodigoProprio", estoque.Produto.Id));
        itemProduto.Add(new XElement("Quantidade", Util.ToString(Math.Abs(quantidadeArredondada), "0.000", true)));
        itemProduto.Add(new XElement("QuantidadeTotalAquisicao", Util.ToString(qtdTotalAquisicao, "0.000", true)));
        itemProduto.Add(new XElement("Unidade", estoque.Produto.SiglaUnidadeMedida));
        itemProduto.Add(new XElement("ValorUnitario", Util.ToString(estoque.Produto.PrecoVendaVista.GetValueOrDefault(), "0.000", true)));
        itemProduto.Add(new XElement("ValorTotalAquisicao", Util.ToString(valorTotalAquisicao, "0.00", true)));
        itemProduto.Add(new XElement("ValorTotalICMSDebitoFornecedor", Util.ToString(valorTotalICMSDebitoFornecedor, "0.00", true)));
        itemProduto.Add(new XElement("ValorBaseCalculoICMSST", Util.ToString(valorTotalBaseCalculoICMSST, "0.00", true)));
        itemProduto.Add(new XElement("ValorTotalICMSST", Util.ToString(valorTotalICMSST, "0.00", true)));
        itemProduto.Add(new XElement("SituacaoTributaria", txtSituacaoTributaria));
        itemProduto.Add(new XElement("Aliquota", txtAliquota));
        itemProduto.Add(new XElement("IsArredondado", (estoque.Quantidade != quantidadeArredondada ? "true" : "false")));
        // Only an IPPT of exactly "P" maps to Proprio; any other value, including null, becomes
        // Terceiros.
        itemProduto.Add(new XElement("Ippt", (estoque.Produto.IPPT == "P" ? "Proprio" : "Terceiros")));
        // - Solicitacao Fiscal: Corrigir envio da situacao do estoque para diferenciar os positivos dos negativos
        itemProduto.Add(new XElement("SituacaoEstoque", (estoque.Quantidade >= 0 ? "Positivo" : "Negativo")));

        produtos.Add(itemProduto);
        #endregion
      }

      //Montar arquivo XML
      dadosEstoque.Add(produtos);
      // Child order here fixes the element order in Mensagem: Estabelecimento, PafEcf, then
      // DadosEstoque.
      mensagem.Add(estabelecimento);
      mensagem.Add(pafEcf);
      mensagem.Add(dadosEstoque);
      xml.Add(mensagem);

      XDocument xmlDoc = new XDocument(xml);

      // The name is computed from the finished document, so it must come after all elements are
      // added.
      string nomeArquivoXml = obterNomeArquivoXML_PAFECF(TiposArquivoXmlPAF.Estoque, xmlDoc);

      // Saved as not yet transmitted, serialized on a single line without indentation; the method
      // returns whatever the saver reports.
      return salvarArquivoXmlPAF(TiposArquivoXmlPAF.Estoque, SituacaoTransmissaoArquivoXmlPAF.NaoTransmitido, xmlDoc.ToString(SaveOptions.DisableFormatting), false, nomeArquivoXml);
    }


    #region Funcoes Auxiliares do XML do Estoque Diario/Mensal

    /// <summary>
    /// Totals one item's purchases for the period. An absent or null grouping, or a code with no
    /// group, leaves all five outputs at zero.
    /// </summary>
    private static void obterValoresTotaisComprasPeriodo(IEnumerable<IGrouping<String, ItemCompra>> itensCompradosAgrupados, string codigoFiscal, bool isCombustivel,
                                                         out double qtdTotalAquisicao, out double valorTotalAquisicao, out double valorTotalICMSDebitoFornecedor, out double valorTotalBaseCalculoICMSST, out double valorTotalICMSST)
    {
      qtdTotalAquisicao = 0;
      valorTotalAquisicao = 0;
      valorTotalICMSDebitoFornecedor = 0;
      valorTotalBaseCalculoICMSST = 0;
      valorTotalICMSST = 0;

      if (itensCompradosAgrupados != null)
      {
        // Only the first group whose key equals the code is used; a second group with the same key
        // would be ignored.
        var itensGrupo = itensCompradosAgrupados.FirstOrDefault(g => g.Key == codigoFiscal);
        if (itensGrupo != null)
        {
          // The group is materialized once because it is enumerated by several Sum calls.
          var itens = itensGrupo.ToList();

          valorTotalAquisicao = itens.Sum(i => i.ValorTotal);
          valorTotalICMSDebitoFornecedor = itens.Sum(i => i.ValorICMS);
          valorTotalICMSST = itens.Sum(i => i.ValorICMSSubstituicaoTributaria);

          if (isCombustivel)
          {
            qtdTotalAquisicao = itens.Sum(i => i.Quantidade);
            // The ST base is rounded per purchase line before summing. For example, 100 × 5.4321
            // gives 543.21 and 3 × 1.239 gives 3.717, which rounds to 3.72, for a total of 546.93.
            valorTotalBaseCalculoICMSST = itens.Sum(i => Math.Round(i.Quantidade * i.PrecoRetencao, 2));
          }
          else
          {
            // Products total QuantidadeTotalUnidades instead of Quantidade, and that same figure
            // drives their ST base below.
            qtdTotalAquisicao = itens.Sum(i => i.QuantidadeTotalUnidades);
            valorTotalBaseCalculoICMSST = itens.Sum(i => Math.Round(i.QuantidadeTotalUnidades * i.PrecoRetencao, 2));
          }
        }
      }
    }

    #endregion
  }
}
