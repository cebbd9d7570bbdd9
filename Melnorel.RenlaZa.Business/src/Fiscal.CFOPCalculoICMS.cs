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
        public static string ObterCFOPItemVenda(ItemVenda itemVenda, bool informouUFClienteNF, bool notaAcobertamento, bool incluirPonto, TiposDocumentoFiscal tipoDocumentoFiscal = TiposDocumentoFiscal.Nenhum)
        {
            bool operacaoInterestadual = false;
            if (informouUFClienteNF)
            {
                string ufCliente = string.Empty;
                // Only a registered, non-preferential-consumer client with a city on its main
                // address supplies the state; otherwise a walk-in client's city is used. When
                // neither has a city, the state stays empty and the sale is treated as intrastate.
                if (itemVenda.Venda.Cliente != null && itemVenda.Venda.Cliente.Id > 0 && !((Data.Cliente)itemVenda.Venda.Cliente).ValidarClientePreferencialConsumidor() && itemVenda.Venda.Cliente.EnderecoPrincipal != null && itemVenda.Venda.Cliente.EnderecoPrincipal.Cidade != null)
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
                // On NF-e, a destination of EstabelecimentoContribuinte (TIPOLOCALDESTINOOPERACAONFEDESTINOUTRAUF profile)
                // keeps the operation internal even when the customer is in another UF.
                if (operacaoInterestadual && tipoDocumentoFiscal == TiposDocumentoFiscal.NFe
                    && obterTipoLocalDestinoOperacaoNFeDestinatarioOutraUF() == TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.EstabelecimentoContribuinte)
                    operacaoInterestadual = false;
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
        public static bool VerificarSeProdutoEhOleoLubrificanteComSubstituicaoTributaria(Data.Produto produto)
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
            List<Data.FichaPreConta> fichasPreContaAberto = FichaPreConta.RecuperarFichasConsumoAberto(dataMovimentoRZ.AddMilliseconds(-1));
            if (!Util.IsNullOrEmpty(fichasPreContaAberto))
            {
                foreach (Data.FichaPreConta ficha in fichasPreContaAberto)
                {
                    // Each tab becomes a sale, is paid in cash and is finalized. The first failure
                    // stops the remaining tabs and makes the return value false.
                    finalizarVendaPreContasOk = PreConta.EfetivarVendaPreConta(ficha, out _, out _);

                    if (!finalizarVendaPreContasOk)
                    {
                        break;
                    }

                    if (!PDV.FinalizarVendaPagamentoRapidoDinheiro())
                    {
                        finalizarVendaPreContasOk = false;
                        break;
                    }

                    bool cancelou = false;
                    bool operacaoFinalizada = false;
                    bool fecharCaixa = false;
                    // The call's return value overwrites the variable passed by reference, so only
                    // the returned value counts.
                    if (!(operacaoFinalizada = PDV.FinalizarOperacao(ref cancelou, ref operacaoFinalizada, ref fecharCaixa, false)))
                    {
                        finalizarVendaPreContasOk = false;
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
            if (DAO.Query<Data.Venda>(Sistema.Sessao).Count() > 0)
            {
                idUltimaVendaBD = DAO.Query<Data.Venda>(Sistema.Sessao).Max(v => v.Id);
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

                            Data.Cliente cliente = retorno.Conteudo as Data.Cliente;

                            //Emissão da NF 1 (simples remessa): para cada componente
                            var venda1 = new Data.Venda();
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
                            var venda2 = new Data.Venda();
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

                            // If this second note fails after the first was issued, the first is
                            // cancelled and the range is not saved, so the next run issues both
                            // notes again for the same sales.
                            var notaEmitida2 = NotaFiscalEletronica.EmitirNotaFiscalEletronica(venda2, "5926", false);
                            if (notaEmitida2 == null)
                            {
                                NotaFiscalEletronica.RealizarOperacaoNFe(notaEmitida1, "cancelar", out bool _);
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
        private static Data.Venda criarVendaEmissaoNFAgregacaoInsumos()
        {
            Data.Venda vendaEmissaoNF = new Data.Venda();
            vendaEmissaoNF.Caixa = Sistema.UltimoCaixa;
            //Verificamos o cliente que será o destinatário da nota, pois será diferente dependendo da rotina de negócio das lojas
            var retorno = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCliente("Cliente", "Cliente2");
            //Só existe um caso de retorno de Cancelar que é para essa funcionalidade de emissão de NF de agregação de insumos, pois o cliente é obrigatório por regra
            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OperacaoSucesso)
            {
                return null;
            }
            Data.Cliente cliente = retorno.Conteudo as Data.Cliente;

            vendaEmissaoNF.Cliente = cliente;
            return vendaEmissaoNF;
        }


        /// <summary>
        /// Unlike CalcularValoresICMSEfetivo, the kept fraction is not rounded on its own; only the
        /// result is rounded. Example: 200 with a reduction of 25 gives 150.00.
        /// </summary>
        public static double CalcularBaseCalculoICMSReduzida(double baseCalculoSemReducao, double percentualReducaoBaseCalculo)
        {
            return Math.Round(baseCalculoSemReducao * (100d - percentualReducaoBaseCalculo) / 100d, 2);
        }


        /// <summary>
        /// The rate is applied as a fraction without rounding; only the result is rounded to two
        /// decimals. A rate of 12.5 on a base of 100 therefore yields 12.50.
        /// </summary>
        public static double CalcularValorICMS(double valorBaseCalculo, double percentualICMS)
        {
            return Math.Round(valorBaseCalculo * percentualICMS / 100d, 2);
        }


        /// <summary>
        /// Returns null unless GerarTagsICMSDesoneradoNFCe allows the tags and the item is Normal,
        /// has a product with a benefit code, has a saved exemption reason and has a positive
        /// exempted ICMS rate. When a value is computed it is also stored in
        /// itemVenda.ValorICMSDesonerado; otherwise the item is left untouched.
        /// </summary>
        public static double? CalcularValoresICMSDesoneradoItemVenda(ItemVenda itemVenda)
        {
            double? valorICMSDesonerado = null;

            if (GerarTagsICMSDesoneradoNFCe())
            {
                if (itemVenda.Situacao == SituacoesItemVenda.Normal && itemVenda.Produto != null && !Util.IsNullOrTrimEmpty(itemVenda.Produto.CodigoBeneficioFiscal) &&
                    itemVenda.MotivoDesoneracaoICMS != null && itemVenda.MotivoDesoneracaoICMS.Id > 0 && itemVenda.PercentualICMSDesonerado.GetValueOrDefault() > 0)
                {
                    TiposTributacaoItemVenda tipoTributacao = itemVenda.TipoTributacao;
                    switch (tipoTributacao)
                    {
                        // Reduced-base items are computed only when the own-reduction percentage
                        // is positive. RJ uses its own formula and every other UF uses the default
                        // below.
                        case TiposTributacaoItemVenda.TributadoReducaoBaseCalculo:
                            if (itemVenda.PercentualReducaoBaseICMSDesoneradoProprio.GetValueOrDefault() > 0)
                            {
                                switch (Sistema.ObterUFRegistro())
                                {
                                    case "RJ":
                                        // Foi necessária a criação de uma validação aqui para Rio de Janeiro, pois a fórmula para Rio de Janeiro divergia da fórmula para o resto do Brasil (Mesmo parametrizando o CST e o CSOSN igual a 20 o verificador ainda sim acusava erro nesse caso)
                                        double baseCalculoRioDeJaneiro = itemVenda.ValorTotal;
                                        // Example: total 100 with exempted ICMS 18 plus FCP 2
                                        // gives 0.20, and a reduction of 50 gives 0.50. The result
                                        // is 100 × (1 − 0.20 × 0.50) / (1 − 0.20) − 100 = 112.50 −
                                        // 100 = 12.50.
                                        double aliquotaDesoneradoRio = (itemVenda.PercentualICMSDesonerado.GetValueOrDefault() + itemVenda.PercentualFCPDesonerado.GetValueOrDefault()) / 100;
                                        double aliquotaDesoneradoRioDeJaneiro = itemVenda.PercentualReducaoBaseICMSDesoneradoProprio.GetValueOrDefault() / 100;
                                        valorICMSDesonerado = Math.Round(baseCalculoRioDeJaneiro * (1 - (aliquotaDesoneradoRio * (1 - aliquotaDesoneradoRioDeJaneiro))) / (1 - aliquotaDesoneradoRio) - baseCalculoRioDeJaneiro, 2);
                                        break;
                                    default:
                                        // Default formula: full-rate ICMS on the whole total minus
                                        // the item's own rate on the base reduced by
                                        // PercentualReducaoICMS. Example: total 100, exempted
                                        // ICMS+FCP 20, reduction 50 and PercentualImposto 12 give
                                        // 20.00 − 6.00 = 14.00.
                                        double valorBaseCalculoDesonerado = itemVenda.ValorTotal;
                                        double baseCalculoDesonradoReduzida = CalcularBaseCalculoICMSReduzida(valorBaseCalculoDesonerado, itemVenda.PercentualReducaoICMS.GetValueOrDefault());
                                        double ValorNormalDesonerado = CalcularValorICMS(valorBaseCalculoDesonerado, itemVenda.PercentualICMSDesonerado.GetValueOrDefault() + itemVenda.PercentualFCPDesonerado.GetValueOrDefault());
                                        double valorDesoneradoFinal = CalcularValorICMS(baseCalculoDesonradoReduzida, itemVenda.PercentualImposto);
                                        valorICMSDesonerado = Math.Round(ValorNormalDesonerado - valorDesoneradoFinal, 2);
                                        break;
                                }
                                itemVenda.ValorICMSDesonerado = valorICMSDesonerado;
                            }
                            break;
                        case TiposTributacaoItemVenda.Substituicao:
                        case TiposTributacaoItemVenda.SubstituicaoReducaoBaseCalculo:
                            // Plain substitution is computed only outside RJ, while substitution
                            // with a reduced base is computed in every UF. The total is grossed up
                            // by the rate: 100 / (1 − 0.20) × 0.20 = 25.00. Any other tributation
                            // type returns null.
                            if ((itemVenda.TipoTributacao == TiposTributacaoItemVenda.Substituicao && Sistema.ObterUFRegistro() != "RJ") || itemVenda.TipoTributacao == TiposTributacaoItemVenda.SubstituicaoReducaoBaseCalculo)
                            {
                                double baseCalculoSubstituto = itemVenda.ValorTotal;
                                double aliquotaDesoneradoSubstituto = (itemVenda.PercentualICMSDesonerado.GetValueOrDefault() + itemVenda.PercentualFCPDesonerado.GetValueOrDefault()) / 100;
                                valorICMSDesonerado = Math.Round(baseCalculoSubstituto / (1 - aliquotaDesoneradoSubstituto) * aliquotaDesoneradoSubstituto, 2);
                                itemVenda.ValorICMSDesonerado = valorICMSDesonerado;
                            }
                            break;
                    }
                }
            }
            return valorICMSDesonerado;
        }


        /// <summary>
        /// Regras de ICMS Efetivo conforme Convênio ICMS 110/2016
        /// </summary>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static bool CalcularValoresICMSEfetivo(ItemVenda iv, out double percentualReducaoBaseCalculoEfetivo, out double valorBaseCalculoEfetivo, out double aliquotaICMSEfetiva, out double valorICMSEfetivo)
        {
            // Missing percentages count as zero. With no reduction the full ValorTotal is the
            // base; otherwise the kept fraction is first rounded to two decimals. Example: total
            // 200 with reduction 40 gives 200 × 0.60 = 120.00, and a rate of 18 gives 21.60.
            // Always returns true.
            aliquotaICMSEfetiva = iv.PercentualICMSEfetivo.GetValueOrDefault();
            percentualReducaoBaseCalculoEfetivo = iv.PercentualReducaoICMSEfetivo.GetValueOrDefault();
            if (percentualReducaoBaseCalculoEfetivo == 0d)
                valorBaseCalculoEfetivo = iv.ValorTotal;
            else
                valorBaseCalculoEfetivo = Math.Round(iv.ValorTotal * Math.Round((100 - percentualReducaoBaseCalculoEfetivo) / 100d, 2), 2);
            valorICMSEfetivo = Math.Round(valorBaseCalculoEfetivo * aliquotaICMSEfetiva / 100d, 2);

            return true;
        }


        /// <summary>
        /// Regras de Substituição Tributária por Retenção conforme Convênio ICMS 110/2016
        /// </summary>
        /// <param name="iv"></param>
        /// <returns></returns>
        internal static bool CalcularValoresICMSSTRetidosAnteriormente(ItemVenda iv, out double valorBaseCalculoICMSSTRetido, out double aliquotaConsumidorFinal, out double valorICMSSTRetido,
            out double valorBaseCalculoFCPSTRetido, out double aliquotaFCPSTRetido, out double valorFCPSTRetido, out double valorICMSSubstituto)
        {
            // PTN 007: Busca todos os itens de compra com este combustível (ou produto), com data de entrada entre hoje e 40 dias atrás
            // Faz o somatório da (quantidade comprada * preço de retenção do item de compra)
            // Tira a media valor total comprado pela quantidade total -> gerando as variáveis "valorBaseCalculoICMSSTRetido" e "valorBaseCalculoFCPSTRetido"
            // Pega soma do "ICMS proprio" "ICMS ST" de cada item de compra, faz média ponderada por quantidade e multipica pela quantidade de venda -> gerando variável "valorICMSSubstituto"
            // Consumidor final = soma de "ICMS + FCP atuais de substituição tributária do ItemVenda" -> gerando variaveis "aliquotaConsumidorFinal" e "aliquotaFCPSTRetido"

            Data.Compra compraAlias = null;

            IList<ItemCompra> lstComprasAnteriores;
            double somatorioQuantidade = 0d, somatorioPrecoRetencaoVezesQuantidade = 0d, mediaPrecoRetencao = 0d, variacao = 0d;
            double somatorioICMSProprio = 0d, somatorioICMSSubstituto = 0d, somatorioValorICMS = 0d, mediaVariacaoBCICMSST = 0d;
            // All outputs start at zero, so when no purchases fall in the window every value is 0.
            valorBaseCalculoICMSSTRetido = 0d; aliquotaConsumidorFinal = 0d; valorICMSSTRetido = 0d;
            valorBaseCalculoFCPSTRetido = 0d; aliquotaFCPSTRetido = 0d; valorFCPSTRetido = 0d;
            valorICMSSubstituto = 0d;

            // The window starts 40 days before today's midnight, and purchases whose DataMovimento
            // is at or after that point are included. Fuel items are matched by Combustivel and
            // all others by Produto, so a non-fuel item needs a Produto.
            DateTime dataInicialParaCalcularMedia = DateTime.Today.AddDays(-40);
            if (iv.Combustivel != null)
            {
                lstComprasAnteriores = Sistema.Sessao.QueryOver<ItemCompra>()
                                    .JoinAlias(i => i.Compra, () => compraAlias)
                                    .Where(i => i.Combustivel.Id == iv.Combustivel.Id)
                                    .And(() => compraAlias.DataMovimento >= dataInicialParaCalcularMedia)
                                    .List();
            }
            else
            {
                lstComprasAnteriores = Sistema.Sessao.QueryOver<ItemCompra>()
                                    .JoinAlias(i => i.Compra, () => compraAlias)
                                    .Where(i => i.Produto.Id == iv.Produto.Id)
                                    .And(() => compraAlias.DataMovimento >= dataInicialParaCalcularMedia)
                                    .List();
            }

            #region Parcela 1: "Média Ponderada do Preço de Retenção"
            if (!Util.IsNullOrEmpty(lstComprasAnteriores))
            {
                // Example: purchases of 100 units at PrecoRetencao 5.00 and 300 units at 5.40 give
                // 2120 / 400 = 5.30 as the base. This base is a per-unit value and is not
                // multiplied by the quantity sold.
                somatorioQuantidade = lstComprasAnteriores.Sum(i => i.Quantidade);
                somatorioPrecoRetencaoVezesQuantidade = lstComprasAnteriores.Sum(i => i.Quantidade * i.PrecoRetencao);
                mediaPrecoRetencao = Math.Round(somatorioPrecoRetencaoVezesQuantidade / somatorioQuantidade, 2);
                valorBaseCalculoICMSSTRetido = mediaPrecoRetencao;
                // With PercentualImposto 18 and FCP 2 the final-consumer rate is 20, so the
                // retained ICMS-ST is 5.30 × 20 / 100 = 1.06.
                aliquotaConsumidorFinal = Math.Round(iv.PercentualImposto + iv.PercentualFCP.GetValueOrDefault(), 2);
                valorICMSSTRetido = Math.Round((valorBaseCalculoICMSSTRetido * aliquotaConsumidorFinal / 100d), 2);

                // Mesma base de calculo do ICMS ST
                valorBaseCalculoFCPSTRetido = mediaPrecoRetencao;
                // The FCP part uses the same base with the FCP rate alone: 5.30 × 2 / 100 = 0.106,
                // rounded to 0.11.
                aliquotaFCPSTRetido = iv.PercentualFCP.GetValueOrDefault();
                valorFCPSTRetido = Math.Round((valorBaseCalculoICMSSTRetido * aliquotaFCPSTRetido / 100), 2);
                #endregion

                #region Parcela 2: "Variação entre a Parcela 1 e o Total (ICMSProprio+ICMSST) dos valores relativos ao ICMS-ST nas aquisições anteriores"
                // Sums own ICMS and ICMS-ST over all purchases, spreads the total per purchased
                // unit and then scales it by the quantity sold. Totals of 60 and 40 over 400 units
                // give 0.25 per unit, and 10 units sold give 2.50.
                somatorioICMSProprio = lstComprasAnteriores.Sum(i => i.ValorICMS);
                somatorioICMSSubstituto = lstComprasAnteriores.Sum(i => i.ValorICMSSubstituto);
                if (somatorioQuantidade > 0)
                    mediaVariacaoBCICMSST = (somatorioICMSProprio + somatorioICMSSubstituto) / somatorioQuantidade;

                valorICMSSubstituto = Math.Round(mediaVariacaoBCICMSST * iv.Quantidade, 2);
                #endregion
            }

            // Always returns true, so callers get the results only through the out values.
            return true;
        }


        /// <summary>
        /// Falls back to SemIdentificacao when there is no UF definition or it lists no main
        /// documents. Otherwise it returns the UF's configured level unchanged.
        /// </summary>
        public static NivelIdentificacaoConsumidor ObterNivelIdentificacaoConsumidorNFCeAcimaValorLimiteSemDestinatario()
        {
            NivelIdentificacaoConsumidor nivelIdentificacaoConsumidor = NivelIdentificacaoConsumidor.SemIdentificacao;

            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            if (criterioUF == null || criterioUF.DocumentosFiscaisPermitidos_Principal == null)
                return nivelIdentificacaoConsumidor;
            else
                return criterioUF.NivelIdentificacaoConsumidorParaNFCeAcimaValorLimiteSemDestinatario;
        }


        /// <summary>
        /// Returns the sale amount from which CPF or CNPJ is required. The default is 10000 for SAT
        /// and double.MaxValue for every other type, so those types never require identification
        /// because of the amount.
        /// </summary>
        public static double ObterValorMinimoExigenciaIdentificacaoCPFouCNPJ(TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            double valorMinimo = double.MaxValue;
            if (tipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                valorMinimo = 10000d;

            DefinicaoDocumentosFiscaisPermitidosPorUF criterioUF = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
            // A UF definition that has a main document list and a positive minimum replaces the
            // default for every document type, not only NFC-e. For example, a configured 200 is
            // returned for SAT as well.
            if (criterioUF == null || criterioUF.DocumentosFiscaisPermitidos_Principal == null)
                return valorMinimo;
            else if (criterioUF.ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ > 0d)
                return criterioUF.ValorMinimoNFCeExigenciaIdentificacaoCPFouCNPJ;
            else
                return valorMinimo;
        }


        /// <summary>
        /// True only for an ST tax code whose level-1 group is flagged Lubrificante; a product
        /// without a level-1 group gives false. ObterCFOPItemVenda uses this to give lubricants the
        /// fuel code.
        /// </summary>
        public static bool VerificarCTProdutoNivel1Lubrificante(Data.Produto produto)
        {
            return produto.CT.Equals(Util.GetId(TiposCodigoTributacao.SubstituicaoTributaria)) && (produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Lubrificante);
        }


        /// <summary>
        /// With EmitirNFCePeloMIDe set, the answer comes from ComunicacaoMID. Otherwise it comes
        /// from the UF definition's flag, and without a definition identification is not required.
        /// </summary>
        public static bool VerificarObrigatoriedadeIdentificacaoConsumidorEmissaoNFCeContingencia()
        {
            bool exigiraIdentificacaoConsumidor = false;
            if (Sistema.EmitirNFCePeloMIDe)
            {
                /*
                       A lista de UFs que exige a identificação do consumidor na emissão de NFC-e em contingência OFFLINE, conforme estipulado no
                       Manual de Especificações da SEFAZ A NFC-e, está listado no parametro fixo GERADFECONTIGENCIAIDTPCOMFLAG (atualmente este parametro contém AC|CE|ES|PB|RJ|RN|RS|TO), e verificado pelo MID.
                       Se houver alteração no Manual da SEFAZ, e atualizada essa listagem de UFs, atualizar o parametro fixo no MID!
                 */
                exigiraIdentificacaoConsumidor = ComunicacaoMID.VerificarUFExigeIdentificacaoConsumidorEmissaoNFCeContingencia();
            }
            else
            {
                DefinicaoDocumentosFiscaisPermitidosPorUF documentosFiscaisPermitidos = obterDocumentosFiscaisPermitidosPorUF(Sistema.Registro.UF);
                if (documentosFiscaisPermitidos != null)
                    exigiraIdentificacaoConsumidor = documentosFiscaisPermitidos.ExigirIdentificacaoConsumidorEmissaoNFCeContingencia;
            }
            return exigiraIdentificacaoConsumidor;
        }


        public static bool VerificarSeProdutoEhGLP(Data.Produto produto)
        {
            // A null ANP code is treated as empty and so never matches, and spaces around the
            // stored code are ignored.
            string codigoANP = (produto.CodigoANP ?? string.Empty).Trim();
            return codigoANP == "210203001";
        }



        /// <summary>
        /// Builds the list of UF-specific endpoints for sending PAF-ECF XMLs. Each entry has
        /// separate production and homologation addresses, each with the date from which it
        /// applies; only SC is listed.
        /// </summary>
        private static List<ConfiguracaoURLEnvioXMLsPAFECF> criarConfiguracaoURLsEnvioXMLsPAFECF()
        {
            List<ConfiguracaoURLEnvioXMLsPAFECF> lstURLsEnvio = new List<ConfiguracaoURLEnvioXMLsPAFECF>();
            lstURLsEnvio.Add(new ConfiguracaoURLEnvioXMLsPAFECF()
            {
                UF = "SC",
                URLWebServiceEnvioXMLs_Producao = "http://webservices.sef.sc.gov.br/wsDfeSiv/Recepcao.asmx",
                DataInicioEnvioArquivosParaWebServiceProducao = new DateTime(2018, 1, 8),
                URLWebServiceEnvioXMLs_Homologacao = "http://webservices.sathomologa.sef.sc.gov.br/wsDfeSiv/Recepcao.asmx",
                DataInicioEnvioArquivosParaWebServiceHomologacao = new DateTime(2017, 9, 20)
            }
            );
            return lstURLsEnvio;
        }


        /// <summary>
        /// Builds the PAF-ECF credential number for each UF. The numbers are kept as strings so
        /// that leading zeros survive, and their lengths differ from UF to UF.
        /// </summary>
        private static List<ControleNumeroCredenciamentoPAFECF> criarControleNumerosCredenciamentoPAFECFPorUF()
        {
            List<ControleNumeroCredenciamentoPAFECF> listaNumeroCredenciamento = new List<ControleNumeroCredenciamentoPAFECF>();
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "CE",
                NumeroCredenciamentoPAFECFNaSefaz = "5398"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "ES",
                NumeroCredenciamentoPAFECFNaSefaz = "0132010"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "MS",
                NumeroCredenciamentoPAFECFNaSefaz = "28371"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "MG",
                NumeroCredenciamentoPAFECFNaSefaz = "004545"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "PR",
                NumeroCredenciamentoPAFECFNaSefaz = "73052"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "PE",
                NumeroCredenciamentoPAFECFNaSefaz = "3003"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "RJ",
                NumeroCredenciamentoPAFECFNaSefaz = "65144"
            }
            );
            listaNumeroCredenciamento.Add(new ControleNumeroCredenciamentoPAFECF()
            {
                UF = "SC",
                NumeroCredenciamentoPAFECFNaSefaz = "1706900008334"
            }
            );
            return listaNumeroCredenciamento;
        }


        /// <summary>
        /// Resolves the per-UF definition and stores it in the cache. It first takes an entry
        /// whose UF matches ignoring case and surrounding spaces, and otherwise the entry named
        /// "Padrao". Once the cache holds a value, that value is returned while later calls pass
        /// the same UF or a blank one; another UF searches again. If the list is missing, uf is
        /// blank or neither entry exists, the method returns null and caches nothing, so the next
        /// call searches again.
        /// </summary>
        private static DefinicaoDocumentosFiscaisPermitidosPorUF obterDocumentosFiscaisPermitidosPorUF(string uf)
        {
            if (definicaoDocumentosFiscaisPermitidosPorUF == null ||
                (!Util.IsNullOrTrimEmpty(uf) && definicaoDocumentosFiscaisPermitidosPorUF.UF.ToUpper().Trim() != uf.ToUpper().Trim()))
            {
                if (Sistema.InformacoesAplicativo == null || Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF == null || Util.IsNullOrTrimEmpty(uf))
                    return null;

                definicaoDocumentosFiscaisPermitidosPorUF = Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF.FirstOrDefault(c => c.UF.ToUpper().Trim() == uf.ToUpper().Trim());
                if (definicaoDocumentosFiscaisPermitidosPorUF == null)
                    definicaoDocumentosFiscaisPermitidosPorUF = Sistema.InformacoesAplicativo.ControleDocumentosFiscaisPermitidosPorUF.FirstOrDefault(c => c.UF == "Padrao");
            }
            return definicaoDocumentosFiscaisPermitidosPorUF;
        }



        /// <summary>
        /// Reads the profile once and caches the result in the public field. A missing profile, or
        /// any value other than EstabelecimentoContribuinte's number, maps to OutroDestinatario, so
        /// the cache never returns to Nenhum on its own.
        /// </summary>
        private static TipoLocalDestinoOperacaoNFeDestinatarioOutraUF obterTipoLocalDestinoOperacaoNFeDestinatarioOutraUF()
        {
            if (tipoLocalDestinoOperacaoNFeDestinarioOutraUF == TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.Nenhum)
            {
                PerfilEmpresa perfilOperacaoEntreUFs = Sistema.Sessao.QueryOver<PerfilEmpresa>().Where(p => p.PerfilId == (int)PerfisLogicos.TipoLocalDestinoOperacaoNFeDestinoOutraUF).SingleOrDefault();
                if (perfilOperacaoEntreUFs == null)
                    tipoLocalDestinoOperacaoNFeDestinarioOutraUF = TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.OutroDestinatario;
                else
                    tipoLocalDestinoOperacaoNFeDestinarioOutraUF = Util.ToInt32(perfilOperacaoEntreUFs.Valor) == (int)TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.EstabelecimentoContribuinte ? TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.EstabelecimentoContribuinte : TipoLocalDestinoOperacaoNFeDestinatarioOutraUF.OutroDestinatario;
            }

            return tipoLocalDestinoOperacaoNFeDestinarioOutraUF;
        }
    }
}
