/*
 * Drives a freight letter calculation screen in three steps: basic data (client, freight number,
 * plate, departure and arrival weights, agreed rate per tonne), then a weight-difference step,
 * then the value fields. Leaving the agreed-rate field validates the basic data and opens the
 * panel for arrival heavier than, lighter than or equal to departure; focus-loss and dropdown
 * handlers then call CalcularValorFrete, which fills the gross freight and the goods-loss
 * deduction. The calculation results are kept in shared fields that OK reads to compute the
 * balance, print a management report on the fiscal printer and raise OkClick. The Cancel/Voltar
 * path sets reiniciandoOperacaoTela so that focus handlers fired while the fields are cleared do
 * nothing, and the flag is cleared only when the client search field gets keyboard focus.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Cliente = Melnorel.RenlaZa.Data.Cliente;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaCalculoCartaFrete.xaml
    /// </summary>
    public partial class TelaCalculoCartaFrete : UserControl
    {
        #region Propriedades Publicas

        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return this.botoesOKCancelar; }
            set { this.botoesOKCancelar = value; }
        }

        public CampoPesquisa CampoPesquisaCliente
        {
            get { return this.campoPesquisaCliente; }
            set { this.campoPesquisaCliente = value; }
        }

        #endregion

        #region Eventos

        /// <summary>
        /// Raised with null sender and arguments, only after the report has printed; no handler in
        /// this class runs after the event.
        /// </summary>
        public event RoutedEventHandler OkClick;
        /// <summary>
        /// Raised with null sender and arguments when the user confirms cancelling from the first
        /// step.
        /// </summary>
        public event RoutedEventHandler CancelarClick;

        #endregion

        #region Atributos

        /// <summary>
        /// Public field that the client search sets from outside this class; validation, the client
        /// parameter lookups and the receipt header all read it, and here it is only initialised to
        /// null.
        /// </summary>
        public Cliente ClienteSelecionado = null;

        /// <summary>
        /// Weight in Kg that the agreed rate is applied to: arrival weight in the equal and
        /// lighter-arrival paths, or the weight chosen in comboBoxTipoPeso when arrival is heavier.
        /// </summary>
        private double pesoEscolhido = 0;
        /// <summary>
        /// Tolerated loss in Kg, departure weight times the percentage, rounded to 2 decimals; e.g.
        /// 10000 Kg at 0.5 % gives 50.
        /// </summary>
        private double quebraMaximaPorKG = 0;
        /// <summary>
        /// Arrival minus departure, rounded to 2 decimals, so it is negative in the lighter-arrival
        /// path; e.g. 9800 - 10000 = -200.
        /// </summary>
        private double totalQuebraEfetiva = 0;
        /// <summary>
        /// Taken from comboBoxTipoQuebra (index 0 is Kilos) and used by CalcularValorFrete to
        /// decide whether the tolerance is netted out of the loss.
        /// </summary>
        private TiposQuebraCalculoFrete tipoQuebra = TiposQuebraCalculoFrete.Kilos;
        /// <summary>
        /// Goods-loss amount in money that the OK handler subtracts from the balance;
        /// CalcularValorFrete sets it to zero when the loss is within tolerance.
        /// </summary>
        private double quebraValorMercadoria = 0;
        private double saldoFrete = 0;

        /// <summary>
        /// True from a Voltar click until the client search field gets keyboard focus; every focus
        /// and key handler returns at once while it is set, so clearing the fields cannot start
        /// validation messages or recalculation.
        /// </summary>
        private bool reiniciandoOperacaoTela = false;

        /// <summary>
        /// Stays false until the weight-type dropdown has been closed once; while false, each time
        /// the combo gets focus it is reset to its default item. The Voltar path sets it back to
        /// false.
        /// </summary>
        private bool mudouTipoPeso = false;

        #endregion

        #region Construtor

        /// <summary>
        /// Subscribes to the button bar delegates here because the bar raises its own events, not
        /// routed ones.
        /// </summary>
        public TelaCalculoCartaFrete()
        {
            this.InitializeComponent();

            this.botoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOKCancelar_eventoOKClick);
            this.botoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_eventoCancelarClick);
        }

        #endregion

        #region Funcoes Internas

        #region Inicializacao

        /// <summary>
        /// Puts the cursor in the client search as soon as the control is shown.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.campoPesquisaCliente.SetFocus();
        }

        #endregion

        #region Limpeza do Estado de Tela

        /// <summary>
        /// Collapses every step-two and step-three panel so that only the basic data remains; it
        /// changes no values and no fields.
        /// </summary>
        private void OcultarCamposSecundarios()
        {
            this.gridPesoChegadaMaior.Visibility = Visibility.Collapsed;
            this.gridPesoChegadaMenor.Visibility = Visibility.Collapsed;
            this.gridValores.Visibility = Visibility.Collapsed;
            this.stackPanelInfoQuebra.Visibility = Visibility.Collapsed;
            this.stackPanelValorMercadoriaPorKG.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does two things depending on the step. While the client search is enabled it asks for
        /// confirmation and closes the screen through CancelarClick. Otherwise it acts as Voltar:
        /// it raises the reset flag before clearing so that focus handlers triggered by the
        /// clearing are ignored, then returns to the first step.
        /// </summary>
        private void BarraBotoesOKCancelar_eventoCancelarClick()
        {
            if (this.campoPesquisaCliente.IsEnabled)
            {
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o cálculo de frete?", TiposMensagem.Confirmacao, true))
                    return;

                this.CancelarClick(null, null);
            }
            else
            {
                this.reiniciandoOperacaoTela = true;

                this.mudouTipoPeso = false;

                // Enabling must come before clearing and focusing, because disabled fields cannot
                // take the focus that SetFocus requests.
                this.ativarCamposDadosBasicos(true);
                this.OcultarCamposSecundarios();
                this.limparCampos();

                this.campoPesquisaCliente.SetFocus();   
            }
        }

        /// <summary>
        /// Returns both combos to their first item and empties every TextBox found in this
        /// control's visual tree, including the read-only result boxes.
        /// </summary>
        private void limparCampos()
        {
            this.campoPesquisaCliente.LimparSelecao();
            this.comboBoxTipoPeso.SelectedIndex = 0;
            this.comboBoxTipoQuebra.SelectedIndex = 0;
            foreach (TextBox textbox in UIFunctions.FindVisualChildren<TextBox>(this))
                textbox.Clear();
        }

        /// <summary>
        /// The values grid is visible only after a calculation path has finished, so a hidden grid
        /// means the steps were not completed; the screen then goes back to the first step without
        /// clearing what was typed.
        /// </summary>
        private void BarraBotoesOKCancelar_eventoOKClick()
        {
            if (this.gridValores.Visibility != Visibility.Visible)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os campos não foram preenchidos corretamente");
                this.OcultarCamposSecundarios();
                this.ativarCamposDadosBasicos(true);
                this.campoPesquisaCliente.SetFocus();
                return;
            }

            // Balance = gross freight + toll + stay + other additions - advance - other discounts
            // - goods loss; e.g. 1176 + 50 + 0 + 0 - 500 - 0 - 750 = -24.00.
            this.saldoFrete = 0;
            this.saldoFrete += Util.ToDouble(this.textBoxValorBrutoFrete.Text);
            this.saldoFrete += Util.ToDouble(this.textBoxValorPedagio.Text);
            this.saldoFrete += Util.ToDouble(this.textBoxValorEstadia.Text);
            this.saldoFrete += Util.ToDouble(this.textBoxValorOutrosAcrescimos.Text);
            this.saldoFrete -= Util.ToDouble(this.textBoxValorAdiantamento.Text);
            this.saldoFrete -= Util.ToDouble(this.textBoxValorOutrosDescontos.Text);
            this.saldoFrete -= this.quebraValorMercadoria;

            // The report prints only after this confirmation; answering no leaves the screen as it
            // is, with nothing printed and no event raised.
            bool confirma = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirma o cálculo do frete de R$ " + this.saldoFrete.ToString("0.00") + " ?", TiposMensagem.Confirmacao);

            if (!confirma) return;

            // Printing comes before OkClick, so the host is told only after the print call has
            // returned.
            this.imprimirRelatorioGerencialCalculoFrete();

            this.OkClick(null, null);
        }

        /// <summary>
        /// Builds the whole report as one string sized to the printer's column count and sends it
        /// in a single management-report call; it reads the TextBox texts and the fields set by the
        /// last calculation and by the OK handler's balance.
        /// </summary>
        private void imprimirRelatorioGerencialCalculoFrete()
        {
            int colunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder linhasRelatorio = new StringBuilder();
            linhasRelatorio.AppendLine(Util.CentralizarTexto("** CALCULO AUTOMATICO DE FRETE **", colunasImpressao));

            // Reuses the sale receipt header with the selected client and the plate; the other
            // arguments are passed as empty or zero.
            linhasRelatorio.Append(
                Business.Venda.ObterTextoComprovante(
                    this.ClienteSelecionado,
                    string.Empty,
                    this.textBoxPlaca.Text,
                    0,
                    string.Empty,
                    false,
                    0)
            );

            linhasRelatorio.AppendLine();
            linhasRelatorio.AppendLine();
            linhasRelatorio.AppendLine("NUMERO DO FRETE: " + this.textBoxNumeroFrete.Text);
            linhasRelatorio.AppendLine("PESO DE SAIDA..: " + this.textBoxPesoSaida.Text.PadLeft(6) + " Kg");
            linhasRelatorio.AppendLine("PESO DE CHEGADA: " + this.textBoxPesoChegada.Text.PadLeft(6) + " Kg");
            linhasRelatorio.AppendLine("FRETE COMBINADO: R$ " + this.textBoxValorFreteCombinado.Text.PadLeft(7) + " (R$/Tonelada)");
            linhasRelatorio.AppendLine("".PadRight(colunasImpressao, '-'));

            // Label width for the value lines, chosen so that each line fills the printer exactly:
            // label, then ": R$ " (5), a 9-character value and a 4-character sign marker add up to
            // 18 more; e.g. 48 columns give 30 + 18 = 48, and 40 columns give 22 + 18 = 40.
            int tamanhoValor = colunasImpressao - 18;

            // When arrival is heavier, a wrapped note replaces the loss details and names the
            // weight used, which follows comboBoxTipoPeso index 0 (arrival) or any other index
            // (departure). Equal weights print neither block.
            if (Util.ToDouble(this.textBoxPesoChegada.Text) > Util.ToDouble(this.textBoxPesoSaida.Text))
            {
                string mensagem = "Peso de chegada  maior que peso de saida, o tipo de peso utilizado para calculo do SALDO DO FRETE foi o "
                                + (this.comboBoxTipoPeso.SelectedIndex == 0 ? "PESO CHEGADA" : "PESO SAIDA") + ".";

                var textoQuebradoPontoFinal = Util.DividirTextoEmBlocosParaImpressaoEmECF(mensagem, colunasImpressao);

                foreach (var texto in textoQuebradoPontoFinal)
                    linhasRelatorio.AppendLine(texto);

                linhasRelatorio.AppendLine("".PadRight(colunasImpressao, '-'));
            }
            else if (Util.ToDouble(this.textBoxPesoChegada.Text) < Util.ToDouble(this.textBoxPesoSaida.Text))
            {
                // Printers with at least 48 columns get the long labels; narrower ones get
                // abbreviated labels so that each line still fits.
                if (colunasImpressao >= 48)
                {
                    linhasRelatorio.AppendLine("VALOR DA MERCADORIA.............: R$ " + this.textBoxValorMercadoria.Text.PadLeft(9, ' '));
                    linhasRelatorio.AppendLine("QUEBRA/TOLERANCIA MAX. PERMITIDA: " + this.textBoxQuebraMaxima.Text.PadLeft(9, ' ') + " %");
                    linhasRelatorio.AppendLine("QUEBRA/TOLERANCIA MAX. PERMITIDA: " + (this.quebraMaximaPorKG.ToString("0.00") + " Kg").PadLeft(12, ' '));
                    linhasRelatorio.AppendLine("TOTAL EFETIVO DA QUEBRA EM KG...: " + (this.totalQuebraEfetiva.ToString("0.00") + " Kg").PadLeft(12, ' '));
                }
                else
                {
                    linhasRelatorio.AppendLine("VALOR DA MERCADORIA.........: R$ " + this.textBoxValorMercadoria.Text.PadLeft(9, ' '));
                    linhasRelatorio.AppendLine("QUEBRA/TOLER. MAX. PERMITIDA: " + this.textBoxQuebraMaxima.Text.PadLeft(9, ' ') + " %");
                    linhasRelatorio.AppendLine("QUEBRA/TOLER. MAX. PERMITIDA: " + (this.quebraMaximaPorKG.ToString("0.00") + " Kg").PadLeft(12, ' '));
                    linhasRelatorio.AppendLine("TOTAL EFETIVO DA QUEBRA - KG: " + (this.totalQuebraEfetiva.ToString("0.00") + " Kg").PadLeft(12, ' '));
                }

                linhasRelatorio.AppendLine("".PadRight(colunasImpressao, '-'));
            }

            if (colunasImpressao >= 48)
            {
                linhasRelatorio.AppendLine("VALOR BRUTO FRETE(s/desconto).: R$ " + this.textBoxValorBrutoFrete.Text.PadLeft(9, ' ') + " (+)");
                
                // The goods-loss line appears only when arrival is lighter, the only case in which
                // the displayed loss value is filled.
                if (Util.ToDouble(this.textBoxPesoChegada.Text) < Util.ToDouble(this.textBoxPesoSaida.Text))
                    linhasRelatorio.AppendLine("QUEBRA VALOR MERCADORIA P/ KG.: R$ " + Util.ToDouble(this.textBoxQuebraValorMercadoria.Text).ToString("0.00").PadLeft(9, ' ') + " (-)");
            }
            else
            {
                linhasRelatorio.AppendLine("VALOR BRUTO FRETE S/DESC: R$ " + this.textBoxValorBrutoFrete.Text.PadLeft(9, ' ') + " (+)");

                if (Util.ToDouble(this.textBoxPesoChegada.Text) < Util.ToDouble(this.textBoxPesoSaida.Text))
                    linhasRelatorio.AppendLine("QUEBRA VALOR MERC. P/ KG: R$ " + Util.ToDouble(this.textBoxQuebraValorMercadoria.Text).ToString("0.00").PadLeft(9, ' ') + " (-)");
            }

            linhasRelatorio.AppendLine("VALOR DO ADIANTAMENTO".PadRight(tamanhoValor, '.') + ": R$ " + Util.ToDouble(this.textBoxValorAdiantamento.Text).ToString("0.00").PadLeft(9, ' ') + " (-)");
            linhasRelatorio.AppendLine("OUTROS DESCONTOS".PadRight(tamanhoValor, '.') + ": R$ " + Util.ToDouble(this.textBoxValorOutrosDescontos.Text).ToString("0.00").PadLeft(9, ' ') + " (-)");
            linhasRelatorio.AppendLine("PEDAGIO".PadRight(tamanhoValor, '.') + ": R$ " + Util.ToDouble(this.textBoxValorPedagio.Text).ToString("0.00").PadLeft(9, ' ') + " (+)");
            linhasRelatorio.AppendLine("ESTADIA".PadRight(tamanhoValor, '.') + ": R$ " + Util.ToDouble(this.textBoxValorEstadia.Text).ToString("0.00").PadLeft(9, ' ') + " (+)");
            linhasRelatorio.AppendLine("OUTROS ACRESCIMOS".PadRight(tamanhoValor, '.') + ": R$ " + Util.ToDouble(this.textBoxValorOutrosAcrescimos.Text).ToString("0.00").PadLeft(9, ' ') + " (+)");
            linhasRelatorio.AppendLine("SALDO DO FRETE `A PAGAR".PadRight(tamanhoValor, '.') + ": R$ " + this.saldoFrete.ToString("0.00").PadLeft(9, ' ') + " (=)");
            linhasRelatorio.AppendLine();
            // The balance is printed again as a centred headline; it is centred within half the
            // column count and then wrapped in the expanded print format.
            linhasRelatorio.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("Saldo Frete", colunasImpressao / 2), FormatacoesTextoImpressao.Expandido));
            // "{0:c}" formats with the current culture's currency symbol, unlike the "0.00"
            // numbers above.
            linhasRelatorio.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto(string.Format("{0:c}", saldoFrete), colunasImpressao / 2), FormatacoesTextoImpressao.Expandido));
            
            // The processing status is shown only for the duration of the printer call.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de cálculo de frete");
            ComunicacaoECF.ImprimirRelatorioGerencial(linhasRelatorio.ToString());
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        #endregion

        #region Logica Campos Tela

        /// <summary>
        /// Leaving the agreed-rate field is what moves the screen from the first step to the
        /// second. Shift+Tab backwards is ignored, and so is any failure of the basic-data
        /// validation.
        /// </summary>
        private void textBoxValorFreteCombinado_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;

            if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
                return;

            if (!this.validarCamposIniciais())
                return;

            double pesoChegada = Util.ToDouble(this.textBoxPesoChegada.Text);
            double pesoSaida = Util.ToDouble(this.textBoxPesoSaida.Text);

            // Heavier arrival is accepted up to 40 % more than departure: 14000 / 10000 = 1.4
            // passes and 15000 / 10000 = 1.5 is rejected. The user must then pick which weight to
            // charge.
            if (pesoChegada > pesoSaida)
            {
                if ((pesoChegada / pesoSaida) > 1.4)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Peso de chegada ou saída inválido. Quebra efetiva deve ser menor que 40%.");
                    FocusHelper.Focus(this.textBoxPesoSaida);
                }
                else
                {
                    this.gridPesoChegadaMaior.Visibility = Visibility.Visible;

                    this.ativarCamposDadosBasicos(false);
                    FocusHelper.Focus(this.comboBoxTipoPeso);
                }                
            }
            else if (pesoChegada < pesoSaida)
            {
                // Lighter arrival is accepted down to 60 % of departure: 6000 / 10000 = 0.6 passes
                // and 5000 / 10000 = 0.5 is rejected.
                if ((pesoChegada / pesoSaida) < 0.6)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Peso de chegada ou saída inválido. Quebra efetiva deve ser menor que 40%.");
                    FocusHelper.Focus(this.textBoxPesoSaida);
                }
                else
                {
                    this.gridPesoChegadaMenor.Visibility = Visibility.Visible;

                    // A positive tolerance parameter on the client fills the percentage and locks
                    // the field. Calculation is then started by leaving the goods-value field or
                    // by closing the loss-type dropdown instead of by leaving the tolerance field.
                    double quebraDefault = Util.ToDouble(this.ClienteSelecionado.LerParametro(Parametros.QUEBRA_MAXIMA_CARTA_DE_FRETE_PERC));
                    if (quebraDefault > 0)
                    {
                        this.textBoxQuebraMaxima.Text = quebraDefault.ToString("0.00");
                        this.textBoxQuebraMaxima.IsEnabled = false;
                    }
                    else
                    {
                        this.textBoxQuebraMaxima.Text = string.Empty;
                        this.textBoxQuebraMaxima.IsEnabled = true;
                    }

                    this.ativarCamposDadosBasicos(false);
                    FocusHelper.Focus(this.comboBoxTipoQuebra);
                }                
            }
            else
            {
                this.pesoEscolhido = pesoChegada;
                this.gridValores.Visibility = Visibility.Visible;

                this.ativarCamposDadosBasicos(false);
                FocusHelper.Focus(this.textBoxValorAdiantamento);

                this.CalcularValorFrete();
            }
        }

        /// <summary>
        /// Locks or unlocks the first-step panels and relabels the cancel button. The Cancel
        /// handler uses whether the client search is enabled to tell which step is active.
        /// </summary>
        private void ativarCamposDadosBasicos(bool ativar)
        {
            this.gridCliente.IsEnabled = ativar;
            this.stackPanelDadosBasicosFrete.IsEnabled = ativar;
            this.stackPanelFreteCombinado.IsEnabled = ativar;
            this.BarraBotoesOkCancelar.AlterarTextoBotaoCancelar(ativar ? "Cancelar" : "Voltar");
        }

        /// <summary>
        /// Computes the goods loss and the gross freight from the shared fields, so
        /// quebraMaximaPorKG, totalQuebraEfetiva, tipoQuebra and pesoEscolhido must be set first.
        /// </summary>
        private void CalcularValorFrete()
        {
            // Goods value per Kg is based on departure weight; e.g. 50000 / 10000 = 5.00 per Kg.
            double valorMercadoriaPorKG = Util.ToDouble(this.textBoxValorMercadoria.Text) / Util.ToDouble(this.textBoxPesoSaida.Text);

            double kgMultiplicar = 0;

            // Kilos charges only the loss beyond the tolerance, and the other type charges the
            // whole loss. With tolerance 50 and total -200: Kilos gives -50 - (-200) = 150 Kg, so
            // 150 * 5 = 750; the other type gives 200 Kg, so 1000.
            if (this.tipoQuebra == TiposQuebraCalculoFrete.Kilos)
                kgMultiplicar = -this.quebraMaximaPorKG - this.totalQuebraEfetiva;
            else
                kgMultiplicar = -this.totalQuebraEfetiva;

            this.quebraValorMercadoria = valorMercadoriaPorKG * kgMultiplicar;

            // The agreed rate is per tonne, so it is divided by 1000; e.g. 9800 Kg * (120 / 1000)
            // = 1176.00.
            double valorBrutoFrete = this.pesoEscolhido * (Util.ToDouble(this.textBoxValorFreteCombinado.Text) / 1000);

            this.textBoxValorBrutoFrete.Text = valorBrutoFrete.ToString("0.00");

            if (Util.ToDouble(this.textBoxPesoChegada.Text) < Util.ToDouble(this.textBoxPesoSaida.Text))
            {
                // A loss within tolerance costs nothing under either loss type; e.g. total -30
                // with tolerance 50 sets the value to 0.
                if (Math.Abs(this.totalQuebraEfetiva) <= this.quebraMaximaPorKG)
                    this.quebraValorMercadoria = 0;

                this.stackPanelValorMercadoriaPorKG.Visibility = Visibility.Visible;
                this.textBoxQuebraValorMercadoria.Text = this.quebraValorMercadoria.ToString("0.00");
            }
        }

        /// <summary>
        /// Checks the fields in screen order and stops at the first failure: it shows a message,
        /// moves focus to that field and returns false. Weights and rate must be parseable and
        /// greater than zero, which also keeps the later weight ratio and per-Kg division away from
        /// a zero divisor.
        /// </summary>
        private bool validarCamposIniciais()
        {
            if (this.ClienteSelecionado == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione um cliente");
                this.campoPesquisaCliente.SetFocus();
                return false;
            }
            else if (Util.IsNullOrEmpty(this.textBoxNumeroFrete.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Número do Frete deve ser preenchido");
                FocusHelper.Focus(this.textBoxNumeroFrete);
                return false;
            }
            else if (Util.IsNullOrEmpty(this.textBoxPlaca.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A placa deve ser preenchida");
                FocusHelper.Focus(this.textBoxPlaca);
                return false;
            }
            else if (!Util.ValidarPlacaVeiculo(this.textBoxPlaca.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Placa inválida");
                FocusHelper.Focus(this.textBoxPlaca);
                return false;
            }
            else if (Util.IsNullOrEmpty(this.textBoxPesoSaida.Text)
                    || Util.ToDouble(this.textBoxPesoSaida.Text) <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Peso de saída deve ser preenchido");
                FocusHelper.Focus(this.textBoxPesoSaida);
                return false;
            }
            else if (Util.IsNullOrEmpty(this.textBoxPesoChegada.Text)
                    || Util.ToDouble(this.textBoxPesoChegada.Text) <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Peso de chegada deve ser preenchido");
                FocusHelper.Focus(this.textBoxPesoChegada);
                return false;
            }
            else if (Util.IsNullOrEmpty(this.textBoxValorFreteCombinado.Text)
                    || Util.ToDouble(this.textBoxValorFreteCombinado.Text) <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Frete combinado deve ser preenchido");
                FocusHelper.Focus(this.textBoxValorFreteCombinado);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the weight chosen for heavier arrival when focus truly leaves the combo, and
        /// then opens the values step.
        /// </summary>
        private void comboBoxTipoPeso_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;
            // The client search being enabled means the first step is active, so this combo has no
            // meaning yet.
            if (this.campoPesquisaCliente.IsEnabled) return;
            // Focus moving into the combo's own dropdown items is not treated as leaving the
            // combo.
            if (e.NewFocus is ComboBoxItem)
                return;

            if (e.NewFocus == null || e.NewFocus.Equals(sender))     // Caso a caixinha fique selecionada só com o mouse passando por cima
                return;

            // Index 0 charges the arrival weight; any other index charges the departure weight.
            pesoEscolhido = this.comboBoxTipoPeso.SelectedIndex == 0 ? Util.ToDouble(this.textBoxPesoChegada.Text) : Util.ToDouble(this.textBoxPesoSaida.Text);

            this.CalcularValorFrete();

            this.gridValores.Visibility = Visibility.Visible;

            FocusHelper.Focus(this.textBoxValorAdiantamento);
        }

        /// <summary>
        /// Trigger used when the tolerance percentage is typed by hand (field enabled).
        /// </summary>
        private void textBoxQuebraMaxima_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;
            this.CalcularFretePesoChegadaMenorSaida(e);
        }

        /// <summary>
        /// Lighter-arrival calculation. The event argument is not read, which is why the dropdown
        /// handler can pass null. Validation failure leaves the values grid hidden.
        /// </summary>
        private void CalcularFretePesoChegadaMenorSaida(KeyboardFocusChangedEventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;
            if (!this.ValidarGridPesoChegadaMenor()) return;

            this.gridValores.Visibility = Visibility.Visible;

            double pesoSaida = Util.ToDouble(this.textBoxPesoSaida.Text);
            double pesoChegada = Util.ToDouble(this.textBoxPesoChegada.Text);
            double quebraUsuario = Util.ToDouble(this.textBoxQuebraMaxima.Text);

            // Both results are rounded to 2 decimals before being compared in CalcularValorFrete,
            // so the tolerance check works on the same figures that are displayed.
            this.quebraMaximaPorKG = Math.Round(pesoSaida * (quebraUsuario / 100), 2);
            this.totalQuebraEfetiva = Math.Round(pesoChegada - pesoSaida, 2);

            this.textBlockQuebraMaximaKG.Text = this.quebraMaximaPorKG.ToString() + " KG";
            this.textBlockTotalEfetivoQuebra.Text = this.totalQuebraEfetiva.ToString() + " KG";

            // The lighter-arrival path always charges the arrival weight; here the weight-type
            // combo is not used.
            this.pesoEscolhido = pesoChegada;
            this.tipoQuebra = this.comboBoxTipoQuebra.SelectedIndex == 0 ? TiposQuebraCalculoFrete.Kilos : TiposQuebraCalculoFrete.Quebra;
            this.CalcularValorFrete();

            this.stackPanelInfoQuebra.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Goods value and tolerance must both be positive; the first failure shows a message,
        /// takes focus and returns false.
        /// </summary>
        private bool ValidarGridPesoChegadaMenor()
        {
            if (Util.IsNullOrEmpty(this.textBoxValorMercadoria.Text)
                || Util.ToDouble(this.textBoxValorMercadoria.Text) <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Valor da mercadoria deve ser preenchido");
                FocusHelper.Focus(this.textBoxValorMercadoria);
                return false;
            }
            else if (Util.IsNullOrEmpty(this.textBoxQuebraMaxima.Text)
                    || Util.ToDouble(this.textBoxQuebraMaxima.Text) <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A Quebra/Tolerância máxima permitida deve ser preenchida");
                FocusHelper.Focus(this.textBoxQuebraMaxima);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keyboard selection shared by the combos. Tab or Enter commits the item under focus and
        /// moves on, backwards with Shift+Tab. Any other key picks the first item whose text starts
        /// with the same first character as the key's name and moves on.
        /// </summary>
        private void comboBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;

            if (e.Key == Key.Tab || e.Key == Key.Enter)
            {
                foreach (ComboBoxItem item in (sender as ComboBox).Items)
                {
                    if (item.IsFocused)
                    {
                        (sender as ComboBox).SelectedItem = item;
                        item.IsSelected = true;

                        break;
                    }
                }

                if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift
                    && e.Key == Key.Tab)
                    (sender as ComboBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                else
                    (sender as ComboBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

                // Marking the key as handled stops the default Tab and Enter handling from moving
                // focus a second time.
                e.Handled = true;
            }
            else
            {
                // Uses the WinForms key converter to turn the WPF key into its name text; only the
                // first character of that name is compared.
                System.Windows.Forms.KeysConverter kc = new System.Windows.Forms.KeysConverter();
                string charPressionado = kc.ConvertToString(e.Key);

                foreach (ComboBoxItem item in (sender as ComboBox).Items)
                {
                    if ((item.Content as string)[0] == charPressionado[0])
                    {
                        (sender as ComboBox).SelectedItem = item;
                        item.IsSelected = true;
                        (sender as ComboBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        e.Handled = true;
                        break;
                    }
                }
            }            
        }

        private void gridValores_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        private void gridPesoChegadaMenor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// Opens the dropdown when focus arrives from a control that is neither a combo nor a combo
        /// item, so moving between the combo and its own items does not reopen it.
        /// </summary>
        private void comboBoxTipoPeso_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {      
            if (this.reiniciandoOperacaoTela) return;

            if (e.OldFocus == null
                || (e.OldFocus.GetType() == typeof(ComboBox)) || (e.OldFocus.GetType() == typeof(ComboBoxItem)))
                return;

            if (sender.GetType() != typeof(ComboBox))
                return;

            ComboBox combobox = (ComboBox)sender;
            combobox.IsDropDownOpen = true;

            // Until the user has closed this dropdown once, each entry preselects a default: for
            // the weight combo, the second item when the client's weight-type parameter is the
            // string "2", otherwise the first item in either combo.
            if (!this.mudouTipoPeso)
            {
                if ((ComboBox)sender == this.comboBoxTipoPeso)
                {
                    string paramTipoPesoCalculoFrete = this.ClienteSelecionado.LerParametro(Parametros.TIPO_PESO_CALCULO_FRETE);

                    if (paramTipoPesoCalculoFrete == "2")
                    {
                        ComboBoxItem itemPupular = (ComboBoxItem)combobox.Items[1];
                        combobox.SelectedItem = itemPupular;
                        itemPupular.IsSelected = true;
                        combobox.SelectedIndex = 1;
                        FocusHelper.Focus(itemPupular);
                        return;
                    }
                }
                

                int defaultIdx = 0;
                ComboBoxItem item = (ComboBoxItem)combobox.Items[defaultIdx];
                combobox.SelectedItem = item;
                item.IsSelected = true;
                combobox.SelectedIndex = defaultIdx;
                FocusHelper.Focus(item);                
            }            
        }

        /// <summary>
        /// With a locked tolerance the loss type is the last missing input once the goods value is
        /// positive, so closing the dropdown recalculates; focus then always goes to the
        /// goods-value field.
        /// </summary>
        private void comboBoxTipoQuebra_DropDownClosed(object sender, EventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;

            if (this.textBoxQuebraMaxima.IsEnabled == false
                && Util.ToDouble(this.textBoxValorMercadoria.Text) > 0)
                this.CalcularFretePesoChegadaMenorSaida(null);

            FocusHelper.Focus(this.textBoxValorMercadoria);
        }

        /// <summary>
        /// Marks that the user has picked a weight type, so later focus entries stop resetting the
        /// selection.
        /// </summary>
        private void comboBoxTipoPeso_DropDownClosed(object sender, EventArgs e)
        {
            if (this.reiniciandoOperacaoTela || this.campoPesquisaCliente.IsEnabled) return;

            this.mudouTipoPeso = true;

            if (this.textBoxValorAdiantamento.Visibility == Visibility.Visible
                && this.gridValores.Visibility == Visibility.Visible)
                FocusHelper.Focus(this.textBoxValorAdiantamento);
        }

        /// <summary>
        /// With a locked tolerance, leaving the goods-value field is what starts the
        /// lighter-arrival calculation; with an editable tolerance the calculation waits for
        /// leaving the tolerance field.
        /// </summary>
        private void textBoxValorMercadoria_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;

            if (this.textBoxQuebraMaxima.IsEnabled == false)
                this.CalcularFretePesoChegadaMenorSaida(e);
        }

        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// Same dropdown opening rule as the weight combo, without the default preselection.
        /// </summary>
        private void comboBoxTipoQuebra_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.reiniciandoOperacaoTela) return;

            if (e.OldFocus == null
                || (e.OldFocus.GetType() == typeof(ComboBox)) || (e.OldFocus.GetType() == typeof(ComboBoxItem)))
                return;

            if (sender.GetType() != typeof(ComboBox))
                return;

            ComboBox combobox = (ComboBox)sender;
            combobox.IsDropDownOpen = true;
        }

        #endregion

        #endregion

        #region Interface Publica

        /// <summary>
        /// F4 with no modifiers while the agreed-rate field has focus and the values step is hidden
        /// moves focus forward, which fires the rate field's focus-loss handler and so starts the
        /// calculation. Every other key goes to the button bar.
        /// </summary>
        public void TratarTeclaAtalho(KeyEventArgs e)
        {
            if (e.Key == Key.F4
                && e.KeyboardDevice.Modifiers == ModifierKeys.None
                && this.gridValores.Visibility != Visibility.Visible
                && this.textBoxValorFreteCombinado.IsKeyboardFocused)
            {
                this.textBoxValorFreteCombinado.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else
                this.botoesOKCancelar.TratarTeclaAtalho(e);
        }

        #endregion

        /// <summary>
        /// Ends the reset mode started by the Voltar path, so the focus handlers work again once
        /// the client search has keyboard focus.
        /// </summary>
        private void campoPesquisaCliente_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.reiniciandoOperacaoTela = false;
        }
    }
}
