/*
 * Works out, for a point-of-sale sale, the credit ledger account of each item, the item's totals
 * measured against the fiscal printer's grand total (GT), and whether service and product items
 * may share the current sale. It also picks the terminal number used to reserve a fueling, adds
 * pump calibration items to the running calibration and forwards payment requests. The two totals
 * methods compute the same gross item value, but the GT one adds only fixed-amount adjustments.
 * The net method can replace that gross value with the share of GT difference passed in. The
 * calibration methods share the static AfericaoAtual and ListaAfericaoGrid state, so items must be
 * added through AtribuirItemAfericao, which starts the calibration header before the first item.
 */
using System;
using Melnorel.RenlaZa.Data;
using System.Net.NetworkInformation;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.Gaveta;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using Melnorel.RenlaZa.UI.Resources;
using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.ECF;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using FirebirdSql.Data.FirebirdClient;
using System.Windows.Shell;
using System.Security.Cryptography.X509Certificates;
using System.Linq.Expressions;
using System.Xml.Schema;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        #region Métodos públicos

        /// <summary>
        /// Define o ID da conta contábil do item rando.
        /// </summary>
        public static Nullable<int> DefinirIdContaContabilItemVenda(ItemVenda itemVenda, Venda venda)
        {
            // Public entry point that hands the work to the private resolver below; it returns
            // null when no account applies.
            return definirIdContaContabilItemVenda(itemVenda, venda);
        }

        #endregion

        #region Métodos privados

        /// <summary>
        /// Define o ID da conta contábil do item rando.
        /// </summary>
        private static Nullable<int> definirIdContaContabilItemVenda(ItemVenda itemVenda, Venda venda)
        {
            // Stays null when the item has no qualifying service, fuel or product, or when a
            // product classification matches no case.
            Nullable<int> idContaContabilItemRando = null;
            // The first match wins: service, then fuel, then product. An item carrying both a
            // level-1 service with Id > 0 and a fuel always takes the service's credit account.
            if (itemVenda.Servico != null && itemVenda.Servico.ServicoNivel1 != null && itemVenda.Servico.ServicoNivel1.Id > 0)
            {
                idContaContabilItemRando = itemVenda.Servico.ServicoNivel1.IdContaContabilCredito;
            }
            else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
            {
                // Fuel uses the consumption account only for own-consumption sales; every other
                // sale type takes the resale account.
                if (venda.TipoVenda == TiposVenda.ConsumoProprio)
                    idContaContabilItemRando = itemVenda.Combustivel.IdContaContabilCreditoConsumo;
                else
                    idContaContabilItemRando = itemVenda.Combustivel.IdContaContabilCreditoRevenda;
            }
            else if (itemVenda.Produto != null && itemVenda.Produto.ProdutoNivel2 != null && itemVenda.Produto.ProdutoNivel2.Id > 0)
            {
                // In an own-consumption sale a product always takes the level-2 consumption
                // account, whatever its classification.
                if (venda.TipoVenda == TiposVenda.ConsumoProprio)
                {
                    idContaContabilItemRando = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoConsumo;
                }
                else
                {
                    // The switch has no default, so a classification outside these four cases
                    // leaves the account null.
                    switch (itemVenda.Produto.Classificacao)
                    {
                        case ClassificacoesProdutosPFWin.Loja:
                            idContaContabilItemRando = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoRevenda;
                            break;
                        case ClassificacoesProdutosPFWin.Consumo:
                            idContaContabilItemRando = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoConsumo;
                            break;
                        case ClassificacoesProdutosPFWin.Ativo:
                            idContaContabilItemRando = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoAtivo;
                            break;
                        case ClassificacoesProdutosPFWin.CestaBasica:
                            idContaContabilItemRando = itemVenda.Produto.ProdutoNivel2.IdContaContabilCreditoCestaBasica;
                            break;
                    }
                }
            }

            // Callers must handle a null result.
            return idContaContabilItemRando;
        }

        /// <summary>
        /// Calcula o valor de impacto do item no GT do ECF.
        /// </summary>
        private static double calcularValorImpactoGT_ECF(ItemVenda itemVenda, ItemVendaResumido itemVendido)
        {
            // Uses the rounding rule of itemVendido's entity type and its AditivoReagente flag, as
            // definirValorTotalLiquidoItemVenda does, so the two gross values match.
            double totalImpactoNulo = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario,
                Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVendido.ItemVenda.TipoEntidade, itemVendido.ItemVenda.AditivoReagente));

            // Valor de desconto ou acréscimo que completa o total NULO do item.
            if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.ValorML)
                totalImpactoNulo = Math.Round(totalImpactoNulo + itemVenda.ValorDescontoAcrescimo, 2);

            // Only fixed-amount (ValorML) adjustments change the result, rounded to two places: a
            // gross 7.00 with ValorDescontoAcrescimo -0.50 gives 6.50. A percentage adjustment
            // leaves the gross value unchanged.
            return totalImpactoNulo;
        }

        /// <summary>
        /// Define o valor total LÍQUIDO do item.
        /// </summary>
        private static double definirValorTotalLiquidoItemVenda(double diferencaGT, ItemVenda itemVenda, ItemVendaResumido itemVendido, TiposVenda tipoVenda)
        {
            // Remains 0 when diferencaGT is zero or negative, which sends the method to the
            // gross-total path further down.
            double diferenca = 0.0;
            double totalBruto = 0.0;

            // Se houve uma sobra, é preciso ratear aos itens os valores ECF.
            if (diferencaGT > 0)
            {
                // Usa o valor da linha de impacto no total ECF como base para desconto em cada item.
                diferenca = diferencaGT;

                // For percentage adjustments the item's ValorDescontoAcrescimo is taken off the GT
                // difference and truncated, not rounded, to two places: 10.00 minus 0.505 gives
                // 9.49.
                if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.PercentualML)
                    diferenca = Util.TruncarValor(diferenca - itemVenda.ValorDescontoAcrescimo, 2);
            }

            // Percentage adjustments are subtracted and fixed-amount adjustments are added with
            // their own sign; other adjustment types add nothing.
            double valorAcrescimoDesconto = 0.0;

            if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.PercentualML)
                valorAcrescimoDesconto = itemVenda.ValorDescontoAcrescimo * (-1);
            else if (itemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.ValorML)
                valorAcrescimoDesconto = itemVenda.ValorDescontoAcrescimo;

            // Obtém o total bruto dos itens.
            totalBruto = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario,
                Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVendido.ItemVenda.TipoEntidade, itemVendido.ItemVenda.AditivoReagente))
                + valorAcrescimoDesconto;

            // The result is either the GT-based difference or the adjusted gross total, chosen
            // below.
            double valorTotalLiquido = 0.0;

            // Devido às novas regras de arredondamento do ECF, as regras abaixo precisam ser adaptadas.
            if (diferenca > 0 && tipoVenda != TiposVenda.RPSCupomFiscalEletronico)
            {
                // Se o valor bruto sem o desconto diferir muito do valor total líquido, provavelmente algum desconto
                // foi incluído nele, então considera o valor líquido como o proporcional já com desconto.
                double diferencaTotalBruto = Math.Abs(totalBruto - diferenca);

                // The GT-based value is used only when it lies within 1.00 of the adjusted gross:
                // gross 9.48 against difference 9.50 gives 9.50, while gross 20.00 against 9.50
                // keeps 20.00. RPS sales never reach this test.
                if (diferencaTotalBruto < 1)
                    valorTotalLiquido = diferenca;
                else
                    valorTotalLiquido = totalBruto;
            }
            else
            {
                // Reached when there is no positive difference or the sale is RPS.
                valorTotalLiquido = totalBruto;
            }

            // Net value of the item.
            return valorTotalLiquido;

        }

        /// <summary>
        /// Valida a ordem em que os itens estão sendo confirmados para o ItemVendaGrid e ItemServicoGrid.
        /// Se for uma venda de Serviços e em andamento apenas produtos e combustíveis (ITEMSERVICO = N) continuam sendo permitidos;
        /// se for de produtos e combustíveis, apenas serviços podem ser vendidos (ITEMSERVICO = S).
        /// </summary>
        private static ResultadoMetodo validarTipoVenda(bool vendendoItemServico)
        {
            // Starts from a counter (Balcao) sale; any sale type the full overload changes is
            // discarded, so only the pass or fail result matters here.
            TiposVenda tipoVenda = TiposVenda.Balcao;
            return validarTipoVenda(vendendoItemServico, ref tipoVenda);
        }

        /// <summary>
        /// Valida a ordem em que os itens estão sendo confirmados para o ItemVendaGrid e ItemServicoGrid.
        /// Se for uma venda de Serviços e em andamento apenas produtos e combustíveis (ITEMSERVICO = N) continuam sendo permitidos;
        /// se for de produtos e combustíveis, apenas serviços podem ser vendidos (ITEMSERVICO = S).
        /// </summary>
        private static ResultadoMetodo validarTipoVenda(bool vendendoItemServico, ref TiposVenda tipoVenda)
        {
            // Outside the PDV application every combination of items is accepted.
            if (CacheDados.ExecutandoAplicativoPDV)
            { 
                // NFS-e
                if (Sistema.NFSeAtiva)
                {
                    // With NFS-e, a sale that already holds service items accepts only more
                    // services. This check does not require the sale to be marked Iniciada.
                    if (VendaAtual != null && Venda.VerificarSeVendaContemItensServico(VendaAtual) && !vendendoItemServico)
                        return new ResultadoMetodo(false, "Uma venda de serviços está em andamento, portanto não é possível incluir produtos ou combustíveis nesta mesma venda.");

                    // A started sale with no service items rejects a service item.
                    if (VendaAtual != null && VendaAtual.Iniciada && !Venda.VerificarSeVendaContemItensServico(VendaAtual) && vendendoItemServico)
                        return new ResultadoMetodo(false, "Uma venda de produtos está em andamento, portanto não é possível incluir itens de serviço nesta mesma venda.");
                }
                // RPS
                else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Integracao_NFCe) == "s")
                {
                    // The RPS branch runs only when the NFC-e integration profile value is exactly
                    // lowercase "s". It blocks products in a started RPS sale and services in any
                    // other started sale.
                    if (VendaAtual != null && VendaAtual.Iniciada && VendaAtual.TipoVenda == TiposVenda.RPSCupomFiscalEletronico && !vendendoItemServico)
                        return new ResultadoMetodo(false, "Uma venda RPS está em andamento, portanto apenas serviços podem ser vendidos.");

                    if (VendaAtual != null && VendaAtual.Iniciada && VendaAtual.TipoVenda != TiposVenda.RPSCupomFiscalEletronico && vendendoItemServico)
                        return new ResultadoMetodo(false, "Existe uma venda de produtos em andamento, portanto não é possível realizar uma venda de serviços (RPS) agora.");

                    // Through the ref parameter, a counter sale that receives a service becomes an
                    // RPS sale. Other sale types are left as passed in.
                    if (tipoVenda == TiposVenda.Balcao && vendendoItemServico)
                        tipoVenda = TiposVenda.RPSCupomFiscalEletronico;
                }
                else
                {
                    // With neither NFS-e nor RPS, services are refused when NFC-e is active, or
                    // when SAT is active but not set to issue CF-e SAT for services. The message
                    // names the profile's unique code.
                    if (vendendoItemServico && (Sistema.NFCeAtiva || (Sistema.SATAtivo && !Sistema.EmitirCFeSATParaVendaServicos)))
                    {
                        string codUnicoParametroNFCe = Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.Integracao_NFCe);
                        return new ResultadoMetodo(false, string.Format("Para realizar vendas de serviços, é necessário habilitar e configurar corretamente a geração de 'Nota Fiscal de Serviços Eletrônica (NFS-e)', ou o recurso 'Recibo Provisório de Serviços (RPS)' (parâmetro {0})", codUnicoParametroNFCe));
                    }
                }
            }

            // Reached when no rule refused the item.
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Obtém o número do terminal para marcar o abastecimento como reservado.
        /// O valor obtido é reservado para controle de concorrência em caso de um abastecimento atuar em dois terminais diferentes.
        /// </summary>
        public static short ObterNumeroTerminalAbastecimentoReservado(ItemVenda itemVendaOrigemPreConta)
        {
            // Order of precedence: multi-lane TEF pre-sale, then PDA, then the terminal stored on
            // the pre-account item, then this terminal. Pre-sale terminal 3 gives 1003 and PDA
            // terminal 5 gives 2005, so these values stay apart from plain terminal numbers.
            short numeroTerminal = Sistema.NumeroTerminal;

            // Adaptação para cenário de venda multipista.
            if (PDV.PreVendaTEFAtual != null)
                numeroTerminal = (short)(PDV.PreVendaTEFAtual.NumeroTerminal + 1000);
            // PDA.
            else if (CacheDados.ExecutandoAplicativoPDA)
                numeroTerminal += 2000;
            // Reduz reservados orfãos de vendas que já foram finalizadas, porém o abastecimento ficou marcado como reservado.
            else if (itemVendaOrigemPreConta != null && itemVendaOrigemPreConta.NumeroTerminal > 0)
                numeroTerminal = itemVendaOrigemPreConta.NumeroTerminal;

            return numeroTerminal;
        }

        /// <summary>
        /// Atribui o item de aferição selecionado na grid para a entidade 'AfericaoAtual'.
        /// </summary>
        public static bool AtribuirItemAfericao(ItemAfericaoGrid itemAfericaoGrid)
        {
            //Controle de concorrencia
            if (Sistema.UtilizaAutomacaoBombas && itemAfericaoGrid.ItemAfericao.AbastecimentoAutomacao != null)
            {
                // Checked only when pump automation is in use and the calibration item is tied to
                // an automated fueling.
                ResultadoSolicitacaoAcessoExclusivoAbastecimento resultado;

                resultado = Abastecimento.ConsultarSituacaoAbastecimentoPendente(itemAfericaoGrid.ItemAfericao.AbastecimentoAutomacao.IdAbastecimentoPendente, Sistema.NumeroTerminal);

                // When access is denied the user sees the fueling description plus the reason, and
                // the calibration state is left untouched.
                if (!resultado.VendaPermitida)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Abastecimento.ObterDescricao() + "\r\n\r\n" + resultado.MensagemAcessoNegado, TiposMensagem.Atencao, "Aferição");
                    return false;
                }
            }

            // The first item fills the calibration header, so later items keep the same cash
            // register.
            if (!AfericaoAtual.Iniciada)
                AtribuirDadosAfericao();

            ItemAfericao itemAfericao = new ItemAfericao();
            itemAfericao = itemAfericaoGrid.ItemAfericao;
            // The object added is the grid's own item. Its sequence is 1-based from the current
            // count, so with two items already present it gets 3.
            itemAfericao.SequenciaItem = AfericaoAtual.ItensAfericao.Count + 1;
            AfericaoAtual.ItensAfericao.Add(itemAfericao);
            itemAfericao.Afericao = AfericaoAtual;
            // The grid list grows in step with ItensAfericao, one entry per added item.
            ListaAfericaoGrid.Add(itemAfericaoGrid);

            // Efetua o cálculo de valor da aferição em tempo real, somando o valor e a quantidade do item incluso.
            AfericaoAtual.ValorTotal += Math.Round(itemAfericaoGrid.ValorTotalBruto, 2);
            // Totals only accumulate here. Each item's value is rounded to two places before it is
            // summed, while the quantity is added unrounded.
            AfericaoAtual.ValorTotalQuantidade += itemAfericaoGrid.Quantidade;

            return true;
        }

        /// <summary>
        /// Atribui os dados principais para os lançamentos das aferições.
        /// </summary>
        public static void AtribuirDadosAfericao()
        {
            // Atribui o caixa aberto atual, se a aferição estiver sendo iniciada.
            AfericaoAtual.Caixa = Sistema.UltimoCaixa;
            // Marks the calibration as started so AtribuirItemAfericao does not reassign the
            // header.
            AfericaoAtual.Iniciada = true;
        }

        /// <summary>
        /// Forwards to the eight-argument overload with no integrated-system payment, null for the
        /// next two arguments and 1 as the last.
        /// </summary>
        public static bool RealizarPagamento(FormaPagamento formaPgto, CondicaoPagamento condicaoPgto, double valorPgto, Boolean verificarPermissaoPagamento)
        {
            return RealizarPagamento(formaPgto, condicaoPgto, null, valorPgto, verificarPermissaoPagamento, null, null, 1);
        }
        /// <summary>
        /// Same as above, but passes the integrated-system payment through.
        /// </summary>
        public static bool RealizarPagamento(FormaPagamento formaPgto, CondicaoPagamento condicaoPgto, PagamentoEfetuadoSistemaIntegrado pgtoSistemaIntegrado, double valorPgto, Boolean verificarPermissaoPagamento)
        {
            return RealizarPagamento(formaPgto, condicaoPgto, pgtoSistemaIntegrado, valorPgto, verificarPermissaoPagamento, null, null, 1);
        }

        #endregion
    }
}
