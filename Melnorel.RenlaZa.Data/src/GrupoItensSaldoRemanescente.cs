/*
 * Groups a list of sale items together with a Combustivel, Bico and Produto and derives quantity
 * and value totals from the items. It then subtracts the figures already covered by issued
 * coupons, which are set from outside through the three settable properties at the end.
 * QuantidadeTotal, ValorTotal, QtdTotalItens and QtdCuponsRestantes return 0 when ItensVenda is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class GrupoItensSaldoRemanescente
    {
        public Combustivel Combustivel { get; set; }

        public Bico Bico { get; set; }

        public Produto Produto { get; set; }

        public List<ItemVendaResumido> ItensVenda { get; set; }

        public double PrecoUnitario { get; set; }

        public string DescricaoCombustivel
        {
            get
            {
                return this.Combustivel == null || this.Combustivel.Descricao == null ? string.Empty : this.Combustivel.Descricao;
            }
        }

        public string DescricaoProduto
        {
            get
            {
                return this.Produto == null || this.Produto.Descricao == null ? string.Empty : this.Produto.Descricao;
            }
        }

        public double QuantidadeTotal
        {
            get
            {
                if (ItensVenda == null)
                    return 0;

                // Sums first and rounds once to three decimals, whereas QtdTotalItens rounds after
                // every addition, so the two can differ in the last decimal.
                return Math.Round(ItensVenda.Sum(i => i.Quantidade), 3);
            }
        }

        public double ValorTotal
        {
            get
            {
                if (ItensVenda == null)
                    return 0;

                double total = 0;
                foreach (var item in ItensVenda)
                {
                    // Each item's quantity times price goes through Util.TruncarValor with 2
                    // decimals before being added, and the running sum is rounded to 2 decimals
                    // after each step.
                    total = Math.Round(total + Util.TruncarValor(item.Quantidade * item.PrecoUnitario, 2), 2);
                }

                return total;
            }
        }

        public double ValorRestante
        {
            get
            {
                // Goes negative when the value of the coupons already issued exceeds the group's
                // total value.
                return Math.Round(ValorTotal - ValorTotalCuponsEmitidos, 2);
            }
        }

        public double QtdTotalItens
        {
            get
            {
                if (ItensVenda == null)
                    return 0;

                double total = 0;
                foreach (var item in ItensVenda)
                {
                    total = Math.Round(total + item.Quantidade, 3);
                }

                return total;
            }
        }

        public double QtdItensRestante
        {
            get
            {
                // Rounded to three decimals, matching the precision quantities are kept to.
                return Math.Round(QtdTotalItens - SomaQtdItensCuponsEmitidos, 3);
            }
        }

        public int QtdCuponsRestantes
        {
            get
            {
                if (ItensVenda.IsNullOrEmpty())
                    return 0;

                // Counts one coupon per entry in ItensVenda: 5 items with QtdCuponsEmitidos 2
                // leave 3.
                return ItensVenda.Count - QtdCuponsEmitidos;
            }
        }

        public double ValorTotalCuponsEmitidos { get; set; }

        public double SomaQtdItensCuponsEmitidos { get; set; }

        public int QtdCuponsEmitidos { get; set; }
    }
}
