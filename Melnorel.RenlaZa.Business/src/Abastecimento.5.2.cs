/*
 * Works out per-nozzle shift meter readings (encerrantes), the remaining fuel balance each nozzle
 * has not yet sold, and a corrected final reading when a mechanical counter rolls over.
 * tratarUltimoEncerranteTurno builds one EncerranteTurno per Bico from the previous shift, the
 * last automation reading and pending fuelings, and fills the automation ids that the balance
 * calculation later uses as its id window. tratarEmissaoCupomRemanescente turns those entries into
 * balance items and either returns them or, after user confirmation and NFC-e checks, groups them
 * by open caixa and opens the coupon tracking screen for each one. During emission it keeps a
 * snapshot of the unprocessed balances in the static field saldosRemanescentesOriginaisBicos,
 * which the grid's detail callback reads and which most exit paths set back to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.Transform;
using NHibernate.Linq;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Returns exactly one EncerranteTurno per entry of bicos, in the same order. A nozzle with
        /// no previous-shift entry falls back to its opening reading, or 0. Every result is stamped
        /// with caixa's date, shift and caixa itself.
        /// </summary>
        private static List<EncerranteTurno> tratarUltimoEncerranteTurno(List<EncerranteTurno> encerrantesTurnoAnterior,
                                                                         List<EncerranteTurno> encerrantesTurnoAtual,
                                                                         List<Bico> bicos,
                                                                         Caixa caixa,
                                                                         List<UltimoEncerranteBico> ultEncerranteBico)
        {
            // Pending fuelings are only taken into account when pump automation is in use and the
            // generic profile value is exactly "s". The same flag later decides whether they are
            // subtracted from the last reading.
            bool buscarAbastecimentosPendentes = Sistema.UtilizaAutomacaoBombas && (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RetaguardaConsiderarAbastecimentosPendentes) == "s");

            // Stays null when the flag is false. It is only read inside the
            // buscarAbastecimentosPendentes branch below, so it is never dereferenced while null.
            List<AbastecimentoPendente> abastecimentosPendentesAnterioresUltimoEncerrante = null;
            if (buscarAbastecimentosPendentes)
            {
                abastecimentosPendentesAnterioresUltimoEncerrante = RecuperarListaAbastecimentosPendentes(naoConsiderarAbastecimentosJaRecebidosComoVenda: false, consiserarApenasAtéOIdDoUltimoRecebido: true);
            }

            // Result list; it is filled inside the loop and never reordered.
            List<EncerranteTurno> encerrantesTurno = new List<EncerranteTurno>();
            foreach (Bico bico in bicos)
            {
                EncerranteTurno encTurno = null;
                // With lazy loading, the current shift's stored entry for this nozzle is reused
                // instead of a new object and is marked as having its final reading from the
                // database. Its Bico is already set, so the fallback at the Bico == null check is
                // skipped for it.
                if (DAO.LazyLoad)
                {
                    foreach (EncerranteTurno encAtual in encerrantesTurnoAtual)
                    {
                        if (encAtual.Bico.Id == bico.Id)
                        {
                            encTurno = encAtual;
                            encTurno.EncerranteFinalRecuperadoBanco = true;
                            break;
                        }
                    }
                }
                if (encTurno == null)
                {
                    encTurno = new EncerranteTurno();
                }
                // The previous shift's final reading becomes both the initial and the provisional
                // final reading. Its last received automation id is kept as the lower bound of the
                // pending-fueling window used when the balance is calculated.
                foreach (EncerranteTurno encAnterior in encerrantesTurnoAnterior)
                {
                    if (encAnterior.Bico.Id == bico.Id)
                    {
                        encTurno.Bico = bico;
                        encTurno.Combustivel = bico.Tanque.Combustivel;
                        encTurno.Tanque = bico.Tanque;
                        encTurno.EncerranteInicial = encAnterior.EncerranteFinal;
                        encTurno.EncerranteFinal = encAnterior.EncerranteFinal;
                        encTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior = encAnterior.IdUltimoAbastecimentoRecebidoAutomacao;
                        break;
                    }
                }
                // Reached only for a freshly created entry with no previous-shift match. Example:
                // with EncerranteAberturaLitros = 1520.5, both readings start at 1520.5; if it is
                // null, both start at 0.
                if (encTurno.Bico == null)
                {
                    encTurno.Bico = bico;
                    encTurno.EncerranteInicial = bico.EncerranteAberturaLitros ?? 0;
                    encTurno.EncerranteFinal = bico.EncerranteAberturaLitros ?? 0;
                    encTurno.Combustivel = bico.Tanque.Combustivel;
                    encTurno.Tanque = bico.Tanque;
                }
                // The final reading is never editable under automation with the national client
                // pattern, and editable only for a nozzle marked BicoFora under other automation
                // setups. Without automation it is always editable.
                if (Sistema.UtilizaAutomacaoBombas)
                {
                    if (Sistema.VersaoClientePadraoNacional)
                    {
                        encTurno.EncerranteFinalEditavel = false;
                    }
                    else
                    {
                        encTurno.EncerranteFinalEditavel = encTurno.Bico.BicoFora;
                    }
                }
                else
                {
                    encTurno.EncerranteFinalEditavel = true;
                }
                // The last automation reading only overrides the final reading when the field is
                // not editable, or when the fiscal check for calculating readings without
                // automation is active.
                if (!   Util.IsNullOrEmpty(ultEncerranteBico))
                {
                    if (!encTurno.EncerranteFinalEditavel || Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao())
                    {
                        // Picks the first last-reading record for this nozzle; with no match the
                        // readings set above stay as they are.
                        UltimoEncerranteBico ueb = ultEncerranteBico.Where(u => u.Bico.Id.Equals(bico.Id)).FirstOrDefault();
                        if (ueb != null)
                        {
                            encTurno.EncerranteFinal = ueb.UltimoEncerrante;
                            encTurno.IdUltimoAbastecimentoRecebidoAutomacao = ueb.IdUltimoAbastecimentoRecebidoAutomacao;

                            if (buscarAbastecimentosPendentes)
                            {
                                // Adds up the quantities of pending fuelings for this nozzle whose
                                // id is at or below the last received automation id, rounded to
                                // the nozzle's decimal places. These are taken to be already
                                // counted in the meter reading.
                                double sumAbastecimentosPendentes = Math.Round(abastecimentosPendentesAnterioresUltimoEncerrante.Where(a => (a.Bico.Id == encTurno.Bico.Id) && (a.Id <= encTurno.IdUltimoAbastecimentoRecebidoAutomacao)).Sum(a => a.Quantidade), encTurno.Bico.NumeroCasasDecimaisEncerrante);

                                if (sumAbastecimentosPendentes > 0)
                                {
                                    // Takes the pending quantity out of the final reading.
                                    // Example: final 1000.0 and pending 25.5 gives 974.5.
                                    double novoEncerranteFinal = Math.Round(encTurno.EncerranteFinal - sumAbastecimentosPendentes, encTurno.Bico.NumeroCasasDecimaisEncerrante);
                                    // A negative result means the counter wrapped past its
                                    // maximum, so the full counter range of 10 to the power of
                                    // NumeroCasasInteirasEncerrante is added back first. Example:
                                    // 6 integer digits, final 5.0, pending 10.0 gives 1000000 +
                                    // 5.0 - 10.0 = 999995.0.
                                    if (novoEncerranteFinal < 0)
                                    {
                                        novoEncerranteFinal = Math.Round((Math.Round(Math.Pow(10.0, encTurno.Bico.NumeroCasasInteirasEncerrante) + encTurno.EncerranteFinal, encTurno.Bico.NumeroCasasDecimaisEncerrante) - sumAbastecimentosPendentes), encTurno.Bico.NumeroCasasDecimaisEncerrante);
                                    }
                                    // A result below the initial reading is clamped to the initial
                                    // reading when the gap is under 0.2, or when the unadjusted
                                    // final reading was not below the initial one. Otherwise the
                                    // lower value is kept. Example: initial 500.0, result 499.9,
                                    // gap 0.1, so 500.0 is used.
                                    if (novoEncerranteFinal < encTurno.EncerranteInicial)
                                    {
                                        if (encTurno.EncerranteInicial - novoEncerranteFinal < 0.2)
                                        {
                                            novoEncerranteFinal = encTurno.EncerranteInicial;
                                        }
                                        else if (encTurno.EncerranteFinal >= encTurno.EncerranteInicial)
                                        {
                                            novoEncerranteFinal = encTurno.EncerranteInicial;
                                        }
                                    }

                                    // The adjusted value is written only when it is not negative;
                                    // otherwise the unadjusted last reading stays.
                                    if (novoEncerranteFinal >= 0)
                                    {
                                        encTurno.EncerranteFinal = novoEncerranteFinal;
                                    }
                                }
                            }
                        }
                    }
                }
                // Every entry is tied to the given caixa, whether it was reused from the database
                // or newly created.
                encTurno.DataMovimento = caixa.DataMovimento;
                encTurno.Turno = caixa.Turno;
                encTurno.Caixa = caixa;

                encerrantesTurno.Add(encTurno);
            }
            return encerrantesTurno;
        }

        /// <summary>
        /// Entry point for the interactive flow; the computed balance list is discarded and only
        /// the success flag is returned.
        /// </summary>
        public static bool TratarEmissaoCupomRemanescente(List<EncerranteTurno> encerranteTurno, bool perguntarUsuario, bool apresentarMsgNaoExistemItensComSaldoRemanescente)
        {
            List<ItemSaldoCupomRemanescente> listaSaldosRemanescentes;
            return tratarEmissaoCupomRemanescente(encerranteTurno, perguntarUsuario, apresentarMsgNaoExistemItensComSaldoRemanescente, false, out listaSaldosRemanescentes);
        }

        /// <summary>
        /// Calculation-only entry point: it never asks the user, never checks payment permission or
        /// blocked nozzles, and never issues coupons. Nozzles without a current price are left out
        /// of the list.
        /// </summary>
        public static bool ObterSaldosRemanescentesCalculados(List<EncerranteTurno> encerranteTurno, out List<ItemSaldoCupomRemanescente> saldosRemanescentesCalculados)
        {
            return tratarEmissaoCupomRemanescente(encerranteTurno, false, false, true, out saldosRemanescentesCalculados);
        }

        /// <summary>
        /// Returns false only when emission cannot go on: no cash permission, a missing price, the
        /// NFC-e rule, the development-mode limit leaving nothing to issue, or a tracking screen
        /// not confirmed. Declining the confirmation grid returns true. The out list is filled only
        /// in calculation-only mode.
        /// </summary>
        private static bool tratarEmissaoCupomRemanescente(List<EncerranteTurno> encerranteTurno, bool perguntarUsuario, bool apresentarMsgNaoExistemItensComSaldoRemanescente, bool apenasRetornarSaldosCalculados, out List<ItemSaldoCupomRemanescente> saldosRemanescentesCalculados)
        {
            // Assigned up front so the out parameter is an empty list on every early return.
            saldosRemanescentesCalculados = new List<ItemSaldoCupomRemanescente>();

            // Remaining balances are settled as cash sales, so the current user must be allowed to
            // use the cash payment form.
            if (!apenasRetornarSaldosCalculados && !Usuario.ValidarPermissaoUsuarioAtual_FormaPagamento(ClassesFormaPagamento.Dinheiro))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não será possível efetuar a baixa do saldo remanescente, pois o uso da forma de pagamento 'Dinheiro' não é permitido para o usuário atual ({0})", Sistema.UsuarioAtual.Login), TiposMensagem.Erro);
                return false;
            }
            List<ItemSaldoCupomRemanescente> listaSaldosRemanescentes = new List<ItemSaldoCupomRemanescente>();
            List<AbastecimentoPendente> abastecimentosPendentesEntreUltimoEncerranteTurnoAnteriorUltimoEcerranteTurnoAtual = null;
            // Quantity already sold in this shift per nozzle id; nozzles missing from the
            // dictionary count as 0 below.
            Dictionary<int, double> vendasPorBico = Venda.ObterQuantidadeTotalCombustiveisVendidosNoTurnoPorBico(encerranteTurno);
            if (!(Sistema.UtilizaAutomacaoBombas && (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RetaguardaConsiderarAbastecimentosPendentes) == "s")))
            {
                abastecimentosPendentesEntreUltimoEncerranteTurnoAnteriorUltimoEcerranteTurnoAtual = RecuperarListaAbastecimentosPendentes(naoConsiderarAbastecimentosJaRecebidosComoVenda: false, consiserarApenasAtéOIdDoUltimoRecebido: true);
            }
            if (apenasRetornarSaldosCalculados)
            {
                Util.GerarLog(TiposLog.Sistema, "Iniciando cálculo dos Saldos Remanescentes dos bicos, mas não vai baixar esses saldos (não vai fazer vendas)");
            }
            else
            {
                Util.GerarLog(TiposLog.Sistema, "Iniciando tratamento para emissão de Cupom de Saldo Remanescente");
            }
            // In the interactive flow with the BloquearDivergenciasEncerrantes feature active,
            // this holds the numbers of nozzles blocked by a reading divergence. Those nozzles are
            // skipped in the loop, and the user is told which ones.
            List<int> bicosAptosParaCalculoSaldoRemanescente = null;
            if (!apenasRetornarSaldosCalculados && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.BloquearDivergenciasEncerrantes))
            {
                bicosAptosParaCalculoSaldoRemanescente = ObterNumerosBicosBloqueadosPorDivergenciaEncerrante();
                if (!Util.IsNullOrEmpty(bicosAptosParaCalculoSaldoRemanescente))
                {
                    List<string> bicosBloqueados = new List<string>();
                    foreach (int idBico in bicosAptosParaCalculoSaldoRemanescente)
                    {
                        // Numbers are zero-padded to two digits, so nozzle 3 is listed as "Bico
                        // 03".
                        bicosBloqueados.Add("Bico " + idBico.ToString("00"));
                    }
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Foi detectada uma divergência no encerrante do(s) bico(s) abaixo. Não será possível emitir o cupom de saldo remanescente desse(s) bico(s).\r\nPara regularizar a situação, inicie uma venda com um abastecimento desse(s) bico(s).\r\n\r\n" + String.Join("\r\n", bicosBloqueados), TiposMensagem.Erro);
                }
            }
            foreach (EncerranteTurno encTurno in encerranteTurno)
            {
                // Nozzles in the blocked list get no balance item at all.
                if (bicosAptosParaCalculoSaldoRemanescente != null && bicosAptosParaCalculoSaldoRemanescente.Contains(encTurno.Bico.Id))
                {
                    continue;
                }
                double qtdAbastecimentosPendentes = 0;
                // Only fuelings with an id in the window after the previous shift's last received
                // id and up to this shift's last received id count for this nozzle. A null or
                // empty list leaves the pending quantity at 0.
                if (!Util.IsNullOrEmpty(abastecimentosPendentesEntreUltimoEncerranteTurnoAnteriorUltimoEcerranteTurnoAtual))
                {
                    qtdAbastecimentosPendentes = Math.Round(abastecimentosPendentesEntreUltimoEncerranteTurnoAnteriorUltimoEcerranteTurnoAtual.Where<AbastecimentoPendente>(
                         delegate(AbastecimentoPendente a)
                         {
                             return (a.Bico.Id == encTurno.Bico.Id) && (a.Id <= encTurno.IdUltimoAbastecimentoRecebidoAutomacao) && (a.Id > encTurno.IdUltimoAbastecimentoRecebidoAutomacaoTurnoAnterior);
                         }).Sum<AbastecimentoPendente>(a => a.Quantidade), encTurno.Bico.NumeroCasasDecimaisEncerrante);
                }

                // Uses 0 when the nozzle had no sales this shift.
                double qtdVendasECF = vendasPorBico.ContainsKey(encTurno.Bico.Id) ? vendasPorBico[encTurno.Bico.Id] : 0;
                // Balance = meter quantity minus sales minus pending, rounded to 3 decimals.
                // Example: 150.500 - 120.200 - 30.000 = 0.300. It can be negative when more was
                // sold than the meters show.
                double quantidadeRemanescente = Math.Round((encTurno.QuantidadeCalculada - qtdVendasECF - qtdAbastecimentosPendentes), 3);
                string textoEncerrante = String.Format("Bico: {0} - Encerrante Atual: {1} - Encerrante Abertura: {2} - Total Aferições: {3} - Total Consumo: {4} - Total Abastecimentos Pendentes: {5} - Variação por Manutenção de Bico: {6} - Total Vendas ECF e Vendas Lanc. Manual: {7} - Saldo Remanescente: {8}",
                    encTurno.Bico.Id, encTurno.EncerranteFinal, encTurno.EncerranteInicial, encTurno.Afericao, encTurno.Consumo, qtdAbastecimentosPendentes, encTurno.VariacaoManutencaoBico, qtdVendasECF, quantidadeRemanescente);
                Util.GerarLog(TiposLog.Sistema, textoEncerrante);
                // Interactive mode keeps only balances of at least 0.2 in either direction, so
                // 0.300 or -0.250 is kept and 0.150 is not. Calculation-only mode keeps every
                // nozzle, including zero balances.
                if (apenasRetornarSaldosCalculados || Math.Abs(quantidadeRemanescente) >= .2)
                {
                    PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(encTurno.Bico.Tanque.Combustivel);
                    // Without a current price no sale item can be priced: calculation-only mode
                    // just leaves the nozzle out, while the interactive flow stops with an error.
                    if (precoVigente == null)
                    {
                        if (apenasRetornarSaldosCalculados)
                        {
                            continue;
                        }
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O bico " + encTurno.Bico.Id.ToString() + " não possui um preço vigente." + "\r\n" + "Defina um preço no " + Util.RetaguardaNome + " antes de emitir este cupom.", TiposMensagem.Erro);
                        return false;
                    }
                    double precoCombustivel = encTurno.Bico.ObterPrecoUnitario(precoVigente);
                    // The sale item carries the signed balance as its quantity and the
                    // nozzle-specific unit price.
                    ItemVendaResumido itemVendaResumido = new ItemVendaResumido(new ItemVenda { Quantidade = quantidadeRemanescente, Combustivel = encTurno.Combustivel, Bico = encTurno.Bico, PrecoUnitario = precoCombustivel });
                    listaSaldosRemanescentes.Add(new ItemSaldoCupomRemanescente { NumeroBico = encTurno.Bico.Id, ItemVendaResumido = itemVendaResumido, QtdVendasEncerrante = encTurno.QuantidadeCalculada, QtdVendasECF = qtdVendasECF, QtdSaldo = quantidadeRemanescente });
                }
            }
            // Calculation-only mode ends here, before any grid, emission or change to the static
            // snapshot field.
            if (apenasRetornarSaldosCalculados)
            {
                saldosRemanescentesCalculados = listaSaldosRemanescentes;
                return true;
            }
            // These three flags choose the closing message. existemItensComSaldoRemanescente means
            // balances were found, cuponsEmitidos means the emission stage was reached, and
            // resultadoDaEmissaoDosCupons means at least one caixa's tracking screen was
            // confirmed.
            bool existemItensComSaldoRemanescente = false;
            bool resultadoDaEmissaoDosCupons = false;
            bool cuponsEmitidos = false;
            if (!Util.IsNullOrEmpty(listaSaldosRemanescentes))
            {
                existemItensComSaldoRemanescente = true;

                // Snapshot of the balances before the two processing steps below replace the list.
                // It is handed to apresentarSaldosRemanescentesOriginaisBicos as the grid's detail
                // callback and for direct display when nothing remains.
                saldosRemanescentesOriginaisBicos = new List<ItemSaldoCupomRemanescente>();
                foreach (ItemSaldoCupomRemanescente s in listaSaldosRemanescentes)
                {
                    ItemSaldoCupomRemanescente novoSaldoRemanescente = new ItemSaldoCupomRemanescente();
                    novoSaldoRemanescente.NumeroBico = s.NumeroBico;
                    novoSaldoRemanescente.QtdSaldo = s.QtdSaldo;
                    novoSaldoRemanescente.QtdVendasECF = s.QtdVendasECF;
                    novoSaldoRemanescente.QtdVendasEncerrante = s.QtdVendasEncerrante;
                    novoSaldoRemanescente.ItemVendaResumido = new ItemVendaResumido(s.ItemVendaResumido.ItemVenda);
                    saldosRemanescentesOriginaisBicos.Add(novoSaldoRemanescente);
                }

                // Each of these two steps returns a new list that replaces the current one, so
                // items can be removed or changed before display.
                listaSaldosRemanescentes = tratarItensCupomRemanescente(listaSaldosRemanescentes);

                listaSaldosRemanescentes = PrepararAbastecimentosParaGeracaoVendaAutomatica(null, listaSaldosRemanescentes, false).Cast<ItemSaldoCupomRemanescente>().ToList();
                // All balances were dropped by processing, so the original per-nozzle values are
                // shown instead. The "no balance" message is turned off, so the closing branch for
                // found-but-not-emitted items shows nothing.
                if (Util.IsNullOrEmpty(listaSaldosRemanescentes))
                {
                    apresentarSaldosRemanescentesOriginaisBicos(new object[] { true });
                    apresentarMsgNaoExistemItensComSaldoRemanescente = false;
                }
                else
                {
                    // The grid shows one row per remaining item and asks for Yes/No; the snapshot
                    // field is cleared right after it closes.
                    if (perguntarUsuario)
                    {
                        List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                        colunas.Add(new ColunaGridSelecao { Descricao = "Bico", Propriedade = "ItemVendaResumido.ItemVenda.Bico.BicoFormatado", LarguraMinima = 43, TipoCampo = TiposCampoPesquisa.Texto });
                        colunas.Add(new ColunaGridSelecao { Descricao = "Combustível", Propriedade = "ItemVendaResumido.Descricao", LarguraMinima = 250, TipoCampo = TiposCampoPesquisa.Texto });
                        colunas.Add(new ColunaGridSelecao { Descricao = "Un", Propriedade = "ItemVendaResumido.ItemVenda.Combustivel.Tipo.SiglaUnidadeMedida", LarguraMinima = 30, TipoCampo = TiposCampoPesquisa.Texto });
                        colunas.Add(new ColunaGridSelecao { Descricao = "Qtd Saldo", Propriedade = "QtdSaldo", LarguraMinima = 100, TipoCampo = TiposCampoPesquisa.ValorInteiro, NumeroCasasDecimais = 3 });
                        colunas.Add(new ColunaGridSelecao { Descricao = "Preço (R$)", Propriedade = "ItemVendaResumido.ItemVenda.PrecoUnitario", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.ValorInteiro, NumeroCasasDecimais = 3 });
                        colunas.Add(new ColunaGridSelecao { Descricao = "Valor Saldo (R$)", Propriedade = "ItemVendaResumido.ValorTotalBruto", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.ValorDecimal, NumeroCasasDecimais = 2 });
                        RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Cupom de Saldo Remanescente", colunas, listaSaldosRemanescentes, "Confira abaixo os itens a serem impressos no cupom de saldo remanescente." + "\r\n" + "É possível consultar os saldos detalhados de cada bico pressionando [F3].\r\n\r\n" + "Confirma a impressão do cupom de saldo remanescente?", BotoesMensagem.SimNao, apresentarSaldosRemanescentesOriginaisBicos);
                        saldosRemanescentesOriginaisBicos = null;
                        // Declining is not treated as a failure, so the method returns true
                        // without issuing anything.
                        if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Sim)
                        {
                            return true;
                        }
                    }
                    // With NFC-e active and neither special feature enabled, remaining balances
                    // may only be issued when automation is in use and recorded a fueling in the
                    // last 24 hours.
                    if ((Sistema.NFCeAtiva) && !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ImprimirCupomRemanescenteNormal) && !Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EmitirApenasNFCeEmContingenciaSateECF))
                    {
                        bool temAbastecimentoDaBombaNasUltimas24Horas = false;
                        if (Sistema.UtilizaAutomacaoBombas)
                        {
                            // Reads the date of the automation fueling with the highest id. With
                            // no rows, GetValueOrDefault gives DateTime.MinValue, so the 24-hour
                            // test fails.
                            DateTime dataHoraUltimoAbastecimentoAutomacao = Sistema.Sessao.QueryOver<AbastecimentoAutomacao>().OrderBy(a => a.Id).Desc.Select(a => a.DataHora).Take(1).SingleOrDefault<DateTime?>().GetValueOrDefault();
                            if (DateTime.Now.Subtract(dataHoraUltimoAbastecimentoAutomacao).TotalHours < 24)
                            {
                                temAbastecimentoDaBombaNasUltimas24Horas = true;
                            }
                        }
                        if (!temAbastecimentoDaBombaNasUltimas24Horas)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido emitir NFC-e de saldo remanescente de combustíveis quando não está sendo usada uma automação de bombas", TiposMensagem.Informacao);
                            return false;
                        }
                    }
                    // Set before grouping, so if every nozzle is later skipped for lacking a PDV
                    // or an open caixa, the closing message reports the print as not done.
                    cuponsEmitidos = true;

                    // Groups the items by the caixa that will issue them; each caixa gets its own
                    // tracking screen.
                    Dictionary<Caixa, List<ItemVendaResumido>> dicItensVendaResumidoPorCaixa = new Dictionary<Caixa, List<ItemVendaResumido>>();
                    List<int> listaIdBicosDisponiveisParaVendaNestePDV = CacheDados.ListaBicosDisponiveisParaVendaNestePDV.Select(b => b.Id).ToList();
                    List<int> idsPDVsAtivosUsandoEsteBancoDados = null;
                    foreach (ItemSaldoCupomRemanescente itemSaldo in listaSaldosRemanescentes)
                    {
                        // Nozzles sold at this terminal go to the last caixa of this PDV. Other
                        // nozzles are routed to another active PDV.
                        Caixa caixa = Sistema.UltimoCaixa;
                        short idTerminal = 0;
                        if (listaIdBicosDisponiveisParaVendaNestePDV.Contains(itemSaldo.NumeroBico))
                        {
                            idTerminal = Sistema.NumeroTerminal;
                        }
                        else
                        {
                            // The list of active PDV ids is loaded at most once per call and then
                            // reused for later nozzles.
                            if (idsPDVsAtivosUsandoEsteBancoDados == null)
                            {
                                idsPDVsAtivosUsandoEsteBancoDados = PDV.RecuperarIdsPDVsAtivosUsandoEsteBancoDados();
                            }
                            // The nozzle's profile value lists, separated by commas or semicolons,
                            // the PDV ids that must not print for it. The first active PDV not in
                            // that list is chosen.
                            List<int> PDVsNaoAptosPaImpressao = LeituraPerfis.LerValorPerfilBico(PerfisLogicos.ListaMultiTerminalBico, itemSaldo.NumeroBico).Split(new char[] { ',', ';' }).Select(p => Util.ToInt32(p)).ToList();
                            foreach (int idPDVAtivosUsandoEsteBancoDados in idsPDVsAtivosUsandoEsteBancoDados)
                            {
                                if (!PDVsNaoAptosPaImpressao.Contains(idPDVAtivosUsandoEsteBancoDados))
                                {
                                    idTerminal = (short)idPDVAtivosUsandoEsteBancoDados;
                                    break;
                                }
                            }
                            // idTerminal stays 0 when every active PDV is excluded; such a nozzle
                            // is logged and gets no coupon.
                            if (idTerminal <= 0)
                            {
                                Util.GerarLog(TiposLog.Sistema, "Não encontrou PDV apropriado para imprimir cupom remanescente referente ao bico " + itemSaldo.NumeroBico);
                                continue;
                            }
                            // The target PDV must have a caixa for the same movement date and
                            // shift as this terminal's last caixa, and that caixa must be open;
                            // otherwise the nozzle is skipped.
                            caixa = Caixa.RecuperarCaixa(idTerminal, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno);
                            if (caixa == null || (caixa.Status != TiposStatusCaixa.Aberto))
                            {
                                Util.GerarLog(TiposLog.Sistema, "Não encontrou caixa aberto no PDV " + idTerminal + " para imprimir cupom de saldo remanescente referente ao bico " + itemSaldo.NumeroBico);
                                continue;
                            }
                        }
                        if (!dicItensVendaResumidoPorCaixa.ContainsKey(caixa))
                        {
                            dicItensVendaResumidoPorCaixa.Add(caixa, new List<ItemVendaResumido>());
                        }
                        dicItensVendaResumidoPorCaixa[caixa].Add(itemSaldo.ItemVendaResumido);
                    }

                    // Each caixa is handled in turn. Any unconfirmed screen stops the whole method
                    // with false, leaving later caixas untouched.
                    foreach (KeyValuePair<Caixa, List<ItemVendaResumido>> key in dicItensVendaResumidoPorCaixa)
                    {
                        List<GrupoItensSaldoRemanescente> gruposItensSaldo = new List<GrupoItensSaldoRemanescente>();
                        List<int> listaBicosComValorCupomMaiorQueLimiteMaximoVendaEmModoDesenvolvimento = new List<int>();
                        foreach (ItemVendaResumido item in key.Value)
                        {
                            // In development mode, items whose gross value exceeds the configured
                            // maximum are left out, and their nozzle ids are collected once each
                            // for a warning.
                            if ((CacheDados.ModoDesenvolvimento == true) && (item.ValorTotalBruto > Sistema.ValorMaximoVendaEmModoDesenvolvimento))
                            {
                                if (!listaBicosComValorCupomMaiorQueLimiteMaximoVendaEmModoDesenvolvimento.Contains(item.ItemVenda.Bico.Id))
                                {
                                    listaBicosComValorCupomMaiorQueLimiteMaximoVendaEmModoDesenvolvimento.Add(item.ItemVenda.Bico.Id);
                                }
                            }
                            else
                            {
                                GrupoItensSaldoRemanescente grupoItensSaldo = new GrupoItensSaldoRemanescente();
                                grupoItensSaldo.Combustivel = item.ItemVenda.Combustivel;
                                grupoItensSaldo.Bico = item.ItemVenda.Bico;
                                double encerranteFinalBicoNoTurno = 0;

                                // The nozzle's final reading in this shift is passed to the split,
                                // using 0 when the nozzle has no entry in encerranteTurno.
                                EncerranteTurno encTurno = encerranteTurno.FirstOrDefault<EncerranteTurno>(e => e.Bico.Id == grupoItensSaldo.Bico.Id);

                                if (encTurno != null)
                                {
                                    encerranteFinalBicoNoTurno = encTurno.EncerranteFinal;
                                }
                                // The item is split into the coupon items for this nozzle; the
                                // group's unit price is then taken from the first resulting item.
                                grupoItensSaldo.ItensVenda = dividirCuponsSaldoRemanescenteCombustivel(item, encerranteFinalBicoNoTurno);
                                grupoItensSaldo.PrecoUnitario = grupoItensSaldo.ItensVenda[0].PrecoUnitario;
                                gruposItensSaldo.Add(grupoItensSaldo);
                            }
                        }
                        // The separator adds "Bico " before each id after the first, so ids 3 and
                        // 7 are shown as "Bico 3" and "Bico 7" on separate lines. If no group is
                        // left for this caixa, the emission is aborted.
                        if (!Util.IsNullOrEmpty(listaBicosComValorCupomMaiorQueLimiteMaximoVendaEmModoDesenvolvimento))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(String.Format("ATENÇÃO! O(s) bico(s) abaixo não poderá(ão) ter o saldo remanescente baixado, pois o valor ultrapassa o valor máximo permitido nas versões de testes (R$ {0:0.00}).\r\n\r\nBico {1}", Sistema.ValorMaximoVendaEmModoDesenvolvimento, String.Join("\r\nBico ", listaBicosComValorCupomMaiorQueLimiteMaximoVendaEmModoDesenvolvimento)), TiposMensagem.Erro);
                            if (Util.IsNullOrEmpty(gruposItensSaldo))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão dos cupons de saldo remanescente não foi concluída.", TiposMensagem.Erro);
                                saldosRemanescentesOriginaisBicos = null;
                                return false;
                            }
                        }
                        // Opens the tracking screen in normal mode for this caixa; only a Yes
                        // result lets the loop go on.
                        object resulTela = CacheDados.ComunicacaoUsuario.ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(gruposItensSaldo, key.Key, ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.Normal, null, encerranteTurno);
                        if (((RetornoComunicacaoUsuario)resulTela).Resultado != TiposRetornoComunicacaoUsuario.Sim)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A emissão dos cupons de saldo remanescente não foi concluída.", TiposMensagem.Erro);
                            saldosRemanescentesOriginaisBicos = null;
                            return false;
                        }
                        // Marks that at least one caixa's coupons were confirmed.
                        resultadoDaEmissaoDosCupons = true;
                    }
                }
            }
            // Chooses the closing message. "No nozzle has a balance" and "no coupon needed" appear
            // only when the caller asked for them. "Could not print" is shown whenever the
            // emission stage was reached but no caixa was confirmed.
            if (!existemItensComSaldoRemanescente)
            {
                if (apresentarMsgNaoExistemItensComSaldoRemanescente)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum bico possui saldo remanescente.", TiposMensagem.Informacao);
                }
            }
            else if (!cuponsEmitidos)
            {
                if (apresentarMsgNaoExistemItensComSaldoRemanescente)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é necessário emitir cupom de saldo remanescente.", TiposMensagem.Informacao);
                }
            }
            else if (!resultadoDaEmissaoDosCupons)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível imprimir o cupom de saldo remanescente.", TiposMensagem.Informacao);
            }
            // The snapshot field is cleared before the normal successful return.
            saldosRemanescentesOriginaisBicos = null;
            return true;
        }

        /// <summary>
        /// Adjusts encerranteFinal in place when the final reading is below the initial one and
        /// looks like the counter wrapped. It is only rewritten when the initial integer part has
        /// more digits and the implied gap is at most 1000.
        /// </summary>
        internal static void TratarEncerrantesViradaContador(String encerranteInicial, ref String encerranteFinal)
        {
            // Dots are replaced with commas before parsing, so either separator is accepted.
            double encInicial = Util.ToDouble(encerranteInicial.Replace('.', ','));
            double encFinal = Util.ToDouble(encerranteFinal.Replace('.', ','));
            // A final reading above the initial one needs no adjustment, so the string is left
            // untouched.
            if (encFinal > encInicial)
            {
                return;
            }
            // A zero or negative reading on either side leaves the string untouched.
            if ((encInicial <= 0) || (encFinal <= 0))
            {
                return;
            }
            // Integer parts are taken by truncation; the final reading's fraction is kept, rounded
            // to 3 decimals, and added back at the end.
            int partInteiraencInicial = (int)encInicial;
            int partInteiraEncFinal = (int)encFinal;
            double partDecimalEncFinal = Math.Round(encFinal - partInteiraEncFinal, 3);
            // A wrap only shows up as a shorter integer part. Readings of the same digit count
            // stay as they are even when the final one is lower.
            if (partInteiraencInicial.ToString().Length > partInteiraEncFinal.ToString().Length)
            {
                // Builds the wrapped value by padding the final integer part to the initial one's
                // digit count and putting a 1 in front. Example: initial 999950.5 and final 120.25
                // give "1" + "000120", so 1000120.
                double valorSomar = Util.ToDouble("1" + partInteiraEncFinal.ToString(new string('0', partInteiraencInicial.ToString().Length)));
                // Gaps over 1000 are not treated as a wrap. In the example, 1000120 - 999950 =
                // 170, so the adjustment goes ahead.
                if ((valorSomar - partInteiraencInicial) > 1000)
                {
                    return;
                }
                // Writes the result with three decimals and '.' as the separator; in the example
                // encerranteFinal becomes "1000120.250".
                encerranteFinal = Util.ToString(Math.Round(valorSomar + partDecimalEncFinal, 3), "0.000", '.');
            }
        }
    }
}
