using System.Windows;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa um item que faz parte de uma venda no formato que deve aparecer na tela de relatório resumido da venda.
    /// </summary>
    public class ItemVendaResumido
    {
        #region Construtores

        /// <summary>
        /// Construtor do item de venda resumido que serve como base para o relatório de impressão da venda resumida.
        /// </summary>
        /// <param name="item">O item de venda que servirá como base para a venda.</param>
        public ItemVendaResumido(ItemVenda item)
        {
            // Codigo, Descricao, SiglaUnidadeMedida, Quantidade and PrecoUnitario are copied once
            // here, and later changes to the item do not reach them. The display getters further
            // down read ItemVenda each time they are called.
            ItemVenda = item;

            // Product takes priority over service, and anything else is treated as fuel. An item
            // with neither a product nor a service must carry a Combustivel, or construction
            // throws NullReferenceException.
            if (item.Produto != null)
            {
                this.Codigo = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, ItemVenda.Produto);
                this.Descricao = ItemVenda.Produto.Descricao;
                this.SiglaUnidadeMedida = ItemVenda.Produto.SiglaUnidadeMedida;
            }
            else if (item.Servico != null)
            {
                this.Codigo = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, ItemVenda.Servico);
                this.Descricao = ItemVenda.Servico.Descricao;
                // Services always show "UN", not the service's own unit.
                this.SiglaUnidadeMedida = "UN";
            }
            else
            {
                this.Codigo = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.AbastecimentoManual, ItemVenda.Combustivel);
                this.Descricao = item.Combustivel.Descricao;
                // A fuel without a type defaults to "LT".
                if (ItemVenda.Combustivel.Tipo != null)
                    this.SiglaUnidadeMedida = ItemVenda.Combustivel.Tipo.SiglaUnidadeMedida;
                else
                    this.SiglaUnidadeMedida = "LT";
            }
            // Numero, ValorTotalLiquido and ValorDescontoAcrescimoComSinal are left for the caller
            // to set.
            this.Quantidade = ItemVenda.Quantidade;
            this.PrecoUnitario = ItemVenda.PrecoUnitario;
        }

        #endregion Construtores

        #region Propriedades

        /// <summary>
        /// Obtém ou define o item de venda.
        /// </summary>
        public ItemVenda ItemVenda { get; set; }

        /// <summary>
        /// Obtém ou define o número do item na venda.
        /// </summary>
        public int Numero { get; set; }

        /// <summary>
        /// Obtém o código do item (produto/serviço).
        /// </summary>
        public string Codigo { get; private set; }

        /// <summary>
        /// Obtém a descrição do item (produto/serviço).
        /// </summary>
        public string Descricao { get; private set; }

        /// <summary>
        /// Obtém a sigla da unidade de medida do item (produto/serviço).
        /// </summary>
        public string SiglaUnidadeMedida { get; private set; }

        /// <summary>
        /// Obtém a quantidade do item (produto/serviço).
        /// </summary>
        public double Quantidade { get; private set; }

        /// <summary>
        /// Obtém o preço unitário do item (produto/serviço).
        /// </summary>
        public double PrecoUnitario { get; private set; }

        /// <summary>
        /// Obtém ou define o valor total do item abatendo o desconto (em caso de acréscimo, o valor é somado), descontado ou acrescido pela operação do caixa.
        /// </summary>
        public double ValorTotalLiquido { get; set; }

        /// <summary>
        /// Obtém ou define o Valor do Desconto/Acréscimo com o Sinal, para mostrar na Tabela da Venda Resumida.
        /// </summary>
        public double? ValorDescontoAcrescimoComSinal { get; set; }

        /// <summary>
        /// Obtém o valor total do item (preço unitário * quantidade).
        /// </summary>
        public double ValorTotalBruto
        {
            get
            {
                // Uses the copied quantity and price, but reads the entity type of ItemVenda each
                // time to decide whether to round.
                return CacheDados.CalcularValorTotalItem(Quantidade, PrecoUnitario, CacheDados.VerificarNecessidadeArredondarValorTotalItem(ItemVenda.TipoEntidade));
            }
        }

        /// <summary>
        /// Obtém o Status de Visível ou Collapsed da Linha do Desconto/Acréscimo caso tenha alguma valor diferente de ZERO na tela da Venda Resumida
        /// </summary>
        public Visibility VisibilidadeLinhaTelaDescontoAcrescimo
        {
            get
            {
                // This is an exact zero test, so any nonzero amount, however small, shows the
                // line.
                if (ItemVenda.ValorDescontoAcrescimo == 0)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Obtém a Descrição Desconto ou Acréscimo para a Linha do Desconto/Acréscimo caso tenha alguma valor diferente de ZERO na tela da Venda Resumida
        /// </summary>
        public string DescricaoDescontoAcrescimo
        {
            get
            {
                // Any type other than Desconto is labelled as an increase.
                if (ItemVenda.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Desconto)
                    return "Acréscimo";
                else
                    return "Desconto";
            }
        }

        /// <summary>
        /// Obtém o Valor do Desconto/Acréscimo Com Sinal para a Linha do Desconto/Acréscimo caso tenha alguma valor diferente de ZERO na tela da Venda Resumida
        /// </summary>
        public string TextoValorDescontoAcrescimoComSinal
        {
            get
            {
                // An increase of 1.5 gives "+1.50" and a discount of 1.5 gives "-1.50". The
                // decimal separator follows the current culture.
                if (ItemVenda.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Desconto)
                    return "+" + ItemVenda.ValorDescontoAcrescimo.ToString("0.00");
                else
                    return "-" + ItemVenda.ValorDescontoAcrescimo.ToString("0.00");
            }
        }

        /// <summary>
        /// Obtém o Status de Visível ou Collapsed da Linha do Cancelamento de Item caso o Status do item seja Cancelado na tela da Venda Resumida
        /// </summary>
        public Visibility VisibilidadeLinhaCancelamentoItem
        {
            get
            {
                if (ItemVenda.Situacao != SituacoesItemVenda.Cancelado)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Obtém a Descrição do Cancelamento de Item.
        /// </summary>
        public string TextoCancelamentoItem
        {
            get
            {
                return string.Format("Cancelamento item {0} - {1}", Codigo, Descricao);
            }
        }

        /// <summary>
        /// Obtém o Status de Visível ou Collapsed da Linha do Atendente.
        /// </summary>
        public Visibility VisibilidadeLinhaInformacoesAtendente
        {
            get
            {
                if (InformacoesAtendente.IsNullOrEmpty())
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Obtém o texto das informações do atendente.
        /// </summary>
        public string InformacoesAtendente
        {
            get
            {
                // Attendant details appear only when running as the PDA application with a saved
                // attendant. Otherwise the text is empty and the line collapses.
                if (CacheDados.ExecutandoAplicativoPDA && ItemVenda.Atendente != null && ItemVenda.Atendente.Id > 0)
                    return string.Format("Atendente {0} - {1}", ItemVenda.Atendente.Codigo, ItemVenda.Atendente.Nome);

                return string.Empty;
            }
        }

        #endregion Propriedades
    }
}
