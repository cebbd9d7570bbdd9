/*
 * Spreads a sale's subtotal discount over its normal items, in proportion to each item's value. It
 * either writes the result onto the sale's own items or onto ItemVendaSimulado copies that it
 * returns. Each item gets a rounded share, any rounding remainder goes to the item with the
 * highest total, and the share is then folded into the item's per-value discount or surcharge
 * before the item total is rebuilt from quantity and unit price. The other two methods sum the
 * fuel quantity of a sale and start loyalty-program handling for the current PDV sale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business.Properties;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Util;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data.Dao;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Ratear o desconto do Subtotal entre os itens da venda
        /// </summary>
        public static IList<ItemVendaSimulado> RatearDescontoSubtotalEntreItensCFWin(ref Data.Venda venda, bool alterarItensVenda)
        {
            // Running sum of the rounded shares handed out so far; after the first pass it is
            // compared with ValorDescontoSubtotal to detect a rounding remainder.
            double valorAplicadoRateio = 0;
            ItemVenda itemMaiorValor = null;
            ItemVendaSimulado itemSimuladoAtual = null;
            ItemVendaSimulado itemSimuladoMaiorValor = null;
            // Filled only in simulation mode; when alterarItensVenda is true it stays empty and is
            // what the method returns.
            IList<ItemVendaSimulado> itensSimulados = new List<ItemVendaSimulado>();

            // Adds the subtotal discount back to the net total, so each item's share is measured
            // against the value before that discount. Example: a net total of 90 with a discount
            // of 10 gives 100.
            double TOTAL_VENDA = venda.ValorTotalLiquido + venda.ValorDescontoSubtotal;

            if (venda.ValorDescontoSubtotal <= 0)
            {
                // With nothing to spread, alteration mode has nothing to change and returns an
                // empty list. Simulation mode returns a copy of every item that is not cancelled,
                // which can include situations other than Normal that the spreading passes below
                // skip.
                return alterarItensVenda ? new List<ItemVendaSimulado>() : venda.Itens.Where(item => item.Situacao != Data.Enum.SituacoesItemVenda.Cancelado).Select(item => new ItemVendaSimulado(item)).ToList();
            }

            if (alterarItensVenda)
            {
                #region Altera itens reais da venda

                #region Agrup o valor do rateio de cada item e soma pra ver se o valor baterá com o ValorDescontoSubtotal

                // Only items in the Normal situation receive a share or can be chosen to absorb
                // the remainder.
                foreach (ItemVenda item in venda.Itens)
                {
                    if (item.Situacao == Data.Enum.SituacoesItemVenda.Normal)
                    {
                        // The item's fraction of the total is rounded to three decimals, so shares
                        // move in 0.1% steps. Example: an item of 33.33 out of 100 gives 0.333,
                        // and with a discount of 10 the item gets 3.33.
                        double PERCENTUAL_ITEM_SOBRE_TOTAL = Math.Round(item.ValorTotal / TOTAL_VENDA, 3);
                        double VALOR_RATEADO_ITEM_ATUAL = Math.Round(venda.ValorDescontoSubtotal * PERCENTUAL_ITEM_SOBRE_TOTAL, 2);

                        item.ValorRateadoDescontoAcrescimoSubtotal = VALOR_RATEADO_ITEM_ATUAL;

                        // Rounding at every step keeps the sum on whole cents, so the equality
                        // test below is not thrown off by floating-point residue.
                        valorAplicadoRateio = Math.Round(valorAplicadoRateio + item.ValorRateadoDescontoAcrescimoSubtotal, 2);

                        // The strict comparison keeps the first item found when several items
                        // share the highest total.
                        if (itemMaiorValor == null || itemMaiorValor.ValorTotal < item.ValorTotal)
                        {
                            itemMaiorValor = item;
                        }
                    }
                }

                #endregion

                #region Se o valor do rateio não bater com o ValorDescontoSubtotal, joga o restante pro item com o maior valor

                // Example: three items of 33.33, 33.33 and 33.34 on a total of 100 with a discount
                // of 10 each get 3.33, which sums to 9.99. The 0.01 left over goes to the 33.34
                // item, so the shares add up exactly to the discount.
                if (valorAplicadoRateio != venda.ValorDescontoSubtotal)
                {
                    double diferenca = Math.Round((venda.ValorDescontoSubtotal - valorAplicadoRateio), 2);

                    itemMaiorValor.ValorRateadoDescontoAcrescimoSubtotal = Math.Round(itemMaiorValor.ValorRateadoDescontoAcrescimoSubtotal + diferenca, 2);
                }

                #endregion

                foreach (ItemVenda item in venda.Itens)
                {
                    if (item.Situacao == Data.Enum.SituacoesItemVenda.Normal)
                    {
                        //Se o item tiver acréscimo por valor, abate dele o valor rateado
                        if (item.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.AcrescimoPorValor)
                        {
                            // A per-value surcharge is offset by the discount share first.
                            // Example: a surcharge of 5 minus a share of 3.33 leaves a surcharge
                            // of 1.67, while a share of 7 would leave -2.
                            item.ValorDescontoAcrescimo = Math.Round(item.ValorDescontoAcrescimo - item.ValorRateadoDescontoAcrescimoSubtotal, 2);

                            if (item.ValorDescontoAcrescimo < 0)
                            {
                                // The excess of the discount share over the surcharge becomes a
                                // positive per-value discount.
                                item.ValorDescontoAcrescimo = Math.Abs(item.ValorDescontoAcrescimo);
                                item.TipoDescontoAcrescimo = Data.Enum.TiposDescontoAcrescimo.DescontoPorValor;
                            }
                            else if (item.ValorDescontoAcrescimo == 0)
                            {
                                // An exact offset leaves the item with no adjustment at all.
                                item.TipoDescontoAcrescimo = Data.Enum.TiposDescontoAcrescimo.SEM_DECONTO_ACRESCIMO;
                            }
                        }
                        else
                        {
                            // Every other type, including an existing per-value discount or no
                            // adjustment, ends up as a per-value discount increased by the share.
                            item.ValorDescontoAcrescimo = Math.Round(item.ValorDescontoAcrescimo + item.ValorRateadoDescontoAcrescimoSubtotal, 2);
                            item.TipoDescontoAcrescimo = Data.Enum.TiposDescontoAcrescimo.DescontoPorValor;
                        }

                        //Recalcula o valor total do item
                        item.ValorTotal = CalcularValorTotalItem(item.Quantidade, item.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(item.TipoEntidade));

                        //Aplica o desconto ou acréscimo
                        if (item.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.DescontoPorValor)
                        {
                            // The total was just rebuilt from quantity and price, so the
                            // adjustment type alone decides whether ValorDescontoAcrescimo is
                            // subtracted or added.
                            item.ValorTotal = Math.Round(item.ValorTotal - item.ValorDescontoAcrescimo, 2);
                        }
                        else if (item.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.AcrescimoPorValor)
                        {
                            // Items left at SEM_DECONTO_ACRESCIMO keep the base total from
                            // CalcularValorTotalItem unchanged.
                            item.ValorTotal = Math.Round(item.ValorTotal + item.ValorDescontoAcrescimo, 2);
                        }
                    }
                }

                #endregion
            }
            else
            {
                #region Simula os itens da venda e retorna a simulação, sem afetar os itens da venda

                #region Agrup o valor do rateio de cada item e soma pra ver se o valor baterá com o ValorDescontoSubtotal

                foreach (ItemVenda item in venda.Itens)
                {
                    if (item.Situacao == Data.Enum.SituacoesItemVenda.Normal)
                    {
                        // Each copy wraps the real item. Quantity, price and entity type are read
                        // through ItemVenda, while the share, the adjustment and the total are
                        // written only to the copy.
                        itemSimuladoAtual = new ItemVendaSimulado(item);

                        double PERCENTUAL_ITEM_SOBRE_TOTAL = Math.Round(itemSimuladoAtual.ItemVenda.ValorTotal / TOTAL_VENDA, 3);
                        double VALOR_RATEADO_ITEM_ATUAL = Math.Round(venda.ValorDescontoSubtotal * PERCENTUAL_ITEM_SOBRE_TOTAL, 2);

                        itemSimuladoAtual.ValorRateadoDescontoAcrescimoSubtotal = VALOR_RATEADO_ITEM_ATUAL;

                        valorAplicadoRateio = Math.Round(valorAplicadoRateio + VALOR_RATEADO_ITEM_ATUAL, 2);

                        // Compares the copies' own ValorTotal to choose which copy absorbs the
                        // rounding remainder.
                        if (itemSimuladoMaiorValor == null || itemSimuladoMaiorValor.ValorTotal < itemSimuladoAtual.ValorTotal)
                        {
                            itemSimuladoMaiorValor = itemSimuladoAtual;
                        }

                        itensSimulados.Add(itemSimuladoAtual);
                    }
                }

                #endregion

                #region Se o valor do rateio não bater com o ValorDescontoSubtotal, joga o restante pro item com o maior valor

                if (valorAplicadoRateio != venda.ValorDescontoSubtotal)
                {
                    double diferenca = Math.Round((venda.ValorDescontoSubtotal - valorAplicadoRateio), 2);

                    // Finds the copy by NumeroItem; Single needs that number to be unique among
                    // the normal items, otherwise it throws.
                    itensSimulados.Single(i => i.ItemVenda.NumeroItem == itemSimuladoMaiorValor.ItemVenda.NumeroItem).ValorRateadoDescontoAcrescimoSubtotal = Math.Round(itemSimuladoMaiorValor.ValorRateadoDescontoAcrescimoSubtotal + diferenca, 2);
                }

                #endregion

                // Walks the real items again to keep sale order and skip items that are not
                // normal, matching each one to its copy by NumeroItem.
                foreach (ItemVenda iv in venda.Itens)
                {
                    if (iv.Situacao == Data.Enum.SituacoesItemVenda.Normal)
                    {
                        // The copy already holds its share from the first pass, including any
                        // remainder added above.
                        itemSimuladoAtual = itensSimulados.Single(i => i.ItemVenda.NumeroItem == iv.NumeroItem);

                        //Se o item tiver acréscimo por valor, abate dele o valor rateado
                        if (itemSimuladoAtual.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.AcrescimoPorValor)
                        {
                            itemSimuladoAtual.ValorDescontoAcrescimo = Math.Round(itemSimuladoAtual.ValorDescontoAcrescimo - itemSimuladoAtual.ValorRateadoDescontoAcrescimoSubtotal, 2);

                            if (itemSimuladoAtual.ValorDescontoAcrescimo < 0)
                            {
                                itemSimuladoAtual.ValorDescontoAcrescimo = Math.Abs(itemSimuladoAtual.ValorDescontoAcrescimo);
                                itemSimuladoAtual.TipoDescontoAcrescimo = Data.Enum.TiposDescontoAcrescimo.DescontoPorValor;
                            }
                            else if (itemSimuladoAtual.ValorDescontoAcrescimo == 0)
                            {
                                itemSimuladoAtual.TipoDescontoAcrescimo = Data.Enum.TiposDescontoAcrescimo.SEM_DECONTO_ACRESCIMO;
                            }
                        }
                        else
                        {
                            itemSimuladoAtual.ValorDescontoAcrescimo = Math.Round(itemSimuladoAtual.ValorDescontoAcrescimo + itemSimuladoAtual.ValorRateadoDescontoAcrescimoSubtotal, 2);
                            itemSimuladoAtual.TipoDescontoAcrescimo = Data.Enum.TiposDescontoAcrescimo.DescontoPorValor;
                        }

                        //Recalcula o valor total do item
                        itemSimuladoAtual.ValorTotal = CalcularValorTotalItem(itemSimuladoAtual.ItemVenda.Quantidade, itemSimuladoAtual.ItemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemSimuladoAtual.ItemVenda.TipoEntidade));

                        //Aplica o desconto ou acréscimo
                        if (itemSimuladoAtual.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.DescontoPorValor)
                        {
                            itemSimuladoAtual.ValorTotal = Math.Round(itemSimuladoAtual.ValorTotal - itemSimuladoAtual.ValorDescontoAcrescimo, 2);
                        }
                        else if (itemSimuladoAtual.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.AcrescimoPorValor)
                        {
                            itemSimuladoAtual.ValorTotal = Math.Round(itemSimuladoAtual.ValorTotal + itemSimuladoAtual.ValorDescontoAcrescimo, 2);
                        }
                    }
                }

                #endregion
            }

            // In alteration mode this list is empty, because the results were written onto
            // venda.Itens.
            return itensSimulados;
        }

        /// <summary>
        /// Retorna a quantidade total de combustíveis da venda
        /// </summary>
        internal static double ObterQuantidadeTotalCombustiveisVenda(Data.Venda venda)
        {
            // A null sale or a sale without items yields zero.
            if (venda == null || Util.IsNullOrEmpty(venda.Itens))
            {
                return 0;
            }

            //Busca a soma da quantidade apenas dos itens de combustível E DE VENDA (não de serviço conveniado de combustível)
            double itensCombustiveisQtd = venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Normal && i.Combustivel != null && i.Combustivel.Id > 0).Sum(i => i.Quantidade);

            // Rounded to three decimals to drop floating-point residue left by the sum.
            return Math.Round(itensCombustiveisQtd, 3);
        }

        /// <summary>
        /// Trata a execução do Acúmulo de pontos de um Programa de Fidelidade Baseado em Vendas
        /// </summary>
        public static void TratarProgramaFidelidadeInicioVenda()
        {
            // When running as the PDA application, loyalty handling is skipped entirely.
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                return;
            }

            // Nothing happens without a current sale, or once that sale is flagged as started.
            if (PDV.VendaAtual == null || PDV.VendaAtual.Iniciada)
            {
                return;
            }

            // Hands the current PDV sale to the loyalty manager while the sale is not yet flagged
            // as started.
            GerenciadorProgramasFidelidade.ExecutarOperacoesInicioVenda(PDV.VendaAtual);
        }
    }
}
