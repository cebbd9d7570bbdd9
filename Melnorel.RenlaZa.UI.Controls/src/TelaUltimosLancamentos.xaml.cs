/*
 * Shows a list of sale entries in a WPF DataGrid and reshapes that grid for one of three uses:
 * sales history, pre-account ticket lookup, or fiscal documents in alert status. Assigning
 * Lancamentos binds the list to the grid, and the Preparar methods then read that list to pick
 * column headers, column visibility and captions, so the list should be assigned first. A one-shot
 * one-second timer refreshes the selected entry's details on the UI thread through the Dispatcher.
 * The exit button only forwards its click through EventoSairClick.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaUltimosLancamentos : System.Windows.Controls.UserControl
    {
        public ModosFuncionamentoTelaLancamentos ModoFuncionamentoTela { get; set; }
        public Melnorel.RenlaZa.Data.LancamentoGenerico LancamentoSelecionado { get; set; }
        public bool CancelouVenda { get; set; }
        public bool TrocouNumeroRPS { get; set; }

        private int ultimaLinhaDetalhesApresentados = -1;
        private bool verificouPromocoesAtivas = false;
        private bool existemPromocoesAtivas = false;

        public bool DadosObtidosPFWin = false;
        private int indicePrimeiraColunaVisivelGridPrincipal = -1;

        /// <summary>
        /// Its Elapsed handler runs on a thread-pool thread rather than the UI thread, so it must
        /// go through the Dispatcher before touching controls.
        /// </summary>
        private System.Timers.Timer timerSelecaoLancamento;

        private List<Melnorel.RenlaZa.Data.LancamentoGenerico> lancamentos;
        public List<Melnorel.RenlaZa.Data.LancamentoGenerico> Lancamentos
        {
            get
            {
                return lancamentos;
            }
            set
            {
                // The grid is bound to the same list reference that is stored, so the grid shows
                // whatever this list holds.
                lancamentos = value;
                dataGridUltimosLancamentos.ItemsSource = value;

                // The scroll is guarded because Items[0] would throw when the list is empty.
                if (!Util.IsNullOrEmpty(dataGridUltimosLancamentos.Items))
                {
                    dataGridUltimosLancamentos.ScrollIntoView(dataGridUltimosLancamentos.Items[0]);
                }

            }
        }

        public TelaUltimosLancamentos()
        {
            InitializeComponent();

            // In airport mode the driver caption reads "Piloto:" instead.
            if (Util.HabilitarParticularidadesAeroporto)
                this.textBlockTituloMotorista.Text = "Piloto:";

            //timer para selecionar e atualizar o lancamento do dataGrid espera um segundo quando altera a selecao para verificar
            //se ele fica selecionado por mais de um segundo atualizando os dados lancamento
            timerSelecaoLancamento = new System.Timers.Timer(1000d);
            // With AutoReset off, each Start of the timer raises exactly one Elapsed, one second
            // later.
            timerSelecaoLancamento.AutoReset = false;
            timerSelecaoLancamento.Elapsed += new System.Timers.ElapsedEventHandler(timerSelecaoLancamento_Elapsed);

            // The NF column is hidden only when profiles are already loaded and NFe is off; if
            // profiles are not loaded yet, the column stays visible.
            if (Melnorel.RenlaZa.Data.LeituraPerfis.PerfisCarregados && !Melnorel.RenlaZa.Business.Sistema.NFeAtiva)
            {
                colunaNF.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public void PrepararTelaParaHistoricoVendas(string instrucoes)
        {
            colunaDataMov.Visibility = System.Windows.Visibility.Visible;
            colunaTurno.Visibility = System.Windows.Visibility.Visible;
            colunaECF.Visibility = System.Windows.Visibility.Visible;
            colunaNF.Visibility = System.Windows.Visibility.Collapsed;

            // The header is "ECF" when every sale is ECF, "PDV" when every sale is PDV, and
            // "Série" for a mix. On an empty list All returns true, so the header becomes "ECF". A
            // null list or a null Venda throws here.
            if (lancamentos.All(l => l.Venda.TipoDocumentoFiscal == Melnorel.RenlaZa.Data.Enum.TiposDocumentoFiscal.ECF))
                colunaECF.Header = "ECF";
            else if (lancamentos.All(l => l.Venda.TipoDocumentoFiscal == Melnorel.RenlaZa.Data.Enum.TiposDocumentoFiscal.PDV))
                colunaECF.Header = "PDV";
            else
                colunaECF.Header = "Série";

            dataGridUltimosLancamentos.Columns.Remove(colunaTipoLancamento);
            textBlockInstrucoes.Text = instrucoes;
            // With Count 1 the text reads "Foi encontrada 1 venda ..."; with Count 3 it reads
            // "Foram encontradas 3 vendas ...".
            textBlockQtdLancamentos.Text = string.Format("Fo{1} encontrada{2} {0} venda{2} através dos critérios informados", lancamentos.Count, lancamentos.Count > 1 ? "ram" : "i", lancamentos.Count > 1 ? "s" : "");
        }

        /// <summary>
        /// Stops at the first ticket reserved for self-service and returns true. A null list, or
        /// entries without a FichaPreConta, give false.
        /// </summary>
        public bool validarFichasPreContaParaHabilitarColunaAutoatendimento()
        {
            if (lancamentos != null)
            { 
                foreach (LancamentoGenerico lg in lancamentos)
                {
                    if(lg.FichaPreConta != null && lg.FichaPreConta.ReservadaParaAutoatendimento)                    
                        return true;                    
                }
            }

            return false;

        }

        public void PrepararTelaParaConsultaFichas(string instrucoes, bool delivery)
        {
            if (delivery)
                colunaNumeroFicha.Header = "Pedido";
            else
                colunaNumeroFicha.Header = "Ficha";

            colunaNumeroFicha.Visibility = System.Windows.Visibility.Visible;
            colunaDataMov.Visibility = System.Windows.Visibility.Visible;
            colunaHora.Header = "Hora Ab.";
            colunaNumDocFiscal.Visibility = System.Windows.Visibility.Collapsed;
            colunaTurno.Visibility = System.Windows.Visibility.Collapsed;
            colunaECF.Visibility = System.Windows.Visibility.Collapsed;
            colunaNF.Visibility = System.Windows.Visibility.Collapsed;

            // The column appears only when both profile values equal exactly "s"; the string
            // comparison is case-sensitive.
            if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.SaldoRemanescenteFichaPCHabilitado) == "s" &&
                LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.SaldoRemanescenteFichaPCReservaFichaPC) == "s")
                colunaFichaReservadaSaldoRemanescente.Visibility = System.Windows.Visibility.Visible;

            // This result depends on the list already assigned through Lancamentos.
            if (validarFichasPreContaParaHabilitarColunaAutoatendimento())
                colunaFichaReservadaAutoatendimento.Visibility = System.Windows.Visibility.Visible;

            dataGridUltimosLancamentos.Columns.Remove(colunaTipoLancamento);
            textBlockInstrucoes.Text = instrucoes;
            textBlockNenhumLancamentoSelecionado.Text = "Selecione uma pré conta à esquerda e pressione [ENTER] ou aguarde um instante para visualizar seus detalhes.";
            // The options button is hidden and disabled, and the select button takes its place.
            // Its caption depends first on PDA mode and only then on the delivery flag.
            buttonOpcoes.Visibility = System.Windows.Visibility.Collapsed;
            buttonOpcoes.IsEnabled = false;
            labelCaptionBotaoSair.Text = "Sair";
            buttonSelecionar.Visibility = System.Windows.Visibility.Visible;
            buttonSelecionar.IsEnabled = true;

            if (CacheDados.ExecutandoAplicativoPDA)
                labelCaptionBotaoSelecionar.Text = "Abrir\r\nFicha";
            else
            {
                if (delivery)
                    labelCaptionBotaoSelecionar.Text = "Baixar\r\nPedido";
                else
                    labelCaptionBotaoSelecionar.Text = "Baixar\r\nFicha";
            }
        }

        public void PrepararTelaParaGerenciamentoDocumentosFiscaisEmSituacaoAlerta(string textoInstrucoes)
        {
            textBlockInstrucoes.Text = textoInstrucoes;
            colunaDataCPU.Visibility = System.Windows.Visibility.Visible;
            colunaSiglaSituacaoDocumentoFiscal.Visibility = System.Windows.Visibility.Visible;
            colunaTipoDocumentoFiscal.Visibility = System.Windows.Visibility.Visible;
            colunaNumDocFiscal.Header = "Número";

            // These columns are taken out of the grid instead of being collapsed. Columns.Remove
            // returns false, without throwing, when a column is already gone.
            dataGridUltimosLancamentos.Columns.Remove(colunaTipoLancamento);
            dataGridUltimosLancamentos.Columns.Remove(colunaECF);
            dataGridUltimosLancamentos.Columns.Remove(colunaNF);
        }

        private void timerSelecaoLancamento_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Invoke blocks the timer thread until the detail refresh has finished on the UI
            // thread.
            this.Dispatcher.Invoke(new System.Action(() => atualizarDadosLancamentoTela(false)), System.Windows.Threading.DispatcherPriority.Normal, null);
        }

        public event DelegateEventoSairClick EventoSairClick;
        private void buttonSair_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The control does nothing else on exit; all exit handling belongs to the subscribers
            // of this event.
            EventoSairClick();
        }

        public event DelegateEventoAbrirTelaClienteAvulso EventoAbrirTelaClienteAvulso;

        private const int CONSULTAR_SIT_NFE_RECUSADA = 1;
        private const int SEGUIR_SEM_CONSULTAR_NFE_RECUSADA = 2;
    }
}
