using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        public static string ObterCFOPItemVenda(ItemVenda itemVenda, bool informouUFClienteNF, bool notaAcobertamento, bool incluirPonto)
        {
            bool operacaoInterestadual = false;
            if (informouUFClienteNF)
            {
                string ufCliente = string.Empty;
                // Only a registered, non-preferential-consumer client with a city on its main
                // address supplies the state; otherwise a walk-in client's city is used. When
                // neither has a city, the state stays empty and the sale is treated as intrastate.
                if (itemVenda.Venda.Cliente != null && itemVenda.Venda.Cliente.Id > 0 && !((Cliente)itemVenda.Venda.Cliente).ValidarClientePreferencialConsumidor() && itemVenda.Venda.Cliente.EnderecoPrincipal != null && itemVenda.Venda.Cliente.EnderecoPrincipal.Cidade != null)
                {
                    ufCliente = itemVenda.Venda.Cliente.EnderecoPrincipal.Cidade.UF;
                }
                else if (itemVenda.Venda.ClienteAvulso != null && itemVenda.Venda.ClienteAvulso.Cidade != null)
                {
                    ufCliente = itemVenda.Venda.ClienteAvulso.Cidade.UF;
                }
                // Interstate only when both the store's state and the client's state are filled in
                // and differ after trimming and lowercasing, so "sp " and "SP" count as the same
                // state.
                operacaoInterestadual = (!Util.IsNullOrTrimEmpty(Sistema.Registro.UF) && !Util.IsNullOrTrimEmpty(ufCliente) && Sistema.Registro.UF.ToLower().Trim() != ufCliente.ToLower().Trim());
            }

            // Holds the three trailing digits of the code; the leading digit is chosen after it,
            // from the interstate flag.
            string cfop1;
            // Branch order matters: a covering note wins over everything, then fuel, then service,
            // then product, so an item with both fuel and product set gets the fuel code.
            if (notaAcobertamento)
            {
                cfop1 = "929";
            }
            else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
            {
                cfop1 = "656";
            }
            else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
            {
                cfop1 = "933";
            }
            else if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
            {
                //Obs.: A partir da versão 6.2.1 o CFOP 656 só vai ser usado quando o produto for um óleo lubrificante com substituição tributária
                if (VerificarSeProdutoEhOleoLubrificanteComSubstituicaoTributaria(itemVenda.Produto))
                {
                    cfop1 = "656";
                }
                else if (itemVenda.Produto.CT != (int)CodigosSituacaoTributaria.SubstituicaoTributaria)
                {
                    cfop1 = "102";
                }
                else
                {
                    cfop1 = (operacaoInterestadual) ? "404" : "405";
                }
            }
            else
            {
                // An item with no fuel, service or product gets an empty code rather than a
                // guessed one, and nothing is logged.
                return string.Empty;
            }

            string cfop2;
            cfop2 = (operacaoInterestadual) ? "6" : "5";
            // The interstate form of 656 is not used; such items keep the intrastate leading digit
            // and switch to 667, giving "5667" instead of "6656".
            if (cfop2 == "6" && cfop1 == "656")
            {
                cfop2 = "5";
                cfop1 = "667";
            }

            // Example: intrastate product without substitution and incluirPonto set gives "5.102";
            // the same item interstate without the dot gives "6102".
            cfop1 = cfop2 + ((incluirPonto) ? "." : string.Empty) + cfop1;
            Util.GerarLog(TiposLog.Debug, "CFOP: " + cfop1);
            return cfop1;
        }

        /// <summary>
        /// Método criado para a versão 6.2.1 com o objetivo de centralizar o tratamento para o CFOP de óleos lubrificantes
        /// Esse método verifica se o produto necessita do CFOP 656
        /// </summary>
        public static bool VerificarSeProdutoEhOleoLubrificanteComSubstituicaoTributaria(Produto produto)
        {
            // Lubricant is read from the first-level product group; a product without that group
            // is never treated as lubricant.
            return produto.CT == (int)CodigosSituacaoTributaria.SubstituicaoTributaria && produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Lubrificante;
        }

        /// <summary>
        /// Mét0do usado para criar lista de de cnpj's de loja que existem regras para isenção de único serial especial
        /// </summary>
        private static string criarRegrasPermissoesEspeciais()
        {
            //Monte o regras no formato
            //|APP#CNPJ|
            //ADA - DADOS ESPECIAIS

            return "|ADA#11111111000111|ADA#22222222000122|ADA#33333333000133|ADA#44444444000144|ADA#55555555000155|ADA#66666666000166|ADA#77777777000177|";
        }

        public static bool VerificarPermissaoEspecial(string func)
        {
            if (Util.IsNullOrTrimEmpty(Sistema.InformacoesAplicativo.PermissoesEspeciais))
            {
                return false;
            }

            // The serial number is reduced to digits and left-padded to 14, so it is compared in
            // the same form as a 14-digit entry. Example: func "ADA" with serial digits "123"
            // builds "|ADA#00000000000123|".
            string regraLoja = string.Format("|{0}#{1}|", func, Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv).PadLeft(14, '0'));
            // The pipes on both sides of the built rule keep one store number from matching inside
            // a longer entry.
            return Sistema.InformacoesAplicativo.PermissoesEspeciais.Contains(regraLoja);
        }

        internal static bool TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(DateTime dataMovimentoReducaoZ, bool antesEmissaoRZ)
        {
            // Only the national-standard client version has to print the tank report; other
            // versions pass straight through.
            if (!Sistema.VersaoClientePadraoNacional)
            {
                return true;
            }

            // A store with no fuel nozzles has no tanks to measure, so it is not asked.
            if (Bico.ObterQuantidadeBicos(false) == 0)
            {
                return true;
            }

            bool verificarLancamento = false;
            string mesAnoMedicao = null;
            // On the last day of a month the report covers that month; on any other day it covers
            // the previous month. Example: 31/01/2024 gives "01/2024", and 15/03/2024 gives
            // "02/2024".
            if (dataMovimentoReducaoZ.Day == DateTime.DaysInMonth(dataMovimentoReducaoZ.Year, dataMovimentoReducaoZ.Month))
            {
                mesAnoMedicao = string.Format("{0:00}/{1:0000}", dataMovimentoReducaoZ.Month, dataMovimentoReducaoZ.Year);
            }
            else
            {
                var dataMesAnterior = dataMovimentoReducaoZ.AddMonths(-1);
                mesAnoMedicao = string.Format("{0:00}/{1:0000}", dataMesAnterior.Month, dataMesAnterior.Year);
            }

            var ultimoMesImpressoRelatorio = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.RelatorioMensalMedicaoFisicaTanquesPAFECF);
            // The month/year string saved after the last successful print is compared verbatim, so
            // the user is asked once per month.
            if (Util.IsNullOrTrimEmpty(ultimoMesImpressoRelatorio) || ultimoMesImpressoRelatorio != mesAnoMedicao)
            {
                verificarLancamento = true;
            }

            if (!verificarLancamento)
            {
                return true;
            }

            List<MedicaoFisica> medicoesTanques = null;
            bool repetirChamadaMedicao = false;
            bool cancelarMedicao = false;

            // The measurement prompt repeats until the user either enters measurements or confirms
            // the cancellation; declining the confirmation asks again.
            do
            {
                repetirChamadaMedicao = false;
                cancelarMedicao = false;

                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques(true);
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OperacaoSucesso)
                {
                    medicoesTanques = retorno.Conteudo as List<MedicaoFisica>;
                }
                else
                {
                    string mensagem = "De acordo com a legislação vigente (PAF-ECF), a medição física dos tanques é obrigatória na instalação do sistema e no encerramento de cada mês.\r\n" +
                                      "Se a medição for cancelada agora, ";

                    // The message depends on the caller: before a Z reduction, cancelling blocks
                    // the reduction; otherwise it blocks sales.
                    if (dataMovimentoReducaoZ > DateTime.MinValue && antesEmissaoRZ)
                    {
                        mensagem += "não será possível emitir a Redução Z.\r\n\r\n" +
                                    "Deseja realmente cancelar?";
                    }
                    else
                    {
                        mensagem += "o sistema entrará em 'Modo Consulta' e não será possível efetuar vendas.\r\n\r\n" +
                                    "Deseja realmente cancelar?";
                    }

                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Aviso))
                    {
                        cancelarMedicao = true;
                    }
                    else
                    {
                        repetirChamadaMedicao = true;
                    }
                }
            }
            while (repetirChamadaMedicao);

            if (cancelarMedicao)
            {
                return false;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de estoque físico dos tanques");
            // Fiscal-printer registrations are synchronized before printing if this has not been
            // done yet in this session.
            if (ControleECF.DadosECF != null && !ControleECF.DadosECF.VerificouCadastrosECF)
            {
                ComunicacaoECF.VerificarSincronismoDados();
            }
            bool impressaoMedicoesTanquesOk = EstoqueTanqueCombustivel.ImprimirRelatorioGerencialMedicoesFisicasPAFECF(medicoesTanques);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (impressaoMedicoesTanquesOk)
            {
                // The month is recorded only after a successful print, so a failed print asks
                // again next time.
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.RelatorioMensalMedicaoFisicaTanquesPAFECF, mesAnoMedicao);
            }
            else
            {
                string acaoCancelar = "realizar vendas";
                if (antesEmissaoRZ)
                {
                    acaoCancelar = "emitir a Redução Z";
                }

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um problema na impressão do relatório de estoque físico dos tanques.\r\n\r\n" +
                                                                   "Não será possível " + acaoCancelar + " até que esse relatório seja impresso.", TiposMensagem.Erro);
            }

            return impressaoMedicoesTanquesOk;
        }

        internal static bool BaixarPreContasAbertasDiaAnterior(DateTime dataMovimentoRZ)
        {
            // Only national-standard versions with registered tab cards have open tabs to close.
            if (!Sistema.VersaoClientePadraoNacional || !Sistema.ExistemFichasCadastradas)
            {
                return true;
            }

            bool finalizarVendaPreContasOk = true;
            // These flags stay set for the whole loop and are cleared afterward in every case,
            // since each break only leaves the loop. An exception would leave them set.
            CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = true;
            CacheDados.ForcarLazyLoad = true;
            DAO.ForcarLimpezaSessaoAcessoBancoDados();

            // One millisecond before the Z-reduction date picks up tabs opened up to the end of
            // the previous day.
            List<FichaPreConta> fichasPreContaAberto = FichaPreConta.RecuperarFichasConsumoAberto(dataMovimentoRZ.AddMilliseconds(-1));
            if (!Util.IsNullOrEmpty(fichasPreContaAberto))
            {
                foreach (FichaPreConta ficha in fichasPreContaAberto)
                {
                    // Each tab becomes a sale, is paid in cash and is finalized. The first failure
                    // stops the remaining tabs, but only a failure to convert the tab changes the
                    // return value.
                    finalizarVendaPreContasOk = PreConta.EfetivarVendaPreConta(ficha);

                    if (!finalizarVendaPreContasOk)
                    {
                        break;
                    }

                    if (!PDV.FinalizarVendaPagamentoRapidoDinheiro())
                    {
                        break;
                    }

                    bool cancelou = false;
                    bool operacaoFinalizada = false;
                    bool fecharCaixa = false;
                    // The call's return value overwrites the variable passed by reference, so only
                    // the returned value counts.
                    if (!(operacaoFinalizada = PDV.FinalizarOperacao(ref cancelou, ref operacaoFinalizada, ref fecharCaixa, false)))
                    {
                        break;
                    }
                }
            }

            CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = false;
            CacheDados.ForcarLazyLoad = false;
            return finalizarVendaPreContasOk;
        }

        /// <summary>
        /// Método para localizar e emitir as notas de agregação de insumos
        /// Método criado para a versão 6.2.2
        /// </summary>
        public static void EmitirNFAgregacaoInsumos()
        {
            #region - Salva o último ID para ser utilizado na emissão das notas de agregação de insumos
            // The saved value has the form "lastSaleId|lastManualSaleId". Anything else, or an
            // empty value, starts both from zero and so takes in every sale.
            int idVendaUltimaEmissaoNF = 0;
            int idVendaLancamentoManualUltimaEmissaoNF = 0;
            var valorSalvo = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UltimoItensVendaGeradaNFAgregacaoInsumos);
            if (!Util.IsNullOrTrimEmpty(valorSalvo))
            {
                string[] valorSalvoSplitado = valorSalvo.Split('|');
                if (valorSalvoSplitado.Length == 2)
                {
                    idVendaUltimaEmissaoNF = Util.ToInt32(valorSalvoSplitado[0]);
                    idVendaLancamentoManualUltimaEmissaoNF = Util.ToInt32(valorSalvoSplitado[1]);
                }
            }

            bool emitiuNF = false; //Variável para controlar se deve emitir alguma nota
            #endregion

            #region - Recupera os itens de venda ainda na fila para impressão de NF para evitar que eles sejam utilizados
            int idUltimaVendaBD = 0;
            int idUltimaVendaLancamentoManualBD = 0;
            var itensFila = new List<ItemVenda>();
            var itensFilaLancamentoManual = new List<ItemVendaLancamentoManual>();
            // The maximum IDs are read before the items, so sales made while this runs are left
            // for the next issue, and the saved IDs match the range actually used.
            if (DAO.Query<Venda>(Sistema.Sessao).Count() > 0)
            {
                idUltimaVendaBD = DAO.Query<Venda>(Sistema.Sessao).Max(v => v.Id);
            }

            if (DAO.Query<VendaLancamentoManual>(Sistema.Sessao).Count() > 0)
            {
                idUltimaVendaLancamentoManualBD = DAO.Query<VendaLancamentoManual>(Sistema.Sessao).Max(v => v.Id);
            }

            if (DAO.Query<ItemVenda>(Sistema.Sessao).Count() > 0)
            {
                // Only active items of completed sales whose product is a kit with components are
                // counted, within the ID range after the last issue.
                itensFila = DAO.Query<ItemVenda>(Sistema.Sessao).Where(iv => iv.Venda.Id > idVendaUltimaEmissaoNF && iv.Venda.Id <= idUltimaVendaBD && iv.SituacaoNumerica == (int)SituacoesItemVenda.Ativo && iv.Venda.SituacaoNumerica == (int)SituacoesVenda.Vendida && iv.Produto != null && iv.Produto.Id > 0 && iv.Produto.TipoKitProdutosNumerico != 0 && iv.Produto.QuantidadeComponentes > 0).ToList();
            }

            if (DAO.Query<ItemVendaLancamentoManual>(Sistema.Sessao).Count() > 0)
            {
                itensFilaLancamentoManual = DAO.Query<ItemVendaLancamentoManual>(Sistema.Sessao).Where(iv => iv.VendaLancamentoManual.Id > idVendaLancamentoManualUltimaEmissaoNF && iv.VendaLancamentoManual.Id <= idUltimaVendaLancamentoManualBD && iv.Produto != null && iv.Produto.Id > 0 && iv.Produto.TipoKitProdutosNumerico != 0 && iv.Produto.QuantidadeComponentes > 0).ToList();
            }
            #endregion

            #region - Monta lista de produtos vendidos para ser gerado as NFs
            if (!Util.IsNullOrEmpty(itensFila) || !Util.IsNullOrEmpty(itensFilaLancamentoManual))
            {
                //Produto Composto, Quantidade
                Dictionary<int, double> qtdTotalVendidaPorProdutoComposto = new Dictionary<int, double>();

                foreach (ItemVenda itemFila in itensFila)
                {
                    if (!qtdTotalVendidaPorProdutoComposto.ContainsKey(itemFila.Produto.Id))
                    {
                        qtdTotalVendidaPorProdutoComposto.Add(itemFila.Produto.Id, 0);
                    }

                    // Quantities are summed per composite product and rounded to 3 decimals at
                    // each step to keep floating-point drift out of the notes.
                    qtdTotalVendidaPorProdutoComposto[itemFila.Produto.Id] = Math.Round((qtdTotalVendidaPorProdutoComposto[itemFila.Produto.Id] + itemFila.Quantidade), 3);
                }

                foreach (ItemVendaLancamentoManual itemFila in itensFilaLancamentoManual)
                {
                    if (!qtdTotalVendidaPorProdutoComposto.ContainsKey(itemFila.Produto.Id))
                    {
                        qtdTotalVendidaPorProdutoComposto.Add(itemFila.Produto.Id, 0);
                    }

                    qtdTotalVendidaPorProdutoComposto[itemFila.Produto.Id] = Math.Round((qtdTotalVendidaPorProdutoComposto[itemFila.Produto.Id] + itemFila.Quantidade), 3);
                }

                if (!Util.IsNullOrEmpty(qtdTotalVendidaPorProdutoComposto))
                {
                    List<Componente> componentesProdutosCompostosVendidos = DAO.Query<Componente>(Sistema.Sessao).Where((c => qtdTotalVendidaPorProdutoComposto.Keys.Contains(c.ProdutoPai.Id))).ToList();

                    if (!Util.IsNullOrEmpty(componentesProdutosCompostosVendidos))
                    {
                        //Produto Componente, Quantidade
                        Dictionary<int, double> qtdPorComponente = new Dictionary<int, double>();

                        foreach (Componente componente in componentesProdutosCompostosVendidos)
                        {
                            if (!qtdPorComponente.ContainsKey(componente.ProdutoComponente.Id))
                            {
                                qtdPorComponente.Add(componente.ProdutoComponente.Id, 0);
                            }

                            // The component quantity is the per-unit quantity times the composite
                            // quantity sold, summed across all parents that share the component.
                            // Example: 0.2 per unit × 15 sold = 3.000, plus 0.5 × 4 from another
                            // parent = 5.000.
                            qtdPorComponente[componente.ProdutoComponente.Id] = Math.Round((qtdPorComponente[componente.ProdutoComponente.Id] + (Math.Round((componente.Quantidade * qtdTotalVendidaPorProdutoComposto[componente.ProdutoPai.Id]), 3))), 3);
                        }

                        if (!Util.IsNullOrEmpty(qtdPorComponente))
                        {
                            #endregion

                            #region - Realiza as emissões das notas
                            // Set before the client prompt, so cancelling the prompt or a failed
                            // issue still skips the "nothing to issue" message.
                            emitiuNF = true; //Para depois salvar o ID de controle de emissão

                            var retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCliente("NFs de Agregação de Insumos", "Selecione o cliente destinatários das NFs de agregação de insumos");
                            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OperacaoSucesso)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para emitir as NFs é necessário selecionar o cliente destinatário", TiposMensagem.Atencao);
                                return;
                            }

                            Cliente cliente = retorno.Conteudo as Cliente;

                            //Emissão da NF 1 (simples remessa): para cada componente
                            var venda1 = new Venda();
                            venda1.Caixa = Sistema.UltimoCaixa;
                            venda1.Cliente = cliente;

                            foreach (KeyValuePair<int, double> qtdComponente in qtdPorComponente)
                            {
                                ItemVenda itemVenda = new ItemVenda();
                                itemVenda.Situacao = SituacoesItemVenda.Ativo;
                                itemVenda.Produto = componentesProdutosCompostosVendidos.First(c => c.ProdutoComponente.Id == qtdComponente.Key).ProdutoComponente;
                                itemVenda.Quantidade = qtdComponente.Value;
                                itemVenda.PrecoUnitario = itemVenda.Produto.PrecoCusto3CasasDecimais;
                                // Cost price is used first; when it is zero or negative, the cash
                                // sale price is used, then zero.
                                if (itemVenda.PrecoUnitario <= 0)
                                {
                                    itemVenda.PrecoUnitario = itemVenda.Produto.PrecoVendaVista ?? 0;
                                }
                                itemVenda.ValorTotal = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade));
                                itemVenda.Venda = venda1;

                                venda1.Itens.Add(itemVenda);
                            }

                            // The input note is issued first. If it fails, the product note is not
                            // issued and the ID range is not saved, so the same sales are picked
                            // up next time.
                            var notaEmitida1 = NotaFiscalEletronica.EmitirNotaFiscalEletronica(venda1, "1926", false);
                            if (notaEmitida1 == null)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível emitir as NFs de agregação de insumos", TiposMensagem.Erro);
                                return;
                            }

                            //Emissão da NF 2 (venda): para cada produto e depois salvar o ID de controle de emissão
                            var venda2 = new Venda();
                            venda2.Caixa = Sistema.UltimoCaixa;
                            venda2.Cliente = cliente;

                            foreach (KeyValuePair<int, double> qtdProduto in qtdTotalVendidaPorProdutoComposto)
                            {
                                ItemVenda itemVenda = new ItemVenda();
                                itemVenda.Situacao = SituacoesItemVenda.Ativo;
                                // A composite that sold but has no component rows would make First
                                // throw. The earlier component query only guarantees that at least
                                // one parent has rows.
                                itemVenda.Produto = componentesProdutosCompostosVendidos.First(c => c.ProdutoPai.Id == qtdProduto.Key).ProdutoPai;
                                itemVenda.Quantidade = qtdProduto.Value;
                                itemVenda.PrecoUnitario = itemVenda.Produto.PrecoVendaVista ?? 0;
                                itemVenda.ValorTotal = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade));
                                itemVenda.Venda = venda2;

                                venda2.Itens.Add(itemVenda);
                            }

                            // If this second note fails after the first was issued, the range is
                            // not saved, and the next run will issue the first note again for the
                            // same sales.
                            var notaEmitida2 = NotaFiscalEletronica.EmitirNotaFiscalEletronica(venda2, "5926", false);
                            if (notaEmitida2 == null)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível emitir as NFs de agregação de insumos", TiposMensagem.Erro);
                                return;
                            }

                            // The range is saved only after both notes are issued, using the
                            // maximums read at the start.
                            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.UltimoItensVendaGeradaNFAgregacaoInsumos, string.Format("{0}|{1}", idUltimaVendaBD, idUltimaVendaLancamentoManualBD));
                        }
                    }
                }
            }
            #endregion

            #region - Encerra e registra o sucesso da emissão dos NFs
            if (!emitiuNF)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há nenhuma nota de agregação a ser emitida, pois não foi vendido nenhum produto composto desde a última emissão.", TiposMensagem.Atencao);
            }
            #endregion
        }

        /// <summary>
        /// Método para criar uma venda para emitir uma NF de agregação de insumos
        /// </summary>
        private static Venda criarVendaEmissaoNFAgregacaoInsumos()
        {
            Venda vendaEmissaoNF = new Venda();
            vendaEmissaoNF.Caixa = Sistema.UltimoCaixa;
            //Verificamos o cliente que será o destinatário da nota, pois será diferente dependendo da rotina de negócio das lojas
            var retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCliente("Cliente", "Cliente2");
            //Só existe um caso de retorno de Cancelar que é para essa funcionalidade de emissão de NF de agregação de insumos, pois o cliente é obrigatório por regra
            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OperacaoSucesso)
            {
                return null;
            }
            Cliente cliente = retorno.Conteudo as Cliente;

            vendaEmissaoNF.Cliente = cliente;
            return vendaEmissaoNF;
        }
    }
}
