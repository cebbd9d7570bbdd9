/*
 * Shows a horizontally scrolling strip with one button per fuel nozzle, or one per pump that
 * groups nozzles by automation point. Each button's pending-fueling count, shown fueling and
 * visibility are kept in step with CacheDados.ListaAbastecimentos. AtualizarAbastecimentos reloads
 * that list, settles old unattached fuelings automatically when the main POS screen is idle, and
 * repaints the buttons on the UI thread through the Dispatcher; AtualizarSituacaoBicos applies
 * nozzle situations reported by the automation. Panel work is serialized through
 * Business.PDV.TarefaEmAndamento, which the grouping setters and AtualizarAbastecimentos check
 * before setting and clearing it, and through the static atualizandoSituacaoBicos flag. Clicks and
 * the public Solicitar methods gather pending fuelings by nozzle, pump, employee,
 * client/conveniado or all, and hand them to subscribers of SelecionarAbastecimento, refreshing
 * the list first when it is stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Data.Interfaces;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;

namespace Melnorel.RenlaZa.UI {
    public partial class PainelAbastecimentos : UserControl {

        /// <summary>
        /// Static, so one flag is shared by every panel instance. While AtualizarSituacaoBicos
        /// runs, it makes a nested situation update return true at once, and it makes
        /// atualizarPainelBicos skip the rebuild so the controls being iterated are not cleared
        /// underneath it.
        /// </summary>
        private static bool atualizandoSituacaoBicos = false;
        /// <summary>
        /// Bico builds one ControleBico per nozzle into Bicos; AutomacaoPonto builds one
        /// ControleBomba per pump into Bombas. Changing it through TipoAgrupamento rebuilds the
        /// whole strip.
        /// </summary>
        private Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao tipoAgrupamento = Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao.Bico;
        private Melnorel.RenlaZa.Data.Enum.TipoStatusAgrupamentoAutomacao tipoStatusAgrupamento = Melnorel.RenlaZa.Data.Enum.TipoStatusAgrupamentoAutomacao.Todos;
        /// <summary>
        /// Main POS screen located by Inicializar. While it is null, clicks may select freely but
        /// automatic settlement never runs.
        /// </summary>
        private TelaPDV telaPDV = null;

        /// <summary>
        /// Raised with a filled SelecaoAbastecimento; each Solicitar path checks for a subscriber
        /// before refreshing, querying or raising.
        /// </summary>
        public event SelecionarAbastecimentoHandler SelecionarAbastecimento;

        public Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao TipoAgrupamento {
            get {
                return tipoAgrupamento;
            }
            // Blocks the calling thread, polling every 200 ms for up to 3000 ms (15 sleeps), until
            // no other parallel task holds Business.PDV.TarefaEmAndamento. On timeout the new
            // value is discarded and only logged. Otherwise it claims the slot, stores the value,
            // rebuilds the strip from the cached nozzle list, reassigns pending fuelings and frees
            // the slot.
            set {
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, string.Format("Atualizando painel abastecimentos (Tipo Status (1) = {0}) - Fase 0", value));

                int tempoMaximoSleep = 3000;
                int tempoIncrementalSleep = 200;
                int tempoUtilizadoSleep = 0;
                // The task check comes first, so when nothing is running no sleep happens at all.
                while (Business.PDV.TarefaEmAndamento != TiposTarefaParalela.Nenhum && tempoUtilizadoSleep < tempoMaximoSleep) {
                    System.Threading.Thread.Sleep(tempoIncrementalSleep);
                    tempoUtilizadoSleep += tempoIncrementalSleep;
                }
                if (tempoUtilizadoSleep >= tempoMaximoSleep) {
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, "Abortou atualização da opção de visualização do painel de abastecimentos, pois atingiu o tempo máximo de espera pelo término de outro processamento");
                } else {
                    // Holding the slot makes AtualizarAbastecimentos and the other setter back off
                    // or wait while the controls are recreated.
                    Business.PDV.TarefaEmAndamento = TiposTarefaParalela.AtualizarStatusPainelAbastecimentos;

                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, string.Format("Atualizando painel abastecimentos (Tipo Status (1) = {0}) - Fase 1", value));
                    tipoAgrupamento = value;

                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, "Fase 2");
                    // The rebuild must precede the assignment step, because
                    // atribuirAbastecimentosAControleBicoOuBomba only walks the controls in Bicos
                    // or Bombas, which the rebuild has just recreated with zero counts.
                    atualizarPainelBicos();
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, "Fase 3");
                    atribuirAbastecimentosAControleBicoOuBomba();

                    Business.PDV.TarefaEmAndamento = TiposTarefaParalela.Nenhum;
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, "Fase 4 - Concluido");
                }
            }
        }

        public Melnorel.RenlaZa.Data.Enum.TipoStatusAgrupamentoAutomacao TipoStatusAgrupamento {
            get {
                return tipoStatusAgrupamento;
            }
            // Uses the same 200 ms / 3000 ms wait and slot handling as TipoAgrupamento. Only the
            // visibility of the existing controls is recomputed; the strip, counts and shown
            // fuelings are left as they are.
            set {
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, string.Format("Atualizando painel abastecimentos (Tipo Status (2) = {0}) - Fase 0", value));

                int tempoMaximoSleep = 3000;
                int tempoIncrementalSleep = 200;
                int tempoUtilizadoSleep = 0;
                while (Business.PDV.TarefaEmAndamento != TiposTarefaParalela.Nenhum && tempoUtilizadoSleep < tempoMaximoSleep) {
                    System.Threading.Thread.Sleep(tempoIncrementalSleep);
                    tempoUtilizadoSleep += tempoIncrementalSleep;
                }
                if (tempoUtilizadoSleep >= tempoMaximoSleep) {
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, "Abortou atualização da opção de visualização do painel de abastecimentos, pois atingiu o tempo máximo de espera pelo término de outro processamento");
                } else {
                    Business.PDV.TarefaEmAndamento = TiposTarefaParalela.AtualizarStatusPainelAbastecimentos;

                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, string.Format("Atualizando painel abastecimentos (Tipo Status (2) = {0}) - Fase 1", value));
                    tipoStatusAgrupamento = value;

                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, "Fase 2");
                    acertarVisibilidadeControlesBicoOuBomba();

                    Business.PDV.TarefaEmAndamento = TiposTarefaParalela.Nenhum;
                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Externo, "Fase 3 - Concluido");
                }
            }
        }
        /// <summary>
        /// Pending fuelings per nozzle Id. The rebuild adds every nozzle with a null list, and
        /// atribuirAbastecimentosAControleBicoOuBomba replaces each one with the filtered entries
        /// in both grouping modes.
        /// </summary>
        public Dictionary<int, IList<AbastecimentoPendente>> Abastecimentos {
            get;
            set;
        }
        /// <summary>
        /// Nozzle buttons keyed by nozzle Id. Filled only in Bico grouping, so it is empty after a
        /// rebuild in AutomacaoPonto grouping.
        /// </summary>
        public Dictionary<int, ControleBico> Bicos {
            get;
            set;
        }

        /// <summary>
        /// Pump buttons. Each control's IndiceBomba equals its position in this list, and the
        /// rebuild's Bombas[indiceBomba] relies on that.
        /// </summary>
        private List<ControleBomba> Bombas = new List<ControleBomba>();
        /// <summary>
        /// MinValue makes the first AtualizarAbastecimentos trim the cached list at once; after
        /// that the trim runs at most hourly.
        /// </summary>
        private DateTime dataHoraUltimoRedimensionamentoListaAbastecimentos = DateTime.MinValue;
        private int quantidade;
        /// <summary>
        /// Starts at MinValue, so the 7-second spacing check passes on the first settlement
        /// attempt.
        /// </summary>
        private DateTime dataHoraUltimaBaixaAutomatica;
        /// <summary>
        /// Non-null only while the employee grid is open; the card-reader handler ignores reads
        /// while it is null.
        /// </summary>
        private List<AbastecimentosFuncionario> abastecimentosFuncionarios = null;
        private List<AbastecimentosClienteConveniado> abastecimentosClienteConveniado = null;
        /// <summary>
        /// True while a refresh is blocked inside Dispatcher.Invoke repainting the buttons. A
        /// concurrent AtualizarAbastecimentos then reloads the cached list instead of only
        /// sleeping.
        /// </summary>
        private bool aguardandoLiberacaoThreadParaAtualizarAbastecimentosTela = false;
        /// <summary>
        /// Built once in the constructor so that the same delegate instances are added to and
        /// removed from the static TelaPDV.EventoInformarLeituraCartaoMagnetico around each
        /// selection grid.
        /// </summary>
        private TelaPDV.DelegateEventoInformarLeituraCartaoMagnetico handlerEventoCartaoMagnetico_SelecaoFuncionario = null;
        private TelaPDV.DelegateEventoInformarLeituraCartaoMagnetico handlerEventoCartaoMagnetico_SelecaoClienteConveniado = null;


        /// <summary>
        /// Starts with empty maps and enables kinetic drag scrolling on the strip. No buttons exist
        /// until Inicializar or a grouping change builds them.
        /// </summary>
        public PainelAbastecimentos() {
            InitializeComponent();
            Abastecimentos = new Dictionary<int, IList<AbastecimentoPendente>>();
            Bicos = new Dictionary<int, ControleBico>();
            KineticBehaviour.SetHandleKineticScrolling(scrollAbastecimentos, true);
            handlerEventoCartaoMagnetico_SelecaoFuncionario = TelaPDV_EventoInformarLeituraCartaoMagnetico_SelecaoFuncionario;
            handlerEventoCartaoMagnetico_SelecaoClienteConveniado = TelaPDV_EventoInformarLeituraCartaoMagnetico_SelecaoClienteConveniado;
        }

        /// <summary>
        /// Reuses the arrow handler, which reads only the sender, so null event args are enough;
        /// RolarEsquerda does the same with the left arrow.
        /// </summary>
        public void RolarDireita() {
            imageMaisOpcoes_MouseDown(imageMaisOpcoesDireita, null);
        }

        public void RolarEsquerda() {
            imageMaisOpcoes_MouseDown(imageMaisOpcoesEsquerda, null);
        }

        /// <summary>
        /// Builds the buttons from the given list, then looks up an element named TelaPDV on the
        /// owner window. If the window or the element is missing, or the element is not a TelaPDV,
        /// telaPDV stays null.
        /// </summary>
        public void Inicializar(List<Melnorel.RenlaZa.Data.Bico> bicos) {
            atualizarPainelBicos(bicos);
            Window windowParent = UIFunctions.GetWindowOwner(this);
            if (windowParent != null) {
                Object telaPrincipal = windowParent.FindName("TelaPDV");
                if (telaPrincipal != null && telaPrincipal is TelaPDV) telaPDV = telaPrincipal as TelaPDV;
            }
        }

        /// <summary>
        /// Uses the nozzles cached for sale at this POS. With none cached it returns, leaving the
        /// current buttons and maps untouched.
        /// </summary>
        public void atualizarPainelBicos() {
            if (Util.IsNullOrEmpty(CacheDados.ListaBicosDisponiveisParaVendaNestePDV)) return;
            atualizarPainelBicos(CacheDados.ListaBicosDisponiveisParaVendaNestePDV);
        }

        /// <summary>
        /// Clears both maps and the strip, then recreates the controls for the current grouping.
        /// Nozzle Ids must be unique, since Dictionary.Add throws on a repeated key and the strip
        /// is left partly built. Each nozzle's Tanque is dereferenced, so it must be set.
        /// </summary>
        private void atualizarPainelBicos(List<Melnorel.RenlaZa.Data.Bico> bicos) {
            if (atualizandoSituacaoBicos) return;

            Abastecimentos.Clear();
            painelBombas.Children.Clear();
            Bicos.Clear();

            // Bico grouping gives one button per nozzle, its image colored by the tank's fuel
            // type. Green is the fallback when the tank has neither fuel nor product; a
            // product-only tank and any fuel type not listed get yellow.
            if (tipoAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao.Bico) {
                foreach (Melnorel.RenlaZa.Data.Bico bico in bicos) {
                    ControleBico controleBico = new ControleBico();
                    controleBico.imagemStatus.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoVerde.png"));
                    if (bico.Tanque.Combustivel != null) {
                        switch (bico.Tanque.Combustivel.Tipo.Id) {
                            case (Int32)TiposCombustivel.Etanol:
                                controleBico.imagemStatus.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoVermelho.png")); break;
                            case (Int32)TiposCombustivel.Gasolina:
                                controleBico.imagemStatus.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoVerde.png")); break;
                            case (Int32)TiposCombustivel.GNV:
                                controleBico.imagemStatus.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoAzul.png")); break;
                            case (Int32)TiposCombustivel.Diesel:
                                controleBico.imagemStatus.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoCinza.png")); break;
                            default:
                                controleBico.imagemStatus.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoAmarelo.png")); break;
                        }
                    } else if (bico.Tanque.Produto != null) {
                        controleBico.imagemStatus.Source = new BitmapImage(new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/bicoAmarelo.png"));
                    }

                    // Every button gets the same fixed height, matching the 120 given to the panel
                    // and the strip after the loops.
                    controleBico.Height = 120;
                    controleBico.NumeroBico = bico.Id;
                    controleBico.QuantidadeAbastecimentos = 0;
                    controleBico.Margin = new Thickness(2);
                    controleBico.Click += controleBico_Click;
                    controleBico.VerticalAlignment = VerticalAlignment.Bottom;
                    Abastecimentos.Add(bico.Id, null);

                    painelBombas.Children.Add(controleBico);

                    Bicos.Add(bico.Id, controleBico);
                }
            }
            // AutomacaoPonto grouping puts nozzles with the same automation point number under one
            // pump button. For example, points 1, 1, 2 give pump 1 at index 0 with two nozzles and
            // pump 2 at index 1 with one. Bombas is cleared only in this branch.
            if (tipoAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao.AutomacaoPonto) {
                Bombas.Clear();
                foreach (Melnorel.RenlaZa.Data.Bico bico in bicos) {
                    int indiceBomba = -1;
                    foreach (ControleBomba bomba in Bombas) {
                        // Linear search by pump number; when it matches, that control's
                        // IndiceBomba is reused for this nozzle.
                        if (bomba.NumeroBomba == Util.ToInt32(bico.AutomacaoPonto)) {
                            indiceBomba = bomba.IndiceBomba;
                            break;
                        }
                    }

                    if (indiceBomba < 0) {
                        // The new index is the current count, which keeps IndiceBomba equal to the
                        // list position used by Bombas[indiceBomba] below.
                        indiceBomba = Bombas.Count;

                        ControleBomba controleBomba = new ControleBomba();
                        controleBomba.NumeroBomba = Util.ToInt32(bico.AutomacaoPonto);
                        controleBomba.QuantidadeAbastecimentos = 0;
                        controleBomba.Height = 120;
                        controleBomba.BicosBomba = new List<Data.Bico>();
                        controleBomba.IndiceBomba = indiceBomba;
                        controleBomba.Click += controleBomba_Click;
                        Bombas.Add(controleBomba);

                        painelBombas.Children.Add(controleBomba);
                    }

                    Bombas[indiceBomba].BicosBomba.Add(bico);
                    // Nozzle keys are added in pump mode too, so the per-nozzle lookups in the
                    // assignment and selection steps find them.
                    Abastecimentos.Add(bico.Id, null);
                }
            }
            this.Height = 120;
            painelBombas.MaxHeight = 120;
        }

        /// <summary>
        /// Reloads pending fuelings and repaints the buttons. If another parallel task is running,
        /// it does not take the slot: when a concurrent refresh is blocked repainting, it only
        /// reloads the cached list; otherwise it waits 300 ms and returns with nothing done. When
        /// it does take the slot, it holds it for the whole loop, which repeats while automatic
        /// settlement keeps succeeding.
        /// </summary>
        public void AtualizarAbastecimentos() {
            if (Business.PDV.TarefaEmAndamento != TiposTarefaParalela.Nenhum) {
                if (aguardandoLiberacaoThreadParaAtualizarAbastecimentosTela)
                    recuperarAbastecimentosPendentes();
                else
                    System.Threading.Thread.Sleep(300);
                return;
            }

            Business.PDV.TarefaEmAndamento = TiposTarefaParalela.AtualizarAbastecimentos;

            bool repetirOperacao;
            bool repetindoBaixaAutomatica = false;
            do {
                repetirOperacao = false;
                // The trim runs before the reload, so the empty list it leaves is filled again
                // straight away.
                tratarRedimensionamentoListaAbastecimentos();
                recuperarAbastecimentosPendentes();
                // The first argument is always false here, so the result is true only when this
                // pass settled something.
                repetirOperacao = tratarAbastecimentosPendentesLidosAutomacao(repetirOperacao, repetindoBaixaAutomatica);
                if (repetirOperacao) {
                    repetindoBaixaAutomatica = true;
                    // Between repeats it pumps UI messages 21 times with 100 ms sleeps (tentativa
                    // 0 to 20), about 2.1 s. It then loops with repetindoBaixaAutomatica set,
                    // which bypasses the minutes-enabled and 7-second checks on the next pass.
                    for (int tentativa = 0; tentativa <= 20; tentativa++) {
                        Util.DoEvents();
                        System.Threading.Thread.Sleep(100);
                    }
                    // continue jumps to the while test, which is true here, so the loop runs
                    // again.
                    continue;
                }
            } while (repetirOperacao);

            Business.PDV.TarefaEmAndamento = TiposTarefaParalela.Nenhum;
        }

        /// <summary>
        /// Static and shared. It replaces CacheDados.ListaAbastecimentos with the freshly read
        /// pending list after Fiscal.AcertarHashCodeAbastecimentos. During a loss or
        /// own-consumption registration, a non-empty list is further passed through
        /// PrepararListaAbastecimentosParaOperacaoPerdaConsumo.
        /// </summary>
        private static void recuperarAbastecimentosPendentes() {
            List<AbastecimentoPendente> listaAbastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentes(true);
            CacheDados.ListaAbastecimentos = Fiscal.AcertarHashCodeAbastecimentos(listaAbastecimentosPendentes);
            if (Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio && !Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos)) CacheDados.ListaAbastecimentos = Abastecimento.PrepararListaAbastecimentosParaOperacaoPerdaConsumo(CacheDados.ListaAbastecimentos).ToList();
        }

        /// <summary>
        /// At most once per 60 minutes, swaps the cached list for a new empty List so that its
        /// grown capacity is released, logging count and capacity before and after. The time stamp
        /// advances even when the list was null.
        /// </summary>
        private void tratarRedimensionamentoListaAbastecimentos() {
            if ((DateTime.Now.Subtract(dataHoraUltimoRedimensionamentoListaAbastecimentos).TotalMinutes < 60)) return;

            Util.GerarLog(TiposLog.Externo, "Vai redimensionar lista de abastecimentos");
            if (CacheDados.ListaAbastecimentos != null) {
                Util.GerarLog(TiposLog.Externo, string.Format("Antes: Elementos={0},Capacidade={1}", CacheDados.ListaAbastecimentos.Count, CacheDados.ListaAbastecimentos.Capacity));
                CacheDados.ListaAbastecimentos.Clear();
                CacheDados.ListaAbastecimentos.TrimExcess();
                CacheDados.ListaAbastecimentos = null;
                CacheDados.ListaAbastecimentos = new List<AbastecimentoPendente>();
                Util.GerarLog(TiposLog.Externo, string.Format("Depois: Elementos={0},Capacidade={1}", CacheDados.ListaAbastecimentos.Count, CacheDados.ListaAbastecimentos.Capacity));
            } else {
                Util.GerarLog(TiposLog.Externo, "Lista de abastecimentos = NULL");
            }

            dataHoraUltimoRedimensionamentoListaAbastecimentos = DateTime.Now;
        }

        /// <summary>
        /// Returns whether automatic settlement happened and another pass is wanted. The incoming
        /// repetirBaixaAutomatica is only overwritten, with true on settlement or false on error.
        /// Settlement is skipped entirely in the PDA app, while a settlement is already running, or
        /// with an empty list, but the button repaint below still runs.
        /// </summary>
        private bool tratarAbastecimentosPendentesLidosAutomacao(bool repetirBaixaAutomatica, bool repetindoBaixaAutomatica) {
            try {
                // Recupera abastecimentos pendentes pressupondo que os abastecimentos excluídos estarão inválidos (removidos da lista mantida pela classe CacheDados) 
                if (!CacheDados.ExecutandoAplicativoPDA  && !Abastecimento.BaixandoAutomaticamenteAbastecimento && !Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos)) {
                    // Verifica se existem nesta lista abastecimentos que já tenham ultrapassado o tempo mínimo para realizar a baixa automática de abastecimentos
                    if (!Sistema.ModoConsulta && (repetindoBaixaAutomatica || (Sistema.MinutosEsperaParaBaixaAutomaticaAbastecimentoPendente > 0 && dataHoraUltimaBaixaAutomatica < DateTime.Now.AddSeconds(-7)))) { // A baixa automática é feita, no mínimo, sete segundos após a última baixa automática, para evitar a duplicidade
                        // Candidates are entries read by the automation more than MinutosEspera
                        // minutes ago. For example, with 5 minutes at 10:00, an entry from 09:54
                        // qualifies and one from 09:56 does not.
                        var abastBaixaAutomatica = CacheDados.ListaAbastecimentos.Where(a => a.DataHoraAutomacao < DateTime.Now.AddMinutes(-Sistema.MinutosEsperaParaBaixaAutomaticaAbastecimentoPendente)).ToList();
                        // Entries tied to a client/conveniado with a positive Id, or carrying a
                        // discount/surcharge card number, are never settled here.
                        abastBaixaAutomatica = abastBaixaAutomatica.Where(a => (a.ClienteConveniado == null || a.ClienteConveniado.Id <= 0) && Util.IsNullOrTrimEmpty(a.NumeroCartaoDescontoAcrescimo)).ToList();
                        // With that special feature active, the candidates are further narrowed by
                        // FiltrarAbastecimentosBicosSemDivergenciaEncerrante.
                        if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.AlertaEncerranteBicoAbastOutroTipoTela))
                            abastBaixaAutomatica = Abastecimento.FiltrarAbastecimentosBicosSemDivergenciaEncerrante(abastBaixaAutomatica);
                        // In development mode, only entries with ValorTotal up to
                        // ValorMaximoVendaEmModoDesenvolvimento are settled.
                        if (CacheDados.ModoDesenvolvimento) abastBaixaAutomatica = abastBaixaAutomatica.Where(a => a.ValorTotal <= Sistema.ValorMaximoVendaEmModoDesenvolvimento).ToList();
                        if (!Util.IsNullOrEmpty(abastBaixaAutomatica)) {
                            if (!Util.IsNullOrEmpty(abastBaixaAutomatica)) {
                                bool houveBaixaAbast = false;
                                // Settlement runs synchronously on the control's Dispatcher
                                // thread, and this thread waits for its bool result.
                                houveBaixaAbast = (bool)this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                    new Func<bool>(() => executarBaixaAutomaticaAbastecimentos(abastBaixaAutomatica)));
                                if (houveBaixaAbast) {
                                    // After a settlement the list is read again directly, without
                                    // the hash-code adjustment or loss/consumption preparation
                                    // that recuperarAbastecimentosPendentes applies.
                                    CacheDados.ListaAbastecimentos = Abastecimento.RecuperarListaAbastecimentosPendentes(true);
                                    repetirBaixaAutomatica = true;
                                }
                            }
                        }
                        // Stamped whether or not anything was settled, so the next non-repeat
                        // attempt comes at least 7 seconds later.
                        dataHoraUltimaBaixaAutomatica = DateTime.Now;
                    }
                }
                // Set around the synchronous repaint so that a concurrent AtualizarAbastecimentos
                // can tell a refresh is waiting on the UI thread.
                aguardandoLiberacaoThreadParaAtualizarAbastecimentosTela = true;

                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    //Atualização dos botões
                    atribuirAbastecimentosAControleBicoOuBomba();
                }));

                aguardandoLiberacaoThreadParaAtualizarAbastecimentosTela = false;
            } catch (Exception ex) {
                // Any error ends the caller's repeat loop, because false is returned.
                Util.GerarLog(TiposLog.Externo, "ERRO no tratamento dos abastecimentos recebidos da automação: " + Util.GetExceptionDetails(ex));
                repetirBaixaAutomatica = false;
            }
            return repetirBaixaAutomatica;
        }

        /// <summary>
        /// Runs only when the active window is of the main screen type and the POS screen is idle.
        /// For each detected fueling it loads the record and, if no maintenance is recorded for
        /// that nozzle in the current cash date and shift, asks whether to register one now. Each
        /// processed record is marked Trabalhada and saved whether or not the user registered
        /// anything. If the screen stops being idle before a prompt, the loop stops and that record
        /// and the remaining ones stay unmarked.
        /// </summary>
        private void tratarManutencoesBicoDetectadas(List<int> idsAbastecimentosManutencaoDetectada) {
            Window windowParent = UIFunctions.ObterJanelaAtiva();
            if ((windowParent != null) && (windowParent.GetType() == CacheDados.TipoTelaPrincipal)) {
                if (telaPDV != null && telaPDV.VerificarEstadoInicioOperacao()) {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando manutenções de bico detectadas");
                    bool avisarPosteriormente = false;
                    Business.DAO.LimparSessaoAcessoBancoDados(); // Importante para podermos trazer os dados em outra sessão Openbase
                    foreach (int idAbast in idsAbastecimentosManutencaoDetectada) {
                        AbastecimentoPendente ap = Business.DAO.RecuperarUnico<AbastecimentoPendente>(idAbast);
                        var manutencoes = Business.Bico.RecuperarManutencoesBicoTurno(Sistema.Sessao, Sistema.UltimoCaixa.DataMovimento, Sistema.UltimoCaixa.Turno, ap.Bico.Id);
                        if (Util.IsNullOrEmpty(manutencoes)) {
                            if (!telaPDV.VerificarEstadoInicioOperacao()) {
                                break;
                            } else if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("{0} - {1}\r\n\r\nFoi detectada uma inconsistência no encerrante desse bico. Caso tenha sido realizada manutenção no bico, você pode registrar agora os dados da manutenção.\r\n\r\nDeseja registrar agora?", ap.NomeBico, ap.Bico.Tanque.Combustivel.Descricao), TiposMensagem.Pergunta)) {
                                Util.GerarLog(TiposLog.Externo, string.Format("Aviso de manutenção de bico detectada (bico {0}): usuário optou por registrar a manutenção agora", ap.Bico.Id));
                                CacheDados.ComunicacaoUsuario.ApresentarTelaManutencaoBico(ap.Bico, -1, -1);
                            } else {
                                Util.GerarLog(TiposLog.Externo, string.Format("Aviso de manutenção de bico detectada (bico {0}): usuário optou por NÃO registrar a manutenção agora", ap.Bico.Id));
                                avisarPosteriormente = true;
                            }
                        }
                        ap.ManutencaoBicoDetectada = TiposManutencaoBicoDetectada.Trabalhada;
                        Business.DAO.Salvar(ap);
                    }
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    // One final notice covers every prompt the user declined.
                    if (avisarPosteriormente) CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("As manutenções de bico realizadas podem ser registradas posteriormente, pressionando as teclas Ctrl+M quando não houver nenhuma operação em andamento no Caixa.", TiposMensagem.Atencao);
                }
            }
        }

        private void acertarVisibilidadeControleBico(ControleBico controleBico) {
            if (TipoStatusAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoStatusAgrupamentoAutomacao.TipoAgrupamentoAutomacao) {
                if (controleBico.Situacao == null ||
                    controleBico.Situacao == SituacoesBico.AbastecimentoIniciado || controleBico.Situacao == SituacoesBico.AbastecimentoEncerrado
                        || controleBico.Situacao == SituacoesBico.Pistola || controleBico.Situacao == SituacoesBico.Bloqueado) {
                    controleBico.Visibility = System.Windows.Visibility.Collapsed;
                } else {
                    controleBico.Visibility = System.Windows.Visibility.Visible;
                }
            } else if (tipoStatusAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoStatusAgrupamentoAutomacao.Abastecimentos) {
                if (controleBico.QuantidadeAbastecimentos > 0
                    || controleBico.Situacao == SituacoesBico.Travado) {
                    controleBico.Visibility = System.Windows.Visibility.Visible;
                } else {
                    controleBico.Visibility = System.Windows.Visibility.Collapsed;
                }
            } else {
                controleBico.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Applies the same three filters to a pump, using the ContemBicoStatus flags that
        /// AtualizarSituacaoBicos computes from its nozzles. Under TipoAgrupamentoAutomacao a pump
        /// shows when any nozzle counts as available; under Abastecimentos it shows when it has
        /// pending fuelings or a Travado nozzle.
        /// </summary>
        private void acertarVisibilidadeControleBomba(ControleBomba controleBomba) {
            if (TipoStatusAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoStatusAgrupamentoAutomacao.TipoAgrupamentoAutomacao) {
                if (controleBomba.ContemBicoStatusDisponivel) {
                    controleBomba.Visibility = System.Windows.Visibility.Visible;
                } else {
                    controleBomba.Visibility = System.Windows.Visibility.Collapsed;
                }
            } else if (tipoStatusAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoStatusAgrupamentoAutomacao.Abastecimentos) {
                if (controleBomba.QuantidadeAbastecimentos > 0
                    || controleBomba.ContemBicoStatusAbastecendo) {
                    controleBomba.Visibility = System.Windows.Visibility.Visible;
                } else {
                    controleBomba.Visibility = System.Windows.Visibility.Collapsed;
                }
            } else {
                controleBomba.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Splits the cached pending list by nozzle into Abastecimentos, then updates each
        /// control's count, shown fueling and visibility. It only visits controls already in Bicos
        /// or Bombas, so it must follow a rebuild.
        /// </summary>
        private void atribuirAbastecimentosAControleBicoOuBomba() {
            // A null list is replaced by an empty one, so the queries below still run and every
            // count drops to zero.
            if (CacheDados.ListaAbastecimentos == null) CacheDados.ListaAbastecimentos = new List<AbastecimentoPendente>();

            if (tipoAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao.Bico) {
                foreach (var controleBico in Bicos.Values) {
                    // Entries keep the cached list's order, and the first one is shown as the
                    // nozzle's latest fueling.
                    Abastecimentos[controleBico.NumeroBico] = (from a in CacheDados.ListaAbastecimentos.Where(a => a.Bico.Id == controleBico.NumeroBico) select a).ToList();
                    controleBico.QuantidadeAbastecimentos = Abastecimentos[controleBico.NumeroBico].Count;
                    if (controleBico.QuantidadeAbastecimentos > 0)
                        controleBico.DefinirUltimoAbastecimento(Abastecimentos[controleBico.NumeroBico].FirstOrDefault());
                    else
                        controleBico.RemoverUltimoAbastecimento();

                    acertarVisibilidadeControleBico(controleBico);
                }
            } else {
                // Pump mode sums the counts over the pump's nozzles. Among each nozzle's first
                // entry, it shows the one with the latest DataHora. For example, first entries at
                // 10:05 on nozzle 3 and 10:12 on nozzle 4, one entry each, give count 2 with 10:12
                // shown.
                foreach (ControleBomba controleBomba in Bombas) {
                    int qtdAbastecimentosBomba = 0;
                    AbastecimentoPendente abastMaisAntigo = null;
                    foreach (Melnorel.RenlaZa.Data.Bico bico in controleBomba.BicosBomba) {
                        Abastecimentos[bico.Id] = (from a in CacheDados.ListaAbastecimentos.Where(a => a.Bico.Id == bico.Id) select a).ToList();
                        qtdAbastecimentosBomba += Abastecimentos[bico.Id].Count;
                        if (Abastecimentos[bico.Id].Count > 0) {
                            if (abastMaisAntigo == null || abastMaisAntigo.DataHora < Abastecimentos[bico.Id].First().DataHora)
                                abastMaisAntigo = Abastecimentos[bico.Id].First();
                        }
                    }
                    controleBomba.QuantidadeAbastecimentos = qtdAbastecimentosBomba;
                    if (abastMaisAntigo == null)
                        controleBomba.RemoverUltimoAbastecimento();
                    else
                        controleBomba.DefinirUltimoAbastecimento(abastMaisAntigo);

                    acertarVisibilidadeControleBomba(controleBomba);
                }
            }
        }

        /// <summary>
        /// Recomputes visibility only, leaving counts alone; used when just the status filter
        /// changes.
        /// </summary>
        private void acertarVisibilidadeControlesBicoOuBomba() {
            if (tipoAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao.Bico) {
                foreach (var controleBico in Bicos.Values) {
                    acertarVisibilidadeControleBico(controleBico);
                }
            } else {
                foreach (ControleBomba controleBomba in Bombas) {
                    acertarVisibilidadeControleBomba(controleBomba);
                }
            }
        }

        /// <summary>
        /// Refreshes on demand before a selection is built, but only when the configured polling
        /// interval exceeds 15 and the last refresh is more than 10 seconds old. The refresh runs
        /// on the calling thread with a status message shown.
        /// </summary>
        private void verificarNecessidadeAtualizacaoListaAbastecimentosPendentes() {
            if (Sistema.IntervaloAtualizacaoAbastecimentosStatusBicos <= 15) return;
            // Atualiza a lista de abastecimentos pendentes, caso tenham se passado vários segundos da última verificação
            if (DateTime.Now.Subtract(CacheDados.DataHoraUltimaAtualizacaoAbastecimentos).TotalSeconds <= 10) return;
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando abastecimentos");
            AtualizarAbastecimentos();
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// In addition to the checks below, it skips while the fiscal printer clock reads from
        /// 01:55 through 02:05 inclusive. It returns true only when the settlement call reports
        /// success for a non-empty prepared list.
        /// </summary>
        private bool executarBaixaAutomaticaAbastecimentos(List<AbastecimentoPendente> abastecimentosPendentes) {
            // Settles nothing while a sale or other operation is in progress, or unless the main
            // POS window is active and idle. Without the main screen found at initialization,
            // nothing is settled either.
            if (Business.PDV.VerificarExistenciaOperacaoEmAndamento()) return false;

            Window windowParent = UIFunctions.ObterJanelaAtiva();
            if ((windowParent == null) || (windowParent.GetType() != CacheDados.TipoTelaPrincipal))
                return false;
            if (telaPDV == null || !telaPDV.VerificarEstadoInicioOperacao()) {
                return false;
            }

            TimeSpan dataHoraImpressora = ComunicacaoECF.ObterDataHoraECF().TimeOfDay;
            if (dataHoraImpressora >= new TimeSpan(1, 55, 0) && dataHoraImpressora <= new TimeSpan(2, 5, 0)) return false;
            // Idle state is read again just before settling. The preparation step can leave an
            // empty list, and then nothing is settled and false is returned.
            if (telaPDV.VerificarEstadoInicioOperacao()) {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Baixando abastecimentos pendentes");
                bool houveBaixaAbast = false;
                string respostaValidacaoAbastecimentosParaVendaAutomatica;
                // Preparation also produces a validation response, which is passed on unchanged to
                // the settlement call.
                abastecimentosPendentes =
                    Abastecimento.PrepararAbastecimentosParaGeracaoVendaAutomatica(abastecimentosPendentes, null, out respostaValidacaoAbastecimentosParaVendaAutomatica, true).Cast<AbastecimentoPendente>().ToList();
                if (!Util.IsNullOrEmpty(abastecimentosPendentes))
                    houveBaixaAbast = Abastecimento.ExecutarBaixaAutomaticaAbastecimentos(abastecimentosPendentes, respostaValidacaoAbastecimentosParaVendaAutomatica).Sucesso;
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return houveBaixaAbast;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Applies automation situations to the controls and returns true when any listed nozzle
        /// that matches a control reports a situation other than Nenhum. Nozzles missing from the
        /// list count as Nenhum. A call made while another is running returns true without doing
        /// anything; on an exception it logs, clears the flag and returns false.
        /// </summary>
        public bool AtualizarSituacaoBicos(List<BicoSituacao> listaSituacaoBicos) {
            if (atualizandoSituacaoBicos) return true;

            bool existemBicosDiferentesLivre = false;

            try {
                atualizandoSituacaoBicos = true;
                if (TipoAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao.Bico) {
                    foreach (var controleBico in Bicos.Values) {
                        SituacoesBico situacaoBico = SituacoesBico.Nenhum;
                        if (!Util.IsNullOrEmpty(listaSituacaoBicos)) {
                            foreach (var bicoSituacao in listaSituacaoBicos) {
                                if (bicoSituacao.NumeroBico == controleBico.NumeroBico) {
                                    situacaoBico = bicoSituacao.Situacao;
                                    if (situacaoBico != SituacoesBico.Nenhum) existemBicosDiferentesLivre = true;
                                    break;
                                }
                            }
                        }
                        controleBico.AlterarSituacao(situacaoBico);
                        acertarVisibilidadeControleBico(controleBico);
                    }
                } else {
                    // Pump mode resets each pump's flags and recomputes them from its nozzles. A
                    // nozzle that is Disponivel, EncerranteForaTolerancia, PausadoPosto, Travado
                    // or Nenhum marks the pump available, and only Travado also sets
                    // ContemBicoStatusAbastecendo. For example, nozzles Travado and Bloqueado set
                    // both flags true.
                    foreach (ControleBomba controleBomba in Bombas) {
                        controleBomba.ContemBicoStatusDisponivel = false;
                        controleBomba.ContemBicoStatusAbastecendo = false;
                        foreach (Melnorel.RenlaZa.Data.Bico bico in controleBomba.BicosBomba) {
                            SituacoesBico situacaoBico = SituacoesBico.Nenhum;
                            if (!Util.IsNullOrEmpty(listaSituacaoBicos)) {
                                foreach (var bicoSituacao in listaSituacaoBicos) {
                                    if (bicoSituacao.NumeroBico == bico.Id) {
                                        situacaoBico = bicoSituacao.Situacao;
                                        if (situacaoBico != SituacoesBico.Nenhum) existemBicosDiferentesLivre = true;
                                        break;
                                    }
                                }
                            }
                            if (situacaoBico == SituacoesBico.Disponivel ||
                                situacaoBico == SituacoesBico.EncerranteForaTolerancia ||
                                situacaoBico == SituacoesBico.PausadoPosto ||
                                situacaoBico == SituacoesBico.Travado ||
                                situacaoBico == SituacoesBico.Nenhum
                            ) {
                                controleBomba.ContemBicoStatusDisponivel = true;
                                if (situacaoBico == SituacoesBico.Travado) controleBomba.ContemBicoStatusAbastecendo = true;
                            }
                        }
                        acertarVisibilidadeControleBomba(controleBomba);
                    }
                }
            } catch (Exception ex) {
                Util.GerarLog(TiposLog.Externo, "Erro ao tentar atualizar situação dos bicos na tela: " + Util.GetExceptionDetails(ex));
                atualizandoSituacaoBicos = false;
                return false;
            }
            atualizandoSituacaoBicos = false;
            return existemBicosDiferentesLivre;
        }

        /// <summary>
        /// Goes through the same handler as a real click. The number must be a key in Bicos, so
        /// this works only in Bico grouping; otherwise the lookup throws KeyNotFoundException.
        /// </summary>
        public void SimulaClick(int numero) {
            controleBico_Click(Bicos[numero], null);
        }

        /// <summary>
        /// Selection is allowed when no POS screen is known, or while it is choosing products, an
        /// item or a sale sub-situation. In any other state the user is told which step to finish
        /// or cancel first. The nozzle handler below follows the same rule.
        /// </summary>
        private void controleBomba_Click(object sender, RoutedEventArgs e) {
            if (telaPDV == null || telaPDV.Situacao == SituacoesTelaPDV.SelecionandoProdutos || telaPDV.Situacao == SituacoesTelaPDV.SelecionandoItem || telaPDV.Situacao == SituacoesTelaPDV.SelecionandoSubSituacaoVenda) {
                SolicitarSelecaoAbastecimentosBomba(sender as ControleBomba);
            } else {
                String mensagem = "seleção do cliente ou a venda do item atual";
                // Conveniado selection and the vehicle-data states get their own wording; every
                // other state falls back to the current item's sale.
                if (telaPDV.Situacao == SituacoesTelaPDV.SelecionandoConveniado) mensagem = "seleção do conveniado";
                else if (telaPDV.Situacao == SituacoesTelaPDV.SelecionandoVeiculoLancandoKMJornada || telaPDV.Situacao == SituacoesTelaPDV.AguardandoInformacaoQTDVeiculo) mensagem = "entrada dos dados do veículo";
                else mensagem = "venda do item atual";

                mensagem = "Por favor, finalize a " + mensagem + " (ou cancele com a tecla 'ESC') antes de consultar os abastecimentos pendentes.";
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);
            }
        }
        private void controleBico_Click(object sender, RoutedEventArgs e) {
            if (telaPDV == null || telaPDV.Situacao == SituacoesTelaPDV.SelecionandoProdutos || telaPDV.Situacao == SituacoesTelaPDV.SelecionandoItem || telaPDV.Situacao == SituacoesTelaPDV.SelecionandoSubSituacaoVenda) {
                SolicitarSelecaoAbastecimentosBico(sender as ControleBico);
            } else {
                String mensagem = "seleção do cliente ou a venda do item atual";
                if (telaPDV.Situacao == SituacoesTelaPDV.SelecionandoConveniado) mensagem = "seleção do conveniado";
                else if (telaPDV.Situacao == SituacoesTelaPDV.SelecionandoVeiculoLancandoKMJornada || telaPDV.Situacao == SituacoesTelaPDV.AguardandoInformacaoQTDVeiculo) mensagem = "entrada dos dados do veículo";
                else mensagem = "venda do item atual";

                mensagem = "Por favor, finalize a " + mensagem + " (ou cancele com a tecla 'ESC') antes de consultar os abastecimentos pendentes.";
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);
            }
        }

        /// <summary>
        /// In Bico grouping the existing button is used. In pump grouping a detached ControleBico
        /// carrying only the number is created, so the per-nozzle list in Abastecimentos, filled in
        /// both modes, can be looked up.
        /// </summary>
        public void SolicitarSelecaoAbastecimentosBico(Data.Bico bico) {
            if (tipoAgrupamento == Melnorel.RenlaZa.Data.Enum.TipoAgrupamentoAutomacao.Bico)
                SolicitarSelecaoAbastecimentosBico(Bicos[bico.Id] as ControleBico);
            else {
                ControleBico controleBico = new ControleBico();
                controleBico.NumeroBico = bico.Id;
                SolicitarSelecaoAbastecimentosBico(controleBico);
            }
        }

        /// <summary>
        /// A null control means all pending fuelings, taken from the cached list.
        /// </summary>
        public void SolicitarSelecaoAbastecimentosTodos() {
            SolicitarSelecaoAbastecimentosBico(null as ControleBico);
        }

        /// <summary>
        /// May refresh first, then fills the selection with the nozzle's list from Abastecimentos,
        /// or with the whole cached list, with nothing preselected.
        /// </summary>
        private void SolicitarSelecaoAbastecimentosBico(ControleBico controleBico) {
            if (SelecionarAbastecimento != null) {
                verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();
                SelecaoAbastecimento a = new SelecaoAbastecimento();
                a.ControleBico = controleBico;
                a.TipoSelecaoAbastecimento = controleBico != null ? TiposSelecaoAbastecimento.PorBico : TiposSelecaoAbastecimento.Todos;
                if (controleBico != null)
                    a.AbastecimentosPendentes = Abastecimentos[a.ControleBico.NumeroBico];
                else
                    a.AbastecimentosPendentes = CacheDados.ListaAbastecimentos;
                a.AbastecimentosSelecionados = null;
                SelecionarAbastecimento(this, a);
            }
        }

        /// <summary>
        /// Merges the lists of all of the pump's nozzles with Union, which also drops repeated
        /// entries, ordered newest DataHora first. With a single nozzle, its list is passed as is,
        /// in cached order. The selection is tagged PorBico, with ControleBomba set instead of
        /// ControleBico.
        /// </summary>
        private void SolicitarSelecaoAbastecimentosBomba(ControleBomba controleBomba) {
            if (SelecionarAbastecimento != null) {
                verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();
                SelecaoAbastecimento a = new SelecaoAbastecimento();
                a.ControleBomba = controleBomba;
                a.TipoSelecaoAbastecimento = controleBomba != null ? TiposSelecaoAbastecimento.PorBico : TiposSelecaoAbastecimento.Todos;
                if (controleBomba != null) {
                    foreach (var bico in controleBomba.BicosBomba) {
                        if (a.AbastecimentosPendentes == null)
                            a.AbastecimentosPendentes = Abastecimentos[bico.Id];
                        else {
                            List<AbastecimentoPendente> novoConjunto = a.AbastecimentosPendentes.Union(Abastecimentos[bico.Id]).OrderByDescending(abast => abast.DataHora).ToList();
                            a.AbastecimentosPendentes = novoConjunto;
                        }
                    }
                } else
                    a.AbastecimentosPendentes = CacheDados.ListaAbastecimentos;
                a.AbastecimentosSelecionados = null;
                SelecionarAbastecimento(this, a);
            }
        }

        /// <summary>
        /// Refreshes, then gives up with a notice if nothing is pending or no entry has an
        /// identified employee. When the profile option reads "s" and the current sale has an
        /// attendant, it jumps straight to that employee. Otherwise it shows a grid of employees
        /// with their counts and opens the one chosen.
        /// </summary>
        public void SolicitarSelecaoAbastecimentosTodosFuncionarios() {
            if (SelecionarAbastecimento == null) return;

            verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();

            if (Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos)) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes.", TiposMensagem.Atencao);
                return;
            }

            abastecimentosFuncionarios = obterListaAbastecimentosPendentesPorFuncionario();
            if (Util.IsNullOrEmpty(abastecimentosFuncionarios)) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes com funcionário identificado.", TiposMensagem.Atencao);
                return;
            }

            Funcionario funcionarioAtual = Business.Venda.ObterAtendenteResponsavelAberturaVenda(Business.PDV.VendaAtual, true);
            if (funcionarioAtual != null && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ApresentarBuscaFuncionarioAutomaticamente) == "s") {
                SolicitarSelecaoAbastecimentosFuncionario(funcionarioAtual);
                return;
            }

            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao() { Propriedade = "Funcionario.Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.NumericoInt });
            colunas.Add(new ColunaGridSelecao() { Propriedade = "Funcionario.Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Texto });
            colunas.Add(new ColunaGridSelecao() { Propriedade = "QuantidadeAbastecimentosPendentes", Descricao = "Qtd", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.NumericoInt });

            string strLeitor = string.Empty;
            if (Sistema.UtilizaLeitorRFID) strLeitor = "\r\nSe o funcionário possui um cartão magnético, ele pode ser usado neste momento.";
            // The card handler is attached only while the grid is open, so a card read at that
            // moment can pick the row for the user.
            TelaPDV.EventoInformarLeituraCartaoMagnetico += handlerEventoCartaoMagnetico_SelecaoFuncionario;
            RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Funcionários", colunas, abastecimentosFuncionarios, "Selecione um funcionário para visualizar seus abastecimentos pendentes." + strLeitor);
            TelaPDV.EventoInformarLeituraCartaoMagnetico -= handlerEventoCartaoMagnetico_SelecaoFuncionario;
            // Cleared right after the grid closes so that later card reads are ignored by the
            // handler.
            abastecimentosFuncionarios = null;
            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Sim) return;

            SolicitarSelecaoAbastecimentosFuncionario((retorno.Conteudo as AbastecimentosFuncionario).Funcionario);
        }

        /// <summary>
        /// Matches a card read to a row of the open employee grid. An unknown card, a person who is
        /// not an employee, or an employee without pending fuelings only shows a notice; a match
        /// closes the grid returning that row.
        /// </summary>
        private void TelaPDV_EventoInformarLeituraCartaoMagnetico_SelecaoFuncionario(string cartao) {
            if (abastecimentosFuncionarios == null) return;
            var pessoa = Business.CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(cartao);
            if (pessoa == null) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Funcionário não encontrado.", TiposMensagem.Atencao);
                return;
            }
            var classePessoa = Business.Pessoa.ObterClassePessoa(pessoa);
            if (classePessoa != ClassesPessoa.Funcionario) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"{pessoa.Codigo} - {pessoa.Nome}\r\n\r\nEsse cartão magnético pertence a um {Business.Pessoa.ObterNomeClassePessoa(classePessoa, true)}.\r\nPor favor, selecione um funcionário.", TiposMensagem.Atencao);
                return;
            }

            AbastecimentosFuncionario af = abastecimentosFuncionarios.Where(item => item.Funcionario.Id == pessoa.Id).FirstOrDefault();
            if (af == null) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"{pessoa.Id} - {pessoa.Nome}\r\n\r\nEsse funcionário não possui abastecimentos pendentes.", TiposMensagem.Atencao);
                return;
            }
            CacheDados.ComunicacaoUsuario.ForcarRetornoGrid(af);
        }

        /// <summary>
        /// Filters the cached list by employee Id, retrying up to three times if the filter throws
        /// and logging each attempt. If all three attempts fail, AbastecimentosPendentes stays null
        /// and the event is still raised.
        /// </summary>
        public void SolicitarSelecaoAbastecimentosFuncionario(Funcionario funcionario) {
            if (SelecionarAbastecimento == null) return;

            verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();

            SelecaoAbastecimento a = new SelecaoAbastecimento();
            a.Funcionario = funcionario;
            a.TipoSelecaoAbastecimento = TiposSelecaoAbastecimento.PorFuncionario;

            int numeroTentativas = 0;
            bool ocorreuErro;
            do {
                numeroTentativas++;
                ocorreuErro = false;
                Util.GerarLog(TiposLog.Externo, string.Format("Vai filtrar abastecimentos do funcionário com ID {0} - Qtd abast: {1} - Tentativa {2}", funcionario != null ? funcionario.Id.ToString() : "NULL", CacheDados.ListaAbastecimentos != null ? CacheDados.ListaAbastecimentos.Count.ToString() : "NULL", numeroTentativas));
                try {
                    a.AbastecimentosPendentes = CacheDados.ListaAbastecimentos.Where(abast => abast.Funcionario != null && abast.Funcionario.Id == funcionario.Id).ToList();
                } catch (Exception ex) {
                    ocorreuErro = true;
                    Util.GerarLog(TiposLog.Externo, string.Format("ERRO ao filtrar abastecimentos do funcionário com ID {0} - Qtd abast: {1} - Erro: {2}", funcionario != null ? funcionario.Id.ToString() : "NULL", CacheDados.ListaAbastecimentos != null ? CacheDados.ListaAbastecimentos.Count.ToString() : "NULL", Util.GetExceptionDetails(ex)));
                }
            } while (ocorreuErro && numeroTentativas < 3);

            a.AbastecimentosSelecionados = null;

            SelecionarAbastecimento(this, a);
        }

        /// <summary>
        /// Works like the employee flow. The difference is that when the current sale already has a
        /// client with a positive Id that is not the preferential consumer, that client is used
        /// directly and no grid is shown.
        /// </summary>
        public void SolicitarSelecaoAbastecimentosTodosClientesConveniados() {
            if (SelecionarAbastecimento == null) return;

            verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();

            if (Util.IsNullOrEmpty(CacheDados.ListaAbastecimentos)) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes.", TiposMensagem.Atencao);
                return;
            }

            abastecimentosClienteConveniado = obterListaAbastecimentosPendentesPorClienteConveniado();
            if (Util.IsNullOrEmpty(abastecimentosClienteConveniado)) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes com cliente identificado.", TiposMensagem.Atencao);
                return;
            }

            Data.Pessoa clienteConsumidor = null;
            if (Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0 && !((Data.Cliente)Business.PDV.VendaAtual.Cliente).ValidarClientePreferencialConsumidor()) clienteConsumidor = (Data.Pessoa)Business.PDV.VendaAtual.Cliente;
            if (clienteConsumidor == null) {
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                colunas.Add(new ColunaGridSelecao() { Propriedade = "Pessoa.Codigo", Descricao = "Código", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.NumericoInt });
                colunas.Add(new ColunaGridSelecao() { Propriedade = "Pessoa.Nome", Descricao = "Nome", LarguraMinima = 300, TipoCampo = TiposCampoPesquisa.Texto });
                colunas.Add(new ColunaGridSelecao() { Propriedade = "DataHoraUltimoAbastecimento", Descricao = "Hora Último Abast.", LarguraMinima = 115, TipoCampo = TiposCampoPesquisa.HoraMinutosSegundosDataHora });
                colunas.Add(new ColunaGridSelecao() { Propriedade = "QuantidadeAbastecimentosPendentes", Descricao = "Qtd", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.NumericoInt });

                string strLeitor = string.Empty;
                if (Sistema.UtilizaLeitorRFID) strLeitor = "\r\nSe o cliente/conveniado possui um cartão magnético, ele pode ser usado neste momento.";
                TelaPDV.EventoInformarLeituraCartaoMagnetico += handlerEventoCartaoMagnetico_SelecaoClienteConveniado;
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Clientes", colunas, abastecimentosClienteConveniado, "Selecione um cliente para visualizar seus abastecimentos pendentes." + strLeitor);
                TelaPDV.EventoInformarLeituraCartaoMagnetico -= handlerEventoCartaoMagnetico_SelecaoClienteConveniado;
                abastecimentosClienteConveniado = null;
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Sim) return;

                SolicitarSelecaoAbastecimentosClienteConveniado((retorno.Conteudo as AbastecimentosClienteConveniado).Pessoa);
            } else {
                SolicitarSelecaoAbastecimentosClienteConveniado(clienteConsumidor);
            }
        }

        /// <summary>
        /// Same card matching as for employees, but it accepts clients and conveniados.
        /// </summary>
        private void TelaPDV_EventoInformarLeituraCartaoMagnetico_SelecaoClienteConveniado(string cartao) {
            if (abastecimentosClienteConveniado == null) return;

            var pessoa = Business.CartaoMagnetico.RecuperarPessoaPorCartaoMagnetico(cartao);
            if (pessoa == null) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente/Conveniado não encontrado.", TiposMensagem.Atencao);
                return;
            }
            var classePessoa = Business.Pessoa.ObterClassePessoa(pessoa);
            if (classePessoa != ClassesPessoa.Cliente && classePessoa != ClassesPessoa.Conveniado) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"{pessoa.Codigo} - {pessoa.Nome}\r\n\r\nEsse cartão magnético pertence a um {Business.Pessoa.ObterNomeClassePessoa(classePessoa, true)}.\r\nPor favor, selecione um cliente ou conveniado.", TiposMensagem.Atencao);
                return;
            }

            AbastecimentosClienteConveniado acc = abastecimentosClienteConveniado.Where(item => item.Pessoa.Id == pessoa.Id).FirstOrDefault();
            if (acc == null) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK($"{pessoa.Id} - {pessoa.Nome}\r\n\r\nEsse {Business.Pessoa.ObterNomeClassePessoa(classePessoa, true)} não possui abastecimentos pendentes.", TiposMensagem.Atencao);
                return;
            }
            CacheDados.ComunicacaoUsuario.ForcarRetornoGrid(acc);
        }

        /// <summary>
        /// Matches the person's Id against each entry's ClienteConveniado, with nothing
        /// preselected.
        /// </summary>
        public void SolicitarSelecaoAbastecimentosClienteConveniado(Data.Pessoa pessoa) {
            if (SelecionarAbastecimento == null) return;

            verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();

            SelecaoAbastecimento a = new SelecaoAbastecimento();
            a.ClienteConveniado = pessoa;
            a.TipoSelecaoAbastecimento = TiposSelecaoAbastecimento.PorClienteConveniado;
            a.AbastecimentosPendentes = CacheDados.ListaAbastecimentos.Where(abast => abast.ClienteConveniado != null && abast.ClienteConveniado.Id == pessoa.Id).ToList();
            a.AbastecimentosSelecionados = null;

            SelecionarAbastecimento(this, a);
        }

        /// <summary>
        /// Groups pending entries by their Funcionario object, using that type's own equality, and
        /// drops groups whose key has Id zero or less. The result is sorted by count, highest
        /// first: 3 entries for A and 5 for B list B (5) then A (3).
        /// </summary>
        private List<AbastecimentosFuncionario> obterListaAbastecimentosPendentesPorFuncionario() {
            verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();
            var query = from a in CacheDados.ListaAbastecimentos
                        where a.Funcionario != null
                        group a by a.Funcionario into g
                        select new { Funcionario = g.Key, Quantidade = g.Count() };
            List<AbastecimentosFuncionario> lista = new List<AbastecimentosFuncionario>();
            foreach (var item in query) {
                if (item.Funcionario == null || item.Funcionario.Id <= 0) continue;
                lista.Add(new AbastecimentosFuncionario() { Funcionario = item.Funcionario, QuantidadeAbastecimentosPendentes = item.Quantidade });
            }
            List<AbastecimentosFuncionario> listaOrdenada = (from a in lista orderby a.QuantidadeAbastecimentosPendentes descending select a).ToList();
            return listaOrdenada;
        }

        /// <summary>
        /// Groups by ClienteConveniado, taking the count and the latest DataHoraAutomacao of each
        /// group, and drops keys with Id zero or less. The result is sorted by that latest time,
        /// newest first.
        /// </summary>
        private List<AbastecimentosClienteConveniado> obterListaAbastecimentosPendentesPorClienteConveniado() {
            verificarNecessidadeAtualizacaoListaAbastecimentosPendentes();
            var query = from a in (from a in CacheDados.ListaAbastecimentos where a.ClienteConveniado != null orderby a.DataHoraAutomacao descending select a)
                        group a by a.ClienteConveniado into g
                        select new { ClienteConveniado = g.Key, Quantidade = g.Count(), DataHoraUltimoAbastecimento = g.Max(a => a.DataHoraAutomacao) };
            List<AbastecimentosClienteConveniado> lista = new List<AbastecimentosClienteConveniado>();
            foreach (var item in query) {
                if (item.ClienteConveniado == null || item.ClienteConveniado.Id <= 0) continue;
                lista.Add(new AbastecimentosClienteConveniado() { Pessoa = item.ClienteConveniado, QuantidadeAbastecimentosPendentes = item.Quantidade, DataHoraUltimoAbastecimento = item.DataHoraUltimoAbastecimento });
            }
            List<AbastecimentosClienteConveniado> listaOrdenada = (from a in lista orderby a.DataHoraUltimoAbastecimento descending select a).ToList();
            return listaOrdenada;
        }

        /// <summary>
        /// Moves the strip a fixed 36.7 units from the current offset, negated for the left arrow,
        /// through the kinetic behaviour's inertia processor.
        /// </summary>
        private void imageMaisOpcoes_MouseDown(object sender, MouseButtonEventArgs e) {
            double deslocamento = 36.7;
            if (sender == imageMaisOpcoesEsquerda) deslocamento *= -1;
            KineticBehaviour.InertiaHandler inertiaControl = KineticBehaviour.GetInertiaProcessor(scrollAbastecimentos);
            inertiaControl.ScrollTo(scrollAbastecimentos.HorizontalOffset + deslocamento, 0);
        }

        /// <summary>
        /// Each arrow is enabled only when scrolling that way is possible. When neither is, as when
        /// the content fits with offset 0 and ScrollableWidth 0, both arrows are hidden; otherwise
        /// both show, one of them possibly disabled.
        /// </summary>
        private void scrollAbastecimentos_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            imageMaisOpcoesEsquerda.IsEnabled = (scrollAbastecimentos.HorizontalOffset != 0);
            imageMaisOpcoesDireita.IsEnabled = (scrollAbastecimentos.HorizontalOffset != scrollAbastecimentos.ScrollableWidth);
            if (!imageMaisOpcoesEsquerda.IsEnabled && !imageMaisOpcoesDireita.IsEnabled) {
                imageMaisOpcoesEsquerda.Visibility = System.Windows.Visibility.Collapsed;
                imageMaisOpcoesDireita.Visibility = System.Windows.Visibility.Collapsed;
            } else {
                imageMaisOpcoesEsquerda.Visibility = System.Windows.Visibility.Visible;
                imageMaisOpcoesDireita.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void PainelAbastecimentos_SizeChanged(object sender, SizeChangedEventArgs e) {
        }
    }
}
