/*
 * Prints fiscal receipts for pending pump dispensings and, under the fiscal gating checks,
 * computes and prints a per-nozzle remainder receipt. ImprimirCuponsAbastecimentosPendentesPAFECF
 * prints one receipt per permitted pending dispensing and returns the new sale ids.
 * TratarEmissaoCuponsSaldoRemanescentePAFECF takes such ids along with upper id limits for sales,
 * manual sales, calibrations and maintenance. It subtracts everything recorded since each nozzle's
 * stored control from the meter difference, prints a receipt when the remainder is large enough,
 * and advances the control. The stored ControleCupomRemanescentePAFECF rows are the shared state:
 * their ids and meter reading are the lower bounds of the next calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Returns true when nothing had to be printed or every receipt printed, and false at the
        /// first failed receipt. The ids of sales already printed before a failure stay in
        /// idsVendasGeradas.
        /// </summary>
        public static bool ImprimirCuponsAbastecimentosPendentesPAFECF(List<AbastecimentoPendente> abastecimentosPendentes, out List<int> idsVendasGeradas, bool forcarImpressao)
        {
            // The out list is assigned before any early return, so callers always get a list,
            // which is empty when nothing was printed.
            idsVendasGeradas = new List<int>(); 

            // Outside the national-standard client version, printing only happens when
            // forcarImpressao is set. Otherwise the method reports success without printing
            // anything.
            if (!Sistema.VersaoClientePadraoNacional && (!forcarImpressao))
                return true;

            // A null or empty list is treated as success. Any processing status still shown is
            // hidden.
            if (Util.IsNullOrEmpty(abastecimentosPendentes))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return true;
            }
            
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo cupons dos abastecimentos pendentes");
            // Each pending dispensing is checked first, and only the results are iterated. The
            // VendaPermitida flag of each result decides whether its receipt is printed.
            List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> situacaoAbastecimentosPendentes = VerificarSituacaoAbastecimentosPendentes(abastecimentosPendentes);

            // The flag stays set for the whole loop and is cleared after it on the success and the
            // failure path, also when an exception escapes.
            BaixandoAutomaticamenteAbastecimento = true;
            bool houveFalha = false;
            try
            {
            foreach (ResultadoSolicitacaoAcessoExclusivoAbastecimento resultadoSituacaoAbastecimentoPendente in situacaoAbastecimentosPendentes)
            {
                // Dispensings that may not be sold are skipped silently and do not count as a
                // failure.
                if (!resultadoSituacaoAbastecimentoPendente.VendaPermitida)
                    continue;

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo cupons dos abastecimentos pendentes");

                // The quantity is derived from the charged total and the unit price with
                // truncation, so the printed item is priced from the dispensing's total value.
                double quantidade = PDV.CalcularQuantidadeUsandoTruncamentoValores(resultadoSituacaoAbastecimentoPendente.Abastecimento.ValorTotal, resultadoSituacaoAbastecimentoPendente.Abastecimento.PrecoUnitario);
                PrepararAbastecimentoPendenteParaBaixa(resultadoSituacaoAbastecimentoPendente.Abastecimento);

                ItemVendaResumido itemVenda = new ItemVendaResumido(new ItemVenda()
                {
                    AbastecimentoAutomacao = ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(resultadoSituacaoAbastecimentoPendente.Abastecimento),
                    Quantidade = quantidade,
                    Combustivel = resultadoSituacaoAbastecimentoPendente.Abastecimento.Combustivel,
                    Produto = resultadoSituacaoAbastecimentoPendente.Abastecimento.Produto,
                    Bico = resultadoSituacaoAbastecimentoPendente.Abastecimento.Bico,
                    PrecoUnitario = resultadoSituacaoAbastecimentoPendente.Abastecimento.PrecoUnitario
                });

                DetalhePagamentoCartao detalheReferenteSitemaIntegrado = null;
                // A card payment detail is attached only when the automation record has an
                // integrated payment code above zero. It is built from that code and its NSU.
                // Otherwise null is passed and the receipt has no such detail.
                if ((itemVenda.ItemVenda.AbastecimentoAutomacao != null) && (itemVenda.ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado > 0))
                {
                    detalheReferenteSitemaIntegrado = Pagamento.CriarDetalhePgtoCartaoReferenteSistemaIntegrado(itemVenda.ItemVenda.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado,
                                                                                                                itemVenda.ItemVenda.AbastecimentoAutomacao.NSUTransacaoSistemaIntegrado);
                }

                ResultadoMetodo resultado = Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido>() { itemVenda },
                                                                            TiposVenda.AbastecimentoPendente,
                                                                            Sistema.UltimoCaixa,
                                                                            detalheReferenteSitemaIntegrado,
                                                                            false);

			    if (resultado.Sucesso) {
			    	// Resultado carries the new sale id, which is parsed through its string form.
			    	// These ids match the idsVendasGeradasBaixaAbastecimentosPendentes parameter
			    	// of the remainder calculation, where they are counted even when above
			    	// idUltimaVendaAConsiderar.
			    	idsVendasGeradas.Add(Util.ToInt32(resultado.Resultado.ToString()));
			    } else {
                    houveFalha = true;
                    // The status is hidden before the error message is shown. For this reason the
                    // hide after the loop runs only when there was no failure.
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir os cupons fiscais com os abastecimentos pendentes." + (Util.IsNullOrTrimEmpty(resultado.Mensagem) ? string.Empty :
                              "\r\n\r\nDetalhes:\r\n" + resultado.Mensagem), TiposMensagem.Erro);
                    // Stops at the first failure. Dispensings after it are not attempted in this
                    // call.
                    break;
                }
            }
            }
            finally
            {
                BaixandoAutomaticamenteAbastecimento = false;
            }
                   
            if (!houveFalha)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            
            return !houveFalha;
        }

        /// <summary>
        /// Gera os cupons no caso de haver saldo remanescente.
        /// </summary>
        internal static void TratarEmissaoCuponsSaldoRemanescentePAFECF(List<AbastecimentoPendente> abastecimentosPendentes, List<UltimoEncerranteBico> ultimosEncerrantesBicos, int idUltimaVendaAConsiderar,
                                                                        int idUltimaVendaLancamentoManualAConsiderar, int idUltimaAfericaoAConsiderar, int idUltimaManutencaoBicoAConsiderar, List<int> idsVendasGeradasBaixaAbastecimentosPendentes)
        {
            // The remainder calculation only runs when PafEcfGeral is on or the registered state
            // is MG or SC. The 48-hour and safety-factor checks further down apply only in the
            // MG/SC case, when PafEcfGeral is off.
            if ((!CacheDados.PafEcfGeral) && (Sistema.Registro.UF != "MG") && (Sistema.Registro.UF != "SC"))
                return;

            if (Util.IsNullOrEmpty(CacheDados.ListaBicosDisponiveisParaVendaNestePDV))
                return;

            // Remainder receipts are printed against Sistema.UltimoCaixa, so nothing is done when
            // there is no register or it is closed.
            if ((Sistema.UltimoCaixa == null) || (Sistema.UltimoCaixa.Status == TiposStatusCaixa.Fechado))
                return;

            if (Util.IsNullOrEmpty(ultimosEncerrantesBicos))
                return;

            Util.GerarLog(TiposLog.Apresentacao, "Iniciando tratamento do cupom de saldo remanescente na RZ - PAF-ECF");

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando saldo remanescente dos bicos");
            
            List<ItemVenda> itensVendidosCombustivelDesdeCupomRemanescenteAnterior;
            List<ItemVendaLancamentoManual> itensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior;
            List<ItemAfericao> afericoesDesdeCupomRemanescenteAnterior;
            List<Data.ManutencaoBico> variacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior;
            List<Data.Bico> bicosASeremConsiderados = CacheDados.ListaBicosDisponiveisParaVendaNestePDV;
            // With this special feature active, nozzles are first filtered through
            // FiltrarBicosSemDivergenciaEncerrante. If every nozzle is filtered out, the check
            // below aborts.
            if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.CupomRemanescenteSomenteBicosSemDivergencias))
                bicosASeremConsiderados = FiltrarBicosSemDivergenciaEncerrante(bicosASeremConsiderados);
            if (Util.IsNullOrEmpty(bicosASeremConsiderados))
            {
                Util.GerarLog(TiposLog.Apresentacao, "Abortando cálculo de saldo remanescente PAF-ECF por não haver nenhum bico disponível para venda neste PDV");
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return;
            }

            List<ControleCupomRemanescentePAFECF> controlesCupomRemanescente = DAO.RecuperarLista<ControleCupomRemanescentePAFECF>();
            // With no stored controls, all movement lists stay empty. Every nozzle then gets a new
            // control seeded in the loop, so the first run only sets baselines and prints nothing.
            if (controlesCupomRemanescente == null)
            {
                controlesCupomRemanescente = new List<ControleCupomRemanescentePAFECF>();
                itensVendidosCombustivelDesdeCupomRemanescenteAnterior = new List<ItemVenda>();
                itensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior = new List<ItemVendaLancamentoManual>();
                afericoesDesdeCupomRemanescenteAnterior = new List<ItemAfericao>();
                variacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior = new List<Data.ManutencaoBico>();
            }
            else
            {
                // The oldest stored sale id among all controls is used, plus one because the
                // stored id was already counted. This lets one query cover every nozzle. For
                // example, controls at 480 and 512 give a lower bound of 481, and each nozzle's
                // own bound is applied later when totals are summed.
                int idVendaCupomFiscalMaisAntigaASerRecuperada = obterIdVendaCupomFiscalMaisAntiga(controlesCupomRemanescente) + 1;
                itensVendidosCombustivelDesdeCupomRemanescenteAnterior = obterItensVendidosCombustivelDesdeCupomRemanescenteAnterior(bicosASeremConsiderados,
                    ultimosEncerrantesBicos, idVendaCupomFiscalMaisAntigaASerRecuperada, idUltimaVendaAConsiderar, controlesCupomRemanescente, idsVendasGeradasBaixaAbastecimentosPendentes);
                int idVendaLancamentoManualMaisAntiga = obterIdVendaLancamentoManualMaisAntiga(controlesCupomRemanescente) + 1;
                itensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior = obterItensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior(bicosASeremConsiderados,
                    ultimosEncerrantesBicos, idVendaLancamentoManualMaisAntiga, idUltimaVendaLancamentoManualAConsiderar, controlesCupomRemanescente);
                int idAfericaoMaisAntiga = obterIdAfericaoMaisAntiga(controlesCupomRemanescente) + 1;
                afericoesDesdeCupomRemanescenteAnterior = obterAfericoesDesdeCupomRemanescenteAnterior(bicosASeremConsiderados,
                    ultimosEncerrantesBicos, idAfericaoMaisAntiga, idUltimaAfericaoAConsiderar, controlesCupomRemanescente);
                int idManutencaoBicoMaisAntiga = obterIdManutencaoBicoMaisAntiga(controlesCupomRemanescente) + 1;
                // Unlike the other three lookups, maintenance variations are fetched by id range
                // only, without the nozzle or meter-reading lists.
                variacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior = obterVariacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior(idManutencaoBicoMaisAntiga,
                    idUltimaManutencaoBicoAConsiderar);
            }

            string logCriteriosUsadosCalculo = string.Format("Critérios usados (limites máximos para o cálculo do período atual): Id Última Venda: {0} - Id Última Venda Lançamento Manual: {1} - Id Última Aferição: {2} - Id Última Manutenção Bico: {3}",
                idUltimaVendaAConsiderar, idUltimaVendaLancamentoManualAConsiderar, idUltimaAfericaoAConsiderar, idUltimaManutencaoBicoAConsiderar);
            Util.GerarLog(TiposLog.Apresentacao, logCriteriosUsadosCalculo);

            foreach (Data.Bico bico in bicosASeremConsiderados)
            {
                // A nozzle with no meter reading yet is skipped, and no control is created for it.
                UltimoEncerranteBico ultimoEncerranteBico = obterUltimoEncerranteBico(ultimosEncerrantesBicos, bico);
                if (ultimoEncerranteBico == null)
                {
                    Util.GerarLog(TiposLog.Apresentacao, string.Format("Foi abortado o cálculo do saldo remanescente PAF-ECF para o bico {0}, pois ainda não existe nenhum registro de abastecimento/encerrante dele", bico.Id));
                    continue;
                }

                ControleCupomRemanescentePAFECF controleCupomRemanescente = obterControleCupomRemanescentePAFECFBico(controlesCupomRemanescente, bico);                
                // First sight of a nozzle: the current reading and the current upper limits become
                // its baseline. The nozzle is saved and skipped, so no remainder is computed for
                // the period before the baseline.
                if (controleCupomRemanescente == null)
                {
                    controleCupomRemanescente = new ControleCupomRemanescentePAFECF();
                    controleCupomRemanescente.Bico = bico;
                    controleCupomRemanescente.Encerrante = ultimoEncerranteBico.UltimoEncerrante;
                    controleCupomRemanescente.DataHoraEncerrante = ultimoEncerranteBico.DataHoraUltimoEncerrante;
                    controleCupomRemanescente.IdUltimaVendaCupomFiscal = idUltimaVendaAConsiderar;
                    controleCupomRemanescente.IdUltimaVendaLancamentoManual = idUltimaVendaLancamentoManualAConsiderar;
                    controleCupomRemanescente.IdUltimaAfericao = idUltimaAfericaoAConsiderar;
                    controleCupomRemanescente.IdUltimaManutencaoBico = idUltimaManutencaoBicoAConsiderar;
                    controleCupomRemanescente.IdUltimoAbastecimentoRecebidoAutomacao = ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao;
                    DAO.Salvar(controleCupomRemanescente);
                    Util.GerarLog(TiposLog.Apresentacao, string.Format("Foi criado o controle de cálculo de saldo remanescente PAF-ECF para o bico {0}, pois ainda não existia no banco de dados", bico.Id));
                    continue;
                }

                string logDadosUltimoCupomEmitidoPorBico = string.Format("Dados do período anterior (limites mínimos para o cálculo do período atual) => Bico: {0} - Data/Hora Último Encerrante: {1:dd/MM/yyyy HH:mm:ss} - Id Última Venda Cupom Fiscal: {2} - Id Última Venda Lançamento Manual: {3} - Id Última Aferição: {4} - Id Última Manutenção Bico: {5} - Id Último Abastecimento Recebido da Automação: {6} - Id Venda Saldo Remanescente: {7}",              
                    bico.Id, controleCupomRemanescente.DataHoraEncerrante, controleCupomRemanescente.IdUltimaVendaCupomFiscal, controleCupomRemanescente.IdUltimaVendaLancamentoManual,
                    controleCupomRemanescente.IdUltimaAfericao, controleCupomRemanescente.IdUltimaManutencaoBico, controleCupomRemanescente.IdUltimoAbastecimentoRecebidoAutomacao, 
                    controleCupomRemanescente.IdVendaSaldoRemanescente);
                Util.GerarLog(TiposLog.Apresentacao, logDadosUltimoCupomEmitidoPorBico);

                string logDadosAbastecimentosRecebidosCilia = string.Format("Bico {0}: ID do último abastecimento recebido da automação (limite máximo): {1}", bico.Id, ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao);
                Util.GerarLog(TiposLog.Apresentacao, logDadosAbastecimentosRecebidosCilia);
                
                // The previous reading comes from the control saved on the last run, and the
                // current reading from the latest dispensing data.
                double encerranteAnterior = controleCupomRemanescente.Encerrante;
                double encerranteAtual = ultimoEncerranteBico.UltimoEncerrante;
                // Each total is filtered to this nozzle and to ids above the control's own stored
                // bound. The previous remainder sale id is passed along for the sales total.
                double totalVendasECF = obterQuantidadeBicoVendidaCupomFiscalDesdeUltimoCupomRemanescente(itensVendidosCombustivelDesdeCupomRemanescenteAnterior, bico, controleCupomRemanescente.IdUltimaVendaCupomFiscal, controleCupomRemanescente.IdVendaSaldoRemanescente);
                double totalVendasLancamentoManual = obterQuantidadeBicoVendidaLancamentoManualDesdeUltimoCupomRemanescente(itensVendidosLancamentoManualCombustivelDesdeCupomRemanescenteAnterior, bico, controleCupomRemanescente.IdUltimaVendaLancamentoManual);
                double totalAfericoes = obterQuantidadeBicoAferidaDesdeUltimoCupomRemanescente(afericoesDesdeCupomRemanescenteAnterior, bico, controleCupomRemanescente.IdUltimaAfericao);
                double variacaoManutencaoBico = obterVariacaoManutencoesBicoDesdeUltimoCupomRemanescente(variacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior, bico, controleCupomRemanescente.IdUltimaManutencaoBico);
                // Pending dispensings whose automation id lies between the control's last received
                // id and the current last received id count as volume already dispensed.
                double totalAbastecimentosPendentes = obterTotalAbastecimentosPendentesPorBicoEPeriodo(abastecimentosPendentes, bico, controleCupomRemanescente.IdUltimoAbastecimentoRecebidoAutomacao, ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao);
                // Rounded to 3 decimals. Example: readings 1000.000 and 1150.500, minus pending
                // 10, ECF sales 115, manual sales 5, calibrations 20 and maintenance 0, gives
                // 150.5 − 150 = 0.5.
                double saldoRemanescente = Math.Round(encerranteAtual - encerranteAnterior - totalAbastecimentosPendentes - totalVendasECF - totalVendasLancamentoManual - totalAfericoes - variacaoManutencaoBico, 3);

                string log = string.Format("Bico: {0} - Encerrante Atual: {1} - Encerrante Anterior: {2} - Total Aferições: {3} - Total Abastecimentos Pendentes: {4} - Variação por Manutenção de Bico: {5} - Total Vendas ECF: {6} - Total Vendas Lanc. Manual: {7} - Saldo Remanescente: {8}",
                    bico.Id, encerranteAtual, encerranteAnterior, totalAfericoes, totalAbastecimentosPendentes, variacaoManutencaoBico, totalVendasECF, totalVendasLancamentoManual, saldoRemanescente);
                Util.GerarLog(TiposLog.Apresentacao, log);

                bool tratarCupomRemanescente = true;

                // A baseline reading 48 or more hours older than the current one blocks the
                // receipt. The control is still advanced below, so that period's remainder is not
                // printed later.
                if ((!CacheDados.PafEcfGeral) && (ultimoEncerranteBico.DataHoraUltimoEncerrante.Subtract(controleCupomRemanescente.DataHoraEncerrante).TotalHours >= 48))
                {
                    Util.GerarLog(TiposLog.Apresentacao, string.Format("ATENÇÃO! Rejeitando a emissão do cupom remanescente do bico {0}, pois o encerrante inicial usado no cálculo do saldo remanescente tem mais de 48 horas ({1}), portanto poderia gerar um cupom com valor errado e causar problemas!", bico.Id, controleCupomRemanescente.DataHoraEncerrante));
                    tratarCupomRemanescente = false;
                }

                // A remainder above Fiscal.FatorSegurancaLitros is also not printed. As with the
                // age check, the control still advances.
                if ((!CacheDados.PafEcfGeral) && (saldoRemanescente > Fiscal.FatorSegurancaLitros))
                    tratarCupomRemanescente = false;

                int idVendaGerada = 0;
                // Zero, negative or small remainders print nothing but still advance the control.
                // For example, 0.15 prints nothing, while 0.5 prints a receipt.
                if (tratarCupomRemanescente && (saldoRemanescente > 0.2))  // Se a quantidade for de menos do que 200 ML, não emite cupom
                {                    
                    PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(bico.Tanque.Combustivel);
                    // Without a current price the loop continues before the control update. The
                    // control is not advanced, and the same period is recalculated on the next
                    // run.
                    if (precoVigente == null)
                    {
                        Util.GerarLog(TiposLog.Apresentacao, "Não foi possível emitir o cupom de saldo remanescente do bico " + bico.Id.ToString() + " referente ao PAF-ECF pois não foi encontrado um preço vigente");
                        continue;
                    }
                    double precoUnitario = bico.ObterPrecoUnitario(precoVigente);
                    
                    if (Fiscal.ER0204PAFECF)
                    {
                        // Here the remainder becomes automation dispensing records spanning the
                        // automation ids after the control's last received id up to the current
                        // one, and one receipt is printed per record. idVendaGerada keeps 0 on
                        // this path.
                        List<AbastecimentoAutomacao> abastecimentos = Fiscal.CriarAbastecimentosSaldoRemanescentePAFECF(bico, bico.Tanque.Combustivel, precoUnitario, controleCupomRemanescente.IdUltimoAbastecimentoRecebidoAutomacao + 1,
                            ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao, encerranteAnterior, encerranteAtual, saldoRemanescente, variacaoManutencoesPorBicoDesdeCupomRemanescenteAnterior);

                        bool falhaImpressaoSaldoRemanescente = false;
                        foreach (AbastecimentoAutomacao abastecimento in abastecimentos)
                        {
                            ItemVendaResumido itemVenda = new ItemVendaResumido(new ItemVenda()
                            {
                                Quantidade = abastecimento.Quantidade,
                                Combustivel = abastecimento.Combustivel,
                                Bico = abastecimento.Bico,
                                PrecoUnitario = abastecimento.PrecoUnitario,
                                AbastecimentoAutomacao = abastecimento
                            });

                            ResultadoMetodo imprimirCupomAutomaticoSaldoRemanescente = Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido>() { itemVenda }, TiposVenda.SaldoRemanescentePAFECF, Sistema.UltimoCaixa);
                            if (!imprimirCupomAutomaticoSaldoRemanescente.Sucesso)
                            {
                                falhaImpressaoSaldoRemanescente = true;
                                break;
                            }
                        }
                        // Without every receipt printed, the control is not advanced and the
                        // same period is recalculated on the next run.
                        if (falhaImpressaoSaldoRemanescente)
                        {
                            Util.GerarLog(TiposLog.Apresentacao, "Não foi possível emitir o cupom de saldo remanescente do bico " + bico.Id.ToString() + " referente ao PAF-ECF");
                            continue;
                        }
                    }
                    else
                    {
                        double quantidade = 0.0;
                        // When rounding is not required, the quantity is rebuilt from a total
                        // truncated to cents. For example, 0.537 at 5.79 gives a total of 3.10923,
                        // truncated to 3.10, and the quantity is then derived from 3.10 and 5.79,
                        // so it can come out slightly under 0.537.
                        if (!Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.SaldoRemanescente, false))
                            quantidade = PDV.CalcularQuantidadeUsandoTruncamentoValores(Util.TruncarValor(saldoRemanescente * precoUnitario, 2), precoUnitario);
                        else
                            quantidade = saldoRemanescente;
                        // When the quantity changed, it replaces the remainder and is logged, so
                        // the log shows the quantity actually printed.
                        if (quantidade != saldoRemanescente)
                        {
                            saldoRemanescente = quantidade;
                            Util.GerarLog(TiposLog.Apresentacao, string.Format("Bico: {0} - Saldo Remanescente (PAF-ECF) ajustado conforme parâmetro de arredondamento: {1}", bico.Id, quantidade));
                        }

                        ItemVendaResumido itemVenda = new ItemVendaResumido(new ItemVenda()
                        {
                            Quantidade = quantidade,
                            Combustivel = bico.Tanque.Combustivel,
                            Bico = bico,
                            PrecoUnitario = precoUnitario
                        });
                    
                        ResultadoMetodo imprimirCupomAutomaticoSaldoRemanescente = Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido>() { itemVenda }, TiposVenda.SaldoRemanescentePAFECF, Sistema.UltimoCaixa);
                        bool falha = !imprimirCupomAutomaticoSaldoRemanescente.Sucesso;
                        // On a failed print, idVendaGerada stays 0, and the control is still
                        // advanced below.
                        if (!falha)
                            idVendaGerada = Util.ToInt32(imprimirCupomAutomaticoSaldoRemanescente.Resultado.ToString());
                    }                       
                }

                List<ComandoBD> comandos = new List<ComandoBD>();

                if (Fiscal.ER0204PAFECF)
                {
                    // Automation and pending dispensing records of this nozzle above the previous
                    // last received id that are still pending are marked as remainder. The sales
                    // query then excludes items linked to them from later sales totals.
                    comandos.Add(new ComandoBD("UPDATE ABASTECIMENTO_AUTOMACAO SET FINALIDADE = " + Convert.ToInt16(FinalidadesAbastecimento.SaldoRemanescentePAFECF_ProcessoEmAndamento).ToString() + " WHERE " +
                                                     "BICO_ID = " + bico.Id.ToString() + " AND ABAST_PENDENTE_ID > " + controleCupomRemanescente.IdUltimoAbastecimentoRecebidoAutomacao.ToString() + " AND " +
                                                     "FINALIDADE = " + Convert.ToInt16(FinalidadesAbastecimento.Comum).ToString(), TipoComandoBD.SQL));

                    comandos.Add(new ComandoBD("UPDATE ABASTECIMENTO_PENDENTE SET FINALIDADE = " + Convert.ToInt16(FinalidadesAbastecimento.SaldoRemanescentePAFECF_ProcessoEmAndamento).ToString() + " WHERE " +
                                                     "BICO_ID = " + bico.Id.ToString() + " AND ABASTECIMENTO_PENDENTE_ID > " + controleCupomRemanescente.IdUltimoAbastecimentoRecebidoAutomacao.ToString() + " AND " +
                                                     "FINALIDADE = " + Convert.ToInt16(FinalidadesAbastecimento.Comum).ToString(), TipoComandoBD.SQL));
                }
                                                             
                // The control moves to the current reading and to the upper limits of this run.
                // These become the lower bounds next time.
                controleCupomRemanescente.Encerrante = encerranteAtual;
                controleCupomRemanescente.DataHoraEncerrante = ultimoEncerranteBico.DataHoraUltimoEncerrante;
                controleCupomRemanescente.IdVendaSaldoRemanescente = idVendaGerada;
                controleCupomRemanescente.IdUltimaVendaCupomFiscal = idUltimaVendaAConsiderar;
                controleCupomRemanescente.IdUltimaVendaLancamentoManual = idUltimaVendaLancamentoManualAConsiderar;
                controleCupomRemanescente.IdUltimaAfericao = idUltimaAfericaoAConsiderar;
                controleCupomRemanescente.IdUltimaManutencaoBico = idUltimaManutencaoBicoAConsiderar;
                controleCupomRemanescente.IdUltimoAbastecimentoRecebidoAutomacao = ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao;
                comandos.Add(new ComandoBD(controleCupomRemanescente, TipoComandoBD.Update));

                // The finalidade updates and the control update for one nozzle commit together.
                // Each nozzle gets its own transaction, so a later nozzle's failure does not undo
                // earlier ones.
                DAO.ExecutarComandosTransacionados(comandos);
            }
            // Hidden once after all nozzles. The early returns before the status is shown leave it
            // untouched.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Returns registered fuel sale items for the remainder calculation. Each item carries only
        /// its id, sale id, nozzle id and quantity, and per-nozzle filtering by each control's own
        /// sale bound is left to the summing code.
        /// </summary>
        private static List<ItemVenda> obterItensVendidosCombustivelDesdeCupomRemanescenteAnterior(List<Data.Bico> bicos,
            List<UltimoEncerranteBico> ultimosEncerrantes, int idVendaCupomFiscalMaisAntigaASerRecuperada, int idUltimaVendaAConsiderar,
            List<ControleCupomRemanescentePAFECF> controlesCupomRemanescente, List<int> idsVendasGeradasBaixaAbastecimentosPendentes)
        {
            // The left outer join keeps items that have no automation dispensing. An inner join
            // would drop manually entered fuel items.
            NHibernate.ICriteria sqlGetVendas = Sistema.Sessao.CreateCriteria<ItemVenda>()
                .CreateAlias("this.Venda", "Venda", JoinType.InnerJoin)
                .CreateAlias("this.AbastecimentoAutomacao", "AbastecimentoAutomacao", JoinType.LeftOuterJoin);

            // Without generated ids, only sales in the inclusive range are read. Otherwise sales
            // from the pending-dispensing receipts are added even when their ids fall outside the
            // range, for example above idUltimaVendaAConsiderar.
            if (Util.IsNullOrEmpty(idsVendasGeradasBaixaAbastecimentosPendentes))
            {
                sqlGetVendas.Add(Restrictions.Ge("Venda.Id", idVendaCupomFiscalMaisAntigaASerRecuperada))
                            .Add(Restrictions.Le("Venda.Id", idUltimaVendaAConsiderar));
            }
            else
            {
                sqlGetVendas.Add(Restrictions.Or(Restrictions.And(Restrictions.Ge("Venda.Id", idVendaCupomFiscalMaisAntigaASerRecuperada),
                                                                  Restrictions.Le("Venda.Id", idUltimaVendaAConsiderar)),
                                                 Restrictions.In("Venda.Id", idsVendasGeradasBaixaAbastecimentosPendentes)));
            }

            // Only sales and items in the registered state count, which leaves out any sale or
            // item in another state.
            sqlGetVendas.Add(Restrictions.Eq("Venda.SituacaoNumerica", (short) TiposSituacaoVenda.Registrada))
                        .Add(Restrictions.Eq("this.SituacaoNumerica", (short)TiposSituacaoItemVenda.Registrado));

            // One AND clause per nozzle, joined by OR. Each clause requires the nozzle id and
            // bounds the automation pending id to the range (control's last received id, current
            // last received id]. Each bound is applied only when it is above zero.
            Disjunction disjunctionParaTraVendasReferenteAbastecimentos = Restrictions.Disjunction();

            foreach (Data.Bico bico in bicos)
            {
                Conjunction conjunctionParaTraVendasReferenteAbastecimentos = Restrictions.Conjunction();
                conjunctionParaTraVendasReferenteAbastecimentos.Add(Restrictions.Eq("this.Bico.Id", bico.Id));                

                if (controlesCupomRemanescente != null)
                {
                    ControleCupomRemanescentePAFECF controleBico = controlesCupomRemanescente.FirstOrDefault(c => c.Bico.Id == bico.Id);
                    if ((controleBico != null) && (controleBico.IdUltimoAbastecimentoRecebidoAutomacao > 0))                    
                        conjunctionParaTraVendasReferenteAbastecimentos.Add(Restrictions.Gt("AbastecimentoAutomacao.IdAbastecimentoPendente", controleBico.IdUltimoAbastecimentoRecebidoAutomacao));
                }

                if (ultimosEncerrantes != null)
                {
                    UltimoEncerranteBico ultimoEncantanteBico = ultimosEncerrantes.FirstOrDefault(u => u.Bico.Id == bico.Id);
                    if ((ultimoEncantanteBico != null) && (ultimoEncantanteBico.IdUltimoAbastecimentoRecebidoAutomacao > 0))                    
                        conjunctionParaTraVendasReferenteAbastecimentos.Add(Restrictions.Le("AbastecimentoAutomacao.IdAbastecimentoPendente", ultimoEncantanteBico.IdUltimoAbastecimentoRecebidoAutomacao));
                }

                disjunctionParaTraVendasReferenteAbastecimentos.Add(conjunctionParaTraVendasReferenteAbastecimentos);
            }

            if (Fiscal.ER0204PAFECF)
            {
                // Items with no automation link pass without any nozzle or range restriction.
                // Linked items must meet their nozzle clause and must not be marked as remainder,
                // which keeps remainder dispensings out of the sales subtracted next time.
                sqlGetVendas.Add(
                    Restrictions.Or(Restrictions.IsNull("this.AbastecimentoAutomacao.Id"),
                        Restrictions.And(Restrictions.Or(Restrictions.IsNull("AbastecimentoAutomacao.FinalidadeNumerica"), 
                                Restrictions.Not(Restrictions.Eq("AbastecimentoAutomacao.FinalidadeNumerica", (short) FinalidadesAbastecimento.SaldoRemanescentePAFECF_ProcessoEmAndamento))), 
                            disjunctionParaTraVendasReferenteAbastecimentos)
                        )
                    );
            }
            else
            {
                // Without ER0204PAFECF, remainder-marked dispensings are not excluded, and only
                // the nozzle and range clauses apply to linked items.
                sqlGetVendas.Add(Restrictions.Or(Restrictions.IsNull("this.AbastecimentoAutomacao.Id"), disjunctionParaTraVendasReferenteAbastecimentos));
            }
            

            // Only four columns are selected and mapped onto ItemVenda through their aliases. Any
            // other property of the returned items is left at its default.
            sqlGetVendas.SetProjection(
                    "this.Id".SetAlias(),
                    "Venda.Id".SetAlias(),
                    "this.Bico.Id".SetAlias(),
                    "this.Quantidade".SetAlias()
                )
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(ItemVenda)));

            // The generated SQL is logged before the query runs, so the exact bounds used for each
            // period can be checked in the log.
            string sql = DAO.GetGeneratedSql(sqlGetVendas);
            Util.GerarLog(TiposLog.Apresentacao, "SQL gerado para consulta das vendas realizadas: " + sql);

            var vendasFiltradas = sqlGetVendas.List<ItemVenda>();
            List<ItemVenda> itensVendasCombustivelAnteriores = vendasFiltradas.ToList();
            
            return itensVendasCombustivelAnteriores;
        }
    }
}
