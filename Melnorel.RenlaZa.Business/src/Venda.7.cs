/*
 * Holds static sale rules on the Venda partial class. CancelarDescontoSubtotal works on the shared
 * PDV.VendaAtual and puts the subtotal discount back into the net total, but only while no payment
 * is recorded. ValidarDisponibilidadeEstoque decides whether a product or fuel quantity can be
 * sold. It reads a local stock entry, the product stock or the tank behind a nozzle, and then logs
 * the balance it found. GerarRelatorioVendasProdutosDia turns sale items into fixed-width text,
 * grouped first by first-level product or service and then by item, with one quantity column per
 * shift. The ImprimirCupomAutomatico overloads fill in default arguments and forward down a chain
 * to a fuller overload.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Verifica se deve cancelar o desconto no subtotal da venda
        /// </summary>
        /// <param name="fazerPergunta">Indica se deve ser exibida uma pergunta de confirmação ao usuário</param>
        /// <returns>Retorna TRUE caso o desconto no subtotal da venda tenha sido cancelado devidamente</returns>
        public static bool CancelarDescontoSubtotal(bool fazerPergunta)
        {
            // A sale with no discount, or a negative one, returns false at once, so nothing is
            // changed and no question is asked.
            if (PDV.VendaAtual.ValorDescontoSubtotal <= 0)
                return false;
            else if (!Util.IsNullOrEmpty(PDV.VendaAtual.Pagamentos))
            {
                // Payments are already based on the discounted total, so they must be cancelled
                // first. The user sees an error and the sale stays as it is.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para cancelar o desconto sobre o subtotal é necessário cancelar antes os pagamentos já realizados", TiposMensagem.Erro);
                // False also covers the case where the user answers no to the confirmation below.
                // Callers cannot tell the three refusals apart.
                return false;
            }
            else if (fazerPergunta && !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o desconto sobre o subtotal?", TiposMensagem.Pergunta))
                return false;

            // The discount is added back and the result is rounded to cents. For example, a net
            // total of 90.00 with a subtotal discount of 10.00 becomes 100.00.
            PDV.VendaAtual.ValorTotalLiquido = Math.Round(PDV.VendaAtual.ValorTotalLiquido + PDV.VendaAtual.ValorDescontoSubtotal, 2);
            // Zeroing the discount after restoring the total means a second call returns false at
            // the first check instead of adding the amount twice.
            PDV.VendaAtual.ValorDescontoSubtotal = 0;
            // True is returned only when the total has actually been restored.
            return true;
        }

        /// <summary>
        /// Selects the active items whose tax type matches the Reduction Z partial totalizer,
        /// largest ValorTotal first. Canceled items are always left out.
        /// </summary>
        private static List<ItemVenda> obterItensVendaPorTipoTributoEAliquotaOrdenadosPorValorDecrescente(Data.Venda venda, TiposTotalizadorParcialReducaoZ tipoTributo, double percentualAliquota)
        {
            // The rate filter applies only to ICMS and ISS. For example, with ICMS and 18 only
            // active ICMS items whose PercentualImposto equals exactly 18 are kept, while for I,
            // F, N, S or T every item of that type passes whatever its rate.
            return venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativo && i.TipoTributacao == converterTipoTributo(tipoTributo) &&
                                          ((tipoTributo != TiposTotalizadorParcialReducaoZ.ICMS && tipoTributo != TiposTotalizadorParcialReducaoZ.ISS) || i.PercentualImposto == percentualAliquota))
                              .OrderByDescending(i => i.ValorTotal).ToList();
        }

        /// <summary>
        /// Sums ValorTotal over the list and rounds to two decimals. An empty list gives 0.
        /// </summary>
        private static double obterSomaValorItens(List<ItemVenda> itens)
        {
            return Math.Round(itens.Sum(i => i.ValorTotal), 2);
        }

        /// <summary>
        /// Maps a Reduction Z partial totalizer to the item tax type used on ItemVenda.
        /// </summary>
        private static Data.Enum.TiposTributacaoItemVenda converterTipoTributo(TiposTotalizadorParcialReducaoZ tipoTotalizadorECF)
        {
            // Any totalizer not handled by the switch stays Desconhecido.
            Data.Enum.TiposTributacaoItemVenda tipoTributo = Data.Enum.TiposTributacaoItemVenda.Desconhecido;

            switch (tipoTotalizadorECF)
            {
                case TiposTotalizadorParcialReducaoZ.ICMS: tipoTributo = Data.Enum.TiposTributacaoItemVenda.ICMS; break;
                case TiposTotalizadorParcialReducaoZ.ISS: tipoTributo = Data.Enum.TiposTributacaoItemVenda.ISS; break;
                case TiposTotalizadorParcialReducaoZ.I: tipoTributo = Data.Enum.TiposTributacaoItemVenda.Isento; break;
                case TiposTotalizadorParcialReducaoZ.F: tipoTributo = Data.Enum.TiposTributacaoItemVenda.Substituicao_Tributaria; break;
                case TiposTotalizadorParcialReducaoZ.N: tipoTributo = Data.Enum.TiposTributacaoItemVenda.Nao_Tributado; break;
                case TiposTotalizadorParcialReducaoZ.S: tipoTributo = Data.Enum.TiposTributacaoItemVenda.Nao_Tributavel; break;
                case TiposTotalizadorParcialReducaoZ.T: tipoTributo = Data.Enum.TiposTributacaoItemVenda.Outras; break;
                case TiposTotalizadorParcialReducaoZ.Can_T: tipoTributo = Data.Enum.TiposTributacaoItemVenda.Cancelado; break;

            }
            return tipoTributo;
        }

        /// <summary>
        /// Returns whether quantidadeSolicitada can be sold and reports the balance it used through
        /// saldoEstoque. For a service neither branch runs, so the result is true with a balance of
        /// 0.
        /// </summary>
        internal static bool ValidarDisponibilidadeEstoque(TiposEntidadeItemVenda tipoEntidade, object entidade, int idEntidade, double quantidadeSolicitada, Data.Venda venda, Bico bico, AbastecimentoPendente abastecimentoPendente, bool itemEstoqueJaReservado, EstoqueProdutoLocal estoqueProdutoLocal, out double saldoEstoque)
        {
            // The out value starts at 0 so every path leaves it assigned, including services.
            saldoEstoque = 0;
            bool disponivel = true;
            // Lubricants also get the label "combustível" here, because only Produto and Servico
            // have their own labels.
            string nomeEntidade = tipoEntidade == TiposEntidadeItemVenda.Produto ? "produto" : tipoEntidade == TiposEntidadeItemVenda.Servico ? "serviço" : "combustível";

            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                // Both profile values must equal exactly "s", and a local stock entry must be
                // supplied. Otherwise the product-wide balance below is used.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EstoqueLocalProduto) == "s" &&
                    LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ManterValidacaoDisponibilidadeEstoque) == "s" &&
                    estoqueProdutoLocal != null)
                {
                    //Quando informado um estoque local na venda atual, o sistema monta o saldo de estoque com base no saldo do estoque local. Caso o item já tenha o estoque reservado, então é utilizado o saldo
                    //atual do estoque local, caso contrário o sistema verifica o saldo real disponível do estoque local
                    if (itemEstoqueJaReservado)
                        saldoEstoque = Math.Round(estoqueProdutoLocal.Quantidade, 3);
                    else
                        saldoEstoque = Math.Round(estoqueProdutoLocal.QuantidadeRealDisponivel, 3);
                }
                else
                {
                    //Quando não informado estoque local então será analisado o saldo real disponível do produto selecionado
                    saldoEstoque = Produto.ConsultarEstoqueAtual(idEntidade, !itemEstoqueJaReservado);
                }
                // For example, a balance of 5 with 2 requested is available. A balance of 1.5 with
                // 2 requested is not.
                disponivel = saldoEstoque >= quantidadeSolicitada;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Combustivel || tipoEntidade == TiposEntidadeItemVenda.Lubrificante)
            {
                // Lubricants share this path, so their balance comes from the tank behind the
                // given nozzle, and a bico is required.
                saldoEstoque = EstoqueTanqueCombustivel.ConsultarEstoqueAtualCombustivel(bico);
                // With a pending fueling of positive Id, the requested quantity is never compared
                // with the balance.
                if (abastecimentoPendente != null && abastecimentoPendente.Id > 0)
                {
                    // A non-negative tank balance is enough to accept the pending fueling.
                    if (saldoEstoque >= 0)
                    {
                        disponivel = true;
                    }
                    else
                    {
                        // A negative balance is accepted only if the other pending fuelings of the
                        // same fuel add up to at least the shortfall.
                        double quantidadeAbastecimentosPendentes = 0;
                        quantidadeAbastecimentosPendentes = Abastecimento.ObterQuantidadeTotalAbastecimentosPendentesCombustivel(bico.Tanque.Combustivel.Id, abastecimentoPendente);
                        Util.GerarLog(TiposLog.EmTesteUsarComLevel, "Qtd total de litros dos outros abastecimentos pendentes deste combustível: " + quantidadeAbastecimentosPendentes.ToString("0.000"));
                        // For example, a balance of -30 with 40 litres pending gives 40 >= 30, so
                        // the fuel is available. With 20 litres pending it is not.
                        disponivel = quantidadeAbastecimentosPendentes >= (saldoEstoque * -1);
                    }
                }
                else
                {
                    // Without a pending fueling, fuel follows the same rule as products: the
                    // balance must cover the request.
                    disponivel = saldoEstoque >= quantidadeSolicitada;
                }
            }

            // The log line is written on every path, services included. The local stock
            // description appears only when a local entry was passed, and "NULL" appears when that
            // entry has no description.
            Util.GerarLog(TiposLog.EmTesteUsarComLevel, "Concluiu consulta do saldo disponível em estoque do " + nomeEntidade + " com ID = " + idEntidade + " - Saldo = " + saldoEstoque +
                          (estoqueProdutoLocal != null ? " (local de estoque: " + (estoqueProdutoLocal.LocalEstoque != null && estoqueProdutoLocal.LocalEstoque.Descricao != null ? estoqueProdutoLocal.LocalEstoque.Descricao : "NULL") + ")" : string.Empty));

            // The log above never changes the result.
            return disponivel;
        }


        /// <summary>
        /// Gera relatório total de vendas de produtos do dia
        /// </summary>
        public static string GerarRelatorioVendasProdutosDia(List<ItemVenda> itensVendas, DateTime dataVenda, List<int> turnos, bool exibirQtdeFracionada)
        {
            /* AGRUPAR POR ID_PRODUTO NIVEL 1 OU ID_SERVICO NIVEL 1 */
            var itenVendaAgrupadaProdutosNivel1 =
                itensVendas.GroupBy(i => new
                {
                    ProdutoNivel1 = i.Produto != null ? i.Produto.ProdutoNivel1.Id : 0,
                    ServicoNivel1 = i.Servico != null ? i.Servico.ServicoNivel1.Id : 0
                })
                    .Select(itenVendaAgrupadasGroupBy => itenVendaAgrupadasGroupBy.ToList());
            // Each first-level group holds the items that share ProdutoNivel1 and ServicoNivel1
            // ids. Items with neither product nor service fall together under the key (0, 0).
            // Groups keep the order in which each key first appears in itensVendas.
            List<List<ItemVenda>> itemVendaAgrupadasNivel1 = itenVendaAgrupadaProdutosNivel1.ToList();

            //Agrupar por registros Nivel1 . . .
            StringBuilder sb = new StringBuilder();
            // 48 columns is used when neither a fiscal printer nor a non-fiscal printer is set up.
            // Otherwise the width comes from the device.
            int numeroColunasImpressao = 48;
            // All later widths are derived from numeroColunasImpressao, so every line of the
            // report fits the printer.
            if (ComunicacaoECF.DadosECFAtual != null || ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
                numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            // For example, shifts 1 and 2 become "1,2", which is printed after the date.
            String turnosInformados = String.Join(",", turnos.Select(t => t.ToString()));

            // Separator lines are made by padding an empty string with the fill character to the
            // full width.
            sb.AppendLine("".PadLeft(numeroColunasImpressao, '='));
            // PadLeft right-aligns the issue time within the line.
            sb.AppendLine(string.Format("Emitido em {0:dd/MM/yyyy} as {0:HH:mm} ", DateTime.Now).PadLeft(numeroColunasImpressao));
            sb.AppendLine("".PadLeft(numeroColunasImpressao, '='));

            String dataMovimento = $"DATA MOV: {string.Format("{0:dd/MM/yyyy}", dataVenda)}";
            // The label becomes "TURNOS" when more than one shift is listed, which is detected by
            // the comma.
            String turnoInformado = $"TURNO{(turnosInformados.Contains(',') ? "S" : String.Empty)}: {turnosInformados}";
            // "DATA MOV: " plus a ten-character date takes 20 characters, so the two parts share
            // one line only while the shift text leaves room within the width.
            String dataTurnos = dataMovimento + "  " + turnoInformado;
            // When the shift text does not fit, it moves to its own line.
            if (dataTurnos.Length > numeroColunasImpressao)
                dataTurnos = dataMovimento + "\r\n" + turnoInformado;
            sb.AppendLine(dataTurnos);

            //Definir os turnos
            var turno1 = turnos[0];
            // turnos must hold at least one shift, because turnos[0] is read above without a
            // check. A 0 in the second or third position means that column is absent.
            int turno2 = turnos.Count >= 2 ? turnos[1] : 0;
            var turno3 = turnos.Count >= 3 ? turnos[2] : 0;
            // With more than three shifts, only the first three get their own columns. The rest
            // are counted only in the total, and a footnote says so.
            bool turnoConsolidado = turnos.Count > 3;
            // Quantities show three decimals when fractions are requested and whole numbers
            // otherwise.
            var numeroCasasDecimaisQuantidade = exibirQtdeFracionada ? 3 : 0;
            // Each column is one "|" plus its content, so a column is 5 characters for whole
            // numbers and 9 for fractions.
            int tamanhoPorColuna = exibirQtdeFracionada ? 9 : 5;
            // This is the content width of a column, without its leading "|".
            int quantidadeCarateresPorColuna = tamanhoPorColuna - 1;
            // A single shift gets one column and no total column.
            int numeroColunas = 1;
            // Two or three shifts get one column each plus a total column.
            if (turnos.Count > 1 && turnos.Count <= 3)
            {
                // For example, three shifts with whole numbers give 5 × 4 = 20 characters of
                // columns.
                tamanhoPorColuna = tamanhoPorColuna * (turnos.Count + 1);
                numeroColunas = turnos.Count + 1;
            }
            else if (turnos.Count > 3)
            {
                // With more than three shifts the layout is capped at three shift columns plus the
                // total.
                tamanhoPorColuna = tamanhoPorColuna * 4;
                numeroColunas = 4;
            }

            // The description gets what is left of the line. For example, 48 − 20 = 28 for three
            // shifts in whole numbers, 48 − 36 = 12 with fractions, and 48 − 5 = 43 for a single
            // shift.
            int qtdeCaracteresDescriItem = (numeroColunasImpressao - tamanhoPorColuna);
            // Once this flag is set it stays true for the rest of the report. A true flag makes
            // every later sum take the plain rounded path and adds the footnote at the end.
            bool houveArrendondamento = false;

            // Each first-level group prints its own header and divider, then one line per item.
            foreach (var itemAgrupado in itemVendaAgrupadasNivel1)
            {
                // A dashed line separates each first-level group from the one before it.
                sb.AppendLine("".PadLeft(numeroColunasImpressao, '-'));

                // The group title comes from the first item. It stays empty when that item has no
                // product or service with a positive Id.
                var nomeProdutoAgrupado = string.Empty;
                // A group produced by GroupBy is never empty, so FirstOrDefault always returns an
                // item here.
                if (itemAgrupado.FirstOrDefault().Produto != null && itemAgrupado.FirstOrDefault().Produto.Id > 0)
                    nomeProdutoAgrupado = itemAgrupado.FirstOrDefault().Produto.ProdutoNivel1.Descricao;
                else if (itemAgrupado.FirstOrDefault().Servico != null && itemAgrupado.FirstOrDefault().Servico.Id > 0)
                    nomeProdutoAgrupado = itemAgrupado.FirstOrDefault().Servico.ServicoNivel1.Descricao;

                // The header repeats the shift labels for every group. The third label gets "*"
                // when more shifts are consolidated into the total.
                sb.AppendLine(String.Format("{0}|{1}{2}{3}{4}",
                 Util.SubstringEx(nomeProdutoAgrupado, qtdeCaracteresDescriItem).PadRight(qtdeCaracteresDescriItem), //Nome
                 Util.CentralizarTexto($"T{turno1}", quantidadeCarateresPorColuna), //Turno1
                 turno2 > 0 ? "|" + Util.CentralizarTexto($"T{turno2}", quantidadeCarateresPorColuna) : "", //Turno2
                 turno3 > 0 ? "|" + (turnoConsolidado ? $"T{turno3}*".PadRight(quantidadeCarateresPorColuna) : Util.CentralizarTexto($"T{turno3}", quantidadeCarateresPorColuna)) : "", //Turno3
                 turnos.Count > 1 ? "|Tot." : "" //Totalizador
                ));
                // The divider draws one "+" followed by dashes for each column, under the
                // description dashes, so it matches the column widths.
                StringBuilder headerDivisor = new StringBuilder();
                // numeroColunas includes the total column when there is one.
                for (int i = 0; i < numeroColunas; i++)
                {
                    // Each segment is one "+" plus the column content width, the same size as a
                    // "|"-led column.
                    headerDivisor.Append("+" + String.Empty.PadLeft(quantidadeCarateresPorColuna, '-'));
                }
                // The description dashes plus the column segments fill the full print width.
                sb.AppendLine(String.Format("{0}{1}", new String('-', qtdeCaracteresDescriItem), headerDivisor.ToString()));

                //agrupar por codigo de produto Nivel2 ou codigo Servico Nivel2 (cada grupo consolidado por turnos)
                var idEntidadeAgrupado = itemAgrupado.GroupBy(i => new
                {
                    ProdutoId = i.Produto != null ? i.Produto.Id : 0,
                    ServicoId = i.Servico != null ? i.Servico.Id : 0
                })
                .Select(itenVendaAgrupadasGroupBy => itenVendaAgrupadasGroupBy.ToList());

                // The second-level groups split a first-level group by product Id or service Id,
                // so each item prints one line with all its shift quantities.
                List<List<ItemVenda>> vendasAgrupadasNivel2 = idEntidadeAgrupado.ToList();

                // Quantities are summed by matching each item's Venda.Caixa.Turno against the
                // shift number of each column.
                foreach (var itemAgrupadoNivel2 in vendasAgrupadasNivel2)
                {
                    //Apenas para imprimir detalhe
                    var itemVendaNivel2 = itemAgrupadoNivel2.FirstOrDefault();

                    //Calculo da soma de quantidades para cada turno do item
                    double qtdeTurno1 = 0;
                    // Shifts without a column keep 0 and are not printed.
                    double qtdeTurno2 = 0;
                    // This stays 0 unless a third shift column exists.
                    double qtdeTurno3 = 0;

                    // When fractions are shown, or rounding has already been flagged, the sum is
                    // only rounded.
                    if (exibirQtdeFracionada || houveArrendondamento)
                        qtdeTurno1 = Math.Round(itemAgrupadoNivel2.Where(i => i.Venda.Caixa.Turno == turno1).Sum(i => i.Quantidade), numeroCasasDecimaisQuantidade);
                    else
                    {
                        // The unrounded sum is kept first so the rounding check below can compare
                        // it.
                        qtdeTurno1 = itemAgrupadoNivel2.Where(i => i.Venda.Caixa.Turno == turno1).Sum(i => i.Quantidade);
                        //Verifica se ocorreu arredondamento dos numeros
                        houveArrendondamento = !(Math.Round(qtdeTurno1, 3) == Math.Round(qtdeTurno1, numeroCasasDecimaisQuantidade));
                        // With whole numbers, Math.Round uses banker's rounding, so a sum of 2.5
                        // prints as 2 and 3.5 prints as 4. Either case sets the flag.
                        qtdeTurno1 = Math.Round(qtdeTurno1, numeroCasasDecimaisQuantidade);
                    }

                    // The second shift is summed only when its column exists.
                    if (turno2 > 0)
                    {
                        // This applies the same rounding rule as shift 1.
                        if (exibirQtdeFracionada || houveArrendondamento)
                            qtdeTurno2 = Math.Round(itemAgrupadoNivel2.Where(i => i.Venda.Caixa.Turno == turno2).Sum(i => i.Quantidade), numeroCasasDecimaisQuantidade);
                        else
                        {
                            // The raw sum is kept for the check below.
                            qtdeTurno2 = itemAgrupadoNivel2.Where(i => i.Venda.Caixa.Turno == turno2).Sum(i => i.Quantidade);
                            // This branch runs only while the flag is false, so the assignment can
                            // set it but never clear it.
                            houveArrendondamento = !(qtdeTurno2 == Math.Round(qtdeTurno2, numeroCasasDecimaisQuantidade));
                            // The value is rounded to whole units for printing.
                            qtdeTurno2 = Math.Round(qtdeTurno2, numeroCasasDecimaisQuantidade);
                        }
                    }

                    // The third shift is summed only when its column exists.
                    if (turno3 > 0)
                    {
                        // This applies the same rounding rule as shift 1.
                        if (exibirQtdeFracionada || houveArrendondamento)
                            qtdeTurno3 = Math.Round(itemAgrupadoNivel2.Where(i => i.Venda.Caixa.Turno == turno3).Sum(i => i.Quantidade), numeroCasasDecimaisQuantidade);
                        else
                        {
                            // The raw sum is kept for the check below.
                            qtdeTurno3 = itemAgrupadoNivel2.Where(i => i.Venda.Caixa.Turno == turno3).Sum(i => i.Quantidade);
                            // As with shift 2, this can only turn the flag on.
                            houveArrendondamento = !(qtdeTurno3 == Math.Round(qtdeTurno3, numeroCasasDecimaisQuantidade));
                            // The value is rounded to whole units for printing.
                            qtdeTurno3 = Math.Round(qtdeTurno3, numeroCasasDecimaisQuantidade);
                        }
                    }

                    // The total sums every item in the group whatever its shift. With more than
                    // three shifts it therefore includes the shifts that have no column of their
                    // own.
                    var qtdeTotalizador = Math.Round(itemAgrupadoNivel2.Sum(i => i.Quantidade), numeroCasasDecimaisQuantidade);

                    // The item line shows the fiscal code and description of the first item in the
                    // group, fitted to the description width with Util.SubstringEx and PadRight.
                    string descItem = Util.SubstringEx((itemVendaNivel2.CodigoFiscal + " " + itemVendaNivel2.DescricaoItem), qtdeCaracteresDescriItem).PadRight(qtdeCaracteresDescriItem);

                    // Quantities are right-aligned with PadLeft in their column width, and each
                    // extra column is led by "|" exactly as in the header.
                    sb.AppendLine(String.Format("{0}|{1}{2}{3}{4}",
                        descItem,
                        Util.SubstringEx(qtdeTurno1.ToString(), quantidadeCarateresPorColuna).PadLeft(quantidadeCarateresPorColuna),
                        turno2 > 0 ? "|" + Util.SubstringEx(qtdeTurno2.ToString(), quantidadeCarateresPorColuna).PadLeft(quantidadeCarateresPorColuna) : "",
                        turno3 > 0 ? "|" + Util.SubstringEx(qtdeTurno3.ToString(), quantidadeCarateresPorColuna).PadLeft(quantidadeCarateresPorColuna) : "",
                        turnos.Count > 1 ? "|" + Util.SubstringEx(qtdeTotalizador.ToString(), quantidadeCarateresPorColuna).PadLeft(quantidadeCarateresPorColuna) : ""
                       ));
                }
            }

            // A closing dashed line ends the last group, and it is printed even when there were no
            // items.
            sb.AppendLine("".PadLeft(numeroColunasImpressao, '-'));

            // The footnote lists the shifts beyond the third, which match the "*" on the third
            // column header.
            if (turnoConsolidado)
            {
                //Mensagem informando os turnos consolidados
                List<int> turnosConsolidados = new List<int>();
                // This loop starts at index 3, the fourth shift, the first one without its own
                // column.
                for (int i = 3; i < turnos.Count; i++)
                    turnosConsolidados.Add(turnos[i]);
                // For example, shifts 1,2,3,4,5 produce "*vendas turnos 4,5 incluidas no total",
                // right-aligned to the width.
                sb.AppendLine(String.Format($"*vendas turno{(turnosConsolidados.Count > 1 ? "s" : "")} {String.Join(",", turnosConsolidados)} incluidas no total").PadLeft(numeroColunasImpressao, ' '));
            }

            // The rounding note appears only for whole-number reports where some sum actually lost
            // a fraction.
            if (!exibirQtdeFracionada && houveArrendondamento)
                sb.AppendLine("**Quantidade fracionada foi arredondada".PadLeft(numeroColunasImpressao, ' '));

            // The result is the finished report text, with lines separated by AppendLine.
            return sb.ToString();
        }

        /// <summary>
        /// Imprime o cupom de venda de produtos no automático
        /// </summary>
        /// <param name="itensVenda">Itens da venda a ser impressa</param>        
        /// <param name="tipoVenda">Tipo da venda</param>        
        /// <param name="caixa">Caixa relacionado à venda</param>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, Data.Enum.TiposVenda tipoVenda, Caixa caixa)
        {
            // Card detail is passed as null and the DoEvents call is turned off.
            return ImprimirCupomAutomatico(itensVenda, tipoVenda, caixa, null, false);
        }

        /// <summary>
        /// Imprime o cupom de venda de produtos no automático
        /// </summary>
        /// <param name="itensVenda">Itens da venda a ser impressa</param>        
        /// <param name="tipoVenda">Tipo da venda</param>        
        /// <param name="caixa">Caixa relacionado à venda</param>
        /// <param name="detalhePgtoCartao">Informações detalhadas sobre o pagamento realizado com cartão</param>
        /// <param name="executarDoEvents">Indica se deverá ser executado comando DoEvents na finalizacao da venda</param>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, Data.Enum.TiposVenda tipoVenda, Caixa caixa, DetalhePagamentoCartao detalhePgtoCartao, bool executarDoEvents)
        {
            // The remaining flags both default to false, so the full sale is not returned and
            // previously entered sale data is not reused.
            return ImprimirCupomAutomatico(itensVenda, tipoVenda, caixa, detalhePgtoCartao, executarDoEvents, false, false);
        }

        /// <summary>
        /// Imprime o cupom de venda de produtos no automático
        /// </summary>
        /// <param name="itensVenda">Itens da venda a ser impressa</param>        
        /// <param name="tipoVenda">Tipo da venda</param>        
        /// <param name="caixa">Caixa relacionado à venda</param>
        /// <param name="detalhePgtoCartao">Informações detalhadas sobre o pagamento realizado com cartão</param>
        /// <param name="executarDoEvents">Indica se deverá ser executado comando DoEvents na finalizacao da venda</param>
        /// <param name="retornarVendaCompleta">Indica se caso ocorra sucesso na finalizacao da venda, deverá ser retornada a venda completa dentro da propriedade ValorRetorno do resultado do metodo</param>
        /// <param name="usarDadosVendaPreviamenteInformados">Indica se os dados da venda atual no PDV devem ser usados</param>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, Data.Enum.TiposVenda tipoVenda, Caixa caixa, DetalhePagamentoCartao detalhePgtoCartao, bool executarDoEvents, bool retornarVendaCompleta, bool usarDadosVendaPreviamenteInformados)
        {
            // The sale origin is fixed to Automatico, with no tax message, and the session is
            // cleared afterwards.
            return ImprimirCupomAutomatico(itensVenda, tipoVenda, TiposOrigemVenda.Automatica, caixa, detalhePgtoCartao, executarDoEvents, retornarVendaCompleta, usarDadosVendaPreviamenteInformados, null, true);
        }

        /// <summary>
        /// Imprime o cupom de venda de produtos no automático
        /// </summary>
        /// <param name="itensVenda">Itens da venda a ser impressa</param>        
        /// <param name="tipoVenda">Tipo da venda</param>        
        /// <param name="tipoOrigemVenda">Origem da venda</param>
        /// <param name="caixa">Caixa relacionado à venda</param>
        /// <param name="detalhePgtoCartao">Informações detalhadas sobre o pagamento realizado com cartão</param>
        /// <param name="executarDoEvents">Indica se deverá ser executado comando DoEvents na finalizacao da venda</param>
        /// <param name="retornarVendaCompleta">Indica se caso ocorra sucesso na finalizacao da venda, deverá ser retornada a venda completa dentro da propriedade ValorRetorno do resultado do metodo</param>
        /// <param name="usarDadosVendaPreviamenteInformados">Indica se os dados da venda atual no PDV devem ser usados</param>
        /// <param name="mensagemLeiDeOlhoNoImposto">Mensagem de imposto da venda e seus itens</param>
        /// <param name="limparSessao">Indica se após finalizar venda, deve-se limpar a sessão da venda</param>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, Data.Enum.TiposVenda tipoVenda, Data.Enum.TiposOrigemVenda tipoOrigemVenda, Caixa caixa, DetalhePagamentoCartao detalhePgtoCartao, bool executarDoEvents, bool retornarVendaCompleta, bool usarDadosVendaPreviamenteInformados, string mensagemLeiDeOlhoNoImposto, bool limparSessao)
        {
            // A final argument of 0 is appended when forwarding to the overload that takes all the
            // arguments.
            return ImprimirCupomAutomatico(itensVenda, tipoVenda, tipoOrigemVenda, caixa, detalhePgtoCartao, executarDoEvents, retornarVendaCompleta, usarDadosVendaPreviamenteInformados, mensagemLeiDeOlhoNoImposto, limparSessao, 0);
        }
    }
}
