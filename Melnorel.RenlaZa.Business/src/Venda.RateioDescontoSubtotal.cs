/*
 * Applies a sale's subtotal discount to its items and handles a few other sale tasks. The discount
 * can be written onto the real ItemVenda objects, or onto ItemVendaSimulado wrappers that are
 * returned as a preview. Both modes take the same steps. First, each active item gets a share
 * proportional to its value. Then any rounding remainder goes to the item with the largest total.
 * Last, each share is merged into the item's own discount or surcharge and its total is
 * recomputed. The other methods sum fuel quantity, start loyalty programs for the current sale,
 * test for an electronic invoice, and release pending fuelings reserved by a pre-bill in a single
 * transaction.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Gaveta;
using NHibernate;
using NHibernate.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Spreads the subtotal discount the ECF applied over the sale's active items: each taxed
        /// totalizer's drop between the two readings goes to the items sold under that rate index,
        /// in proportion to their totals, with the rounding remainder on the largest item.
        /// </summary>
        public static void RatearDescontoSubtotalEntreItens(Data.Venda venda, List<Data.TotalizadorParcialReducaoZ> totalizadoresAntesSubtotal, List<Data.TotalizadorParcialReducaoZ> totalizadoresDepoisSubtotal)
        {
            foreach (Data.TotalizadorParcialReducaoZ depois in totalizadoresDepoisSubtotal)
            {
                Data.TotalizadorParcialReducaoZ antes = totalizadoresAntesSubtotal.FirstOrDefault(t => t.IndiceECF == depois.IndiceECF && t.TipoTotalizador == depois.TipoTotalizador);
                if (antes == null) continue;
                Double descontoTotalizador = Math.Round(Math.Abs(antes.ValorTotalizador - depois.ValorTotalizador), 2);
                List<ItemVenda> itens = venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativo && i.IndiceAliquotaECF == depois.IndiceECF).ToList();
                Double totalItens = itens.Sum(i => i.ValorTotal);
                if (descontoTotalizador == 0 || totalItens == 0) continue;

                Double totalRateado = 0;
                foreach (ItemVenda itemVenda in itens)
                {
                    itemVenda.ValorRateadoDescontoAcrescimoSubtotal = Math.Round(descontoTotalizador * itemVenda.ValorTotal / totalItens, 2);
                    totalRateado = Math.Round(totalRateado + itemVenda.ValorRateadoDescontoAcrescimoSubtotal, 2);
                }
                ItemVenda itemMaiorValor = itens.OrderByDescending(i => i.ValorTotal).First();
                itemMaiorValor.ValorRateadoDescontoAcrescimoSubtotal = Math.Round(itemMaiorValor.ValorRateadoDescontoAcrescimoSubtotal + descontoTotalizador - totalRateado, 2);
            }
        }

        /// <summary>
        /// With alterarItensVenda true, the sale's items are changed in place and an empty list is
        /// returned; with it false, the items are left alone and the results are in the returned
        /// wrappers. Only items whose Situacao is Ativo take part in the split.
        /// </summary>
        public static IList<ItemVendaSimulado> RatearDescontoSubtotalEntreItensCFWin(ref Data.Venda venda, Boolean alterarItensVenda)
        {
            // Running sum of the rounded shares, compared later with the full discount to find the
            // rounding remainder.
            Double totalRatearDesconto = 0.0;
            ItemVenda itemMaiorValor = null;
            ItemVendaSimulado itemSim = null;
            ItemVendaSimulado itemSimMaiorValor = null;

            IList<ItemVendaSimulado> itensVendaSimulados = new List<ItemVendaSimulado>();

            if (venda.ValorDescontoSubtotal > 0)
            {
                if (alterarItensVenda)
                {
                    #region [ Ratear Desconto Subtotal nos itens da venda ]
                    foreach (ItemVenda itemVenda in venda.Itens)
                    {
                        if (itemVenda.Situacao != SituacoesItemVenda.Ativo)
                            continue;

                        // The denominator is net total plus subtotal discount. Example: discount
                        // 10.00, net 90.00, gross 100.00, items 33.33, 33.33 and 33.34 give
                        // proportion 0.333 each, which rounds to a share of 3.33 each.
                        Double proporcaoValorItem = Math.Round(itemVenda.ValorTotal / (venda.ValorTotalLiquido + venda.ValorDescontoSubtotal), 3);
                        Double valorRatearSubtotal = Math.Round(venda.ValorDescontoSubtotal * proporcaoValorItem, 2);

                        itemVenda.ValorRateadoDescontoAcrescimoSubtotal = valorRatearSubtotal;
                        // In the example the shares sum to 9.99, leaving 0.01 unassigned.
                        totalRatearDesconto = Math.Round(totalRatearDesconto + itemVenda.ValorRateadoDescontoAcrescimoSubtotal, 2);

                        // Strict less-than keeps the first item found among items of equal total.
                        if (itemMaiorValor == null || itemMaiorValor.ValorTotal < itemVenda.ValorTotal)
                            itemMaiorValor = itemVenda;
                    }

                    #region [ Verifica Arredondamento ]
                    // The remainder can be positive or negative; in the example 0.01 is added to
                    // the 33.34 item, making its share 3.34.
                    if (totalRatearDesconto != venda.ValorDescontoSubtotal)
                    {
                        // Ratear entre os itens o total - total rateado, jogando sobre o item cujo valor total é o maior.
                        Double valorRestanteRatear = Math.Round(venda.ValorDescontoSubtotal - totalRatearDesconto, 2);

                        itemMaiorValor.ValorRateadoDescontoAcrescimoSubtotal = Math.Round(itemMaiorValor.ValorRateadoDescontoAcrescimoSubtotal + valorRestanteRatear, 2);
                    }
                    #endregion
                    #endregion [ Ratear Desconto Subtotal nos itens da venda ]

                    #region [ Rateia o valor no desconto acrescimo do item caso haja ]
                    foreach (ItemVenda itemVenda in venda.Itens)
                    {
                        if (itemVenda.Situacao != SituacoesItemVenda.Ativo)
                            continue;

                        // A surcharge is reduced by the share. Example: surcharge 2.00 and share
                        // 3.33 give -1.33, which becomes a discount of 1.33; exactly zero clears
                        // the adjustment type.
                        if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                        {
                            itemVenda.ValorDescontoAcrescimo = Math.Round(itemVenda.ValorDescontoAcrescimo - itemVenda.ValorRateadoDescontoAcrescimoSubtotal, 2);

                            if (itemVenda.ValorDescontoAcrescimo < 0)
                            {
                                itemVenda.ValorDescontoAcrescimo = Math.Abs(itemVenda.ValorDescontoAcrescimo);
                                itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                            }
                            else if (itemVenda.ValorDescontoAcrescimo == 0)
                                itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.SemDescontoAcrescimo;
                        }
                        else
                        {
                            // Items with an existing discount, or with none, add the share to it
                            // and are always marked as Desconto afterwards.
                            itemVenda.ValorDescontoAcrescimo = Math.Round(itemVenda.ValorDescontoAcrescimo + itemVenda.ValorRateadoDescontoAcrescimoSubtotal, 2);
                            itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                        }

                        // The total is rebuilt from quantity and unit price, so the discount or
                        // surcharge set above is applied exactly once on top of the base value,
                        // not on a total that already included it.
                        itemVenda.ValorTotal = CalcularValorTotalItem(
                                                    itemVenda.Quantidade,
                                                    itemVenda.PrecoUnitario,
                                                    Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade, itemVenda.AditivoReagente));

                        if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                            itemVenda.ValorTotal = Math.Round(itemVenda.ValorTotal - itemVenda.ValorDescontoAcrescimo, 2);
                        else if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                            itemVenda.ValorTotal = Math.Round(itemVenda.ValorTotal + itemVenda.ValorDescontoAcrescimo, 2);
                    }
                    #endregion [ ]
                }
                else
                {
                    #region [ Ratear Desconto Subtotal em Itens Simulados da Venda ]
                    foreach (ItemVenda itemVenda in venda.Itens)
                    {
                        if (itemVenda.Situacao != SituacoesItemVenda.Ativo)
                            continue;

                        // From here on, results go to the wrapper's own properties; the only reads
                        // from the real item are its value, quantity, price and identifiers.
                        itemSim = new ItemVendaSimulado(itemVenda);

                        Double proporcaoValorItem = Math.Round(itemSim.ItemVenda.ValorTotal / (venda.ValorTotalLiquido + venda.ValorDescontoSubtotal), 3);
                        Double valorRatearSubtotal = Math.Round(venda.ValorDescontoSubtotal * proporcaoValorItem, 2);

                        itemSim.ValorRateadoDescontoAcrescimoSubtotal = valorRatearSubtotal;
                        totalRatearDesconto = Math.Round(totalRatearDesconto + valorRatearSubtotal, 2);

                        // Compares the wrappers' ValorTotal before any total is set on them in
                        // this method.
                        if (itemSimMaiorValor == null || itemSimMaiorValor.ValorTotal < itemSim.ValorTotal)
                            itemSimMaiorValor = itemSim;

                        // Wrappers are added in item order; later steps find them again by
                        // NumeroItem.
                        itensVendaSimulados.Add(itemSim);
                    }

                    #region [ Verifica Arredondamento ]
                    if (totalRatearDesconto != venda.ValorDescontoSubtotal)
                    {
                        // Ratear entre os itens o total - total rateado, jogando sobre o item cujo valor total é o maior.
                        Double valorRestanteRatear = Math.Round(venda.ValorDescontoSubtotal - totalRatearDesconto, 2);

                        // Single throws unless exactly one wrapper has that NumeroItem, so item
                        // numbers must be unique among active items.
                        itensVendaSimulados.Single(i => i.ItemVenda.NumeroItem == itemSimMaiorValor.ItemVenda.NumeroItem).ValorRateadoDescontoAcrescimoSubtotal = Math.Round(itemSimMaiorValor.ValorRateadoDescontoAcrescimoSubtotal + valorRestanteRatear, 2);
                    }
                    #endregion

                    // Repeats the real-item merge of share and adjustment, writing only to the
                    // matching wrapper.
                    foreach (ItemVenda itemVenda in venda.Itens)
                    {
                        if (itemVenda.Situacao != SituacoesItemVenda.Ativo)
                            continue;

                        itemSim = itensVendaSimulados.Single(i => i.ItemVenda.NumeroItem == itemVenda.NumeroItem);

                        if (itemSim.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                        {
                            itemSim.ValorDescontoAcrescimo = Math.Round(itemSim.ValorDescontoAcrescimo - itemSim.ValorRateadoDescontoAcrescimoSubtotal, 2);

                            if (itemSim.ValorDescontoAcrescimo < 0)
                            {
                                itemSim.ValorDescontoAcrescimo = Math.Abs(itemSim.ValorDescontoAcrescimo);
                                itemSim.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                            }
                            else if (itemSim.ValorDescontoAcrescimo == 0)
                            {
                                itemSim.TipoDescontoAcrescimo = TiposDescontoAcrescimo.SemDescontoAcrescimo;
                            }
                        }
                        else
                        {
                            itemSim.ValorDescontoAcrescimo = Math.Round(itemSim.ValorDescontoAcrescimo + itemSim.ValorRateadoDescontoAcrescimoSubtotal, 2);
                            itemSim.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                        }

                        itemSim.ValorTotal = CalcularValorTotalItem(
                                                    itemSim.ItemVenda.Quantidade,
                                                    itemSim.ItemVenda.PrecoUnitario,
                                                    Sistema.VerificarNecessidadeArredondarValorTotalItem(itemSim.ItemVenda.TipoEntidade, itemSim.ItemVenda.AditivoReagente));

                        if (itemSim.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                            itemSim.ValorTotal = Math.Round(itemSim.ValorTotal - itemSim.ValorDescontoAcrescimo, 2);
                        else if (itemSim.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                            itemSim.ValorTotal = Math.Round(itemSim.ValorTotal + itemSim.ValorDescontoAcrescimo, 2);
                    }
                    #endregion [ Ratear Desconto Subtotal em Itens Simulados da Venda ]
                }
            }
            else
            {
                // Without a subtotal discount nothing is split. The in-place mode returns an empty
                // list.
                if (alterarItensVenda)
                    itensVendaSimulados = new List<ItemVendaSimulado>();
                else
                {
                    // This filter skips only Cancelado items, unlike the Ativo-only filter used
                    // when there is a discount.
                    foreach (ItemVenda itemVenda in venda.Itens)
                    {
                        if (itemVenda.Situacao == SituacoesItemVenda.Cancelado)
                            continue;

                        itensVendaSimulados.Add(new ItemVendaSimulado(itemVenda));
                    }
                }
            }

            return itensVendaSimulados;
        }

        /// <summary>
        /// Sums the quantities of active items that carry a fuel with a positive Id, rounded to
        /// three decimals. It returns 0 for a null sale or an empty item list.
        /// </summary>
        internal static Double ObterQuantidadeTotalCombustiveisVenda(Data.Venda venda)
        {
            if (venda == null || Util.IsNullOrEmpty(venda.Itens))
                return 0.0;

            return Math.Round(venda.Itens
                .Where(i => i.Situacao == SituacoesItemVenda.Ativo && i.Combustivel != null && i.Combustivel.Id > 0)
                .Sum(i => i.Quantidade), 3);
        }

        /// <summary>
        /// Runs the loyalty start-of-sale operations once per sale. It does nothing in the PDA app,
        /// when there is no current sale, or when the sale is already marked Iniciada.
        /// </summary>
        public static void TratarProgramaFidelidadeInicioVenda()
        {
            if (CacheDados.ExecutandoAplicativoPDA)
                return;

            if (PDV.VendaAtual == null || PDV.VendaAtual.Iniciada)
                return;

            GerenciadorProgramasFidelidade.ExecutarOperacoesInicioVenda(PDV.VendaAtual);
        }

        private static Boolean contemNotaFiscalEletronica(Data.Venda venda)
        {
            // True when the fiscal document type is NFCE or a NotaFiscal is attached, whichever
            // holds.
            return (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe) || (venda.NotaFiscal != null);
        }

        /// <summary>
        /// Libera a reserva dos abastecimentos pendentes no banco de dados
        /// </summary>
        /// <param name="preConta">pre conta</param>
        private static void liberarAbastecimentosReservadosPorPreConta(Data.PreConta preConta)
        {
            // All saves are collected here and committed together at the end, so either every
            // reservation is released or none is.
            List<ComandoBD> comandos = new List<ComandoBD>();

            foreach (ItemPreConta item in preConta.Itens)
            {
                AbastecimentoPendente abastecentoPendente = new AbastecimentoPendente();

                // Items with no pending fueling are skipped, and the items after them are still
                // processed.
                if (item.AbastecimentoPendente != null)
                {
                    abastecentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(item.AbastecimentoPendente.Id);
                }
                else
                {
                    continue;
                }

                // A lookup that returns null adds no commands for that item.
                if (abastecentoPendente != null)
                {
                    abastecentoPendente.Situacao = SituacoesAbastecimentoPendente.Liberado;
                    // Zeroing the PDV number and sale id, together with the Liberado state, frees
                    // the fueling for use by another sale.
                    abastecentoPendente.NumeroPDV = 0;
                    abastecentoPendente.IdVenda = 0;
                    // The POS WiFi app keeps the link from the pre-bill item to the fueling; other
                    // apps drop it before saving the item.
                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                        item.AbastecimentoPendente = null;

                    comandos.Add(new ComandoBD(abastecentoPendente, TipoComandoBD.Salvar));
                    comandos.Add(new ComandoBD(item, TipoComandoBD.Salvar));
                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        if (abastecentoPendente != null)
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos+": SmartPOS/Venda/LiberarAbastecimentosReservadosPorPreConta - liberando reserva abastecimento pendente id: " + abastecentoPendente.Id);
                        else
                            CacheDados.gravaLogSmartPos("Abastecimento pendente nulo");
                }
            }

            // An empty command list skips the database call.
            if (!Util.IsNullOrEmpty(comandos))
                DAO.ExecutarComandosTransacionados(comandos, Sistema.Sessao, false);
        }
    }
}
