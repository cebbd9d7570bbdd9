/*
 * Decides which pending pump dispensings, or leftover receipt items, go into one automatically
 * generated sale, and records each nozzle's meter readings (encerrantes) for the current shift.
 * PrepararAbastecimentosParaGeracaoVendaAutomatica sorts the pending list and applies per-nozzle,
 * per-fuel or generic profile limits. It also enforces the integrated-payment and same-employee
 * rules, and validates each candidate against a helper sale that also yields the Lei de Olho no
 * Imposto message. AtualizarEncerrantesBicosTurno reads the last readings, builds the shift's
 * opening and closing readings, and may ask the user about maintenance and the readings. It then
 * passes them to salvarEncerrantesParciaisTurnoAtual, which compares them with the database rows
 * for the same date and shift and writes all changes in one transaction, retrying once on a
 * unique-index error.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {

        /// <summary>
        /// Returns a list of AbastecimentoPendente when there are pending dispensings. Only when
        /// there are none does it return a list of ItemSaldoCupomRemanescente. It returns null when
        /// both inputs are null or empty, so callers must check which element type they got. When
        /// baixaAutomaticaAbastecimentos is false, the count and value limits are skipped and
        /// validation runs in manual mode. mensagemInconsistenciaVenda ends up holding only the
        /// last rejection reason, because each rejection overwrites it.
        /// </summary>
        public static IList PrepararAbastecimentosParaGeracaoVendaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes, List<ItemSaldoCupomRemanescente> itensSaldoRemanescente, out string mensagemLeiDeOlhoNoImposto, bool baixaAutomaticaAbastecimentos, out string mensagemInconsistenciaVenda)
        {
            mensagemInconsistenciaVenda = null;
            // The limits are reassigned on every pass. A dispensing that holds neither fuel nor
            // product keeps the limits read for the previous one, or zero if it is the first.
            double limiteMaximoAbastecimento = 0;
            double limiteMaximoVenda = 0;
            mensagemLeiDeOlhoNoImposto = null;
            IList resultado = null;

            if (!Util.IsNullOrEmpty(abastecimentosPendentes))
            {
                // Sorting by the integrated-payment code places the lowest codes, such as zero,
                // first. Ordinary dispensings are therefore collected before any integrated one is
                // reached.
                abastecimentosPendentes = ordenarAbastecimentosParaBaixaAutomatica(abastecimentosPendentes);

                List<AbastecimentoPendente> abastecimentosParaBaixar = new List<AbastecimentoPendente>();
                // The helper sale is never saved here. It accumulates the accepted items so that
                // each later validation sees the sale as built so far, and so that its Lei de Olho
                // no Imposto message covers all accepted items.
                Data.Venda vendaAuxiliarParaCalculoLeiDeOlhoNoImposto = new Data.Venda();
                foreach (AbastecimentoPendente abastecimentoPendente in abastecimentosPendentes)
                {
                    // In automatic mode the loop ends once
                    // QtdMaximaAbastecimentosPorVendaBaixaAutomatica items are accepted. For
                    // example, with a maximum of 3 and three items accepted, the next pass goes to
                    // the else branch, logs, and stops. Manual mode has no count cap.
                    if (!baixaAutomaticaAbastecimentos || abastecimentosParaBaixar.Count < Sistema.QtdMaximaAbastecimentosPorVendaBaixaAutomatica)
                    {
                        PrepararAbastecimentoPendenteParaBaixa(abastecimentoPendente);

                        if (AbastecimentoPendenteContemCombustivel(abastecimentoPendente))
                        {
                            limiteMaximoAbastecimento = Util.ToDouble(LeituraPerfis.LerValorPerfilBico(PerfisLogicos.QuantidadeMaximaUmAbastecimentoNaoBaixadoAutomaticamenteNoCaixaBicos, abastecimentoPendente.Bico.Id));
                            limiteMaximoVenda = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.ValorMaximoUmaVendaBaixadaAutomaticamenteNoCaixaCombustiveis, abastecimentoPendente.Combustivel.Id));
                        }
                        else if (AbastecimentoPendenteContemProduto(abastecimentoPendente))
                        {
                            limiteMaximoAbastecimento = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeMaximaUmAbastecimentoNaoBaixadoAutomaticamenteNoCaixa));
                            limiteMaximoVenda = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoUmaVendaBaixadaAutomaticamenteNoCaixa));
                        }
                        // Example in automatic mode for fuel, with a quantity limit of 50 and a
                        // value limit of 300: 40 litres totalling 250 passes, while 60 litres
                        // fails on quantity. A quantity limit of zero or less means no quantity
                        // cap. For products, a value limit of zero or less means no value cap. For
                        // fuel the total is compared directly, so a value limit of 0 admits no
                        // fuel dispensing with a positive total. A dispensing that fails here is
                        // skipped with no message and no log.
                        if (!baixaAutomaticaAbastecimentos || ((limiteMaximoAbastecimento <= 0 || abastecimentoPendente.Quantidade <= limiteMaximoAbastecimento) && ((AbastecimentoPendenteContemCombustivel(abastecimentoPendente) && abastecimentoPendente.ValorTotal <= limiteMaximoVenda) || (AbastecimentoPendenteContemProduto(abastecimentoPendente) && (limiteMaximoVenda <= 0 || abastecimentoPendente.ValorTotal <= limiteMaximoVenda)))))
                        {
                            // A dispensing tied to an integrated payment system must be the only
                            // item in the sale. Once anything has been accepted, such a dispensing
                            // is rejected and logged, and the loop continues with the next one.
                            if (abastecimentoPendente.CodigoSistemaPagamentoIntegrado > 0 && abastecimentosParaBaixar.Count > 0)
                            {
                                mensagemInconsistenciaVenda = abastecimentoPendente.ObterDescricao() + "\r\n\r\nEsse abastecimento está vinculado a um sistema de pagamento automático, portanto não pode ser baixado juntamente com outros abastecimentos";
                                Util.GerarLog(TiposLog.GeracaoVendas, string.Format("Descartado o abastecimento de valor {0:c} e  ID {1} pois ele está vinculado a um sistema de pagamento automático e portanto não pode ser baixado na mesma venda que outros abastecimentos", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id));
                            }
                            else
                            {
                                string mensagemValidacao;
                                bool vendaPreenchidaPorEntidadeEspecifica;
                                bool informacaoAdicionalValidacao;
                                // The same-employee rule applies only when the profile value is
                                // exactly "s". Each candidate is compared with the first accepted
                                // dispensing, and a missing Funcionario counts as Id 0, so
                                // dispensings without an employee can share a sale.
                                if (abastecimentosParaBaixar.Count > 0 && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirInformacoesAdicionaisAbastecimentoNaPDV) == "s")
                                {
                                    int idFuncAbtUltimoAbast = abastecimentosParaBaixar[0].Funcionario?.Id ?? 0;
                                    int idFuncAbtCorrente = abastecimentoPendente.Funcionario?.Id ?? 0;

                                    if (idFuncAbtUltimoAbast != idFuncAbtCorrente)
                                    {
                                        mensagemInconsistenciaVenda = "A venda não pode conter abastecimentos realizados por funcionários diferentes";
                                        Util.GerarLog(TiposLog.GeracaoVendas, string.Format("Descartado o abastecimento de valor {0:c} e  ID {1} pois ele está vinculado a um atendente (ID {2}) diferente do atendente responsável pela venda (ID {3})", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id, idFuncAbtCorrente, idFuncAbtUltimoAbast));
                                        // continue skips validation, so a dispensing rejected for
                                        // its employee never touches the helper sale or the tax
                                        // message.
                                        continue;
                                    }
                                }

                                // The validator sees the helper sale holding only the items
                                // accepted so far. The identification mode is automatic or manual,
                                // following baixaAutomaticaAbastecimentos.
                                bool abastecimentoInvalido = !PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.ABASTECIMENTO, abastecimentoPendente, baixaAutomaticaAbastecimentos ? ModosIdentificacaoEntidadeItemVenda.Automatica : ModosIdentificacaoEntidadeItemVenda.Manual, out mensagemValidacao, vendaAuxiliarParaCalculoLeiDeOlhoNoImposto, true, out vendaPreenchidaPorEntidadeEspecifica, out informacaoAdicionalValidacao);
                                // This copy is made after every validation, whether the item is
                                // accepted or rejected, so the output reflects the helper sale as
                                // of the last validation.
                                mensagemLeiDeOlhoNoImposto = vendaAuxiliarParaCalculoLeiDeOlhoNoImposto.MensagemLeiDeOlhoNoImposto;

                                if (abastecimentoInvalido)
                                {
                                    mensagemInconsistenciaVenda = abastecimentoPendente.ObterDescricao() + "\r\n\r\nNão foi possível baixar esse abastecimento" + (Util.IsNullOrTrimEmpty(mensagemValidacao) ? string.Empty : "\r\n\r\n" + mensagemValidacao);
                                    Util.GerarLog(TiposLog.GeracaoVendas, string.Format("Baixa do abastecimento de valor {0:c} e ID {1} não permitida. Motivo: {2}", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id, mensagemValidacao ?? "Desconhecido"));

                                    // When the validator sets vendaPreenchidaPorEntidadeEspecifica
                                    // on a rejected dispensing, the loop ends and no later
                                    // dispensing is tried.
                                    if (vendaPreenchidaPorEntidadeEspecifica) break;
                                }
                                else
                                {
                                    abastecimentosParaBaixar.Add(abastecimentoPendente);
                                    // Item numbers are 1-based in acceptance order: the first
                                    // accepted item gets 1, the second gets 2. The total is
                                    // rounded to two decimals, while quantity and unit price are
                                    // kept as received.
                                    vendaAuxiliarParaCalculoLeiDeOlhoNoImposto.Itens.Add(new ItemVenda() { AbastecimentoAutomacao = ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoPendente), Quantidade = abastecimentoPendente.Quantidade, PrecoUnitario = abastecimentoPendente.PrecoUnitario, ValorTotal = Math.Round(abastecimentoPendente.ValorTotal, 2), Combustivel = abastecimentoPendente.Combustivel, Produto = abastecimentoPendente.Produto, Bico = abastecimentoPendente.Bico, Situacao = SituacoesItemVenda.Ativo, NumeroItem = (Int16)(((ICollection<ItemVenda>)vendaAuxiliarParaCalculoLeiDeOlhoNoImposto.Itens).Count + 1) });

                                    // An integrated-payment dispensing accepted here is always the
                                    // first accepted item, because the earlier check rejects it
                                    // otherwise. The loop stops to keep it alone. The warning is
                                    // set only when the input held other dispensings that are now
                                    // left out.
                                    if (abastecimentoPendente.CodigoSistemaPagamentoIntegrado > 0)
                                    {
                                        if (abastecimentosPendentes.Count > 1)
                                        {
                                            mensagemInconsistenciaVenda = abastecimentoPendente.ObterDescricao() + "\r\n\r\nEsse abastecimento está vinculado a um sistema de pagamento automático, portanto não pode ser baixado juntamente com outros abastecimentos";
                                            Util.GerarLog(TiposLog.GeracaoVendas, string.Format("Descartando qualquer outro eventual abastecimento que seria baixado nessa mesma venda, pois o abastecimento de valor {0:c} e  ID {1} está vinculado a um sistema de pagamento automático e portanto não pode ser baixado na mesma venda que outros abastecimentos", abastecimentoPendente.ValorTotal, abastecimentoPendente.Id));
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.GeracaoVendas, "Descartando qualquer outro eventual abastecimento que seria baixado nessa mesma venda, pois já foi atingido o limite de abastecimentos por venda de baixa automática (parametrizado no sistema)");
                        break;
                    }
                }
                // Copies the accepted dispensings into the non-generic IList returned to the
                // caller.
                resultado = abastecimentosParaBaixar.ToList();
            }
            else if (!Util.IsNullOrEmpty(itensSaldoRemanescente))
            {
                // Leftover items are always judged with fuel limits: the nozzle's quantity limit
                // and the value limit of the fuel in the nozzle's tank.
                // baixaAutomaticaAbastecimentos is not consulted, and there is no count cap.
                double tamanhoRemanescente = 0;
                List<ItemSaldoCupomRemanescente> itensRemanescenteParaBaixa = new List<ItemSaldoCupomRemanescente>();
                foreach (ItemSaldoCupomRemanescente itemRemanescente in itensSaldoRemanescente)
                {
                    ItemVendaResumido itemVendaRemanescente = itemRemanescente.ItemVendaResumido;

                    limiteMaximoAbastecimento = Util.ToDouble(LeituraPerfis.LerValorPerfilBico(PerfisLogicos.QuantidadeMaximaUmAbastecimentoNaoBaixadoAutomaticamenteNoCaixaBicos, itemVendaRemanescente.ItemVenda.Bico.Id));
                    limiteMaximoVenda = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.ValorMaximoUmaVendaBaixadaAutomaticamenteNoCaixaCombustiveis, itemVendaRemanescente.ItemVenda.Bico.Tanque.Combustivel.Id));

                    // The leftover value is the remaining quantity times the unit price, rounded
                    // or not according to the system rule for the item's entity type.
                    tamanhoRemanescente = Venda.CalcularValorTotalItem(itemVendaRemanescente.Quantidade, itemVendaRemanescente.PrecoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(itemVendaRemanescente.ItemVenda.TipoEntidade));

                    // Example with a quantity limit of 0 (no cap) and a value limit of 100: 0.5
                    // remaining at 6.00 gives 3.00 and is accepted, while 0.15 remaining is
                    // rejected because the quantity must exceed 0.2. A value limit of zero or less
                    // rejects every leftover with a positive value.
                    if ((limiteMaximoAbastecimento <= 0 || itemVendaRemanescente.Quantidade <= limiteMaximoAbastecimento)
                        && itemVendaRemanescente.Quantidade > 0.2
                        && tamanhoRemanescente <= limiteMaximoVenda)
                        itensRemanescenteParaBaixa.Add(itemRemanescente);
                }
                resultado = itensRemanescenteParaBaixa.ToList();
            }

            return resultado;
        }

        /// <summary>
        /// LINQ OrderBy is a stable sort, so dispensings with equal keys keep their incoming order.
        /// For example, codes [5, 0, 0] become [0, 0, 5]. When the profile is "s", each code group
        /// is also sorted by employee Id, with a missing employee counted as 0. This makes
        /// dispensings by the same employee adjacent, which matters because the caller compares
        /// each one with the first accepted dispensing.
        /// </summary>
        private static List<AbastecimentoPendente> ordenarAbastecimentosParaBaixaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes)
        {
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirInformacoesAdicionaisAbastecimentoNaPDV) == "s")
                abastecimentosPendentes = abastecimentosPendentes.OrderBy(a => a.CodigoSistemaPagamentoIntegrado).ThenBy(a => a.Funcionario?.Id ?? 0).ToList();
            else
                abastecimentosPendentes = abastecimentosPendentes.OrderBy(a => a.CodigoSistemaPagamentoIntegrado).ToList();
            return abastecimentosPendentes;
        }

        /// <summary>
        /// Returns null only when the user cancels the readings screen. Otherwise it returns the
        /// list that was passed on for saving. apresentarTelas controls every screen and message.
        /// processandoReplicacao picks the log category here and is also passed on to saving.
        /// </summary>
        public static List<EncerranteTurno> AtualizarEncerrantesBicosTurno(Data.Caixa caixaAtual, MotivosSolicitacaoEncerrantes motivoSolicitacaoEncerrantes, string tituloJanela, bool apresentarTelas, bool processandoReplicacao)
        {
            TiposLog tipoLogEncerrante = processandoReplicacao ? TiposLog.Replicacao : TiposLog.Encerrantes;
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLogEncerrante, "Atualizando encerrantes");
            if (apresentarTelas) CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo encerrantes");

            // Verificar se foi necessário receber último encerrante da automação
            List<UltimoEncerranteBico> ultimosEncerrantesAutomacao = new List<UltimoEncerranteBico>();
            // The last-reading table is read when pump automation or reading calculation without
            // automation is active. Otherwise the list stays empty, and later steps find no last
            // reading for any nozzle.
            bool calcularEncerranteAbastecimentoSemAutomacao = Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao();
            if (Sistema.UtilizaAutomacaoBombas || calcularEncerranteAbastecimentoSemAutomacao)
            {
                // Obter o último encerrante de cada bico da tabela de último encerrante, que é atualizada quando um abastecimento é recebido da automação.
                ultimosEncerrantesAutomacao = Bico.ObterUltimoEncerranteBicos(calcularEncerranteAbastecimentoSemAutomacao);
            }

            // Verificar se deve solicitar/informar encerrantes sempre que um dos bicos não possui último encerrante cadastrado.
            // Só faz isso caso o motivo da solicitação seja MotivosSolicitacaoEncerrantes.Normal e o PDV esteja em execução
            bool solicitarEncerrantesForaOrdemCronologica = false;
            // Out-of-order reading entry is considered only when all three hold: calculation
            // without automation is active, the PDV application is running, and the request reason
            // is Normal.
            if ((calcularEncerranteAbastecimentoSemAutomacao && CacheDados.ExecutandoAplicativoPDV && motivoSolicitacaoEncerrantes == MotivosSolicitacaoEncerrantes.Normal))
            {
                solicitarEncerrantesForaOrdemCronologica = verificarExistenciaBicosSemUltimoEncerrante(ultimosEncerrantesAutomacao);
            }

            // Built once here, and built again after any maintenance recorded in the block below.
            List<EncerranteTurno> encerrantesTurno = obterEncerrantesAberturaFechamento(caixaAtual, ultimosEncerrantesAutomacao);

            if (Sistema.ModoDesenvolvimento) // Rotinas não disponibilizadas na versão de cliente
            {
                if (Sistema.UtilizaAutomacaoBombas && apresentarTelas)
                {
                    // Verificar se houve alguma manutenção e considerá-la
                    bool manutencaoBico = false;
                    foreach (EncerranteTurno encerranteTurno in encerrantesTurno)
                    {
                        // Only readings whose final value is not editable are checked, since those
                        // are the ones the user cannot correct on the readings screen.
                        if (!encerranteTurno.EncerranteFinalEditavel)
                        {
                            // Verificar se entre o último encerrante do bico e o encerrante de fechamento do turno houve alguma variação muito grande.
                            // Sugerir para o usuário para informar se houve alguma manutenção nesse bico neste turno
                            double valUltimoEncerranteFechamentoTurno = encerranteTurno.EncerranteFinal;
                            UltimoEncerranteBico ultimoEncerranteBico = null;
                            // When the nozzle has an entry in the last-reading table, that reading
                            // replaces the shift's final as the upper value passed to the
                            // maintenance screen. Otherwise the shift's final is used.
                            foreach (UltimoEncerranteBico ueb in ultimosEncerrantesAutomacao)
                            {
                                if (ueb.Bico.Id == encerranteTurno.Bico.Id)
                                {
                                    valUltimoEncerranteFechamentoTurno = ueb.UltimoEncerrante;
                                    ultimoEncerranteBico = ueb;
                                    break;
                                }
                            }

                            if (!Util.IsNullOrEmpty(encerranteTurno.ManutencoesBico))
                            {
                                verificarEncerranteFechamentoTurno_OrigemManutencaoBico(encerranteTurno, ultimoEncerranteBico);
                            }

                            // When ValidarVendaMaximaBicoTurno rejects the shift's variation, the
                            // user is asked whether maintenance happened. A successful maintenance
                            // screen causes the readings to be rebuilt afterwards.
                            bool consumoEncerranteValido = Bico.ValidarVendaMaximaBicoTurno(encerranteTurno);
                            if (!consumoEncerranteValido)
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format(
                                        "{0} - {1}\r\n\r\nO encerrante deste bico sofreu uma variação muito grande durante este turno."
                                        + "\r\n\r\nHouve manutenção nesse bico neste turno?"
                                        + "\r\n\r\nEm caso positivo, os dados da manutenção poderão ser registrados agora, para evitar que os cálculos de venda de combustíveis fiquem incorretos.",
                                        encerranteTurno.Bico.BicoFormatado, encerranteTurno.Bico.Tanque.Combustivel.Descricao), TiposMensagem.Pergunta))
                                {
                                    Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario resultado = CacheDados.ComunicacaoUsuario.ApresentarTelaManutencaoBico(encerranteTurno.Bico, encerranteTurno.EncerranteInicial, valUltimoEncerranteFechamentoTurno);
                                    if (resultado.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                                        manutencaoBico = true;
                                }
                            }
                        }
                    }

                    // Caso o usuário tenha tido manutenções de bico durante o turno, obter os encerrantes novamente
                    if (manutencaoBico)
                    {
                        // Rebuilds the readings because the recorded maintenance changes them. For
                        // each nozzle that still fails the maximum-sale check, the
                        // post-maintenance question is offered. That question returns at once for
                        // nozzles with no maintenance.
                        encerrantesTurno = obterEncerrantesAberturaFechamento(caixaAtual, ultimosEncerrantesAutomacao);
                        foreach (EncerranteTurno et in encerrantesTurno)
                        {
                            UltimoEncerranteBico ultimoEncerranteBico = null;
                            foreach (UltimoEncerranteBico ueb in ultimosEncerrantesAutomacao)
                            {
                                if (ueb.Bico.Id == et.Bico.Id)
                                {
                                    ultimoEncerranteBico = ueb;
                                    break;
                                }
                            }

                            bool consumoEncerranteValido = Bico.ValidarVendaMaximaBicoTurno(et);
                            if (!consumoEncerranteValido)
                            {
                                verificarEncerranteFechamentoTurno_OrigemManutencaoBico(et, ultimoEncerranteBico);
                            }
                        }
                    }
                }
            }

            // Solicitar ou notificar o encerrante final de cada bico
            if (apresentarTelas || solicitarEncerrantesForaOrdemCronologica)
            {
                // When readings must be entered out of order, this screen is forced even if
                // apresentarTelas is false, and this notice comes first.
                if (solicitarEncerrantesForaOrdemCronologica)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para emitir NFC-e dos abastecimentos, será necessário digitar ou conferir os encerrantes de todos os bicos na próxima tela",TiposMensagem.Informacao);

                Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario resultado = CacheDados.ComunicacaoUsuario.SolicitarEncerrantesTurno(encerrantesTurno, motivoSolicitacaoEncerrantes, tituloJanela);
                // Cancelling aborts the whole update, and nothing is saved.
                if (resultado.Resultado == TiposRetornoComunicacaoUsuario.CanceladoPeloUsuario) return null;

                // The readings screen's content replaces the list, so values edited there are the
                // ones that get saved.
                encerrantesTurno = resultado.Conteudo as List<EncerranteTurno>;

            }


            // Salvar os encerrantes atualizados na criação do caixa
            salvarEncerrantesParciaisTurnoAtual(caixaAtual, encerrantesTurno, processandoReplicacao, solicitarEncerrantesForaOrdemCronologica);
            return encerrantesTurno;
        }

        /// <summary>
        /// Returns true when the last-reading list is null or empty. Otherwise it loads every
        /// nozzle's Id and BicoFora and returns true at the first nozzle that has no last-reading
        /// entry and for which either pump automation is off or BicoFora is set. Example: with
        /// automation on, nozzle 7 missing from the list and BicoFora false does not count.
        /// </summary>
        private static bool verificarExistenciaBicosSemUltimoEncerrante(List<UltimoEncerranteBico> ultimosEncerrantesBicos)
        {
            bool solicitarEncerrantesForaOrdemCronologica;

            if (Util.IsNullOrEmpty(ultimosEncerrantesBicos))
            {
                solicitarEncerrantesForaOrdemCronologica = true;
            }
            else
            {
                IList<object[]> listaBicos = Sistema.Sessao.QueryOver<Data.Bico>()
                    .SelectList(list => list
                        .Select(b => b.Id)
                        .Select(b => b.BicoFora))
                    .List<object[]>();

                bool encontrouBico = false;
                foreach (object[] item in listaBicos)
                {
                    // The projection returns object arrays, and a null column falls back to 0 or
                    // false.
                    int numeroBico = (item[0] as int?) ?? 0;
                    bool bicoFora = (item[1] as bool?) ?? false;

                    // Caso o bico não exista na lista de último encerrante, a aplicação deve solicitar todos os encerrantes
                    if (!ultimosEncerrantesBicos.Any(u => u.Bico.Id == numeroBico))
                    {
                        if (!Sistema.UtilizaAutomacaoBombas | bicoFora)
                        {
                            encontrouBico = true;
                            break;
                        }
                    }
                }

                solicitarEncerrantesForaOrdemCronologica = encontrouBico;
            }

            return solicitarEncerrantesForaOrdemCronologica;
        }

        /// <summary>
        /// The two paths differ in how the current shift's rows are obtained. With DAO.LazyLoad,
        /// the stored rows for this date and shift are loaded and reconciled with the previous
        /// shift's rows. Without it, the list starts from the previous shift and
        /// tratarEncerrantesFinalTurnoAtual assigns the closing values. Both paths then apply the
        /// Afericao, perda/consumo and ManutencaoBico adjustments, in that order, on every call.
        /// </summary>
        private static List<EncerranteTurno> obterEncerrantesAberturaFechamento(Data.Caixa caixa, List<UltimoEncerranteBico> ultimosEncerrantesAutomacao)
        {
            List<EncerranteTurno> encerrantesTurno = null;

            if (DAO.LazyLoad)
            {
                // Obter encerrantes do turno anterior (somente caso o encerrante anterior for igual a "0")
                List<EncerranteTurno> encerrantesTurnoAnterior = recuperarEncerrantesTurnoAnterior(caixa);

                // Obter encerrantes do turno/caixa atual (caso já existam)
                encerrantesTurno = recuperarEncerrantesTurnoAtual(caixa);

                // Caso não exista os encerrantes do turno atual, repetir o encerrante final do turno anterior. Ou caso exista, atualizar o último encerrante (caso seja necessário)
                encerrantesTurno = tratarUltimoEncerranteTurno(encerrantesTurnoAnterior, encerrantesTurno, Bico.RecuperarTodos(false, false), caixa, ultimosEncerrantesAutomacao);

                // Rotina com ajustes que devem ser considerados, mesmo com o turno atual já salvo no BD
                // Feita dessa forma para evitar que valores errados ficassem em cache (caso fosse utilizado os objetos com os valores corretos)
                encerrantesTurno = tratarAfericaoEncerranteTurno(caixa, encerrantesTurno);
                encerrantesTurno = tratarPerdaConsumoEncerranteTurno(caixa, encerrantesTurno);
                encerrantesTurno = tratarManutencaoBicoEncerranteTurno(encerrantesTurno);
            }
            else
            {
                // Obter encerrantes do turno anterior (somente caso o encerrante anterior for igual a "0")
                encerrantesTurno = recuperarEncerrantesTurnoAnterior(caixa);

                // Caso não exista os encerrantes do turno atual, repetir o encerrante final do turno anterior. Ou caso exista, atualizar o último encerrante (caso seja necessário)
                encerrantesTurno = tratarUltimoEncerranteTurno(encerrantesTurno, null, Bico.RecuperarTodos(false, false), caixa, ultimosEncerrantesAutomacao);

                // Atribuir encerrante de fechamento de turno e utilizar a lista do turno atual
                encerrantesTurno = tratarEncerrantesFinalTurnoAtual(caixa, encerrantesTurno);

                // Rotina com ajustes que devem ser considerados, mesmo com o turno atual já salvo no BD
                // Feita dessa forma para evitar que valores errados ficassem em cache (caso fosse utilizado os objetos com os valores corretos)
                encerrantesTurno = tratarAfericaoEncerranteTurno(caixa, encerrantesTurno);
                encerrantesTurno = tratarPerdaConsumoEncerranteTurno(caixa, encerrantesTurno);
                encerrantesTurno = tratarManutencaoBicoEncerranteTurno(encerrantesTurno);
            }
            return encerrantesTurno;
        }

        /// <summary>
        /// Matches rows on the caixa's DataMovimento and Turno, not on the caixa itself, so rows
        /// with no Caixa set are also found. Returns an empty list when there are none.
        /// </summary>
        private static List<EncerranteTurno> recuperarEncerrantesTurnoAtual(Data.Caixa caixa)
        {
            ICriteria crit = Sistema.Sessao.CreateCriteria<EncerranteTurno>();
            crit.Add(Restrictions.Eq("DataMovimento", caixa.DataMovimento));
            crit.Add(Restrictions.Eq("Turno", caixa.Turno));
            IList<EncerranteTurno> encerrantesTurno = crit.List<EncerranteTurno>();
            return encerrantesTurno.ToList();
        }

        /// <summary>
        /// Treats the last element of ManutencoesBico as the latest maintenance. The user is asked
        /// only when there is no last reading or the last reading is older than that maintenance. A
        /// "no" answer sets the final reading in place to that maintenance's EncerrantePosterior.
        /// Example: maintenance at 14:00 with EncerrantePosterior 1000 and last reading at 13:30
        /// leads to the question, and "no" makes the final reading 1000.
        /// </summary>
        private static void verificarEncerranteFechamentoTurno_OrigemManutencaoBico(EncerranteTurno et, UltimoEncerranteBico ultimoEncerranteBico)
        {
            // Caso o bico não possua histórico de manutenção no turno, não verificar.
            if (Util.IsNullOrEmpty(et.ManutencoesBico))
                return;

            // Notificar o usuário caso tenha ocorrido abastecimentos do bico após a última manutenção do dia
            // Obter a última data e hora da manutenção do bico
            DateTime dataUltimaManutencao = et.ManutencoesBico.ElementAt(((ICollection<Data.ManutencaoBico>)et.ManutencoesBico).Count - 1).DataHora;

            // Caso o último encerrante atualizado seja anterior a última manutenção do bico (registro temporal)
            if (ultimoEncerranteBico == null || ultimoEncerranteBico.DataHoraUltimoEncerrante < dataUltimaManutencao)
            {
                bool abastecimentosAposManutencao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("{0} - {1}\r\n\r\nEsse bico sofreu manutenção neste turno.\r\nFoi realizado algum abastecimento nesse bico após a manutenção?", et.Bico.BicoFormatado, et.Bico.Tanque.Combustivel.Descricao), TiposMensagem.PerguntaAlerta);

                Util.GerarLog(TiposLog.Encerrantes, "Perguntou ao usuário se houve algum abastecimento no bico " + et.Bico.BicoFormatado + " após a manutenção. A resposta foi " + (abastecimentosAposManutencao ? "SIM" : "NÃO"));

                // Caso não tenha ocorrido abastecimentos APÓS a última manutenção, repetir o valor do "encerrante Posterior" para o encerrante final desse bico
                if (!abastecimentosAposManutencao)
                {
                    // Writes into the shared EncerranteTurno object, so the caller's list sees the
                    // new final reading without anything being returned.
                    et.EncerranteFinal = et.ManutencoesBico.ElementAt(((ICollection<Data.ManutencaoBico>)et.ManutencoesBico).Count - 1).EncerrantePosterior;
                }
            }
        }

        /// <summary>
        /// Makes at most two attempts. The second happens only after a unique-index error outside
        /// replication. During replication such an error is logged and ignored, and any other error
        /// is rethrown.
        /// </summary>
        private static void salvarEncerrantesParciaisTurnoAtual(Data.Caixa caixa, List<EncerranteTurno> encerrantesTurno, bool processandoReplicacao, bool atualizarUltimoEncerranteTodosBicos)
        {
            TiposLog tipoLogEncerrante = processandoReplicacao ? TiposLog.Replicacao : TiposLog.Encerrantes;

            // Executar o processo em loop somente caso ocorra uma FK exception (ADO.NET)
            bool tentarNovamente = false;
            bool ignorarErro = false;
            int tentativa = 0;
            do
            {
                tentativa++;
                tentarNovamente = false;
                ignorarErro = false;

                try
                {
                    // Clearing the session drops the entities left by the failed attempt, so the
                    // rows reloaded below come fresh from the database.
                    if (tentativa > 1)
                    {
                        Sistema.Sessao.Clear();

                        // Clear apaga o Id que estava setado nos encerrantes. Será re-setado aqui.
                        foreach (EncerranteTurno et2 in encerrantesTurno) et2.Id = 0;
                    }

                    // Reloaded on every attempt, so a retry compares against the database state
                    // after the failure.
                    List<EncerranteTurno> encerrantesCaixaAtual = recuperarEncerrantesTurnoAtual(caixa);

                    List<ComandoBD> comandos = new List<ComandoBD>();
                    bool atualizarEncerrantesBanco = false;
                    // Verificar quais encerrantes devem ser atualizados
                    foreach (EncerranteTurno et in encerrantesTurno)
                    {
                        bool encerranteCaixaAtualEncontrado = false;

                        if (!Util.IsNullOrEmpty(encerrantesCaixaAtual))
                        {
                            // Verificar se esse encerrante existe no BD
                            foreach (EncerranteTurno etCaixaAtual in encerrantesCaixaAtual)
                            {
                                // Rows are paired by nozzle Id, and only the first matching stored
                                // row is used.
                                if (et.Bico.Id == etCaixaAtual.Bico.Id)
                                {
                                    //Só envia para atualizar o encerrante físico caso eles sejam diferentes. Evita acúmulo de movimento
                                    if (et.EncerranteFinal != etCaixaAtual.EncerranteFinal)
                                        EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_Encerrante(ref comandos, et);

                                    // O encerrante deve ser atualizado
                                    encerranteCaixaAtualEncontrado = true;

                                    // Caso o último encerrante seja diferente, atualizar o que ja está cadastrado no BD
                                    bool salvarUltimoEncerrante = (atualizarUltimoEncerranteTodosBicos || (et.EncerranteFinal != etCaixaAtual.EncerranteFinal || et.Afericao != etCaixaAtual.Afericao || et.Consumo != etCaixaAtual.Consumo || et.IdUltimoAbastecimentoRecebidoAutomacao != etCaixaAtual.IdUltimoAbastecimentoRecebidoAutomacao)
                                                                   || (etCaixaAtual.Caixa == null || etCaixaAtual.Caixa.Id <= 0));
                                    if (salvarUltimoEncerrante)
                                    {
                                        // A missing caixa is filled with Sistema.UltimoCaixa only
                                        // outside replication and only when this PDV is
                                        // responsible for closing the readings.
                                        if ((etCaixaAtual.Caixa == null || etCaixaAtual.Caixa.Id <= 0) && !CacheDados.ProcessandoReplicacaoDados && PDV.VerificarPDVResponsavelFechamentoEncerrantes())
                                            etCaixaAtual.Caixa = Sistema.UltimoCaixa;

                                        // Values are copied onto the stored entity instead of
                                        // saving et, so the persistent row keeps its identity.
                                        etCaixaAtual.EncerranteFinal = et.EncerranteFinal;
                                        etCaixaAtual.Afericao = et.Afericao;
                                        etCaixaAtual.Consumo = et.Consumo;
                                        etCaixaAtual.IdUltimoAbastecimentoRecebidoAutomacao = et.IdUltimoAbastecimentoRecebidoAutomacao;
                                        comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.AtualizarObjeto, Objeto = etCaixaAtual });
                                        atualizarEncerrantesBanco = true;

                                        //Caso o cálculo dos abastecimentos a partir da variação de encerrantes esteja habilitado, atualizar os últimos encerrantes também
                                        if (Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(etCaixaAtual.Bico))
                                            prepararComandoAtualizacaoUltimoEncerranteBico(ref comandos, etCaixaAtual.Bico.Id, etCaixaAtual.EncerranteFinal);

                                    }

                                    break;
                                }
                            }
                        }
                        else
                        {
                            if (CacheDados.ModoDesenvolvimento && CacheDados.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicacao, "Não foram encontrados os encerrantes do caixa/turno atual no BD");
                        }

                        // A nozzle with no stored row gets an insert. During replication the
                        // insert is blocked and only logged.
                        if (!encerranteCaixaAtualEncontrado)
                        {
                            // Impedir que seja incluido registros de encerrantes durante o processamento da replicação
                            if (CacheDados.ProcessandoReplicacaoDados)
                            {
                                // Gerar log caso o Replicador tente incluir o registro de encerrantes do caixa atual, pois isso não deve acontecer.
                                if (Sistema.GerarLogsAdicionais)
                                    Util.GerarLog(tipoLogEncerrante, "Foi impedida a inclusão de encerrante do bico " + et.Bico.Id.ToString() + ", pois está executando replicação. O encerrante não pode ser incluído pelo serviço Replicador.");
                            }
                            else
                            {
                                comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.IncluirObjeto, Objeto = et });
                                atualizarEncerrantesBanco = true;

                                //Caso o cálculo dos abastecimentos a partir da variação de encerrantes esteja habilitado, atualizar os últimos encerrantes também
                                if (Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(et.Bico))
                                    prepararComandoAtualizacaoUltimoEncerranteBico(ref comandos, et.Bico.Id, et.EncerranteFinal);
                            }
                        }
                    }

                    if (atualizarEncerrantesBanco)
                    {
                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLogEncerrante, "Salvando novos encerrantes");

                        // Atualizar o caixa
                        ((ICollection<EncerranteTurno>)caixa.EncerrantesTurno).Clear();
                        caixa.EncerrantesTurno.AddAll((ICollection<EncerranteTurno>)encerrantesTurno);

                        caixa.DataHoraUltimaAtualizacaoEncerrantes = DateTime.Now;
                        comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.IncluirObjeto, Objeto = caixa });

                        // Executar os comandos
                        DAO.ExecutarComandosTransacionados(comandos);
                    }
                    else
                    {
                        if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLogEncerrante, "Nenhum encerrante foi atualizado");
                    }
                }
                catch (Exception ex)
                {
                    string mensagemErro = ex.GetExceptionDetails();
                    // Only NHibernate or Firebird errors whose lowercased details contain "unique
                    // index" are handled. First attempt: retry. Second attempt: log and rethrow.
                    if ((ex is GenericADOException || ex is FbException) && mensagemErro.ToLower().Contains("unique index"))
                    {
                        if (CacheDados.ProcessandoReplicacaoDados)
                        {
                            ignorarErro = true;
                            Util.GerarLog(tipoLogEncerrante, "ERRO salvando encerrantes: " + mensagemErro + ". Ignorando o erro e proseguindo com a replicação de dados!");
                        }
                        else
                        {
                            if (tentativa < 2)
                                tentarNovamente = true;
                            Util.GerarLog(tipoLogEncerrante, "ERRO salvando encerrantes: " + mensagemErro + (tentarNovamente ? ". Vai tentar novamente!" : string.Empty));
                        }
                    }
                    if (!tentarNovamente && !ignorarErro) throw ex;
                }
            } while (tentarNovamente);
        }

        /// <summary>
        /// Firebird's UPDATE OR INSERT ... MATCHING (BICO_ID) keeps one row per nozzle, stamped
        /// with the server's current_timestamp. The reading is formatted with three decimals and a
        /// '.' separator, so 12345.6 becomes 12345.600 and the SQL text does not depend on the
        /// machine's culture.
        /// </summary>
        private static void prepararComandoAtualizacaoUltimoEncerranteBico(ref List<ComandoBD> comandos, int bicoId, double encerranteFinal)
        {
            comandos.Add(new ComandoBD(string.Format(@"UPDATE OR INSERT INTO ULT_ENCERRANTE_BICO (BICO_ID, ENCERRANTE, DATA_HORA_ULTIMO_ENCERRANTE) VALUES ({0}, {1}, current_timestamp) MATCHING (BICO_ID)", bicoId, Util.ToString(encerranteFinal, "0.000", '.')), TipoComandoBD.ComandoNaoParametrizado));
        }
    }
}
