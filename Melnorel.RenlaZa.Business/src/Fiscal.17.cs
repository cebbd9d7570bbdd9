/*
 * Runs three fiscal routines for the point of sale, each driven by values stored with
 * Sistema.ObterInformacaoGeralSistema and Sistema.RegistrarValorInformacaoGeralSistema. The tank
 * report routine compares a stored month/year with the one derived from the movement date, asks
 * the user for physical measurements, prints the report, and stores the new month/year only after
 * a successful print. The tab routine finalises every still-open tab from before the movement day,
 * one at a time, through the normal sale, cash payment and operation-closing steps. The
 * aggregation routine reads stored "sale id|manual sale id" markers, totals the composite products
 * sold after them, expands those totals into component quantities, and issues two electronic
 * invoices. The markers advance only when both invoices are issued, so a failed run covers the
 * same range again.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region Métodos Internos (ClassNoPackage)

        /// <summary>
        /// Trata a impressão do Relatório de Estoque Físico dos Tanques na RZ.
        /// </summary>
        /// <param name="dataMovimentoReducaoZ">Data de movimento da Redução Z.</param>
        /// <param name="antesEmissaoRZ">Indica se o tratamento ocorre antes da emissão da Redução Z.</param>
        /// <returns>True se o relatório foi impresso ou não precisava ser impresso.</returns>
        internal static bool TratarImpressaoRelatorioMensalMedicaoFisicaTanquesPAFECF(System.DateTime dataMovimentoReducaoZ, bool antesEmissaoRZ)
        {
            // Outside the national standard version there is nothing to print, and true tells the
            // caller it may go on.
            if (!Sistema.VersaoClientePadraoNacional)
                return true;

            // When ObterQuantidadeBicos(false) reports zero, the report is treated as not required
            // and the caller may proceed.
            if (Bico.ObterQuantidadeBicos(false) == 0)
                return true;

            bool imprimirRelMedicaoFisicaTanques = false;
            string mesAnoFinalUltimaRZ = null;

            // Recupera o mês/ano da data de movimento da Redução Z
            if (dataMovimentoReducaoZ.Day == System.DateTime.DaysInMonth(dataMovimentoReducaoZ.Year, dataMovimentoReducaoZ.Month))
            {
                // On the last day of a month that month is the one being closed: day 31 of month 3
                // gives "03/yyyy".
                mesAnoFinalUltimaRZ = System.String.Format("{0:00}/{1:0000}", dataMovimentoReducaoZ.Month, dataMovimentoReducaoZ.Year);
            }
            else
            {
                // Any earlier day refers back to the previous month, so day 15 of month 4 also
                // gives "03/yyyy". AddMonths also rolls the year, so month 1 gives "12" of the
                // year before.
                System.DateTime dataMovimentoRZMesAnterior = dataMovimentoReducaoZ.AddMonths(-1);
                mesAnoFinalUltimaRZ = System.String.Format("{0:00}/{1:0000}", dataMovimentoRZMesAnterior.Month, dataMovimentoRZMesAnterior.Year);
            }

            // Recupera o Mês/Ano do registro de Informações Gerais
            string mesAnoFinalUltimaRZInformacaoGeral = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UltimoMesAnoPrintouMedicaoFisicaTanquesPAFECF);

            // Se não encontrou informações, ou algum dos mês/ano estão diferentes, seta em imprimir (ou é a primeira aplicação ou PAF-ECF está marcado e houve uma troca de chave)
            if (Util.IsNullOrTrimEmpty(mesAnoFinalUltimaRZInformacaoGeral) || (mesAnoFinalUltimaRZInformacaoGeral != mesAnoFinalUltimaRZ))
                imprimirRelMedicaoFisicaTanques = true;

            // The stored month/year equals the one just derived, so this month's report was
            // already printed and nothing more is needed.
            if (!imprimirRelMedicaoFisicaTanques)
                return true;

            bool imprimiuMedicoesFisicasTanques = false;
            System.Collections.Generic.List<Data.MedicaoFisica> medicoesFisicasTanques = null;
            // cancelarRz ends the method with false. reabrirMedicaoFisicaTanque keeps the
            // measurement prompt looping.
            bool reabrirMedicaoFisicaTanque = false, cancelarRz = false;

            do
            {
                // Both flags are cleared on every pass, so the loop ends unless the user declines
                // to cancel again.
                reabrirMedicaoFisicaTanque = false;
                cancelarRz = false;

                // Solicita a medição física dos tanques ao usuário
                Data.Interfaces.RetornoComunicacaoUsuario retUsu = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques(true);

                // Only an OK answer supplies measurements. Any other result leads to the
                // confirmation question below.
                if (retUsu.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                {
                    medicoesFisicasTanques = retUsu.Conteudo as System.Collections.Generic.List<Data.MedicaoFisica>;
                }
                else
                {
                    // The question is built in two parts because its ending depends on whether a
                    // Reduction Z is being blocked or sales are.
                    string mensagemPerguntaCancelamento = "De acordo com a legislação vigente (PAF-ECF), a medição física dos tanques é obrigatória na instalação do sistema e no encerramento de cada mês." + "\r\n"
                                                        + "Se a medição for cancelada agora, ";

                    // A real movement date together with antesEmissaoRZ means the caller is about
                    // to issue the Reduction Z. In every other case the warning is about query
                    // mode.
                    if ((dataMovimentoReducaoZ > System.DateTime.MinValue) && antesEmissaoRZ)
                        mensagemPerguntaCancelamento += "não será possível emitir a Redução Z." + "\r\n\r\n"
                                                      + "Deseja realmente cancelar?";
                    else
                        mensagemPerguntaCancelamento += "o sistema entrará em 'Modo Consulta' e não será possível efetuar vendas." + "\r\n\r\n"
                                                      + "Deseja realmente cancelar?";

                    // Yes confirms the cancellation. No sets the flag that reopens the measurement
                    // prompt.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemPerguntaCancelamento, TiposMensagem.Pergunta))
                        cancelarRz = true;
                    else
                        reabrirMedicaoFisicaTanque = true;
                }
            } while (reabrirMedicaoFisicaTanque);

            // Returning false here tells the caller that the user gave up the required
            // measurement.
            if (cancelarRz)
                return false;

            // The status panel stays up through the optional sync and the printing, and is hidden
            // once the print returns.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de estoque físico dos tanques");

            // Se foi emitida alguma venda no dia bem antes da RZ, consulta o ECF e sincroniza todos os cadastros antes de continuar o processo (Será sempre executado antes de emitir a RZ, seja na própria rotina de RZ, seja através da emissão de NF [que pula para RZ])
            // Obs: Como isso é feito antes de imprimir a RZ, verifico se o estado do ECF é de DescarregarRZ ou VendaEncerrada, neste caso até
            //      está em situação recomentada pelo guia para iniciar o processo de descarga ou logo após a mesma
            if ((ECF.ControleECF.DadosECF != null) && (!ECF.ControleECF.DadosECF.VerificouCadastrosECF))
                ComunicacaoECF.VerificarSincronismoDados();

            // The measurements collected in the loop are passed to the print. Its result decides
            // whether the month/year is recorded below.
            imprimiuMedicoesFisicasTanques = EstoqueTanqueCombustivel.ImprimirRelatorioGerencialMedicoesFisicasPAFECF(medicoesFisicasTanques);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // Se houve sucesso, atualiza mês/ano de impressão da medição na informações gerais do sistema
            if (imprimiuMedicoesFisicasTanques)
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.UltimoMesAnoPrintouMedicaoFisicaTanquesPAFECF, mesAnoFinalUltimaRZ);
            else
            {
                // The default wording refers to sales. It is replaced when the report was
                // requested right before a Reduction Z.
                string mensagemNaoPermitidoEmitirRZ = "realizar vendas";

                if (antesEmissaoRZ)
                    mensagemNaoPermitidoEmitirRZ = "emitir a Redução Z";

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um problema na impressão do relatório de estoque físico dos tanques." + "\r\n\r\n"
                                                                 + "Não será possível " + mensagemNaoPermitidoEmitirRZ + " até que esse relatório seja impresso.", TiposMensagem.Erro);
            }

            // After a print failure this returns false without recording the month/year, so the
            // next call prompts and prints again.
            return imprimiuMedicoesFisicasTanques;
        }

        /// <summary>
        /// Faz a efetivação de todas as PréContas em dias anteriores, que ainda não foram fechadas
        /// </summary>
        /// <param name="dataMovimentoRZ">Indica a data de 0:00 do dia de movimento</param>
        internal static bool BaixarPreContasAbertasDiaAnterior(System.DateTime dataMovimentoRZ)
        {
            // Without the national standard version, or with no registered tabs, there is nothing
            // to settle and true is returned.
            if (!Sistema.VersaoClientePadraoNacional || !Sistema.ExistemFichasCadastradas)
                return true;

            bool retorno = true;
            // This flag is raised for the whole batch and lowered after the loop, including when
            // the loop stops early.
            CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = true;

            // Forced lazy loading is enabled and the database session cleared before reading the
            // tabs. Both are restored or left as set once the loop ends.
            CacheDados.ForcarLazyLoad = true;
            DAO.ForcarLimpezaSessaoAcessoBancoDados();

            // One millisecond before the movement day's midnight is the last instant of the
            // previous day, so only tabs opened before the movement day are selected.
            System.Collections.Generic.List<FichaPreConta> fichasComConsumoAberto = FichaPreConta.RecuperarFichasConsumoAberto(dataMovimentoRZ.AddMilliseconds(-1));
            if (!Util.IsNullOrEmpty(fichasComConsumoAberto))
            {
                foreach (FichaPreConta ficha in fichasComConsumoAberto)
                {
                    string mensagem;
                    bool bicoInterditado;
                    // Efetiva Venda de Pré-Conta da Ficha atual
                    retorno = PreConta.EfetivarVendaPreConta(ficha, out mensagem, out bicoInterditado);

                    // A failed sale stops the batch, and the false result becomes the return
                    // value.
                    if (!retorno)
                        break;

                    // Passa para tela de Pagamento Rápido (Dinheiro)
                    if (!PDV.FinalizarVendaPagamentoRapidoDinheiro())
                    {
                        retorno = false;
                        break;
                    }

                    // Finaliza operação evitando que continue na tela de PDV
                    bool continuaNaOperacaoAnterior = false, operadorTrocado = false;
                    bool abriuNovaOperacao = false;
                    // Closing with false keeps the flow from staying on the sale screen, so the
                    // next tab starts from a closed operation.
                    if (!PDV.FinalizarOperacao(ref continuaNaOperacaoAnterior, ref operadorTrocado, ref abriuNovaOperacao, false))
                    {
                        retorno = false;
                        break;
                    }
                }
            }

            // Cleared here rather than per tab, because every tab in the batch runs under the
            // automatic-print flag.
            CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = false;

            CacheDados.ForcarLazyLoad = false;

            // A failure of any step for the last tab handled is reported here as false.
            return retorno;
        }
        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Emite as notas de agregação dos insumos dos produtos compostos vendidos desde a última emissão
        /// </summary>
        public static void EmitirNFAgregacaoInsumos()
        {
            // Zero markers mean no earlier issue is recorded, so every sale with an id above zero
            // is eligible.
            int idVendaUltimaEmissaoNFAgregacaoInsumos = 0;
            int idVendaLancamentoManualUltimaEmissaoNFAgregacaoInsumos = 0;

            string nfsEmitidas = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NFsDeAgregacaoEmitidas);
            if (!Util.IsNullOrTrimEmpty(nfsEmitidas))
            {
                // The stored value has the form "saleId|manualSaleId". Any other shape leaves both
                // markers at zero.
                string[] idsVendaEVendaConsignacao = nfsEmitidas.Split('|');
                if (idsVendaEVendaConsignacao.Length == 2)
                {
                    idVendaUltimaEmissaoNFAgregacaoInsumos = Util.ToInt32(idsVendaEVendaConsignacao[0]);
                    idVendaLancamentoManualUltimaEmissaoNFAgregacaoInsumos = Util.ToInt32(idsVendaEVendaConsignacao[1]);
                }
            }

            bool emitiuNota = false;
            int idUltimaVendaBD = 0;
            int idUltimaVendaLancamentoManualBD = 0;
            List<ItemVenda> itensVenda = new List<ItemVenda>();
            List<ItemVendaLancamentoManual> itensVendaLancManual = new List<ItemVendaLancamentoManual>();

            // Recupera o último ID de Venda gravada no BD
            if (DAO.Query<Venda>(Sistema.Sessao).Count() > 0)
                idUltimaVendaBD = DAO.Query<Venda>(Sistema.Sessao).Max(v => v.Id);

            // Each Count check guards the Max that follows, because Max has no value over an empty
            // table.
            if (DAO.Query<VendaLancamentoManual>(Sistema.Sessao).Count() > 0)
                idUltimaVendaLancamentoManualBD = DAO.Query<VendaLancamentoManual>(Sistema.Sessao).Max(v => v.Id);

            // Only active items of active sales are eligible, and only for products with a kit
            // type and at least one component. They must also fall between the stored marker,
            // exclusive, and the current maximum id, inclusive.
            if (DAO.Query<ItemVenda>(Sistema.Sessao).Count() > 0)
            {
                itensVenda = DAO.Query<ItemVenda>(Sistema.Sessao)
                                .Where(iv => iv.Venda.Id > idVendaUltimaEmissaoNFAgregacaoInsumos
                                          && iv.Venda.Id <= idUltimaVendaBD
                                          && iv.SituacaoNumerica == 1
                                          && iv.Venda.SituacaoNumerica == 1
                                          && iv.Produto != null
                                          && iv.Produto.Id > 0
                                          && iv.Produto.TipoKitProdutosNumerico != 0
                                          && iv.Produto.QuantidadeComponentes > 0)
                                .ToList();
            }
            // Manual sale items use the same id window and product filter but have no status
            // condition.
            if (DAO.Query<ItemVendaLancamentoManual>(Sistema.Sessao).Count() > 0)
            {
                itensVendaLancManual = DAO.Query<ItemVendaLancamentoManual>(Sistema.Sessao)
                                          .Where(iv => iv.VendaLancamentoManual.Id > idVendaLancamentoManualUltimaEmissaoNFAgregacaoInsumos
                                                    && iv.VendaLancamentoManual.Id <= idUltimaVendaLancamentoManualBD
                                                    && iv.Produto != null
                                                    && iv.Produto.Id > 0
                                                    && iv.Produto.TipoKitProdutosNumerico != 0
                                                    && iv.Produto.QuantidadeComponentes > 0)
                                          .ToList();
            }

            // Neither list has items when nothing composite was sold since the markers. The method
            // then falls through to the "nothing to issue" message.
            if (!Util.IsNullOrEmpty(itensVenda) || !Util.IsNullOrEmpty(itensVendaLancManual))
            {
                // Captura as quantidades vendidas de produtos compostos por ID
                Dictionary<int, double> qtdTotalVendidaPorProdutoComposto = new Dictionary<int, double>();

                // Quantities from both sources are summed per composite product id into one
                // dictionary.
                foreach (var iv in itensVenda)
                {
                    if (!qtdTotalVendidaPorProdutoComposto.ContainsKey(iv.Produto.Id))
                        qtdTotalVendidaPorProdutoComposto.Add(iv.Produto.Id, 0);

                    // Each running total is rounded to three decimals. For example, 1.25 and
                    // 0.3335 of the same product total 1.584.
                    qtdTotalVendidaPorProdutoComposto[iv.Produto.Id] = System.Math.Round(qtdTotalVendidaPorProdutoComposto[iv.Produto.Id] + iv.Quantidade, 3);
                }

                foreach (var iv in itensVendaLancManual)
                {
                    if (!qtdTotalVendidaPorProdutoComposto.ContainsKey(iv.Produto.Id))
                        qtdTotalVendidaPorProdutoComposto.Add(iv.Produto.Id, 0);

                    qtdTotalVendidaPorProdutoComposto[iv.Produto.Id] = System.Math.Round(qtdTotalVendidaPorProdutoComposto[iv.Produto.Id] + iv.Quantidade, 3);
                }

                // A non-empty dictionary here is certain, since at least one list had items, but
                // the check is kept before querying components.
                if (!Util.IsNullOrEmpty(qtdTotalVendidaPorProdutoComposto))
                {
                    // Recupera lista de componentes
                    List<Componente> componentes = DAO.Query<Componente>(Sistema.Sessao)
                                                                     .Where(c => qtdTotalVendidaPorProdutoComposto.Keys.Contains(c.ProdutoPai.Id))
                                                                     .ToList();

                    if (!Util.IsNullOrEmpty(componentes))
                    {
                        // A component used by several composites collects one total across all of
                        // them.
                        Dictionary<int, double> qtdTotalVendidaPorProdutoComponente = new Dictionary<int, double>();

                        // Soma as quantidades vendidas dos componentes de produtos compostos ao longo dos itens
                        foreach (Componente comp in componentes)
                        {
                            if (!qtdTotalVendidaPorProdutoComponente.ContainsKey(comp.ProdutoComponente.Id))
                                qtdTotalVendidaPorProdutoComponente.Add(comp.ProdutoComponente.Id, 0);

                            // Each row adds its per-unit quantity times its parent's sold total,
                            // rounded to three decimals. If parent A sold 2.5 with 0.4 of X per
                            // unit, and parent B sold 2 with 1.25 of X per unit, X totals 1.0 +
                            // 2.5 = 3.5.
                            qtdTotalVendidaPorProdutoComponente[comp.ProdutoComponente.Id] = System.Math.Round(qtdTotalVendidaPorProdutoComponente[comp.ProdutoComponente.Id] + System.Math.Round(comp.Quantidade * qtdTotalVendidaPorProdutoComposto[comp.ProdutoPai.Id], 3), 3);
                        }

                        if (!Util.IsNullOrEmpty(qtdTotalVendidaPorProdutoComponente))
                        {
                            // Vai emitir NFs de Agregação de Insumos
                            emitiuNota = true;

                            // Tenta recuperar cliente
                            Data.Interfaces.RetornoComunicacaoUsuario retCliente = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCliente("NFs de Agregação de Insumos", "Selecione o cliente destinatários das NFs de agregação de insumos");
                            // Without a selected client no invoice is issued and the markers stay
                            // as they were.
                            if (!retCliente.Resultado.Equals(Data.Interfaces.TiposRetornoComunicacaoUsuario.OK))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para emitir as NFs é necessário selecionar o cliente destinatário", TiposMensagem.Informacao);
                                return;
                            }

                            var cliente = retCliente.Conteudo as Cliente;

                            // Cria instância de Venda para os itens de produtos simples
                            var vdProdSimples = new Venda();
                            // Both invoices go to the same client and are linked to
                            // Sistema.UltimoCaixa.
                            vdProdSimples.Caixa = Sistema.UltimoCaixa;
                            vdProdSimples.Cliente = cliente;

                            // Cria item
                            foreach (var qtdComponente in qtdTotalVendidaPorProdutoComponente)
                            {
                                var iv = new ItemVenda();
                                iv.Situacao = SituacoesItemVenda.Ativo;
                                // Any Componente row with this component id yields the same
                                // product entity.
                                iv.Produto = componentes.First(c => c.ProdutoComponente.Id == qtdComponente.Key).ProdutoComponente;
                                iv.Quantidade = qtdComponente.Value;
                                // Component lines are priced at cost with three decimals. When
                                // that is zero or negative, the cash sale price is used instead,
                                // and a missing one becomes 0.
                                iv.PrecoUnitario = iv.Produto.PrecoCusto3CasasDecimais;
                                if (iv.PrecoUnitario <= 0)
                                    iv.PrecoUnitario = iv.Produto.PrecoVendaVista.GetValueOrDefault();
                                // The line total comes from Venda.CalcularValorTotalItem, with
                                // rounding decided by
                                // Sistema.VerificarNecessidadeArredondarValorTotalItem for this
                                // item.
                                iv.ValorTotal = Venda.CalcularValorTotalItem(iv.Quantidade, iv.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(iv.TipoEntidade, iv.AditivoReagente));
                                iv.Venda = vdProdSimples;

                                vdProdSimples.Itens.Add(iv);
                            }

                            // The component invoice is issued first with code "1926". A null
                            // result ends the method before the composite invoice is built.
                            var nf = NotaFiscalEletronica.EmitirNotaFiscalEletronica(vdProdSimples, "1926", false);

                            // Returning here leaves the markers unchanged, so the same sales are
                            // counted again on the next run.
                            if (nf == null)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível emitir as NFs de agregação de insumos", TiposMensagem.Erro);
                                return;
                            }

                            // Cria instância de Venda para os itens de produtos compostos
                            var vdProdComposto = new Venda();
                            vdProdComposto.Caixa = Sistema.UltimoCaixa;
                            vdProdComposto.Cliente = cliente;

                            // One line is added per composite product, carrying the combined
                            // quantity from both sale sources.
                            foreach (var qtdProduto in qtdTotalVendidaPorProdutoComposto)
                            {
                                var iv = new ItemVenda();
                                iv.Situacao = SituacoesItemVenda.Ativo;
                                // The parent product is taken from any component row whose parent
                                // matches the key.
                                iv.Produto = componentes.First(c => c.ProdutoPai.Id == qtdProduto.Key).ProdutoPai;
                                iv.Quantidade = qtdProduto.Value;
                                // Composite lines always use the cash sale price, with no cost
                                // fallback.
                                iv.PrecoUnitario = iv.Produto.PrecoVendaVista.GetValueOrDefault();
                                iv.ValorTotal = Venda.CalcularValorTotalItem(iv.Quantidade, iv.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(iv.TipoEntidade, iv.AditivoReagente));
                                iv.Venda = vdProdComposto;

                                vdProdComposto.Itens.Add(iv);
                            }

                            // The composite invoice uses code "5926". Reaching the marker update
                            // below requires both invoices to have been returned.
                            nf = NotaFiscalEletronica.EmitirNotaFiscalEletronica(vdProdComposto, "5926", false);

                            // If this second issue fails, the component invoice has already been
                            // issued, but the markers still hold their old values.
                            if (nf == null)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível emitir as NFs de agregação de insumos", TiposMensagem.Erro);
                                return;
                            }

                            // Se agregou os insumos com sucesso, atualiza o Id da última venda na Informação Geral
                            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NFsDeAgregacaoEmitidas, string.Format("{0}|{1}", idUltimaVendaBD, idUltimaVendaLancamentoManualBD));
                        }
                    }
                }
            }

            // emitiuNota is set only when component totals exist. Early returns after that point
            // skip this message.
            if (!emitiuNota)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não há nenhuma nota de agregação a ser emitida, pois não foi vendido nenhum produto composto desde a última emissão.", TiposMensagem.Informacao);
            }
        }

        /// <summary>
        /// Cria e retorna componente Venda para emissão de NFA.
        /// </summary>
        /// <returns>Uma instância de Venda com caixa e cliente setados, se o usuário selecionar uma opção de cliente válida.</returns>
        private static Venda criarVendaEmissaoNFAgregacaoInsumos()
        {
            // The sale is linked to Sistema.UltimoCaixa before the client prompt, the same way
            // both invoice sales are set up above.
            var v = new Venda();
            v.Caixa = Sistema.UltimoCaixa;

            var retornoCliente = Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoCliente("Cliente", "Cliente2");

            // Any answer other than OK yields null, so callers must check for null before use.
            if (retornoCliente.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                return null;

            var cliente = retornoCliente.Conteudo as Data.Cliente;
            v.Cliente = cliente;
            
            // Only the cashier and the client are set. The item list is left for the caller to
            // fill.
            return v;
        }

        #endregion
    }
}
