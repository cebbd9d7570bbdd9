/*
 * Builds one row of a partial stock listing from whichever of four stock sources is set: product
 * or fuel, at start of day or current. It exposes the row's fiscal code, its description and a
 * sort key. EstoqueSumarizadoCombustivel holds a fuel with a summed quantity and serves as the
 * current fuel source.
 */
namespace Melnorel.RenlaZa.Data {
    public class ItemEstoqueParcial {

        public string PropriedadeParaOrdenacao {
            get {
                int ordemBase = 0;
                // Product sources give group 1, fuel sources group 2, and no source gives 0. The
                // key is a string, so product code "9" yields "19" and code "10" yields "110",
                // which sorts before it.
                if (this.EstoqueProdutoInicioDia != null || this.EstoqueProdutoAtual != null) ordemBase = 1;
                else if (this.EstoqueCombustivelInicioDia != null || this.EstoqueCombustivelAtual != null) ordemBase = 2;

                return ordemBase.ToString() + this.Codigo;
            }
        }

        public string Codigo {
            get {
                // Start-of-day sources win over current ones, and product over fuel within each.
                // This order differs from the product-first check in PropriedadeParaOrdenacao.
                if (this.EstoqueProdutoInicioDia != null) return CacheDados.ObterCodigoFiscalItem(Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Produto, this.EstoqueProdutoInicioDia.Produto);
                else if (this.EstoqueCombustivelInicioDia != null) return CacheDados.ObterCodigoFiscalItem(Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.AbastecimentoManual, this.EstoqueCombustivelInicioDia.Combustivel);
                else if (this.EstoqueProdutoAtual != null) return CacheDados.ObterCodigoFiscalItem(Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Produto, this.EstoqueProdutoAtual.Produto);
                else if (this.EstoqueCombustivelAtual != null) return CacheDados.ObterCodigoFiscalItem(Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.AbastecimentoManual, this.EstoqueCombustivelAtual.Combustivel);
                else return string.Empty;
            }
        }
        
        public string Descricao {
            get {
                // Uses the same source precedence as Codigo, so a row's code and description
                // always come from one source.
                if (this.EstoqueProdutoInicioDia != null) return this.EstoqueProdutoInicioDia.Produto.Descricao;
                else if (this.EstoqueCombustivelInicioDia != null) return this.EstoqueCombustivelInicioDia.Combustivel.Descricao;
                else if (this.EstoqueProdutoAtual != null) return this.EstoqueProdutoAtual.Produto.Descricao;
                else if (this.EstoqueCombustivelAtual != null) return this.EstoqueCombustivelAtual.Combustivel.Descricao;
                else return string.Empty;
            }
        }

        public EstoqueProdutoInicioDia EstoqueProdutoInicioDia { get; set; }
        public EstoqueCombustivelInicioDia EstoqueCombustivelInicioDia { get; set; }
        public EstoqueProduto EstoqueProdutoAtual { get; set; }
        public EstoqueSumarizadoCombustivel EstoqueCombustivelAtual { get; set; }
    }

    public class EstoqueSumarizadoCombustivel {
        public Combustivel Combustivel { get; set; }
        public double Quantidade { get; set; }
        public bool HashCodeValido { get; set; }
    }

}
