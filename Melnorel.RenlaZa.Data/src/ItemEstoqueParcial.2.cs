/*
 * Wraps one line of a partial stock listing that can carry a product or fuel stock, either from
 * the start of the day or current. From whichever is set it derives a code, a description and a
 * sort key. Codigo and Descricao pick the source in the same order: product start of day, fuel
 * start of day, current product, then current fuel.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
   public class  ItemEstoqueParcial
    {
        /// <summary>
        /// The prefix is 1 when either product stock is set, 2 when only fuel stock is set and 0
        /// when none is. A product coded 123 gives "1123" and an empty item gives "0", so when
        /// sorted as strings, products come before fuels.
        /// </summary>
        public string PropriedadeParaOrdenacao
        {
            get
            {
                int i = 0;

                if (EstoqueProdutoInicioDia != null || EstoqueProdutoAtual != null)
                {
                    i = 1;
                }
                else if (this.EstoqueCombustivelInicioDia != null || EstoqueCombustivelAtual != null)
                {
                    i = 2;
                }

                return (i.ToString() + this.Codigo);
            }
        }

        public string Codigo
        {
            get
            {
                if (this.EstoqueProdutoInicioDia != null)
                {
                    return
                        CacheDados.ObterCodigoFiscalItem(Data.Enum.TiposEntidadeItemVenda.Produto, this.EstoqueProdutoInicioDia.Produto);
                }
                else if (this.EstoqueCombustivelInicioDia != null)
                {
                    // Fuel codes are looked up as AbastecimentoManual items, for start-of-day and
                    // current fuel alike.
                    return CacheDados.ObterCodigoFiscalItem(Data.Enum.TiposEntidadeItemVenda.AbastecimentoManual, this.EstoqueCombustivelInicioDia.Combustivel);
                }
                else if (this.EstoqueProdutoAtual != null)
                {
                    return CacheDados.ObterCodigoFiscalItem(Data.Enum.TiposEntidadeItemVenda.Produto, this.EstoqueProdutoAtual.Produto);
                }
                else if (this.EstoqueCombustivelAtual != null)
                {
                    return CacheDados.ObterCodigoFiscalItem(Data.Enum.TiposEntidadeItemVenda.AbastecimentoManual, this.EstoqueCombustivelAtual.Combustivel);
                }

                return string.Empty;
            }
        }

        public string Descricao
        {
            get
            {
                if (this.EstoqueProdutoInicioDia != null)
                {
                    return this.EstoqueProdutoInicioDia.Produto.Descricao;
                }
                else if (this.EstoqueCombustivelInicioDia != null)
                {
                    return this.EstoqueCombustivelInicioDia.Combustivel.Descricao;
                }
                else if (this.EstoqueProdutoAtual != null)
                {
                    return this.EstoqueProdutoAtual.Produto.Descricao;
                }
                else if (this.EstoqueCombustivelAtual != null)
                {
                    return this.EstoqueCombustivelAtual.Combustivel.Descricao;
                }

                // With no stock set, both Descricao and Codigo are empty strings rather than null.
                return string.Empty;
            }
        }

        public EstoqueProdutoInicioDia EstoqueProdutoInicioDia { get; set; }
        public EstoqueCombustivelInicioDia EstoqueCombustivelInicioDia { get; set; }
        public EstoqueProduto EstoqueProdutoAtual { get; set; }
        /// <summary>
        /// The current fuel stock is the summed EstoqueSumarizadoCombustivel, so Codigo and
        /// Descricao read its Combustivel.
        /// </summary>
        public EstoqueSumarizadoCombustivel EstoqueCombustivelAtual { get; set; }
    }
}
