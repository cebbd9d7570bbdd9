/*
 * Wraps an ItemAfericao as a read-only grid row. Every property is computed from the wrapped item
 * on each read, so changes to the item show up without a refresh. Both totals come from
 * Venda.CalcularValorTotalItem, with the rounding choice taken from the entity type. The unit is
 * fixed as LT, and the discount and cancellation lines are always collapsed.
 */
using System;
using Melnorel.RenlaZa.Data;
using System.Windows;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class ItemAfericaoGrid
    {
        /// <summary>
        /// The item must be non-null, because every display property dereferences it.
        /// </summary>
        public ItemAfericaoGrid(ItemAfericao item)
        {
            ItemAfericao = item;
        }

        public ItemAfericao ItemAfericao { get; set; }

        private TiposEntidadeItemVenda tipoEntidadeAbastecimento
        {
            get
            {
                // An automation fueling with a positive Id counts as AbastecimentoPendente;
                // anything else counts as Bico. For example, AbastecimentoAutomacao with Id 0
                // gives Bico.
                return (ItemAfericao.AbastecimentoAutomacao != null && ItemAfericao.AbastecimentoAutomacao.Id > 0) ?
                    TiposEntidadeItemVenda.AbastecimentoPendente :
                    TiposEntidadeItemVenda.Bico;
            }
        }

        public double Quantidade
        {
            get
            {
                return ItemAfericao.Quantidade;
            }
        }

        public string Codigo
        {
            get
            {
                // Unlike Descricao, this has no null check, so Bico must be set on the item.
                return ItemAfericao.Bico.Id.ToString();
            }
        }

        public string Descricao
        {
            get
            {
                // The fuel description wins over the product description, and each is used only
                // when its Id is above zero. With neither, the result is an empty string.
                if (ItemAfericao.Combustivel != null && ItemAfericao.Combustivel.Id > 0)
                    return ItemAfericao.Combustivel.Descricao;
                else if (ItemAfericao.Produto != null && ItemAfericao.Produto.Id > 0)
                    return ItemAfericao.Produto.Descricao;
                else
                    return "";
            }
        }

        public string SiglaUnidadeMedida
        {
            get
            {
                return "LT";
            }
        }

        public double PrecoUnitario
        {
            get
            {
                return ItemAfericao.PrecoUnitario;
            }
        }

        public Double ValorTotalLiquido
        {
            get
            {
                // Uses the same quantity, price and rounding inputs as ValorTotalBruto, so the two
                // properties return the same value.
                return Venda.CalcularValorTotalItem(
                       ItemAfericao.Quantidade,
                       ItemAfericao.PrecoUnitario,
                       Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidadeAbastecimento, false));
            }
        }

        public Double ValorTotalBruto
        {
            get
            {
                return Venda.CalcularValorTotalItem(
                       ItemAfericao.Quantidade,
                       ItemAfericao.PrecoUnitario,
                       Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidadeAbastecimento, false));
            }
        }

        public Visibility VisibilidadeLinhaTelaDescontoAcrescimo
        {
            get
            {
                return Visibility.Collapsed;
            }
        }

        public Visibility VisibilidadeLinhaCancelamentoItem
        {
            get
            {
                return Visibility.Collapsed;
            }
        }
    }
}
