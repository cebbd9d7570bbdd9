/*
 * Prints automatic fiscal coupons for leftover sale balances as soon as the window is first
 * rendered, then closes itself with DialogResult true when every coupon has printed, or false on a
 * print failure or a cancellation. The caller fills the public properties before showing the
 * window. When AgrupamentoItensVenda is null, each item of each group gets its own coupon;
 * otherwise each inner list becomes one coupon. In turn-opening mode, with both fiscal flags on,
 * the pump meter readings are first walked back from the turn's closing readings and then rebuilt
 * item by item, and a pump automation record is attached to each item. Progress counters are
 * pushed to the embedded screen after every coupon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Caixa = Melnorel.RenlaZa.Data.Caixa;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para EmissaoCuponsSaldoRemanescente.xaml
    /// </summary>
    public partial class EmissaoCuponsSaldoRemanescente : BaseWindow
    {
        /// <summary>
        /// The groups are changed in place as coupons print: their emitted values and counters grow
        /// with each coupon.
        /// </summary>
        public List<GrupoItensSaldoRemanescente> ListaGruposItensSaldoRemanescente { get; set; }
        /// <summary>
        /// When set, each inner list is printed as a single coupon; when null, every item of
        /// ListaGruposItensSaldoRemanescente is printed on its own.
        /// </summary>
        public List<List<ItemVendaResumido>> AgrupamentoItensVenda { get; set; }
        public Caixa Caixa { get; set; }
        public ModosOperacaoTelaEmissaoCuponsSaldoRemanescente ModoOperacaoTela { get; set; }
        /// <summary>
        /// Closing meter readings per nozzle; each nozzle id may appear only once, because they are
        /// loaded with Dictionary.Add, which throws on a duplicate key.
        /// </summary>
        public List<EncerranteTurno> EncerrantesTurno { get; set; }

        /// <summary>
        /// Set by the screen's cancel event and checked only after a coupon has printed and been
        /// counted, so cancelling stops before the next coupon and never in the middle of one.
        /// </summary>
        bool cancelamentoSolicitado = false;
        /// <summary>
        /// Coupons printed so far in this run, shown against the total from
        /// obterQtdTotalCuponsAEmitir.
        /// </summary>
        int qtdCuponsEmitidos = 0;

        public EmissaoCuponsSaldoRemanescente()
        {
            InitializeComponent();
            telaEmissaoCuponsSaldoRemanescente.EventoCancelar += new TelaEmissaoCuponsSaldoRemanescente.DelegateEventoCancelar(telaEmissaoCuponsSaldoRemanescente_EventoCancelar);
        }

        void telaEmissaoCuponsSaldoRemanescente_EventoCancelar()
        {
            // Repeated cancel requests are ignored, so the screen is told only once.
            if (cancelamentoSolicitado) return;

            cancelamentoSolicitado = true;
            telaEmissaoCuponsSaldoRemanescente.AtualizarTelaInformacaoCancelamentoSolicitado();
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            telaEmissaoCuponsSaldoRemanescente.TratarTeclaPressionada(e);
        }

        private void BaseWindow_ContentRendered(object sender, EventArgs e)
        {
            // Order matters: the screen is prepared for the mode before the first counters are
            // shown, and printing starts only once the content is visible; setting DialogResult
            // inside emitirCupons closes the dialog.
            telaEmissaoCuponsSaldoRemanescente.PrepararTela(ModoOperacaoTela);
            atualizarDadosTela();
            emitirCupons();
        }
        
        private void atualizarDadosTela()
        {
            int qtdTotalCuponsAEmitir = obterQtdTotalCuponsAEmitir();

            telaEmissaoCuponsSaldoRemanescente.AtualizarTela(ListaGruposItensSaldoRemanescente, qtdTotalCuponsAEmitir, qtdCuponsEmitidos, Caixa);
        }

        private int obterQtdTotalCuponsAEmitir()
        {
            // When AgrupamentoItensVenda is null the total counts items across all groups, e.g.
            // groups of 2 and 3 items give 5; otherwise it counts the lists in
            // AgrupamentoItensVenda, one coupon per list.
            if (AgrupamentoItensVenda == null)
                return ListaGruposItensSaldoRemanescente.Sum(g => g.ItensVenda.Count);
            else
                return AgrupamentoItensVenda.Count;
        }

        private void emitirCupons()
        {
            // With no groups nothing is printed, and the dialog still closes with true.
            if (!ListaGruposItensSaldoRemanescente.IsNullOrEmpty())
            {
                // dicEncerrantes holds, per nozzle id, the meter reading that the next item on
                // that nozzle starts from; dicEncerrantesTurno holds the turn's closing readings.
                Dictionary<int, double> dicEncerrantes = new Dictionary<int, double>();
                Dictionary<int, double> dicEncerrantesTurno = new Dictionary<int, double>();

                if (!EncerrantesTurno.IsNullOrEmpty())
                {
                    foreach (EncerranteTurno encerranteTurno in EncerrantesTurno)
                        dicEncerrantesTurno.Add(encerranteTurno.Bico.Id, encerranteTurno.EncerranteFinal);
                }

                // Per-item mode: one coupon per item.
                if (AgrupamentoItensVenda == null)
                {
                    if (Fiscal.ER0204PAFECF && Sistema.VersaoClientePadraoNacional && ModoOperacaoTela == ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsAutomaticosOriginadosPorAberturaTurno)
                    {
                        foreach (GrupoItensSaldoRemanescente grupo in ListaGruposItensSaldoRemanescente)
                        {
                            foreach (ItemVendaResumido item in grupo.ItensVenda)
                            {
                                // First pass: each nozzle is seeded from its closing reading and
                                // every item's quantity is subtracted, so the reading ends at its
                                // value before these sales. Example: a closing reading of 1000.000
                                // with items of 10 and 5.5 leaves 984.500.
                                if (item.ItemVenda.Bico != null && item.ItemVenda.Bico.Id > 0 && dicEncerrantesTurno.ContainsKey(item.ItemVenda.Bico.Id))
                                {
                                    if (!dicEncerrantes.ContainsKey(item.ItemVenda.Bico.Id))
                                        dicEncerrantes.Add(item.ItemVenda.Bico.Id, dicEncerrantesTurno[item.ItemVenda.Bico.Id]);

                                    dicEncerrantes[item.ItemVenda.Bico.Id] = Math.Round(dicEncerrantes[item.ItemVenda.Bico.Id] - item.ItemVenda.Quantidade, 3);
                                }
                            }
                        }
                    }

                    foreach (GrupoItensSaldoRemanescente grupo in ListaGruposItensSaldoRemanescente)
                    {
                        foreach (ItemVendaResumido item in grupo.ItensVenda)
                        {
                            // Turn-opening mode prints with TiposVenda.Desconhecida and any other
                            // mode with AutomaticaFechamentoTurno; the meter rebuild below runs
                            // only for the former.
                            TiposVenda tipoVenda = ModoOperacaoTela == ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsAutomaticosOriginadosPorAberturaTurno ? TiposVenda.Desconhecida : TiposVenda.AutomaticaFechamentoTurno;

                            // Second pass, in the same item order: each item starts at the running
                            // reading and ends after adding its quantity, so the chain lands back
                            // on the closing reading. Continuing the example: 984.500 to 994.500,
                            // then 994.500 to 1000.000, with each step rounded to three decimals.
                            if (Fiscal.ER0204PAFECF && Sistema.VersaoClientePadraoNacional && tipoVenda == TiposVenda.Desconhecida && item.ItemVenda.Bico != null && dicEncerrantes.ContainsKey(item.ItemVenda.Bico.Id))
                            {
                                double encerranteInicial = dicEncerrantes[item.ItemVenda.Bico.Id];
                                double encerranteFinal = Math.Round(encerranteInicial + item.ItemVenda.Quantidade, 3);
                                dicEncerrantes[item.ItemVenda.Bico.Id] = encerranteFinal;

                                // The record is attached to the item before its coupon is printed.
                                AbastecimentoAutomacao abastecimentoAutomacao = Abastecimento.CriarAbastecimentoAutomacao(item.ItemVenda.Bico, item.ItemVenda.Combustivel, item.ItemVenda.Quantidade, item.ItemVenda.PrecoUnitario, item.ItemVenda.ValorTotal, encerranteInicial, encerranteFinal, true, FinalidadesAbastecimento.Normal, false);
                                item.ItemVenda.AbastecimentoAutomacao = abastecimentoAutomacao;
                            }

                            ResultadoMetodo resultado = Business.Venda.ImprimirCupomAutomatico(new List<ItemVendaResumido>() { item }, tipoVenda, Caixa);
                            // On failure, coupons already printed stay counted, pending fill-up
                            // reservations are released and the dialog closes with false; the
                            // message is shown only when the result carries one.
                            if (!resultado.Sucesso)
                            {
                                if (!resultado.Mensagem.IsNullOrEmpty())
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem + "\r\n\r\nNão foi possível emitir o cupom de saldo remanescente.", TiposMensagem.Critica);

                                Abastecimento.LiberarReservasAbastecimentosPendentes();
                                DialogResult = false;
                                return;
                            }

                            // Item net values are added to the group, rounded to two decimals,
                            // together with the run counter and the group's own coupon count.
                            grupo.ValorTotalCuponsEmitidos = Math.Round(grupo.ValorTotalCuponsEmitidos + item.ValorTotalLiquido, 2);
                            qtdCuponsEmitidos++;
                            grupo.QtdCuponsEmitidos++;

                            // Cancellation is checked after counting, so a coupon that printed is
                            // always counted before the dialog closes.
                            if (cancelamentoSolicitado)
                            {
                                DialogResult = false;
                                return;
                            }

                            atualizarDadosTela();
                        }
                    }
                }
                else
                {
                    // Grouped mode: the same two-pass meter rebuild, but run over the inner lists.
                    if (Fiscal.ER0204PAFECF && Sistema.VersaoClientePadraoNacional && ModoOperacaoTela == ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsAutomaticosOriginadosPorAberturaTurno)
                    {
                        foreach (List<ItemVendaResumido> grupo in AgrupamentoItensVenda)
                        {
                            foreach (ItemVendaResumido item in grupo)
                            {
                                if (item.ItemVenda.Bico != null && item.ItemVenda.Bico.Id > 0 && dicEncerrantesTurno.ContainsKey(item.ItemVenda.Bico.Id))
                                {
                                    if (!dicEncerrantes.ContainsKey(item.ItemVenda.Bico.Id))
                                        dicEncerrantes.Add(item.ItemVenda.Bico.Id, dicEncerrantesTurno[item.ItemVenda.Bico.Id]);

                                    dicEncerrantes[item.ItemVenda.Bico.Id] = Math.Round(dicEncerrantes[item.ItemVenda.Bico.Id] - item.ItemVenda.Quantidade, 3);
                                }
                            }
                        }
                    }

                    foreach (List<ItemVendaResumido> itensVenda in AgrupamentoItensVenda)
                    {
                        TiposVenda tipoVenda = ModoOperacaoTela == ModosOperacaoTelaEmissaoCuponsSaldoRemanescente.CuponsAutomaticosOriginadosPorAberturaTurno ? TiposVenda.Desconhecida : TiposVenda.AutomaticaFechamentoTurno;

                        if (Fiscal.ER0204PAFECF && Sistema.VersaoClientePadraoNacional && tipoVenda == TiposVenda.Desconhecida)
                        {
                            foreach (ItemVendaResumido item in itensVenda)
                            {
                                if (item.ItemVenda.Bico != null && dicEncerrantes.ContainsKey(item.ItemVenda.Bico.Id))
                                {
                                    double encerranteInicial = dicEncerrantes[item.ItemVenda.Bico.Id];
                                    double encerranteFinal = Math.Round(encerranteInicial + item.ItemVenda.Quantidade, 3);
                                    dicEncerrantes[item.ItemVenda.Bico.Id] = encerranteFinal;

                                    AbastecimentoAutomacao abastecimentoAutomacao = Abastecimento.CriarAbastecimentoAutomacao(item.ItemVenda.Bico, item.ItemVenda.Combustivel, item.ItemVenda.Quantidade, item.ItemVenda.PrecoUnitario, item.ItemVenda.ValorTotal, encerranteInicial, encerranteFinal, true, FinalidadesAbastecimento.Normal, false);
                                    item.ItemVenda.AbastecimentoAutomacao = abastecimentoAutomacao;
                                }
                            }
                        }

                        // Each inner list is printed as one coupon; on failure any message is
                        // shown and the dialog closes with false.
                        ResultadoMetodo resultado = Business.Venda.ImprimirCupomAutomatico(itensVenda, tipoVenda, Caixa);
                        if (!resultado.Sucesso)
                        {
                            if (!resultado.Mensagem.IsNullOrEmpty())
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem + "\r\n\r\nNão foi possível emitir o cupom de saldo remanescente.", TiposMensagem.Critica);

                            DialogResult = false;
                            return;
                        }

                        // Each printed item is credited to the first group whose product id or
                        // fuel id matches it; items with no match are left out of the group
                        // totals, but the coupon still counts.
                        foreach (ItemVendaResumido item in itensVenda)
                        {
                            GrupoItensSaldoRemanescente grupo = ListaGruposItensSaldoRemanescente.FirstOrDefault(g => (g.Produto != null && item.ItemVenda.Produto != null && g.Produto.Id == item.ItemVenda.Produto.Id) || (g.Combustivel != null && item.ItemVenda.Combustivel != null && g.Combustivel.Id == item.ItemVenda.Combustivel.Id));
                            if (grupo == null)
                                continue;

                            grupo.ValorTotalCuponsEmitidos = Math.Round(grupo.ValorTotalCuponsEmitidos + item.ValorTotalLiquido, 2);
                            // In this mode the group's summed quantity is tracked, rounded to
                            // three decimals, in place of its coupon count.
                            grupo.SomaQtdItensCuponsEmitidos = Math.Round(grupo.SomaQtdItensCuponsEmitidos + item.Quantidade, 3);
                        }

                        qtdCuponsEmitidos++;

                        if (cancelamentoSolicitado)
                        {
                            DialogResult = false;
                            return;
                        }

                        atualizarDadosTela();
                    }
                }
            }

            // Reached only when every coupon printed without a cancellation, or when there were no
            // groups.
            DialogResult = true;
        }
    }
}
