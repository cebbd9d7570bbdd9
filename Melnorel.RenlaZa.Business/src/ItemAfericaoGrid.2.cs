/*
 * Adapts an aferição item for display in a WPF grid, exposing read-only values that are read from
 * the wrapped ItemAfericao on every access rather than stored. Both totals are computed by
 * Venda.CalcularValorTotalItem from quantity and unit price, and Sistema decides the rounding from
 * the item's fueling entity type. The unit string and the two row visibilities are fixed.
 */
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class ItemAfericaoGrid
    {
        public ItemAfericaoGrid(ItemAfericao item)
        {
            ItemAfericao = item;
        }

        public ItemAfericao ItemAfericao { get; set; }

        private TiposEntidadeItemVenda tipoEntidadeAbastecimento
        {
            get
            {
                // Example: an AbastecimentoAutomacao that is null or has Id 0 gives
                // AbastecimentoManual, while Id 5 gives AbastecimentoAutomacao; the result only
                // selects the rounding rule used by the totals.
                return ItemAfericao.AbastecimentoAutomacao != null && ItemAfericao.AbastecimentoAutomacao.Id > 0
                           ? TiposEntidadeItemVenda.AbastecimentoAutomacao
                           : TiposEntidadeItemVenda.AbastecimentoManual;
            }
        }

        public double Quantidade
        {
            get { return ItemAfericao.Quantidade; }
        }

        public string Codigo
        {
            // Bico must be set, since its Id is read without a null check.
            get { return ItemAfericao.Bico.Id.ToString(); }
        }

        public string Descricao
        {
            get { return ItemAfericao.Combustivel.Descricao; }
        }

        public string SiglaUnidadeMedida
        {
            get { return "LT"; }
        }

        public double PrecoUnitario
        {
            get { return ItemAfericao.PrecoUnitario; }
        }

        public double ValorTotalLiquido
        {
            get
            {
                return Venda.CalcularValorTotalItem(ItemAfericao.Quantidade, ItemAfericao.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(this.tipoEntidadeAbastecimento));
            }
        }

        public double ValorTotalBruto
        {
            get
            {
                return Venda.CalcularValorTotalItem(ItemAfericao.Quantidade, ItemAfericao.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(this.tipoEntidadeAbastecimento));
            }
        }

        public Visibility VisibilidadeLinhaTelaDescontoAcrescimo
        {
            get { return Visibility.Collapsed; }
        }

        public Visibility VisibilidadeLinhaCancelamentoItem
        {
            get { return Visibility.Collapsed; }
        }
    }
}
