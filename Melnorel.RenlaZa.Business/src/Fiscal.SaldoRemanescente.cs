/*
 * Settles pump-meter differences for each nozzle that came back online. For each one, it asks
 * about manually issued invoices and prints receipts for those not yet covered. It then subtracts
 * their litres and the litres sold elsewhere from the meter gap, and either sells the rest on a
 * receipt or requires an occurrence record. The handled invoices are deleted and the nozzle is
 * marked done in one transaction. The other members write the fiscal file in a fixed record order,
 * return the current PIS/COFINS rates, check the printer before a receipt opens, and count the
 * free receipt lines. PDV.VinculoNFManual and CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF are
 * set only around printing.
 */
using Melnorel.RenlaZa.Business.ArquivosFiscais;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.SAT;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// Returns false, stopping at that nozzle, when a receipt fails or the operator cancels the
        /// occurrence screen. Each finished nozzle is committed on its own before the next starts,
        /// so earlier nozzles stay done and a later call resumes at the first unfinished one. A
        /// nozzle with no current fuel price is skipped without being marked done. Returns true
        /// once the loop ends.
        /// </summary>
        private static bool tratarSaldoRemanescentePeriodoSemComunicacao(List<VerificacaoBicoOffline> bicosRetornoComunicacao)
        {
            // The status message stays up during the fixed 10-second sleep and is hidden
            // afterwards, so the operator sees why the screen is blocked; the sleep runs on the
            // calling thread.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando abastecimentos realizados");

            //Pequeno delay visando que o que o bico registre o abastecimento no computador do posto
            Thread.Sleep(10000);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // Loaded once before the loop and reloaded only after the operator confirms a manual
            // invoice, so a later nozzle also sees invoices entered while handling an earlier one.
            List<NotaFiscalAcobertamentoCupomPendente> notasAcobertamentoCupomPendente = recuperarNotasFiscaisAcobertamentoCupomPendente();

            foreach (var bicoRetornoComunicacao in bicosRetornoComunicacao)
            {
                // The flag is saved at the end of each nozzle's handling, so calling this again
                // after a failure skips the nozzles already settled.
                if (bicoRetornoComunicacao.TratamentoSaldoRemanescenteConcluido) continue;// já foi tratado, vai pro próximo ou se for o última, sai do loop

                if (bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao < 0 || bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao < 0) continue;//não identificado o encerrante ou está muito inconsistente, não vai não ter como tratar saldo remanescente

                // Rounding to three decimals removes floating-point noise before the tolerance
                // test; e.g. loss meter 1000.000 and return meter 1050.500 give 50.5 litres.
                var saldoRemanescente = Math.Round(bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao - bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao, 3);

                // The absolute value makes small backward gaps count as zero too: -0.15 is
                // skipped, while -0.3 or 0.3 goes on to be handled.
                if (Math.Abs(saldoRemanescente) < 0.2) continue;//não tem saldo remanescente ou a diferença entre os encerrantes é inferior à tolerância, não deve ser considerado pelo sistema

                // Starting meter offered on the manual-invoice screen; it is raised below so a new
                // invoice starts after the fills already covered by stored invoices.
                double encerranteAntesPerda = bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao;

                if (!Util.IsNullOrEmpty(notasAcobertamentoCupomPendente))
                {
                    foreach (NotaFiscalAcobertamentoCupomPendente nfAux in notasAcobertamentoCupomPendente)
                    {
                        if (nfAux != null && !Util.IsNullOrEmpty(nfAux.Itens) && nfAux.Itens.Any(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && i.AbastecimentoAutomacao != null))
                        {
                            // Takes the highest final meter among this nozzle's items that carry
                            // an automation fill; e.g. items ending at 1010.000 and 1020.000 give
                            // 1020.000, which replaces the loss meter only if larger.
                            var encerranteNota = nfAux.Itens.Where(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && i.AbastecimentoAutomacao != null).Max(i => i.AbastecimentoAutomacao.EncerranteFinal);

                            if (encerranteNota > encerranteAntesPerda) encerranteAntesPerda = encerranteNota;
                        }
                    }
                }

                // Only a yes starts the entry loop; a no goes straight to the litre accounting
                // with the invoices already stored.
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Durante o período em que o bico {0} ficou sem comunicação, foi emitida alguma nota fiscal manualmente referente a abastecimento feito com esse bico?", bicoRetornoComunicacao.Bico.Id), TiposMensagem.Pergunta))
                {
                    bool tratamentoNFemitidaManualmente = true;
                    bool primeira = true;
                    bool algumaNFemitida = false;
                    // The loop shows the entry screen at least once and repeats while the operator
                    // says more invoices exist; a cancelled screen still reaches the "more
                    // invoices?" question, so the operator can go on or stop.
                    do
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Informe os dados da {0} nota fiscal emitida manualmente, referente a abastecimento feito com o bico {1}", (primeira ? "primeira" : "próxima"), bicoRetornoComunicacao.Bico.Id), TiposMensagem.Informacao);
                        // The screen receives the current starting meter, which each confirmed
                        // invoice moves forward.
                        RetornoComunicacaoUsuario retornoLancamentoManual = CacheDados.ComunicacaoUsuario.ApresentarTelaLancamentoNFEmitidaManualmente(true, true, bicoRetornoComunicacao.Bico, encerranteAntesPerda);

                        // Only a confirmed entry counts as issued and can move the starting meter;
                        // any other result leaves both unchanged.
                        if (retornoLancamentoManual.Resultado == TiposRetornoComunicacaoUsuario.Sim)
                        {
                            algumaNFemitida = true;

                            NotaFiscalAcobertamentoCupomPendente notaFiscal = retornoLancamentoManual.Conteudo as NotaFiscalAcobertamentoCupomPendente;

                            // Unlike the stored-invoice search above, this assigns the entered
                            // invoice's highest final meter without comparing it to the current
                            // value, so the next screen starts where this invoice ended.
                            if (notaFiscal != null && !Util.IsNullOrEmpty(notaFiscal.Itens) && notaFiscal.Itens.Any(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && i.AbastecimentoAutomacao != null))
                                encerranteAntesPerda = notaFiscal.Itens.Where(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id && i.AbastecimentoAutomacao != null).Max(i => i.AbastecimentoAutomacao.EncerranteFinal);
                        }

                        tratamentoNFemitidaManualmente = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Foi emitida mais alguma nota fiscal manualmente referente a abastecimento feito com o bico {0}?", bicoRetornoComunicacao.Bico.Id), TiposMensagem.Pergunta);
                        primeira = false;
                    } while (tratamentoNFemitidaManualmente);

                    // Refreshing only after at least one confirmed entry avoids a second query
                    // when nothing was entered and lets the steps below work on the current stored
                    // invoices.
                    if (algumaNFemitida) notasAcobertamentoCupomPendente = recuperarNotasFiscaisAcobertamentoCupomPendente();
                }

                // Per-nozzle accumulators, reset for every nozzle, feeding the balance formula and
                // the final deletion commands.
                double litrosAbastecimentosNFsEmitidasManualmente = 0;
                List<NotaFiscalAcobertamentoCupomPendente> notasManuais = null;
                List<int> idsAbastecimentosDentroIntervaloEncerrantes = new List<int>();

                if (!Util.IsNullOrEmpty(notasAcobertamentoCupomPendente))
                {
                    //busca notas manuais que estão dentro do intervalo do encerrante descontínuo
                    notasManuais = notasAcobertamentoCupomPendente.Where(n => !Util.IsNullOrEmpty(n.Itens) && n.Itens.Any(i => i.Bico != null && i.Bico.Id == bicoRetornoComunicacao.Bico.Id)).ToList();

                    if (!Util.IsNullOrEmpty(notasManuais))
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Registrando vendas referentes às NFs emitidas manualmente");

                        foreach (NotaFiscalAcobertamentoCupomPendente nfAux in notasManuais)
                        {
                            List<ItemVendaResumido> itensVendaManual = new List<ItemVendaResumido>();

                            foreach (ItemNotaFiscalAcobertamentoCupomPendente itemAux in nfAux.Itens)
                            {
                                if (itemAux.Bico == null || itemAux.Bico.Id != bicoRetornoComunicacao.Bico.Id) continue;

                                // Every item of this nozzle adds its quantity, printed or not, and
                                // even if it is skipped below; e.g. items of 20 and 15.5 litres
                                // sum to 35.5.
                                litrosAbastecimentosNFsEmitidasManualmente = Math.Round(litrosAbastecimentosNFsEmitidasManualmente + itemAux.Quantidade, 3);

                                // The collected fill ids go to the litre query below together with
                                // the nozzle record.
                                if (itemAux.AbastecimentoAutomacao != null && itemAux.AbastecimentoAutomacao.Id > 0) idsAbastecimentosDentroIntervaloEncerrantes.Add(itemAux.AbastecimentoAutomacao.Id);

                                // For invoices without a printed receipt, each item is checked
                                // before it joins the receipt. Items whose pending fill is not
                                // found, or whose sale is not allowed, are left out of the
                                // receipt.
                                if (!nfAux.CupomImpresso && itemAux.AbastecimentoAutomacao != null)
                                {
                                    AbastecimentoPendente abastecimentoPendente = Abastecimento.RecuperarPorId(itemAux.AbastecimentoAutomacao.IdAbastecimentoPendente);

                                    if (abastecimentoPendente == null || abastecimentoPendente.Id <= 0) continue;

                                    // A one-element list is passed, so index 0 holds that fill's
                                    // result.
                                    List<ResultadoSolicitacaoAcessoExclusivoAbastecimento> resultado = Abastecimento.VerificarSituacaoAbastecimentosPendentes(new List<AbastecimentoPendente> { abastecimentoPendente });

                                    if (!resultado[0].VendaPermitida) continue;

                                    ItemVenda itemVendaManual = new ItemVenda();
                                    itemVendaManual.Combustivel = itemAux.Combustivel;
                                    itemVendaManual.Bico = itemAux.Bico;
                                    itemVendaManual.AbastecimentoAutomacao = itemAux.AbastecimentoAutomacao;
                                    itemVendaManual.Quantidade = itemAux.Quantidade;
                                    itemVendaManual.PrecoUnitario = itemAux.PrecoUnitario;
                                    itemVendaManual.ValorTotal = itemAux.ValorTotal;

                                    // The item is wrapped in the summary form that the automatic
                                    // receipt call takes; one receipt is printed per invoice with
                                    // all its accepted items.
                                    itensVendaManual.Add(new ItemVendaResumido(itemVendaManual));
                                }
                            }

                            if (!nfAux.CupomImpresso)
                            {
                                //tenta imprimir o cupom fiscal relativo a NF manual com o abastecimento, caso não consiga retorna false para não imprimir o registro 0220
                                ResultadoMetodo resultadoImpressaoCupomFiscal = new ResultadoMetodo(true);

                                //se não tem itens de venda --> NF emitida para uma manutenção retroativa
                                if (!Util.IsNullOrEmpty(itensVendaManual))
                                {
                                    // The invoice number and series are linked only while the
                                    // receipt prints and are cleared right after, so later
                                    // receipts carry no link.
                                    PDV.VinculoNFManual = new VinculoNotaFiscalManual();
                                    PDV.VinculoNFManual.Numero = nfAux.Numero;
                                    PDV.VinculoNFManual.Serie = nfAux.Serie;

                                    // The automatic-print flag is raised only for the duration of
                                    // the print call.
                                    CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = true;
                                    resultadoImpressaoCupomFiscal = Venda.ImprimirCupomAutomatico(itensVendaManual, TiposVenda.VendaAvulsa, Sistema.UltimoCaixa);
                                    CacheDados.ImprimindoCupomFiscalAutomaticoPAFECF = false;

                                    PDV.VinculoNFManual = null;
                                }

                                // Once saved as printed, an invoice is not printed again if the
                                // method runs again after a later failure.
                                if (resultadoImpressaoCupomFiscal.Sucesso)
                                {
                                    nfAux.CupomImpresso = true;
                                    DAO.Salvar(nfAux);
                                }
                                else
                                {
                                    //liberar reservas
                                    foreach (ItemNotaFiscalAcobertamentoCupomPendente itemAux in nfAux.Itens) if (itemAux.AbastecimentoAutomacao != null) Abastecimento.LiberarReservaAbastecimentoPendente(itemAux.AbastecimentoAutomacao.IdAbastecimentoPendente, Sistema.Sessao, false, false);

                                    // On failure, the reservations of all the invoice's items are
                                    // released, the operator sees any details, and false is
                                    // returned before the nozzle is marked done. Invoices already
                                    // printed in this pass keep their saved flag.
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Houve um problema na emissão do cupom{0}", Util.IsNullOrTrimEmpty(resultadoImpressaoCupomFiscal.Mensagem) ? string.Empty : "\r\n\r\nDetalhes: " + resultadoImpressaoCupomFiscal.Mensagem), TiposMensagem.Erro);
                                    return false;
                                }
                            }
                        }
                    }
                }

                // The query counts litres recorded by other points of sale during the outage, for
                // this nozzle, given the fill ids already covered by manual invoices.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando abastecimentos realizados");

                //litros realizados por outros pontos de venda, ou na retaguarda do posto, considerando os IDs dos abastecimentos que estão dentro do intervalo do paliativo
                double totaisLitrosAbastecimentosOutrosPVsDurantePeriodoSemComunicacao = Abastecimento.RecuperarTotalLitrosAbastecimentosRealizadosDuranteFalhaComunicacao(bicoRetornoComunicacao, idsAbastecimentosDentroIntervaloEncerrantes);

                // Example: return 1050.5, loss 1000.0, manual 35.5, elsewhere 10.0 gives 5.0
                // litres. The formula starts from the loss meter, not from the starting meter
                // moved on the entry screen.
                double saldoTratamentoSaldoRemanescente = Math.Round(bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao - bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao - litrosAbastecimentosNFsEmitidasManualmente - totaisLitrosAbastecimentosOutrosPVsDurantePeriodoSemComunicacao, 3);

                // Logs every term of the formula next to the result, so a disputed balance can be
                // traced to its inputs.
                Util.GerarLog(TiposLog.Atencao, string.Format("Cálculo do saldo remanescente do bico {0}, referente ao período sem comunicação (VERIFICACAO_BICO_OFFLINE_ID = {1}): Encerrante Retorno: {2}, Encerrante Perda: {3}, Litros NFs Manuais: {4}, Litros Abastecimentos Dentro Intervalo Encerrantes: {5}, SALDO = {6}", bicoRetornoComunicacao.Bico.Id, bicoRetornoComunicacao.Id, bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao, bicoRetornoComunicacao.EncerranteMomentoPerdaComunicacao, litrosAbastecimentosNFsEmitidasManualmente, totaisLitrosAbastecimentosOutrosPVsDurantePeriodoSemComunicacao, saldoTratamentoSaldoRemanescente));

                bool apresentarTelaManutencao = false;

                // Outside general mode, a balance above FatorSegurancaLitros goes to the
                // occurrence screen without asking. Otherwise, above 0.2 the operator is asked,
                // below -0.2 the occurrence screen is required, and between -0.2 and 0.2 nothing
                // is sold or recorded.
                if (!CacheDados.PafEcfGeral && saldoTratamentoSaldoRemanescente > FatorSegurancaLitros)
                {
                    apresentarTelaManutencao = true;
                }
                else
                {
                    if (saldoTratamentoSaldoRemanescente > 0.2)
                    {
                        // A yes sells the balance as an internal receipt; a no requires the
                        // occurrence record instead.
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Saldo Remanescente - Bico {0}", bicoRetornoComunicacao.Bico.Id), string.Format("O bico {0} possui um saldo remanescente de {1} litros. Essa diferença corresponde a abastecimentos realizados enquanto o bico esteve sem comunicação com o sistema?\r\n\r\nEm caso negativo, será exigido o registro da ocorrência que causou a descontinuidade do encerrante.", bicoRetornoComunicacao.Bico.Id, saldoTratamentoSaldoRemanescente), TiposMensagem.Atencao, true))
                        {
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Registrando venda referente ao saldo remanescente do bico");

                            ItemVenda itemVenda = new ItemVenda();
                            itemVenda.Combustivel = bicoRetornoComunicacao.Bico.Tanque.Combustivel;
                            itemVenda.Bico = bicoRetornoComunicacao.Bico;
                            itemVenda.Quantidade = saldoTratamentoSaldoRemanescente;

                            PrecoCombustivel precoCombustivel = Combustivel.RecuperarPrecoVigente(itemVenda.Combustivel);

                            // Without a current price, continue skips the rest of this nozzle,
                            // including marking it done, so it is handled again on a later call.
                            if (precoCombustivel == null) continue;

                            itemVenda.PrecoUnitario = itemVenda.Bico.ObterPrecoUnitario(precoCombustivel);
                            // The total comes from quantity and unit price, rounded or not as the
                            // system decides for this item type.
                            itemVenda.ValorTotal = Venda.CalcularValorTotalItem(itemVenda.Quantidade, itemVenda.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVenda.TipoEntidade, false));

                            if (ER0204PAFECF)
                            {
                                double encerranteMomentoRetornoComunicacao = bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao;
                                // The created fill covers the last balance litres, ending at the
                                // return meter; e.g. return 1050.5 and quantity 5.0 give a start
                                // of 1045.5.
                                double encerranteInicialConsiderar = Math.Round(encerranteMomentoRetornoComunicacao - itemVenda.Quantidade, 3);

                                AbastecimentoAutomacao abastecimentoAutomacao = Abastecimento.CriarAbastecimentoAutomacao(itemVenda.Bico, itemVenda.Combustivel, itemVenda.Quantidade, itemVenda.PrecoUnitario, itemVenda.ValorTotal, encerranteInicialConsiderar, encerranteMomentoRetornoComunicacao, true, FinalidadesAbastecimento.Normal, false);

                                itemVenda.AbastecimentoAutomacao = abastecimentoAutomacao;
                            }

                            List<ItemVendaResumido> itensVenda = new List<ItemVendaResumido>();
                            itensVenda.Add(new ItemVendaResumido(itemVenda));

                            // The balance receipt uses the internal sale type, while receipts for
                            // manual invoices use the standalone type.
                            ResultadoMetodo retorno = Venda.ImprimirCupomAutomatico(itensVenda, TiposVenda.Interna, Sistema.UltimoCaixa);

                            if (!retorno.Sucesso)
                            {
                                // A reservation is released only when the created fill has a
                                // pending id; with ER0204PAFECF false no fill exists and nothing
                                // is released.
                                if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                                    Abastecimento.LiberarReservaAbastecimentoPendente(itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente, Sistema.Sessao, false, false);

                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Houve um problema na emissão do cupom{0}", Util.IsNullOrTrimEmpty(retorno.Mensagem) ? string.Empty : "\r\n\r\nDetalhes: " + retorno.Mensagem), TiposMensagem.Erro);
                                return false;
                            }
                        }
                        else apresentarTelaManutencao = true;
                    }
                    else if (saldoTratamentoSaldoRemanescente < -0.2)
                    {
                        apresentarTelaManutencao = true;
                    }
                }

                if (apresentarTelaManutencao)
                {
                    // The meter up to which the point of sale accounted; e.g. return 1050.5 and
                    // balance 5.0 give 1045.5, and a balance of -3.0 gives 1053.5, above the
                    // return meter.
                    double encerranteRealizadoPV = Math.Round(bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao - saldoTratamentoSaldoRemanescente, 3);

                    Util.GerarLog(TiposLog.Atencao, string.Format("Abrindo tela para registro da ocorrência de descontinuidade do encerrante: Encerrante anterior à ocorrência: {0:0.000} - Encerrante posterior à ocorrência: {1:0.000}", encerranteRealizadoPV, bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao));

                    RetornoComunicacaoUsuario retornoManutencao = CacheDados.ComunicacaoUsuario.ApresentarTelaManutencaoBico(bicoRetornoComunicacao.Bico, 0, 0, encerranteRealizadoPV, bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao, true, false);

                    // A cancelled record returns false before the nozzle is marked done, so the
                    // whole settlement for it repeats later.
                    if (retornoManutencao.Resultado != TiposRetornoComunicacaoUsuario.Sim)
                    {
                        Util.GerarLog(TiposLog.Atencao, "O registro da ocorrência de descontinuidade do encerrante foi cancelado pelo usuário");
                        return false;
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Atencao, "O registro da ocorrência de descontinuidade do encerrante foi realizado");
                    }
                }

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Finalizando tratamento do retorno de comunicação do bico " + bicoRetornoComunicacao.Bico.Id.ToString());

                // Deleting the invoices, flagging the nozzle and storing its last meter run in one
                // transaction, so either all of them apply or none does.
                List<ComandoBD> comandos = new List<ComandoBD>();

                //exclusões
                if (!Util.IsNullOrEmpty(notasManuais))
                {
                    foreach (NotaFiscalAcobertamentoCupomPendente nfAux in notasManuais)
                    {
                        // Every item of each invoice is deleted, including items of other nozzles
                        // on the same invoice, before the invoice itself.
                        foreach (ItemNotaFiscalAcobertamentoCupomPendente itemAux in nfAux.Itens) comandos.Add(new ComandoBD(itemAux, TipoComandoBD.Delecao));

                        comandos.Add(new ComandoBD(nfAux, TipoComandoBD.Delecao));
                    }
                }

                //atualizações
                bicoRetornoComunicacao.TratamentoSaldoRemanescenteConcluido = true;
                // The flag is set in memory before the update is queued, so the saved record marks
                // this nozzle settled.
                comandos.Add(new ComandoBD(bicoRetornoComunicacao, TipoComandoBD.Atualizacao));

                // The return meter becomes the nozzle's last known meter, added as one more
                // command to the same list.
                Bico.PrepararComandoAtualizacaoUltimoEncerranteBico(bicoRetornoComunicacao.Bico, bicoRetornoComunicacao.EncerranteMomentoRetornoComunicacao, true, ref comandos);

                DAO.ExecutarComandosTransacionados(comandos);
            }

            return true;
        }

        /// <summary>
        /// Loads every stored pending invoice with no filter. The left joins fetch items, nozzle
        /// and fill in one query, and the distinct transformer collapses the rows repeated once per
        /// item into one invoice each.
        /// </summary>
        private static List<NotaFiscalAcobertamentoCupomPendente> recuperarNotasFiscaisAcobertamentoCupomPendente()
        {
            ICriteria criteriaNF = Sistema.Sessao.CreateCriteria<NotaFiscalAcobertamentoCupomPendente>();
            criteriaNF.CreateAlias("this.Itens", "Itens", JoinType.LeftOuterJoin);
            criteriaNF.CreateAlias("this.Itens.Bico", "Bico", JoinType.LeftOuterJoin);
            criteriaNF.CreateAlias("this.Itens.AbastecimentoAutomacao", "AbastecimentoAutomacao", JoinType.LeftOuterJoin);
            criteriaNF.SetResultTransformer(new DistinctRootEntityResultTransformer());

            List<NotaFiscalAcobertamentoCupomPendente> notasManuais = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<NotaFiscalAcobertamentoCupomPendente>(Sistema.Sessao, criteriaNF, 5);

            return notasManuais;
        }

        /// <summary>
        /// Records are written in a fixed order: header, then blocks 0, A, B, C, D, E, H, 8 and 9,
        /// each opened and closed around its records, with D and 8 left empty and 9999 written
        /// last. The call returns whatever GerarArquivo returns, writing ISO-8859-1 text.
        /// </summary>
        public static bool GerarArquivoDFAtoCotepe3505(DateTime dataInicial, DateTime dataFinal, string caminhoArquivo)
        {
            RetornoSelecaoPeriodo retornoSelecaoPeriodo = new RetornoSelecaoPeriodo();
            retornoSelecaoPeriodo.DataInicial = dataInicial;
            retornoSelecaoPeriodo.DataFinal = dataFinal;

            ArquivoFiscalAtoCotepe3505 arquivoFiscalIE = new ArquivoFiscalAtoCotepe3505(caminhoArquivo, retornoSelecaoPeriodo);

            arquivoFiscalIE.GerarRegistro0000();
            arquivoFiscalIE.GerarRegistroAberturaBloco("0");
            arquivoFiscalIE.GerarRegistro0005();
            arquivoFiscalIE.GerarRegistro0100();
            arquivoFiscalIE.GerarRegistro0125();
            arquivoFiscalIE.GerarRegistro0150();
            arquivoFiscalIE.GerarRegistro0200();
            arquivoFiscalIE.GerarRegistro0400();
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("0");
            arquivoFiscalIE.GerarRegistroAberturaBloco("A");
            arquivoFiscalIE.GerarRegistroA020();
            arquivoFiscalIE.GerarRegistroA300();
            arquivoFiscalIE.GerarRegistroA350();
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("A");
            arquivoFiscalIE.GerarRegistroAberturaBloco("B");
            arquivoFiscalIE.GerarRegistroB400();
            arquivoFiscalIE.GerarRegistroB470();
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("B");
            arquivoFiscalIE.GerarRegistroAberturaBloco("C");
            arquivoFiscalIE.GerarRegistroC020();
            arquivoFiscalIE.GerarRegistroC550();
            arquivoFiscalIE.GerarRegistroC600();
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("C");
            arquivoFiscalIE.GerarRegistroAberturaBloco("D");
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("D");
            arquivoFiscalIE.GerarRegistroAberturaBloco("E");
            arquivoFiscalIE.GerarRegistroE020();
            arquivoFiscalIE.GerarRegistroE300();
            arquivoFiscalIE.GerarRegistroE310();
            arquivoFiscalIE.GerarRegistroE360();
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("E");
            arquivoFiscalIE.GerarRegistroAberturaBloco("H");
            arquivoFiscalIE.GerarRegistroH020();
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("H");
            arquivoFiscalIE.GerarRegistroAberturaBloco("8");
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("8");
            arquivoFiscalIE.GerarRegistroAberturaBloco("9");
            arquivoFiscalIE.GerarRegistro9900();
            arquivoFiscalIE.GerarRegistroEncerramentoBloco("9");
            arquivoFiscalIE.GerarRegistro9999();

            return arquivoFiscalIE.GerarArquivo(FormatoArquivoFiscal.Texto_ASCII_Iso_8859_1, false);
        }

        /// <summary>
        /// Picks the rate row with the latest period on or before now. Returns null if none exists;
        /// otherwise returns a copy whose PIS and COFINS are kept only for the Aliquota and ST
        /// codes and set to 0 for any other code.
        /// </summary>
        public static RegimeTributarioAliquota ObterAliquotasRegimeTributario(CSTPisCofins cstPisCofins)
        {
            RegimeTributarioAliquota regimeTributarioAliquotas = null;

            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(RegimeTributarioAliquota))
                .Add(Restrictions.Le("Periodo", DateTime.Now))
                .AddOrder(new Order("Periodo", false))
                .SetMaxResults(1);

            RegimeTributarioAliquota aliquotaNoPeriodo = criteria.UniqueResult<RegimeTributarioAliquota>();

            if (aliquotaNoPeriodo != null)
            {
                // Zeroing the rates on a new object leaves the entity loaded in the session
                // unchanged.
                regimeTributarioAliquotas = new RegimeTributarioAliquota();
                regimeTributarioAliquotas.Id = aliquotaNoPeriodo.Id;
                regimeTributarioAliquotas.Periodo = aliquotaNoPeriodo.Periodo;
                regimeTributarioAliquotas.AliquotaCOFINS = aliquotaNoPeriodo.AliquotaCOFINS;
                regimeTributarioAliquotas.AliquotaPIS = aliquotaNoPeriodo.AliquotaPIS;

                if (cstPisCofins != CSTPisCofins.Aliquota && cstPisCofins != CSTPisCofins.ST)
                {
                    regimeTributarioAliquotas.AliquotaPIS = 0;
                    regimeTributarioAliquotas.AliquotaCOFINS = 0;
                }
            }

            return regimeTributarioAliquotas;
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure with false. The printer
        /// authorization and certified-list failures also switch the system to consult mode; true
        /// is returned only if consult mode is still off after the last reduction data is saved.
        /// </summary>
        public static bool ExecutarValidacoesAntesAberturaCupomFiscal()
        {
            string msgErro;

            if (!ValidarAutorizacaoECFConectado(out msgErro))
            {
                bool fecharTelaECF = false;
                // When fecharTelaECF is still false after the question, the PDV closing event is
                // raised; either way consult mode is turned on.
                CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(msgErro, ref fecharTelaECF);
                if (!fecharTelaECF) PDV.DispararEventoSolicitacaoEncerramentoPDV(false);

                Sistema.ModoConsulta = true;

                return false;
            }
            else if (!ValidarECFListadoCertificado(Sistema.NumeroSerieECFUtilizado, out msgErro))
            {
                bool fecharTelaECF = false;
                CacheDados.ComunicacaoUsuario.PerguntarModoConsulta(msgErro, ref fecharTelaECF);
                if (!fecharTelaECF) PDV.DispararEventoSolicitacaoEncerramentoPDV(false);

                Sistema.ModoConsulta = true;

                return false;
            }

            bool apresentaMsgMudarHora = false;
            if (!ValidarDiferencaDataHoraEcfComputador(out apresentaMsgMudarHora))
            {
                // A date/time mismatch raises the closing event only when no change message
                // applies, and returns false in both cases.
                if (!apresentaMsgMudarHora) PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                return false;
            }

            if (!ValidarGTECF(true, true)) return false;

            // The last reduction data is saved only after all checks pass; consult mode is tested
            // afterwards, so a flag already set still stops the receipt.
            ComunicacaoECF.GravarDadosUltimaReducaoZ();

            if (Sistema.ModoConsulta) return false;

            return true;
        }

        /// <summary>
        /// Example: maximum 8 lines, complementary text taking 3 leaves 5. With the profile set to
        /// "s" and a tax message taking 2 lines, the result is 7. A negative result becomes 0.
        /// </summary>
        public static int ObterQtdLinhasDisponiveisCupomParaImpressaoDadosAbastecimentos_PAFECF(Data.Venda venda)
        {
            int maximoLinhasImpressaoCupom = ControleECF.NumeroMaximoLinhasMsgsPromocionaisCupom;

            //Ajustar quantidade de linhas disponíveis para impressão
            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            string mensagemInformacoesComplementares = Venda.DefinirTextoComplementarCupom(venda, true);

            // Line use depends on the printer's column count, so the same text can take more lines
            // on a narrower printer.
            int qtdLinhasImpressaoUsadasPorMensagemComplementar = Util.ObterNumeroLinhasImpressaoUsadasPorTexto(mensagemInformacoesComplementares, numeroColunasImpressao, true);

            int qtdLinhasDisponiveisAbastecimentosItens = maximoLinhasImpressaoCupom - qtdLinhasImpressaoUsadasPorMensagemComplementar;

            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LeiDeOlhoNoImpostoImprimirMensagemPromocionalLinha4Cupom3140) == "s")
            {
                // With this profile set, the lines taken by the tax message are added back to the
                // free count instead of reducing it.
                if (!Util.IsNullOrTrimEmpty(venda.MensagemLeiDeOlhoNoImposto)) qtdLinhasDisponiveisAbastecimentosItens = qtdLinhasDisponiveisAbastecimentosItens + Util.ObterNumeroLinhasImpressaoUsadasPorTexto(venda.MensagemLeiDeOlhoNoImposto, numeroColunasImpressao, true);
            }

            if (qtdLinhasDisponiveisAbastecimentosItens < 0) qtdLinhasDisponiveisAbastecimentosItens = 0;

            return qtdLinhasDisponiveisAbastecimentosItens;
        }
    }
}
