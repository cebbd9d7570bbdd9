/*
 * Works out and prints fuel "remaining balance" receipts, and prints receipts for fuelings still
 * pending at the automation, by turning nozzle totalizer readings and sale records into sale items
 * passed to Venda.ImprimirCupomAutomatico. The PAF-ECF routine keeps one
 * ControleCupomRemanescentePAFECF record per nozzle, holding the previous totalizer, its timestamp
 * and the last ids already counted. Each run takes those as lower limits and the caller's ids as
 * upper limits, subtracts everything already accounted for from the totalizer rise, prints a
 * receipt for what is left, and saves the new limits. tratarItensCupomRemanescente nets negative
 * balances against positive ones before quantities are rebuilt, and the informative grid shows the
 * original nozzle balances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        #region Apresentacao/Tratamento de saldos e cupom remanescente dos bicos

        /// <summary>
        /// Shows the nozzle balances held in saldosRemanescentesOriginaisBicos in a read-only grid
        /// with only a Close button, and always returns null. The params object[] signature lets a
        /// caller pass nothing or a single flag; when the first argument is true, a sentence saying
        /// there are no valid balances to print is added to the grid message.
        /// </summary>
        private static object apresentarSaldosRemanescentesOriginaisBicos(params object[] parametros)
        {
            Boolean imprimirCupomComotExistenteMas_Invalidos = false;

            // With no arguments the flag stays false; a first argument that is not a Boolean also
            // gives false, because the "as Boolean?" cast yields null and GetValueOrDefault turns
            // it into false.
            if (!Util.IsNullOrEmpty(parametros))
            {
                imprimirCupomComotExistenteMas_Invalidos = (parametros[0] as Boolean?).GetValueOrDefault();
            }

            // Each Propriedade is a property path read from every item in the grid's list, so
            // these strings must follow any rename in ItemSaldoCupomRemanescente,
            // ItemVendaResumido or ItemVenda. Quantities and unit price show 3 decimals; the money
            // value shows 2.
            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao() { Descricao = "Bico", Propriedade = "ItemVendaResumido.ItemVenda.Bico.BicoFormatado", LarguraMinima = 43, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Combustível", Propriedade = "ItemVendaResumido.Descricao", LarguraMinima = 250, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Un", Propriedade = "ItemVendaResumido.ItemVenda.Combustivel.Tipo.SiglaUnidadeMedida", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Qtd Vendas (Enc)", Propriedade = "QtdVendasEncerrante", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.Moeda, NumeroCasasDecimais = 3 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Qtd Vendas (ECF)", Propriedade = "QtdVendasECF", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.Moeda, NumeroCasasDecimais = 3 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Qtd Saldo", Propriedade = "QtdSaldo", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.Moeda, NumeroCasasDecimais = 3 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Preço (R$)", Propriedade = "ItemVendaResumido.ItemVenda.PrecoUnitario", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Moeda, NumeroCasasDecimais = 3 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Valor Saldo (R$)", Propriedade = "ItemVendaResumido.ValorTotalBruto", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.Valor, NumeroCasasDecimais = 2 });

            CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Saldo Remanescente", colunas, saldosRemanescentesOriginaisBicos, "Confira abaixo os saldos remanescentes dos bicos." + ((imprimirCupomComotExistenteMas_Invalidos) ? " Não existem saldos válidos para a impressão do cupom." : String.Empty), BotoesMensagem.Fechar);

            return null;
        }

        /// <summary>
        /// Changes the items in place and returns the same list instance. Balances are first netted
        /// within each fuel and sale-type group, then every item's quantity is adjusted and its
        /// sale item rebuilt from it.
        /// </summary>
        static List<ItemSaldoCupomRemanescente> tratarItensCupomRemanescente(List<ItemSaldoCupomRemanescente> itensCupomRemanescente)
        {
            // The group key joins the fuel Id padded to four digits with the nozzle sale type
            // padded to two, for example fuel 7 and sale type 1 give "0007-01"; a null sale type
            // counts as 0. Nozzles of the same fuel but different sale types therefore never
            // offset each other.
            foreach (var itensPorProdutoTipoVenda in itensCupomRemanescente.GroupBy(i => String.Format("{0:0000}-{1:00}", i.ItemVendaResumido.ItemVenda.Combustivel.Id, i.ItemVendaResumido.ItemVenda.Bico.TipoVenda.GetValueOrDefault())))
            {
                List<ItemSaldoCupomRemanescente> itensProduto = itensPorProdutoTipoVenda.ToList();

                // Groups where no balance is negative are left as they are, so netting happens
                // only where a shortfall exists.
                if (itensProduto.Any(i => (i.QtdSaldo < 0)))
                {
                    // Each positive balance absorbs negatives in list order. Example: positive
                    // 5.000 with negatives -2.000 then -4.000; the first gives 2 <= 5, so positive
                    // 3.000 and negative 0; the second gives 4 > 3, so negative -4 + 3 = -1.000
                    // and positive 0. Once a positive reaches 0, later negatives go through the
                    // else branch unchanged.
                    foreach (ItemSaldoCupomRemanescente itemSaldoPositivo in itensProduto)
                    {
                        if (itemSaldoPositivo.QtdSaldo <= 0)
                            continue;

                        foreach (var itemSaldoNegativo in itensProduto)
                        {
                            if (itemSaldoNegativo.QtdSaldo >= 0)
                                continue;

                            // When the shortfall equals the positive balance, both end at zero.
                            // Rounding always uses the positive item's nozzle decimal count, even
                            // for the negative item.
                            if (Math.Abs(itemSaldoNegativo.QtdSaldo) <= itemSaldoPositivo.QtdSaldo)
                            {
                                itemSaldoPositivo.QtdSaldo = Math.Round(itemSaldoPositivo.QtdSaldo - Math.Abs(itemSaldoNegativo.QtdSaldo), itemSaldoPositivo.ItemVendaResumido.ItemVenda.Bico.NumeroCasasDecimaisEncerrante);
                                itemSaldoNegativo.QtdSaldo = 0;
                            }
                            else
                            {
                                itemSaldoNegativo.QtdSaldo = Math.Round(itemSaldoNegativo.QtdSaldo + itemSaldoPositivo.QtdSaldo, itemSaldoPositivo.ItemVendaResumido.ItemVenda.Bico.NumeroCasasDecimaisEncerrante);
                                itemSaldoPositivo.QtdSaldo = 0;
                            }
                        }
                    }
                }
            }

            // Runs over every item, including those in groups that needed no netting, so each
            // quantity passes through the PFWin adjustment.
            foreach (ItemSaldoCupomRemanescente itemSaldoCupomRemanescente in itensCupomRemanescente)
            {
                // QtdSaldo is replaced by the value adjusted to the PFWin calculation.
                itemSaldoCupomRemanescente.QtdSaldo = acertarQtdSaldoRemanescenteConformeCalculoPFWin(itemSaldoCupomRemanescente.QtdSaldo, itemSaldoCupomRemanescente.ItemVendaResumido.ItemVenda.PrecoUnitario, itemSaldoCupomRemanescente.ItemVendaResumido.ItemVenda.Bico.Id);

                // Replaces the sale item with a fresh one whose Quantidade is the adjusted
                // balance. Only fuel, nozzle and unit price are carried over from the old
                // ItemVenda; anything else it held is left at the new object's defaults.
                itemSaldoCupomRemanescente.ItemVendaResumido = new ItemVendaResumido(new ItemVenda()
                {
                    Quantidade = itemSaldoCupomRemanescente.QtdSaldo,
                    Combustivel = itemSaldoCupomRemanescente.ItemVendaResumido.ItemVenda.Combustivel,
                    Bico = itemSaldoCupomRemanescente.ItemVendaResumido.ItemVenda.Bico,
                    PrecoUnitario = itemSaldoCupomRemanescente.ItemVendaResumido.ItemVenda.PrecoUnitario
                });
            }

            return itensCupomRemanescente;
        }
        #endregion

        /// <summary>
        /// Refreshes the nozzle totalizers for the given till and reason, then hands the readings
        /// to TratarEmissaoCupomRemanescente while a processing status is shown.
        /// </summary>
        public static void ConsultarEncerrantesEImprimirCupomRemanescente(Caixa caixaAtual, MotivosSolicitacaoEncerrantes motivoSolicitacaoEncerrantes, String tituloJanela)
        {
            List<EncerranteTurno> encerrantesBicos = AtualizarEncerrantesBicosTurno(caixaAtual, motivoSolicitacaoEncerrantes, tituloJanela, true, false);

            // A null or empty result ends the call before any status is opened, so nothing has to
            // be hidden.
            if (Util.IsNullOrEmpty(encerrantesBicos))
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Calculando saldos remanescentes");
            TratarEmissaoCupomRemanescente(encerrantesBicos, true, true);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        #region Métodos responsáveis pela impressão de cupons fiscais de abastecimentos pendentes no PAF-ECF

        /// <summary>
        /// Convenience overload for callers that do not need the ids of the generated sales; its
        /// result is the same Boolean as the full overload.
        /// </summary>
        public static Boolean ImprimirCuponsAbastecimentosPendentesPAFECF(List<AbastecimentoPendente> abastecimentosPendentes)
        {
            List<Int32> idsVendasGeradas = new List<Int32>();
            return ImprimirCuponsAbastecimentosPendentesPAFECF(abastecimentosPendentes, out idsVendasGeradas);
        }

        /// <summary>
        /// Returns true when there is nothing to do or when every permitted pending fueling was
        /// printed; returns false after the first failed print, leaving later fuelings unprinted.
        /// idsVendasGeradas receives the sale ids in print order and is always a new list, empty on
        /// the early returns.
        /// </summary>
        public static Boolean ImprimirCuponsAbastecimentosPendentesPAFECF(List<AbastecimentoPendente> abastecimentosPendentes, out List<Int32> idsVendasGeradas)
        {
            idsVendasGeradas = new List<Int32>();

            // On non-national client versions the call succeeds at once with an empty id list.
            if (!Sistema.VersaoClientePadraoNacional)
            {
                // Para versão genéricas não há nada a ser tratado
                return true;
            }

            // Both null and empty lists count as nothing pending.
            if (Util.IsNullOrEmpty(abastecimentosPendentes))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();// O processamento foi aberto antes de chamar esse método
                return true;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo cupons dos abastecimentos pendentes");
            // Baixar ("estornar") todos os abastecimentos pendentes nos ECFs correspondentes
            List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> resultadoBaixaAbastecimentosPendentes = VerificarSituacaoAbastecimentosPendentes(abastecimentosPendentes);

            // Indicar que esse processo de baixa está sendo feito automaticamente
            BaixandoAutomaticamenteAbastecimento = true;

            // Emitir os cupons fiscais dos abastecimentos pendentes
            Boolean venda_Em_Execucao = false;
            try
            {
            // Results whose VendaPermitida is false are skipped without a message and do not
            // affect the return value.
            foreach (ResultadoSolicitacaoAcessoExclusivoAbastecimento resultadoBaixaAbastecimentoPendente in resultadoBaixaAbastecimentosPendentes)
            {
                if (resultadoBaixaAbastecimentoPendente.VendaPermitida)
                {
                    // The status text is shown again before each receipt, not only once before the
                    // loop.
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo cupons dos abastecimentos pendentes");

                    // Quantity is derived from the fueling's total value and unit price, so the
                    // printed amount matches the recorded total value rather than a measured
                    // volume.
                    double quantidade = PDV.CalcularQuantidadeUsandoTruncamentoValores(resultadoBaixaAbastecimentoPendente.Abastecimento.ValorTotal, resultadoBaixaAbastecimentoPendente.Abastecimento.PrecoUnitario);
                    ItemVendaResumido itemVendaComAbsPendente = new ItemVendaResumido(new ItemVenda()
                    {
                        AbastecimentoAutomacao = ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(resultadoBaixaAbastecimentoPendente.Abastecimento),
                        Quantidade = quantidade,
                        Combustivel = resultadoBaixaAbastecimentoPendente.Abastecimento.Combustivel,
                        Bico = resultadoBaixaAbastecimentoPendente.Abastecimento.Bico,
                        PrecoUnitario = resultadoBaixaAbastecimentoPendente.Abastecimento.PrecoUnitario
                    });

                    DetalhePagamentoCartao detalheCartao = null;
                    // A card payment detail is attached only when the automation record exists and
                    // has an integrated payment code above zero; otherwise null is passed and the
                    // receipt is printed without it.
                    if (itemVendaComAbsPendente.ItemVenda.AbastecimentoAutomacao != null && itemVendaComAbsPendente.ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado > 0)
                    {
                        detalheCartao = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(itemVendaComAbsPendente.ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado, itemVendaComAbsPendente.ItemVenda.AbastecimentoAutomacao.NSUTransacaoSistemaIntegrado);
                    }

                    ResultadoMetodo resultadoImpressaoCupomAutomatico = Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido>() { itemVendaComAbsPendente }, TiposVenda.Abastecimento, Sistema.UltimoCaixa, detalheCartao, false);
                    if (resultadoImpressaoCupomAutomatico.Sucesso)
                    {
                        // The print result object is turned into text and then into the Int32 sale
                        // id.
                        idsVendasGeradas.Add(Util.ToInt32(resultadoImpressaoCupomAutomatico.Resultado.ToString()));
                    }
                    else
                    {
                        // On failure the status is hidden before the error message is shown, and
                        // the loop stops; fuelings after this one are not attempted.
                        venda_Em_Execucao = true;
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir os cupons fiscais com os abastecimentos pendentes." + (Util.IsNullOrTrimEmpty(resultadoImpressaoCupomAutomatico.Mensagem) ? String.Empty : "\r\n\r\nDetalhes:\r\n" + resultadoImpressaoCupomAutomatico.Mensagem), TiposMensagem.Erro);
                        break;
                    }
                }
            }
            }
            finally
            {
                // Resetting in finally keeps BaixandoAutomaticamenteAbastecimento from staying
                // true if a print throws.
                BaixandoAutomaticamenteAbastecimento = false;
            }

            // The failure path has already hidden the status, so it is hidden here only after a
            // full run.
            if (!venda_Em_Execucao)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            return !venda_Em_Execucao;
        }
        #endregion

        #region Métodos para o PAF-ECF

        #region Métodos que tratam a emissão do cupom de saldo remanescente PAF-ECF

        /// <summary>
        /// The four id parameters are the upper limits for this period, and the saved control
        /// records provide each nozzle's lower limits. idsVendasGeradasBaixaAbastecimentosPendentes
        /// is passed on to the query for ECF sales.
        /// </summary>
        internal static void TratarEmissaoCuponsSaldoRemanescentePAFECF(List<AbastecimentoPendente> abastecimentosPendentes, List<UltimoEncerranteBico> ultimosEncerrantesBicos, Int32 idUltimaVendaAConsiderar, Int32 idUltimaVendaLancamentoManualAConsiderar, Int32 idUltimaAfericaoAConsiderar, Int32 idUltimaManutencaoBicoAConsiderar, List<Int32> idsVendasGeradasBaixaAbastecimentosPendentes)
        {
            // Runs only under general PAF-ECF or when the registered UF is "MG" or "SC"; otherwise
            // nothing is calculated or saved.
            if (!CacheDados.PafEcfGeral && Sistema.Registro.UF != "MG" && Sistema.Registro.UF != "SC")
                return;

            // These early returns come before the status is shown, so there is nothing to hide.
            if (Util.IsNullOrEmpty(CacheDados.ListaBicosDisponiveisParaVendaNestePDV))
                return;

            if (Sistema.UltimoCaixa == null || Sistema.UltimoCaixa.Status == TiposStatusCaixa.Fechado)
                return;

            if (Util.IsNullOrEmpty(ultimosEncerrantesBicos))
                return;

            Util.GerarLog(TiposLog.Avisos, "Iniciando tratamento do cupom de saldo remanescente na RZ - PAF-ECF");

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando saldo remanescente dos bicos");

            List<Bico> bicosDisponiveisPDV = CacheDados.ListaBicosDisponiveisParaVendaNestePDV;

            // Caso esteja ativa na configuração a função "REJEITAR SALDO REMANESCENTE INCONSISTENTE", eliminar previamente os bicos que tenham divergência de encerrante 
            // (que é apresentado a partir da aba Abastecimento ao clicar sobre o ícone de alerta daqueles bicos divergentes)
            if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.RejeitarSaldoRemanescenteInconsistente))
                bicosDisponiveisPDV = FiltrarBicosSemDivergenciaEncerrante(bicosDisponiveisPDV);

            // The list can become empty here after filtering; the status already opened is hidden
            // before returning.
            if (Util.IsNullOrEmpty(bicosDisponiveisPDV))
            {
                Util.GerarLog(TiposLog.Avisos, "Abortando cálculo de saldo remanescente PAF-ECF por não haver nenhum bico disponível para venda neste PDV");
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return;
            }
            List<ControleCupomRemanescentePAFECF> controlesCupomRemanescentePAFECFSalvos = DAO.RecuperarLista<ControleCupomRemanescentePAFECF>(); // Todos os registros.. pois de uma RZ para a outra não respeita o turno

            List<ItemVenda> itensVendidosCombustivelDesdeRZAnterior;
            List<ItemVendaLancamentoManual> itensVendaLancamentoManualDesdeRZAnterior;
            List<ItemAfericao> itensAfericoesDesdeRZAnterior;
            List<ManutencaoBico> manutencoesBicosDesdeRZAnterior;

            // With no saved controls, every record list starts empty, so the per-nozzle totals are
            // taken over empty lists.
            if (controlesCupomRemanescentePAFECFSalvos == null)
            {
                controlesCupomRemanescentePAFECFSalvos = new List<ControleCupomRemanescentePAFECF>();

                // Zerar controle de variáveis de itens
                itensVendidosCombustivelDesdeRZAnterior = new List<ItemVenda>();
                itensVendaLancamentoManualDesdeRZAnterior = new List<ItemVendaLancamentoManual>();
                itensAfericoesDesdeRZAnterior = new List<ItemAfericao>();
                manutencoesBicosDesdeRZAnterior = new List<ManutencaoBico>();
            }
            else
            {
                #region Usados no cálculo

                // The lower bound is the oldest id among all saved controls plus one, so a single
                // query covers every nozzle's range. Each nozzle's own limit is then passed to the
                // per-nozzle total helpers below through its control record. The same pattern
                // repeats for manual sales, calibrations and maintenance; the maintenance query
                // gets no nozzle list.
                Int32 idUltimaVendaGerarInclusaoCupomRemanescente_Anterior = obterIdVendaCupomFiscalMaisAntiga(controlesCupomRemanescentePAFECFSalvos) + 1;
                itensVendidosCombustivelDesdeRZAnterior = obterItensVendidosCombustivelDesdeCupomRemanescenteAnterior(bicosDisponiveisPDV, ultimosEncerrantesBicos, idUltimaVendaGerarInclusaoCupomRemanescente_Anterior, idUltimaVendaAConsiderar, controlesCupomRemanescentePAFECFSalvos, idsVendasGeradasBaixaAbastecimentosPendentes);

                Int32 idUltimaVendaLancamentoManual_Gerados_Anterior = obterIdVendaLancamentoManualMaisAntiga(controlesCupomRemanescentePAFECFSalvos) + 1;
                itensVendaLancamentoManualDesdeRZAnterior = obterItensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior(bicosDisponiveisPDV, ultimosEncerrantesBicos, idUltimaVendaLancamentoManual_Gerados_Anterior, idUltimaVendaLancamentoManualAConsiderar, controlesCupomRemanescentePAFECFSalvos);

                Int32 idUltimaAfericaoGeradas_Anterior = obterIdAfericaoMaisAntiga(controlesCupomRemanescentePAFECFSalvos) + 1;
                itensAfericoesDesdeRZAnterior = obterAfericoesDesdeCupomRemanescenteAnterior(bicosDisponiveisPDV, ultimosEncerrantesBicos, idUltimaAfericaoGeradas_Anterior, idUltimaAfericaoAConsiderar, controlesCupomRemanescentePAFECFSalvos);

                Int32 idUltimaManutencaoBicoGeradas_Anterior = obterIdManutencaoBicoMaisAntiga(controlesCupomRemanescentePAFECFSalvos) + 1;
                manutencoesBicosDesdeRZAnterior = obterVariacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior(idUltimaManutencaoBicoGeradas_Anterior, idUltimaManutencaoBicoAConsiderar);

                #endregion
            }

            // Logged once per run; per-nozzle lower limits are logged inside the loop.
            String infoCriteriosUsados = String.Format("Critérios usados (limites máximos para o cálculo do período atual): Id Última Venda: {0} - Id Última Venda Lançamento Manual: {1} - Id Última Aferição: {2} - Id Última Manutenção Bico: {3}", idUltimaVendaAConsiderar, idUltimaVendaLancamentoManualAConsiderar, idUltimaAfericaoAConsiderar, idUltimaManutencaoBicoAConsiderar);
            Util.GerarLog(TiposLog.Avisos, infoCriteriosUsados);

            foreach (Bico bicoDisponivelNoPDV in bicosDisponiveisPDV)
            {
                // Nozzles with no totalizer reading are skipped and keep no new control, so they
                // are looked at again on the next run.
                UltimoEncerranteBico ultimoEncerranteBico = obterUltimoEncerranteBico(ultimosEncerrantesBicos, bicoDisponivelNoPDV);
                if (ultimoEncerranteBico == null)
                {
                    Util.GerarLog(TiposLog.Avisos, String.Format("Foi abortado o cálculo do saldo remanescente PAF-ECF para o bico {0}, pois ainda não existe nenhum registro de abastecimento/encerrante dele", bicoDisponivelNoPDV.Id));
                    continue;
                }

                // O controle trata os últimos registros usados  no cálculo de saldo remanescente baseado na RZ anterior, especificando aqui o turno
                ControleCupomRemanescentePAFECF controleCupomRemanescentePAFECFBico = obterControleCupomRemanescentePAFECFBico(controlesCupomRemanescentePAFECFSalvos, bicoDisponivelNoPDV);
                // The first time a nozzle is seen, only its baseline is saved: the current
                // totalizer and timestamp plus the current upper limits. No receipt is printed,
                // and the balance is first calculated on the next run from this starting point.
                if (controleCupomRemanescentePAFECFBico == null)
                {
                    // Ainda não existe o ControleCupomRemanescentePAFECF desse bico, portanto deve ser criado e não calcular nada
                    controleCupomRemanescentePAFECFBico = new ControleCupomRemanescentePAFECF();
                    controleCupomRemanescentePAFECFBico.Bico = bicoDisponivelNoPDV;
                    controleCupomRemanescentePAFECFBico.Encerrante = ultimoEncerranteBico.UltimoEncerrante;
                    controleCupomRemanescentePAFECFBico.DataHoraEncerrante = ultimoEncerranteBico.DataHoraUltimoEncerrante;
                    controleCupomRemanescentePAFECFBico.IdUltimaVendaCupomFiscal = idUltimaVendaAConsiderar;
                    controleCupomRemanescentePAFECFBico.IdUltimaVendaLancamentoManual = idUltimaVendaLancamentoManualAConsiderar;
                    controleCupomRemanescentePAFECFBico.IdUltimaAfericao = idUltimaAfericaoAConsiderar;
                    controleCupomRemanescentePAFECFBico.IdUltimaManutencaoBico = idUltimaManutencaoBicoAConsiderar;
                    controleCupomRemanescentePAFECFBico.IdUltimoAbastecimentoRecebidoAutomacao = ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao;

                    DAO.Salvar(controleCupomRemanescentePAFECFBico);

                    Util.GerarLog(TiposLog.Avisos, String.Format("Foi criado o controle de cálculo de saldo remanescente PAF-ECF para o bico {0}, pois ainda não existia no banco de dados", bicoDisponivelNoPDV.Id));
                    continue;
                }

                infoCriteriosUsados = String.Format("Dados do período anterior (limites mínimos para o cálculo do período atual) => Bico: {0} - Data/Hora Último Encerrante: {1:dd/MM/yyyy HH:mm:ss} - Id Última Venda Cupom Fiscal: {2} - Id Última Venda Lançamento Manual: {3} - Id Última Aferição: {4} - Id Última Manutenção Bico: {5} - Id Último Abastecimento Recebido da Automação: {6} - Id Venda Saldo Remanescente: {7}", bicoDisponivelNoPDV.Id, controleCupomRemanescentePAFECFBico.DataHoraEncerrante, controleCupomRemanescentePAFECFBico.IdUltimaVendaCupomFiscal, controleCupomRemanescentePAFECFBico.IdUltimaVendaLancamentoManual, controleCupomRemanescentePAFECFBico.IdUltimaAfericao, controleCupomRemanescentePAFECFBico.IdUltimaManutencaoBico, controleCupomRemanescentePAFECFBico.IdUltimoAbastecimentoRecebidoAutomacao, controleCupomRemanescentePAFECFBico.IdVendaSaldoRemanescente);
                Util.GerarLog(TiposLog.Avisos, infoCriteriosUsados);
                Util.GerarLog(TiposLog.Avisos, String.Format("Bico {0}: ID do último abastecimento recebido da automação (limite máximo): {1}", bicoDisponivelNoPDV.Id, ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao));

                // Calcular/atualizar os novos valores de encerrante e saldo remanescente
                Double encerranteAnterior = controleCupomRemanescentePAFECFBico.Encerrante;
                // The previous reading comes from the saved control and the current one from the
                // latest totalizer, so the difference is the volume dispensed since the last run.
                Double encerranteAtual = ultimoEncerranteBico.UltimoEncerrante;

                #region Variáveis com valores em metros cúbicos referentes aos abastecimentos ainda não processados na venda

                // ECF sales also take the control's IdVendaSaldoRemanescente, the sale of the last
                // remaining-balance receipt for this nozzle.
                Double totalVendaCupomECFMetrosCubicos = obterQuantidadeBicoVendidaCupomFiscalDesdeUltimoCupomRemanescente(itensVendidosCombustivelDesdeRZAnterior, bicoDisponivelNoPDV, controleCupomRemanescentePAFECFBico.IdUltimaVendaCupomFiscal, controleCupomRemanescentePAFECFBico.IdVendaSaldoRemanescente);
                Double totalVendaLancamentoManualMetrosCubicos = obterQuantidadeBicoVendidaLancamentoManualDesdeUltimoCupomRemanescente(itensVendaLancamentoManualDesdeRZAnterior, bicoDisponivelNoPDV, controleCupomRemanescentePAFECFBico.IdUltimaVendaLancamentoManual);
                Double totalAfericoesMetrosCubicos = obterQuantidadeBicoAferidaDesdeUltimoCupomRemanescente(itensAfericoesDesdeRZAnterior, bicoDisponivelNoPDV, controleCupomRemanescentePAFECFBico.IdUltimaAfericao);
                Double totalVariacaoManutencaoBicoMetrosCubicos = obterVariacaoManutencoesBicoDesdeUltimoCupomRemanescente(manutencoesBicosDesdeRZAnterior, bicoDisponivelNoPDV, controleCupomRemanescentePAFECFBico.IdUltimaManutencaoBico);

                // Pending fuelings are counted between the automation id saved in the control and
                // the latest automation id for the nozzle.
                Double totalAbastecimentosPendentesMetrosCubicos = obterTotalAbastecimentosPendentesPorBicoEPeriodo(abastecimentosPendentes, bicoDisponivelNoPDV, controleCupomRemanescentePAFECFBico.IdUltimoAbastecimentoRecebidoAutomacao, ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao);

                #endregion

                // The balance is the totalizer rise minus every volume already explained, rounded
                // to 3 decimals. Example: current 1050.500, previous 1000.000, pending 0, ECF
                // 48.000, manual 1.000, calibrations 1.000, maintenance 0 gives 0.500.
                Double saldoRemnanescente = Math.Round(encerranteAtual - encerranteAnterior - totalAbastecimentosPendentesMetrosCubicos - totalVendaCupomECFMetrosCubicos - totalVendaLancamentoManualMetrosCubicos - totalAfericoesMetrosCubicos - totalVariacaoManutencaoBicoMetrosCubicos, 3);
                infoCriteriosUsados = String.Format("Bico: {0} - Encerrante Atual: {1} - Encerrante Anterior: {2} - Total Aferições: {3} - Total Abastecimentos Pendentes: {4} - Variação por Manutenção de Bico: {5} - Total Vendas ECF: {6} - Total Vendas Lanc. Manual: {7} - Saldo Remanescente: {8}", bicoDisponivelNoPDV.Id, encerranteAtual, encerranteAnterior, totalAfericoesMetrosCubicos, totalAbastecimentosPendentesMetrosCubicos, totalVariacaoManutencaoBicoMetrosCubicos, totalVendaCupomECFMetrosCubicos, totalVendaLancamentoManualMetrosCubicos, saldoRemnanescente);
                Util.GerarLog(TiposLog.Avisos, infoCriteriosUsados);

                Boolean permitirEmissao = true;

                // Evitar que seja gerado cupom remanescente quando o último encerrante estiver desatualizado há 48 horas ou mais
                if (!CacheDados.PafEcfGeral && (ultimoEncerranteBico.DataHoraUltimoEncerrante.Subtract(controleCupomRemanescentePAFECFBico.DataHoraEncerrante).TotalHours >= 48))
                {
                    Util.GerarLog(TiposLog.Avisos, String.Format("ATENÇÃO! Rejeitando a emissão do cupom remanescente do bico {0}, pois o encerrante inicial usado no cálculo do saldo remanescente tem mais de 48 horas ({1}), portanto poderia gerar um cupom com valor errado e causar problemas!", bicoDisponivelNoPDV.Id, controleCupomRemanescentePAFECFBico.DataHoraEncerrante));
                    permitirEmissao = false;
                }

                // Both rejections apply only when general PAF-ECF is off. A rejected nozzle still
                // has its control moved forward below, so that balance is not offered again on the
                // next run.
                if (!CacheDados.PafEcfGeral && saldoRemnanescente > Fiscal.FatorSegurancaLitros)
                {
                    permitirEmissao = false;
                }

                // Stays 0 whenever no receipt sale id is obtained, and that 0 is saved as the
                // control's IdVendaSaldoRemanescente.
                Int32 idUltimaVendaPAFECF = 0;
                // Balances of 0.200 or less, including zero and negative ones, never produce a
                // receipt.
                if (permitirEmissao && saldoRemnanescente > 0.200)
                {
                    Data.PrecoCombustivel precoVigente = Business.Combustivel.RecuperarPrecoVigente(bicoDisponivelNoPDV.Tanque.Combustivel);

                    //Verificar se o pRECO não é nulo para evitar erro na hora da venda 
                    if (precoVigente == null)
                    {
                        // The continue also skips the control update and the database commands for
                        // this nozzle, so its old baseline stays and the next run covers the
                        // longer period.
                        Util.GerarLog(TiposLog.Avisos, "Não foi possível emitir o cupom de saldo remanescente do bico " + bicoDisponivelNoPDV.Id + " referente ao PAF-ECF pois não foi encontrado um preço vigente");
                        continue;
                    }
                    Double precoUnitario = bicoDisponivelNoPDV.ObterPrecoUnitario(precoVigente);

                    // On the ER0204PAFECF path, one receipt is printed for each fueling record
                    // that Fiscal.CriarAbastecimentosSaldoRemanescentePAFECF builds for the
                    // automation id range after the saved one up to the latest. Their sale ids are
                    // not recorded, so idUltimaVendaPAFECF stays 0 on this path.
                    if (Fiscal.ER0204PAFECF)
                    {
                        foreach (AbastecimentoAutomacao abastAutomacao in Fiscal.CriarAbastecimentosSaldoRemanescentePAFECF(bicoDisponivelNoPDV, bicoDisponivelNoPDV.Tanque.Combustivel, precoUnitario, controleCupomRemanescentePAFECFBico.IdUltimoAbastecimentoRecebidoAutomacao + 1, ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao, encerranteAnterior, encerranteAtual, saldoRemnanescente, manutencoesBicosDesdeRZAnterior))
                        {
                            ItemVendaResumido itemVendaComAbsPendente = new ItemVendaResumido(new ItemVenda()
                            {
                                Quantidade = abastAutomacao.Quantidade,
                                Combustivel = abastAutomacao.Combustivel,
                                Bico = abastAutomacao.Bico,
                                PrecoUnitario = abastAutomacao.PrecoUnitario,
                                AbastecimentoAutomacao = abastAutomacao
                            });

                            Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido>() { itemVendaComAbsPendente }, TiposVenda.PAFECF, Sistema.UltimoCaixa);
                        }
                    }
                    else
                    {
                        #region Como se trata de um valor calculado e não realizado efetivamente, não leva em consideração nenhum limite histórico/cancelamento

                        // Both the receipt and the log use the adjusted quantity; the log line is
                        // written only when the adjustment changed the value.
                        Double saldoRemanescenteAjustado = PDV.AcertarQuantidadeConformeCalculoPFWin(saldoRemnanescente, precoUnitario, TiposEntidadeItemVenda.ABASTECIMENTO);
                        if (saldoRemanescenteAjustado != saldoRemnanescente)
                        {
                            saldoRemnanescente = saldoRemanescenteAjustado;
                            Util.GerarLog(TiposLog.Avisos, String.Format("Bico: {0} - Saldo Remanescente (PAF-ECF) ajustado conforme cálculo PFWin: {1}", bicoDisponivelNoPDV.Id, saldoRemanescenteAjustado));
                        }

                        ItemVendaResumido itemVendaCuponsRemanescente = new ItemVendaResumido(new ItemVenda()
                        {
                            Quantidade = saldoRemanescenteAjustado,
                            Combustivel = bicoDisponivelNoPDV.Tanque.Combustivel,
                            Bico = bicoDisponivelNoPDV,
                            PrecoUnitario = precoUnitario
                        });

                        ResultadoMetodo resultadoImpressaoCupomAutomatico = Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido>() { itemVendaCuponsRemanescente }, TiposVenda.PAFECF, Sistema.UltimoCaixa);
                        if (resultadoImpressaoCupomAutomatico.Sucesso)
                        {
                            // Only a successful print sets the sale id kept in the control; a
                            // failed print leaves it at 0, and the baseline still moves forward.
                            idUltimaVendaPAFECF = Util.ToInt32(resultadoImpressaoCupomAutomatico.Resultado.ToString());
                        }
                        #endregion
                    }
                }

                #region Limpar os abastecimentos pendentes e limpar as automações no período calculado/processado para que os mesmos não sejam recalculados na próxima RZ

                // Database commands for this nozzle are collected so they run together with the
                // control update.
                List<ComandoBD> comandosPAFECF = new List<ComandoBD>();
                if (Fiscal.ER0204PAFECF)
                {
                    // Under ER0204PAFECF, automation and pending fueling records on this nozzle
                    // with ids above the saved automation id and still in Padrao are marked
                    // ObsoletoPAFECF, so the next run does not count them again. The enum values
                    // are written into the SQL as their Int16 numbers.
                    comandosPAFECF.Add(new ComandoBD(String.Format("UPDATE ABASTECIMENTO_AUTOMACAO SET FINALIDADE = {0} WHERE BICO_ID = {1} AND ABAST_PENDENTE_ID > {2} AND FINALIDADE = {3}", (Int16)FinalidadeAbastecimentoAutomacao.ObsoletoPAFECF, bicoDisponivelNoPDV.Id, controleCupomRemanescentePAFECFBico.IdUltimoAbastecimentoRecebidoAutomacao, (Int16)FinalidadeAbastecimentoAutomacao.Padrao), TipoComandoBD.ExecutarSQL));
                    comandosPAFECF.Add(new ComandoBD(String.Format("UPDATE ABASTECIMENTO_PENDENTE SET FINALIDADE = {0} WHERE BICO_ID = {1} AND ABASTECIMENTO_PENDENTE_ID > {2} AND FINALIDADE = {3}", (Int16)FinalidadeAbastecimentoAutomacao.ObsoletoPAFECF, bicoDisponivelNoPDV.Id, controleCupomRemanescentePAFECFBico.IdUltimoAbastecimentoRecebidoAutomacao, (Int16)FinalidadeAbastecimentoAutomacao.Padrao), TipoComandoBD.ExecutarSQL));
                }

                #endregion

                #region Atualizar o controle de emissão de cupons para a próxima emissão

                // Today's upper limits become the lower limits for the next run. This runs whether
                // or not a receipt was printed, except when the loop skipped ahead with continue.
                controleCupomRemanescentePAFECFBico.Encerrante = encerranteAtual;
                controleCupomRemanescentePAFECFBico.DataHoraEncerrante = ultimoEncerranteBico.DataHoraUltimoEncerrante;
                controleCupomRemanescentePAFECFBico.IdVendaSaldoRemanescente = idUltimaVendaPAFECF;
                controleCupomRemanescentePAFECFBico.IdUltimaVendaCupomFiscal = idUltimaVendaAConsiderar;
                controleCupomRemanescentePAFECFBico.IdUltimaVendaLancamentoManual = idUltimaVendaLancamentoManualAConsiderar;
                controleCupomRemanescentePAFECFBico.IdUltimaAfericao = idUltimaAfericaoAConsiderar;
                controleCupomRemanescentePAFECFBico.IdUltimaManutencaoBico = idUltimaManutencaoBicoAConsiderar;
                controleCupomRemanescentePAFECFBico.IdUltimoAbastecimentoRecebidoAutomacao = ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao;

                comandosPAFECF.Add(new ComandoBD(controleCupomRemanescentePAFECFBico, TipoComandoBD.Atualizar));
                // The control update and any finality updates commit in one transaction, so the
                // baseline and the obsolete marks are saved together or not at all.
                DAO.ExecutarComandosTransacionados(comandosPAFECF);

                #endregion

            }
            // Hidden once after all nozzles, including those that were skipped.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

        }

        #endregion
        #endregion
    }
}
