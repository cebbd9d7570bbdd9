/*
 * Runs a WPF form where the operator enters one or more cheques that must add up to an amount
 * fixed by the caller. ConfigurarTela seeds the ChequesEsperados list and the 1-based position
 * numeroChequeApresentado. Navigation handlers copy the form into the current cheque with
 * capturarDadosTela, move the position and reload the form with preencherCamposTela.
 * acertarNavegacaoCheques then recomputes the totals and button states. validarDadosTela checks
 * the date, value, CPF/CNPJ, CMC7 and bank fields, runs the cheque consultation and the credit
 * limit check, and may ask for a supervisor password. Programmatic date changes are wrapped in
 * desativarValidacaoData so the date handler does not validate them, and OK or Cancel finish by
 * raising OKClick or CancelarClick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Cheque = Melnorel.RenlaZa.Data.Cheque;

namespace Melnorel.RenlaZa.UI {
    /// <summary>
    /// Interaction logic for TelaEntradaDadosCheques.xaml
    /// </summary>
    public partial class TelaEntradaDadosCheques : UserControl {
        /// <summary>
        /// Raised by barraBotoesOKCancelar_eventoCancelarClick, and only after the operator
        /// confirms the cancellation prompt.
        /// </summary>
        public delegate void delegateCancelarClick();

        public event delegateCancelarClick CancelarClick;
        public delegate void delegateOKClick();

        /// <summary>
        /// Raised by barraBotoesOKCancelar_eventoOKClick only after date validation, full
        /// validation with the sum check, and a pass confirming that every cheque in
        /// ChequesEsperados has ChequeValidado set.
        /// </summary>
        public event delegateOKClick OKClick;
        /// <summary>
        /// Invoked synchronously by buttonPesquisaCliente_Click right before the CPF/CNPJ box is
        /// validated again, so whatever a handler writes into that box is checked at once.
        /// </summary>
        public event EventoPesquisaAcionada eventoPesquisaClienteAcionada;
        public delegate void DelegateEventoBotaoDetalhesConsultaClick(Data.RetornoConsultaCheque detalhesConsulta, Data.Pessoa responsavelCheque, string cpf_cnpj_responsavel);
        /// <summary>
        /// Receives the current cheque's consultation result, the responsible person (or the cheque
        /// titular when there is none) and a CPF/CNPJ chosen with the same precedence.
        /// </summary>
        public event DelegateEventoBotaoDetalhesConsultaClick EventoBotaoDetalhesConsultaClick;

        public delegate void EventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs);

        /// <summary>
        /// 1-based position of the cheque shown in the form. Every list access subtracts 1, so the
        /// value must stay between 1 and ChequesEsperados.Count.
        /// </summary>
        private int numeroChequeApresentado = 1;
        /// <summary>
        /// valorEsperado is the total the cheques must reach. valorRestanteCheques is valorEsperado
        /// minus the current sum, rounded to 2 decimals: positive means value is still missing,
        /// negative means excess.
        /// </summary>
        private double valorEsperado = 0;
        private double valorRestanteCheques = 0;
        /// <summary>
        /// Selects the mode (AVista, PreDatado, Entrada, Parcelamento) that governs date limits,
        /// whether the value is editable, and whether navigation between cheques is possible.
        /// </summary>
        private TiposPagamentoCheque tipoPagamentoCheque = 0;
        /// <summary>
        /// Read only in the Parcelamento branch of ConfigurarTela; when false, the value box of the
        /// first cheque is locked.
        /// </summary>
        private bool permitirEditarValorChequesParcelamento = true;
        /// <summary>
        /// Person of the current sale or payment-method exchange, set in ConfigurarTela. When it
        /// has a CPF/CNPJ it takes precedence over the cheque titular in credit checks and in the
        /// consultation details event.
        /// </summary>
        private Data.Pessoa pessoaResponsavelOperacao = null;
        /// <summary>
        /// Titular resolved from the typed CPF/CNPJ by consultarSituacaoCliente, and reloaded from
        /// the stored cheque by preencherCamposTela when navigating.
        /// </summary>
        private Data.Pessoa pessoaTitularCheque = null;
        /// <summary>
        /// Mirrors checkBoxImprimirTodosCheques. While set, acertarNavegacaoCheques ticks "print
        /// this cheque" for each cheque that gets shown.
        /// </summary>
        private bool imprimirTodosCheques = false;
        // Utilizado para evitar que a rotina de verificação de data seja disparada em operações internas ao programa
        // O controle de edição de valores (desabilitar os valores de DataMinimo, DataMáxima e ValorEsperado do
        // calendário) ficou prejudicado devido o evento "onSelectedDateChanged" ser disparado 
        // antes dos eventos "PreviewLostKeyboardFocus" das caixas de texto (caso essas tenham sido alteradas manualmente).
        private bool desativarValidacaoData = false;
        /// <summary>
        /// Backing field of ManterZeroEsquerda.
        /// </summary>
        private bool manterZeroEsquerda = false;
        
        /// <summary>
        /// Cheques being edited. ConfigurarTela keeps the caller's list reference and edits it in
        /// place, and replaces it with a one-cheque list when Util.IsNullOrEmpty holds for it.
        /// </summary>
        public List<Cheque> ChequesEsperados;

        /// <summary>
        /// These three getters expose inner controls so the host can configure the bank search,
        /// wire the client search button and read or fill the CPF/CNPJ box.
        /// </summary>
        public CampoPesquisa CampoPesquisaBanco {
            get { return campoPesquisaBanco; }
        }

        public Button ButtonPesquisaCliente {
            get { return buttonPesquisaCliente; }
        }

        public MaskedTextBox MaskedTextBoxCPFCNPJ {
            get { return maskedBoxCPF_CNPJ_Titular; }
        }

        /// <summary>
        /// ConfigurarTela must be called before any interaction, because nearly every handler
        /// indexes ChequesEsperados by the current position.
        /// </summary>
        public TelaEntradaDadosCheques() {
            InitializeComponent();
        }

        /// <summary>
        /// Fires for operator picks and for code that sets SelectedDate. It returns early while
        /// textBoxDiasDeposito is still null, which guards calls that arrive before that field is
        /// set.
        /// </summary>
        private void datePickerDataDeposito_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
            if(textBoxDiasDeposito == null)
                return;
            
            // Shows the chosen date as a day offset from the cash movement date; for example,
            // movement on the 10th and a pick on the 25th give "15".
            if(textBoxDiasDeposito.IsVisible)
                textBoxDiasDeposito.Text = (datePickerDataDeposito.SelectedDate.GetValueOrDefault().Subtract(Sistema.UltimoCaixa.DataMovimento)).Days.ToString();

            // Internal assignments only refresh the days box and skip validation and focus moves.
            if(desativarValidacaoData)
                return;

            string motivoRecusa = string.Empty;
            bool dataOk = true;

            // On rejection the previous date, taken from RemovedItems, is restored with validation
            // disabled, so the restore does not re-enter validation or prompt again.
            if(!validarDataDeposito(ref motivoRecusa)) {
                if(!Util.IsNullOrTrimEmpty(motivoRecusa))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(motivoRecusa, Data.Enum.TiposMensagem.Atencao);
                desativarValidacaoData = true;
                datePickerDataDeposito.SelectedDate = e.RemovedItems[0] as DateTime?;
                desativarValidacaoData = false;
                dataOk = false;
            }

            // A rejected date keeps focus on the picker. An accepted one moves focus onward,
            // unless the calendar popup is still open; in that case
            // datePickerDataDeposito_CalendarClosed moves it later.
            if(!dataOk) {
                if(datePickerDataDeposito.IsEnabled)
                    FocusHelper.Focus(datePickerDataDeposito);
            } else if(!datePickerDataDeposito.IsDropDownOpen)
                focarProximoCampoAposData();
        }

        /// <summary>
        /// Moves focus to the value box when it is editable, otherwise to the CPF/CNPJ box when
        /// that one is editable, and otherwise leaves focus where it is.
        /// </summary>
        private void focarProximoCampoAposData() {
            if(textBoxValorCheque.IsEnabled && !textBoxValorCheque.IsReadOnly)
                FocusHelper.Focus(textBoxValorCheque);
            else if(maskedBoxCPF_CNPJ_Titular.IsEnabled && !maskedBoxCPF_CNPJ_Titular.IsReadOnly)
                FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
        }

        /// <summary>
        /// Forwards the setting to the TextBoxMask attached property of the CPF/CNPJ box, so the
        /// box applies it immediately.
        /// </summary>
        public bool ManterZeroEsquerda {
            get { return manterZeroEsquerda; }
            set {
                manterZeroEsquerda = value;
                TextBoxMask.SetManterZeroEsquerda(maskedBoxCPF_CNPJ_Titular, value);
            }
        }

        /// <summary>
        /// Prefills the titular box from a number coming from the sale. CPF is tried first and CNPJ
        /// only when CPF fails, which selects the matching mask. Empty or invalid input returns
        /// false and leaves the box untouched.
        /// </summary>
        private bool acatarCPF_CNPJ_Venda(string cpf_cnpj) {
            if(Util.IsNullOrTrimEmpty(cpf_cnpj))
                return false;

            bool cpfOK = Util.CPFValido(cpf_cnpj);
            bool cnpjOK = !cpfOK && Util.CNPJValido(cpf_cnpj);

            if(cpfOK || cnpjOK) {
                maskedBoxCPF_CNPJ_Titular.Text = cpf_cnpj;
                acertarMascaraCPF_CNPJ(cnpjOK);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Prepares the form for a new payment: stores the mode and amount, seeds the list,
        /// pre-fills the titular from the running operation, applies the per-mode date and value
        /// rules, and shows cheque 1. Validation is disabled while these fields are set.
        /// </summary>
        public void ConfigurarTela(TiposPagamentoCheque TipoPagamentoCheque, List<Cheque> ChequesEsperados, double ValorEsperado) {
            stackPanelResultadoConsulta.Visibility = Visibility.Hidden;

            // Snapshots each incoming cheque's date. validarDataDeposito later uses that snapshot
            // as the upper limit in Parcelamento and Entrada.
            if(ChequesEsperados != null)
                foreach(Cheque chequeVerificacao in ChequesEsperados)
                    chequeVerificacao.DataDepositoOriginal = chequeVerificacao.DataDeposito;
            valorRestanteCheques = ValorEsperado;
            tipoPagamentoCheque = TipoPagamentoCheque;

            valorEsperado = ValorEsperado;
            this.ChequesEsperados = ChequesEsperados;

            // The print checkboxes appear only when the cheque printer is in use; "print all" is
            // shown later by acertarNavegacaoCheques once there is more than one cheque.
            if(Sistema.UtilizaImpressoraCheques)
                checkBoxImprimirEsteCheque.Visibility = Visibility.Visible;
            else {
                checkBoxImprimirEsteCheque.Visibility = Visibility.Hidden;
                checkBoxImprimirTodosCheques.Visibility = Visibility.Hidden;
            }
                
            
            // With no cheques supplied, a single cheque for the full amount is created, dated at
            // the cash movement date.
            if(Util.IsNullOrEmpty(this.ChequesEsperados)) { 
                this.ChequesEsperados = new List<Cheque>();
                this.ChequesEsperados.Add(new Cheque() {
                    DataDeposito = Sistema.UltimoCaixa.DataMovimento,
                    Valor = ValorEsperado
                });
            }

            textBlockValorEsperado.Text = valorEsperado.ToString("c");
            textBlockErroCMC7.Visibility = Visibility.Collapsed;

            // When the sale has a special-price client with a positive Id, the CPF/CNPJ prefill
            // below is skipped entirely.
            bool compraComPrecoEspecial = false;

            // Quando a tela é aberta durante uma venda
            if(Business.PDV.VendaAtual.Iniciada) {
                pessoaResponsavelOperacao = Business.PDV.VendaAtual.ObterPessoaVenda;

                compraComPrecoEspecial = (Business.PDV.VendaAtual.ClientePrecoEspecial != null && Business.PDV.VendaAtual.ClientePrecoEspecial.Id > 0);
            } else if(Business.PDV.TrocaFormasPgtoAtual != null)
                pessoaResponsavelOperacao = Business.PDV.TrocaFormasPgtoAtual.ObterPessoaResponsavelOperacao;
            
            // Prefill precedence: the responsible person's number first, which also locks the name
            // field. If that fails, the sale's consumer CPF/CNPJ is used, or else the exchange
            // operation's client CPF/CNPJ.
            if(!compraComPrecoEspecial) {
                bool cpfCNPJ_OK = false;

                if(pessoaResponsavelOperacao != null && pessoaResponsavelOperacao.Id > 0) {
                    cpfCNPJ_OK = acatarCPF_CNPJ_Venda(pessoaResponsavelOperacao.NumeroCPFCNPJ);

                    if(cpfCNPJ_OK) {
                        textBoxNomeTitular.Text = pessoaResponsavelOperacao.Nome;
                        habilitarCampo(textBoxNomeTitular, false);

                        textBlockClienteResponsavel.Text = pessoaResponsavelOperacao.Nome;
                    }
                }

                if(!cpfCNPJ_OK && Business.PDV.VendaAtual.Iniciada && !Util.IsNullOrTrimEmpty(Business.PDV.VendaAtual.CPF_CNPJ_Consumidor))
                    acatarCPF_CNPJ_Venda(Business.PDV.VendaAtual.CPF_CNPJ_Consumidor);
                else if(!cpfCNPJ_OK && Business.PDV.TrocaFormasPgtoAtual != null && !Util.IsNullOrTrimEmpty(Business.PDV.TrocaFormasPgtoAtual.CPF_CNPJ_Cliente))
                    acatarCPF_CNPJ_Venda(Business.PDV.TrocaFormasPgtoAtual.CPF_CNPJ_Cliente);
            }

            // When the profile requires reading the CMC7, the manual bank fields are locked so
            // that they can be filled only from the CMC7 line.
            if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_OBRIGARLEITURACMC7) == "s")
                habilitarCamposCheque(false);

            // Raised so the date assignments in the switch below do not trigger validation or
            // authorization prompts.
            desativarValidacaoData = true;

            switch(TipoPagamentoCheque) {
                // AVista limits the calendar to one year from the movement date and prefills the
                // value with the whole amount, which stays editable so it can be split over
                // several cheques.
                case TiposPagamentoCheque.AVista:
                    datePickerDataDeposito.DisplayDateStart = Sistema.UltimoCaixa.DataMovimento;
                    datePickerDataDeposito.DisplayDateEnd = Sistema.UltimoCaixa.DataMovimento.AddYears(1);

                    datePickerDataDeposito.SelectedDate = Sistema.UltimoCaixa.DataMovimento;
                    
                    textBoxValorCheque.Text = ValorEsperado.ToString("0.00");

                    break;
                // PreDatado hides the days panel, fixes the date at the movement date with the
                // picker disabled, and locks the value at the whole amount.
                case TiposPagamentoCheque.PreDatado:
                    stackPanelDiasDeposito.Visibility = Visibility.Collapsed;

                    datePickerDataDeposito.SelectedDate = Sistema.UltimoCaixa.DataMovimento;
                    datePickerDataDeposito.IsEnabled = false;
                    
                    textBoxValorCheque.Text = ValorEsperado.ToString("0.00");
                    habilitarCampo(textBoxValorCheque, false);                    

                    break;
                // Entrada takes the date from the first cheque and locks the value at the whole
                // amount.
                case TiposPagamentoCheque.Entrada:
                    datePickerDataDeposito.SelectedDate = ChequesEsperados[0].DataDeposito;
                    textBoxValorCheque.Text = valorEsperado.ToString("0.00");

                    habilitarCampo(textBoxValorCheque, false);
                    
                    break;
                // Parcelamento shows the first installment's date and value; the value stays
                // editable unless permitirEditarValorChequesParcelamento is false.
                case TiposPagamentoCheque.Parcelamento:
                    datePickerDataDeposito.SelectedDate = ChequesEsperados[0].DataDeposito;
                    textBoxValorCheque.Text = ChequesEsperados[0].Valor.ToString("0.00");

                    if(!permitirEditarValorChequesParcelamento)
                        habilitarCampo(textBoxValorCheque, false);

                    break;
            }

            // Also captures the prefilled form into cheque 1, so the totals and the remaining
            // value already reflect it.
            acertarNavegacaoCheques();

            focarPrimeiroCampoDisponivel();

            desativarValidacaoData = false;
        }

        /// <summary>
        /// Locks or unlocks the bank search and the agency, account and cheque-number boxes
        /// together, since they are all filled from the CMC7.
        /// </summary>
        private void habilitarCamposCheque(bool habilitar) {
            campoPesquisaBanco.PermiteEdicao = habilitar;
            habilitarCampo(textBoxAgencia, habilitar);
            habilitarCampo(textBoxContaCorrente, habilitar);
            habilitarCampo(textBoxNumeroCheque, habilitar);
        }

        /// <summary>
        /// Loads the cheque at the current position into the form. Validation is disabled while the
        /// date is set, and the name box is locked when the stored titular is a registered person.
        /// </summary>
        private void preencherCamposTela() {
            desativarValidacaoData = true;

            Cheque cheque = ChequesEsperados[numeroChequeApresentado - 1];
            datePickerDataDeposito.SelectedDate = cheque.DataDeposito;
            textBoxValorCheque.Text = cheque.Valor.ToString("0.00");
            textBoxCMC7.Text = cheque.CMC7;
            campoPesquisaBanco.AtribuirObjeto(cheque.Banco);
            maskedBoxCPF_CNPJ_Titular.Text = cheque.CPF_CNPJ_Titular;
            textBoxAgencia.Text = cheque.Agencia;
            textBoxContaCorrente.Text = cheque.ContaCorrente;
            textBoxNumeroCheque.Text = cheque.NumeroCheque;
            textBoxNomeTitular.Text = cheque.NomeTitular;
            textBoxObservacao.Text = cheque.Observacao;
            checkBoxImprimirEsteCheque.IsChecked = cheque.ImprimirCheque;

            pessoaTitularCheque = cheque.PessoaTitular;
            if(pessoaTitularCheque != null && pessoaTitularCheque.Id > 0)
                habilitarCampo(textBoxNomeTitular, false);
            else
                habilitarCampo(textBoxNomeTitular, true);

            acertarVisualizacaoResultadoConsulta(cheque.RetornoConsulta);
        
            desativarValidacaoData = false;

            // Clearing the flag forces this cheque through validarDadosTela again before the OK
            // button will accept the list.
            cheque.ChequeValidado = false;
        }

        /// <summary>
        /// Re-shows the parsed value with two decimals; for example, a parsed 12.5 is shown as
        /// 12.50 using the current culture's separator.
        /// </summary>
        private void textBoxValorCheque_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            // Evita o erro de cursor missing devido a focar seguidas vezes o textBoxValorCheque quando o Valor é inválido
            double valor = Util.ToDouble(textBoxValorCheque.Text);
            textBoxValorCheque.Text = valor.ToString("0.00");

            // When focus goes to a button, the credit check and list update are skipped; the Next,
            // Previous and OK handlers run their own validation and capture.
            if(e.NewFocus is Button)
                // Sai da rotina imediatamente para não prejudicar para que o método buttonProximoCheque_Click (acionado no evento Click do botão "Próximo") funcione corretamente
                return;

            // Marking the event handled keeps focus in the value box while the value exceeds the
            // titular's cheque credit.
            if(!validarDisponibilidadeSaldoCreditoCheque()) {
                e.Handled = true;
                return;
            }
    
            ChequesEsperados[numeroChequeApresentado - 1].Valor = valor;

            acertarNavegacaoCheques();
        }
        
        /// <summary>
        /// Captures the form first so the totals include what is currently typed. The running sum
        /// is rounded at each step; for example, an expected 100.00 with cheques of 60.00 and 30.00
        /// leaves 10.00 remaining.
        /// </summary>
        private void acertarNavegacaoCheques() {
            capturarDadosTela();

            double valorTotalCheques = 0;

            foreach(Cheque cheque in ChequesEsperados)
                valorTotalCheques = Math.Round(valorTotalCheques + cheque.Valor, 2);

            valorRestanteCheques = Math.Round(valorEsperado - valorTotalCheques, 2);

            // Navigation exists only in AVista and Parcelamento. Next is enabled when AVista still
            // has value missing, which allows a new cheque, or when later cheques exist.
            if(tipoPagamentoCheque == TiposPagamentoCheque.AVista || tipoPagamentoCheque == TiposPagamentoCheque.Parcelamento) {
                if((tipoPagamentoCheque == TiposPagamentoCheque.AVista && (valorRestanteCheques > 0)) || (numeroChequeApresentado < ChequesEsperados.Count))
                    buttonProximoCheque.IsEnabled = true;
                else {
                    buttonProximoCheque.IsEnabled = false;
                }

                // On the last AVista cheque with value still missing, the Next button is relabeled
                // because clicking it appends a new cheque through incluirCheque.
                if(numeroChequeApresentado == ChequesEsperados.Count && tipoPagamentoCheque == TiposPagamentoCheque.AVista && valorRestanteCheques > 0) {
                    labelBotaoProximo.Text = "Incluir Cheque";
                    labelBotaoProximo.Margin = new Thickness(0, -5, 0, 6);
                } else {
                    labelBotaoProximo.Text = "Próximo";
                    labelBotaoProximo.Margin = new Thickness(0, 0, 0, 11);
                }

                if(numeroChequeApresentado > 1)
                    buttonChequeAnterior.IsEnabled = true;
                else {
                    buttonChequeAnterior.IsEnabled = false;
                }

                // In AVista the calendar end moves to one year after the current cheque's own
                // date.
                if(tipoPagamentoCheque == TiposPagamentoCheque.AVista) {
                    datePickerDataDeposito.DisplayDateStart = Sistema.UltimoCaixa.DataMovimento;
                    datePickerDataDeposito.DisplayDateEnd = ChequesEsperados[numeroChequeApresentado - 1].DataDeposito.AddYears(1);
                }
            } else {
                buttonProximoCheque.IsEnabled = false;
                buttonChequeAnterior.IsEnabled = false;
            }

            textBlockTotalCheques.Text = valorTotalCheques.ToString("c");

            // The remaining value is shown in blue when positive and in the BackGroundColor
            // resource when exactly zero. A negative value is shown in red as "Valor excedente"
            // with its absolute value; for example, -5.00 is displayed as 5.00.
            if(valorRestanteCheques >= 0) {
                textBlockTituloValorFalta.Text = "Valor restante";
                textBlockValorFalta.Foreground = (valorRestanteCheques > 0 ? Brushes.Blue : (Brush)Application.Current.FindResource("BackGroundColor"));
                textBlockTituloValorFalta.Foreground = (valorRestanteCheques > 0 ? Brushes.Blue : (Brush)Application.Current.FindResource("BackGroundColor"));
                textBlockValorFalta.Text = valorRestanteCheques.ToString("c");
            } else {
                textBlockTituloValorFalta.Text = "Valor excedente";
                textBlockValorFalta.Foreground = Brushes.Red;
                textBlockTituloValorFalta.Foreground = Brushes.Red;
                textBlockValorFalta.Text = (valorRestanteCheques * -1).ToString("c");
            }

            gridValorTotalCheques.Visibility = Visibility.Visible;              
            gridValorFalta.Visibility = Visibility.Visible;
            gridValorEsperado.Visibility = Visibility.Visible;

            // Position text such as "2/3": the second of three cheques.
            textBlockPosicaoNavegacao.Text = string.Format("{0}/{1}", numeroChequeApresentado, ChequesEsperados.Count);

            // Deleting is allowed only in AVista and only while more than one cheque exists, so
            // the list is never emptied through this button.
            if(ChequesEsperados.Count > 1 && tipoPagamentoCheque == TiposPagamentoCheque.AVista)
                buttonExcluirCheque.IsEnabled = true;
            else
                buttonExcluirCheque.IsEnabled = false;

            if(Sistema.UtilizaImpressoraCheques) {
                checkBoxImprimirTodosCheques.Visibility = ChequesEsperados.Count > 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                if(imprimirTodosCheques)
                    checkBoxImprimirEsteCheque.IsChecked = true;
            }

            // Without the CMC7 profile, the manual bank fields are editable only while the CMC7
            // box is empty; a filled CMC7 keeps them locked.
            if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_OBRIGARLEITURACMC7) != "s")
                habilitarCamposCheque(Util.IsNullOrTrimEmpty(textBoxCMC7.Text));
        }

        /// <summary>
        /// Appends a cheque valued at the remainder, with a negative remainder clamped to 0, dated
        /// 30 days after the previous last cheque; for example, 5 March gives 4 April. At least one
        /// cheque must already exist.
        /// </summary>
        private void incluirCheque(double valor) {
            ChequesEsperados.Add(new Cheque());
            ChequesEsperados[ChequesEsperados.Count - 1].Valor = (valor > 0 ? valor : 0);
            ChequesEsperados[ChequesEsperados.Count - 1].DataDeposito = ChequesEsperados[ChequesEsperados.Count - 2].DataDeposito.AddDays(30);
        }

        /// <summary>
        /// Converts the typed day count to a date relative to the movement date and assigns it only
        /// when it differs, which fires SelectedDateChanged and its validation.
        /// </summary>
        private void textBoxDiasDeposito_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            DateTime dataPrevista = Sistema.UltimoCaixa.DataMovimento.AddDays(Util.ToInt32(textBoxDiasDeposito.Text));

            if(datePickerDataDeposito.SelectedDate.GetValueOrDefault() != dataPrevista)
                datePickerDataDeposito.SelectedDate = dataPrevista;
        }

        /// <summary>
        /// Copies the form into the current cheque together with terminal, cash-turn and company
        /// data, and marks it EmAberto. The CPF/CNPJ is stored as digits only, and the value is
        /// parsed and shown again with two decimals.
        /// </summary>
        private void capturarDadosTela() {
            Cheque cheque = ChequesEsperados[numeroChequeApresentado - 1];
            cheque.Agencia = textBoxAgencia.Text;
            cheque.CMC7 = textBoxCMC7.Text;
            if(campoPesquisaBanco.ObjetoSelecionado != null)
                cheque.Banco = campoPesquisaBanco.ObjetoSelecionado as Data.Banco;
            else
                cheque.Banco = null;

            // The responsible CPF/CNPJ and titular person are stored only when the responsible's
            // number differs from the typed titular digits; otherwise the cheque keeps its current
            // values for those two fields.
            if(pessoaResponsavelOperacao != null && pessoaResponsavelOperacao.Id > 0 && pessoaResponsavelOperacao.NumeroCPFCNPJ != Util.ObterApenasNumeros(maskedBoxCPF_CNPJ_Titular.Text)) {
                cheque.CPF_CNPJ_Responsavel = pessoaResponsavelOperacao.NumeroCPFCNPJ;
                cheque.PessoaTitular = pessoaTitularCheque;
            }

            cheque.NumeroPDV = Sistema.NumeroTerminal;
            cheque.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
            cheque.ContaCorrente = textBoxContaCorrente.Text;
            cheque.CPF_CNPJ_Titular = Util.ObterApenasNumeros(maskedBoxCPF_CNPJ_Titular.Text);
            cheque.DataDeposito = datePickerDataDeposito.SelectedDate.GetValueOrDefault().Date;
            cheque.NomeTitular = textBoxNomeTitular.Text;
            cheque.NumeroCheque = textBoxNumeroCheque.Text;
            cheque.NumeroParcela = numeroChequeApresentado;
            cheque.Observacao = textBoxObservacao.Text;
            cheque.Valor = Util.ToDouble(textBoxValorCheque.Text);
            cheque.ImprimirCheque = checkBoxImprimirEsteCheque.IsChecked.GetValueOrDefault();
            cheque.Turno = (int)Sistema.UltimoCaixa.Turno;
            cheque.Situacao = SituacoesCheque.EmAberto;
            cheque.IdEmpresa = Sistema.IdEmpresa;
            cheque.SiglaEmpresa = Sistema.SiglaEmpresa;

            textBoxValorCheque.Text = cheque.Valor.ToString("0.00");
        }

        /// <summary>
        /// Validates the current cheque without the sum check, captures it and advances. Past the
        /// end, AVista appends a cheque for the remaining value, and the new cheque then inherits
        /// data from the one just left.
        /// </summary>
        private void buttonProximoCheque_Click(object sender, System.Windows.RoutedEventArgs e) {

            if(!validarDadosTela(false))
                return;

            capturarDadosTela();
                        
            numeroChequeApresentado++;
            
            if(numeroChequeApresentado > ChequesEsperados.Count && tipoPagamentoCheque == TiposPagamentoCheque.AVista) {
                double valorTotalCheques = 0;

                foreach(Cheque cheque in ChequesEsperados)
                    valorTotalCheques = Math.Round(valorTotalCheques + cheque.Valor, 2);

                valorRestanteCheques = Math.Round(valorEsperado - valorTotalCheques, 2);

                incluirCheque(valorRestanteCheques);
            }

            Cheque chequesIncluido = ChequesEsperados[numeroChequeApresentado - 1];

            // A cheque counts as having bank data if any of bank, agency, account, number or CMC7
            // is set; only cheques without any bank data inherit it.
            bool dadosBancoPreenchidos = (chequesIncluido.Banco != null || !Util.IsNullOrTrimEmpty(chequesIncluido.Agencia) || !Util.IsNullOrTrimEmpty(chequesIncluido.ContaCorrente) || !Util.IsNullOrTrimEmpty(chequesIncluido.NumeroCheque) || !Util.IsNullOrTrimEmpty(chequesIncluido.CMC7));
            
            if(!dadosBancoPreenchidos) {
                chequesIncluido.Banco = ChequesEsperados[numeroChequeApresentado - 2].Banco;
                chequesIncluido.Agencia = ChequesEsperados[numeroChequeApresentado - 2].Agencia;
                chequesIncluido.ContaCorrente = ChequesEsperados[numeroChequeApresentado - 2].ContaCorrente;

                // A previous number of "123" becomes "124" here. A number that is zero or not
                // numeric leaves the new cheque's number unset.
                if(Util.ToInt32(ChequesEsperados[numeroChequeApresentado - 2].NumeroCheque) > 0)
                    chequesIncluido.NumeroCheque = (Util.ToInt32(ChequesEsperados[numeroChequeApresentado - 2].NumeroCheque) + 1).ToString();
            }

            // Titular data is always copied from the previous cheque, overwriting whatever the
            // next cheque held.
            chequesIncluido.CPF_CNPJ_Titular = Util.ObterApenasNumeros(ChequesEsperados[numeroChequeApresentado - 2].CPF_CNPJ_Titular);
            chequesIncluido.NomeTitular = ChequesEsperados[numeroChequeApresentado - 2].NomeTitular;
            chequesIncluido.PessoaTitular = ChequesEsperados[numeroChequeApresentado - 2].PessoaTitular;

            preencherCamposTela();
            acertarNavegacaoCheques();
            focarPrimeiroCampoDisponivel();
        }

        /// <summary>
        /// Validates and captures like Next before stepping back. The button and the PageUp
        /// shortcut are enabled only when the position is above 1, so the index stays valid.
        /// </summary>
        private void buttonChequeAnterior_Click(object sender, System.Windows.RoutedEventArgs e) {
            if(!validarDadosTela(false))
                return;

            capturarDadosTela();

            numeroChequeApresentado--;

            preencherCamposTela();
            acertarNavegacaoCheques();
            focarPrimeiroCampoDisponivel();
        }

        /// <summary>
        /// Prefers the date picker, then the editable value box, and falls back to the CPF/CNPJ
        /// box.
        /// </summary>
        private void focarPrimeiroCampoDisponivel() {
            if(datePickerDataDeposito.Visibility == Visibility.Visible && datePickerDataDeposito.IsEnabled)
                FocusHelper.Focus(datePickerDataDeposito);
            else if(textBoxValorCheque.IsEnabled && !textBoxValorCheque.IsReadOnly)
                FocusHelper.Focus(textBoxValorCheque);
            else
                FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
        }
        
        /// <summary>
        /// Valida os dados dos cheques
        /// </summary>
        /// <param name="validarSomaValoresCheques">Validar se a soma dos valores de todos os cheques é igual ao valor esperado</param>
        /// <returns></returns>
        private bool validarDadosTela(bool validarSomaValoresCheques) {
            // Collects every problem into one message. controleFocar remembers the first failing
            // control in check order (date, value, CPF/CNPJ, CMC7, bank fields, printing, sum) so
            // that control receives focus.
            List<string> inconsistencias = new List<string>();

            Control controleFocar = null;
            
            string motivoRecusa = string.Empty;
            if(!validarDataDeposito(ref motivoRecusa)) {
                if(!Util.IsNullOrTrimEmpty(motivoRecusa))
                    inconsistencias.Add(motivoRecusa);
                if(controleFocar == null)
                    controleFocar = datePickerDataDeposito;
            }

            // The accepted range is 0.01 to 99999.99 inclusive.
            if(Util.ToDouble(textBoxValorCheque.Text) < 0.01 || Util.ToDouble(textBoxValorCheque.Text) > 99999.99) {
                inconsistencias.Add("O valor do cheque informado é inválido");
                if(controleFocar == null)
                    controleFocar = textBoxValorCheque;
            }

            bool tituloCPF_CNPJ_invalidoOuNaoInformado = false;

            if(Util.IsNullOrTrimEmpty(maskedBoxCPF_CNPJ_Titular.Text)) {
                inconsistencias.Add("O CPF ou CNPJ do titular é obrigatório");
                if(controleFocar == null)
                    controleFocar = maskedBoxCPF_CNPJ_Titular;
                tituloCPF_CNPJ_invalidoOuNaoInformado = true;
            } else {
                if(!Util.CPFValido(maskedBoxCPF_CNPJ_Titular.Text) && !Util.CNPJValido(maskedBoxCPF_CNPJ_Titular.Text)) {
                    inconsistencias.Add("O CPF ou CNPJ do titular é inválido");

                    if(controleFocar == null)
                        controleFocar = maskedBoxCPF_CNPJ_Titular;
                    tituloCPF_CNPJ_invalidoOuNaoInformado = true;
                } else {
                    string mensagemErro = string.Empty;
                    // Runs silently so its message, if any, is added to the combined list instead
                    // of being shown on its own.
                    if(!consultarSituacaoCliente(false, ref mensagemErro)) {
                        inconsistencias.Add(mensagemErro);

                        if(controleFocar == null)
                            controleFocar = maskedBoxCPF_CNPJ_Titular;
                    }
                }
            }
            // A missing or invalid CPF/CNPJ hides the consultation result panel so a stale result
            // is not shown.
            if(tituloCPF_CNPJ_invalidoOuNaoInformado)
                acertarVisualizacaoResultadoConsulta(null);

            if(Util.IsNullOrTrimEmpty(textBoxCMC7.Text)) {
                if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_OBRIGARLEITURACMC7) == "s") {
                    inconsistencias.Add("A leitura ou digitação do CMC7 é obrigatória");

                    if(controleFocar == null)
                        controleFocar = textBoxCMC7;
                }
            } else {
                // The typed bank id, agency, account and number must equal the values extracted
                // from the CMC7, compared as integers; for example, agency "0123" matches 123.
                if(Util.ValidarCMC7(textBoxCMC7.Text)) {
                    int codigoBanco = 0;
                    int numeroAgencia = 0;
                    int numeroConta = 0;
                    int numeroCheque = 0;

                    Util.ExtrairDadosCMC7(textBoxCMC7.Text, ref codigoBanco, ref numeroAgencia, ref numeroConta, ref numeroCheque);
                    if(!(campoPesquisaBanco.ObjetoSelecionado != null && (campoPesquisaBanco.ObjetoSelecionado as Data.Banco).Id == codigoBanco && Util.ToInt32(textBoxAgencia.Text) == numeroAgencia && Util.ToInt32(textBoxContaCorrente.Text) == numeroConta) || !(Util.ToInt32(textBoxNumeroCheque.Text) == numeroCheque)) {
                        inconsistencias.Add("Os dados de banco, agência, conta corrente e número do cheque não correspondem ao CMC7 informado");

                        if(controleFocar == null)
                            controleFocar = textBoxCMC7;
                    }
                } else {
                    inconsistencias.Add("O CMC7 informado é inválido");

                    if(controleFocar == null)
                        controleFocar = textBoxCMC7;
                }
            }

            // Bank fields are checked when agency or account has text, or when the number has
            // text; with all three blank the checks are skipped.
            bool verificarCampos = !(Util.IsNullOrTrimEmpty(textBoxAgencia.Text) && Util.IsNullOrTrimEmpty(textBoxContaCorrente.Text)) || !Util.IsNullOrTrimEmpty(textBoxNumeroCheque.Text);

            if(verificarCampos) {
                if(campoPesquisaBanco.ObjetoSelecionado == null) {
                    inconsistencias.Add("O banco deve ser informado");

                    if(controleFocar == null)
                        controleFocar = campoPesquisaBanco;
                }

                if(Util.ToInt32(textBoxAgencia.Text) < 1 || Util.ToInt32(textBoxAgencia.Text) > 9999) {
                    inconsistencias.Add("O número da agência informado é inválido");

                    if(controleFocar == null)
                        controleFocar = textBoxAgencia;
                }

                // The upper bound is read with ToInt64 because 9999999999 is beyond the int range.
                if(Util.ToInt32(textBoxContaCorrente.Text) < 1 || Util.ToInt64(textBoxContaCorrente.Text) > 9999999999) {
                    inconsistencias.Add("O número da conta corrente informado é inválido");

                    if(controleFocar == null)
                        controleFocar = textBoxContaCorrente;
                }

                if(Util.ToInt32(textBoxNumeroCheque.Text) < 1 || Util.ToInt32(textBoxNumeroCheque.Text) > 999999) {
                    inconsistencias.Add("O número do cheque informado é inválido");

                    if(controleFocar == null)
                        controleFocar = textBoxNumeroCheque;
                }
            }

            // Printing a cheque needs a selected bank even when the other bank fields are blank.
            if(checkBoxImprimirEsteCheque.IsChecked.GetValueOrDefault() && campoPesquisaBanco.ObjetoSelecionado == null) {
                inconsistencias.Add("Para imprimir o cheque, é necessário informar o banco");

                if(controleFocar == null)
                    controleFocar = campoPesquisaBanco;
            }

            // Only the OK path asks for the sum check. The rounded sum is compared exactly with
            // valorEsperado.
            if(validarSomaValoresCheques) {
                double valorTotalCheques = 0;

                foreach(Cheque cheque in ChequesEsperados)
                    valorTotalCheques = Math.Round(valorTotalCheques + cheque.Valor, 2);

                if(valorTotalCheques != valorEsperado) {
                    inconsistencias.Add(string.Format("A soma dos valores dos cheques ({0}) não confere com o valor informado para esta forma de pagamento ({1})", valorTotalCheques.ToString("c"), valorEsperado.ToString("c")));

                    if(controleFocar == null)
                        controleFocar = textBoxValorCheque;
                }
            }

            // With the form consistent, the current cheque is consulted. All cheques are then
            // scanned for occurrences and consultation errors, each of which may need
            // authorization.
            if(inconsistencias.Count == 0) {
                consultarSituacaoCheque();

                // Verifica se devido aos cheques errados relacionados, será necessário colocar em modo de bloqueio quando a venda for efetivada
                int idVenda = 0;

                if(Business.PDV.VendaAtual.Iniciada)
                    idVenda = Business.PDV.VendaAtual.Id;
                else if(Business.PDV.ReceitaAtual != null)
                    idVenda = Business.PDV.ReceitaAtual.Id;
                else if(Business.PDV.QuitacaoAtual != null)
                    idVenda = Business.PDV.QuitacaoAtual.Id;
                else if(Business.PDV.TrocaFormasPgtoAtual != null)
                    idVenda = Business.PDV.TrocaFormasPgtoAtual.Id;

                // Distinct titular CPF/CNPJs whose consultation shows an internal Consta or an
                // external occurrence.
                List<string> listaCPF_CNPJ_ConsultasRetornaramOcorrencia = new List<string>();
                foreach(Cheque chequeVerificacao in ChequesEsperados) {
                    if(chequeVerificacao.RetornoConsulta != null && (chequeVerificacao.RetornoConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.Consta || chequeVerificacao.RetornoConsulta.ConsultaServicoExternoRetornouOcorrencia)) {
                        if(!listaCPF_CNPJ_ConsultasRetornaramOcorrencia.Contains(chequeVerificacao.CPF_CNPJ_Titular))
                            listaCPF_CNPJ_ConsultasRetornaramOcorrencia.Add(chequeVerificacao.CPF_CNPJ_Titular);
                    }
                }
                if(listaCPF_CNPJ_ConsultasRetornaramOcorrencia.Count > 0) {
                    string mensagemApresentarOperador = string.Join("\r\n", listaCPF_CNPJ_ConsultasRetornaramOcorrencia);
                    mensagemApresentarOperador += string.Format("\r\n\r\nConsta ocorrência para este{0} CPF{0} ou CNPJ{0}.", listaCPF_CNPJ_ConsultasRetornaramOcorrencia.Count > 1 ? "s" : string.Empty);
                    // Profile value 0 blocks outright. Otherwise the operator is asked whether to
                    // authorize: value 1 requires an Administrador, 3 a Supervisor, and any other
                    // value the LiberarConsultaCheque role.
                    int perfilPermitirRecebimentoChequeConformeConsulta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_ACEITARRECEBIMENTOCHEQUECONFORMECONSULTA));
                    if(perfilPermitirRecebimentoChequeConformeConsulta == 0) {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemApresentarOperador, TiposMensagem.Atencao);
                        FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
                        return false;
                    }
                    mensagemApresentarOperador += "\r\n\r\nDeseja autorizar o recebimento do(s) cheque(s) através da senha de um usuário autorizado?";
                    if(!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemApresentarOperador, TiposMensagem.Atencao)) {
                        FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
                        return false;
                    }
                    PapeisUsuario papelUsuarioSolicitarLiberacao = PapeisUsuario.LiberarConsultaCheque;
                    if(perfilPermitirRecebimentoChequeConformeConsulta == 1)
                        papelUsuarioSolicitarLiberacao = PapeisUsuario.Administrador;
                    else if(perfilPermitirRecebimentoChequeConformeConsulta == 3)
                        papelUsuarioSolicitarLiberacao = PapeisUsuario.Supervisor;
                    Data.Usuario usuarioLiberou = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Recebimento de cheque de cliente com restrição (consta ocorrência)", papelUsuarioSolicitarLiberacao);
                    if(usuarioLiberou == null) {
                        FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
                        return false;
                    }
                    string detalheRegistroAuditoriaLiberacaoUsuario = "Autorizado recebimento de cheque de cliente com restrição (consta ocorrência) - (CPF/CNPJ: " + string.Join(", ", listaCPF_CNPJ_ConsultasRetornaramOcorrencia);
                    // A successful authorization is written to the audit trail and the alert log,
                    // and a running sale is flagged as having used the password release.
                    Auditoria.Registrar(detalheRegistroAuditoriaLiberacaoUsuario, usuarioLiberou.Id, OperacoesTrilhaAuditoria.AutorizacaoPapelesUsuario, idVenda);
                    Util.GerarLog(TiposLog.LOG_ALERTA, detalheRegistroAuditoriaLiberacaoUsuario + " - mais detalhes na trilha de auditoria");
                    if(Business.PDV.VendaAtual.Iniciada)
                        Business.PDV.VendaAtual.FuncoesLiberadasComSenha |= Data.Enum.FuncoesLiberadasComSenha.ChequeCPFCNPJComOcorrencia;
                }

                // Caso tenha ainda "erro no serviço de consulta", colocar registro de liberação no LOG de ALERTA
                List<string> listaCPF_CNPJ_ErroNaConsultaCheque = new List<string>();
                // Same authorization flow for cheques whose external consultation failed, governed
                // by its own profile and messages.
                foreach(Cheque chequeVerificacao in ChequesEsperados) {
                    if(chequeVerificacao.RetornoConsulta != null && chequeVerificacao.RetornoConsulta.ErroConsultaServicoExterno) {
                        if(!listaCPF_CNPJ_ErroNaConsultaCheque.Contains(chequeVerificacao.CPF_CNPJ_Titular))
                            listaCPF_CNPJ_ErroNaConsultaCheque.Add(chequeVerificacao.CPF_CNPJ_Titular);
                    }
                }
                if(listaCPF_CNPJ_ErroNaConsultaCheque.Count > 0) {
                    string mensagemApresentarOperador = string.Join("\r\n", listaCPF_CNPJ_ErroNaConsultaCheque);
                    mensagemApresentarOperador += string.Format("\r\n\r\nNão foi possível consultar a situação do{0} CPF{0}/CNPJ{0} acima, provavelmente devido a falhas de conexão.", listaCPF_CNPJ_ErroNaConsultaCheque.Count > 1 ? "s" : string.Empty);
                    int perfilPermitirRecebimentoChequeConformeConsulta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_PERMITIRRECEBIMENTOCHEQUE_ERRONACONSULTA));
                    if(perfilPermitirRecebimentoChequeConformeConsulta == 0) {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemApresentarOperador, TiposMensagem.Atencao);
                        FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
                        return false;
                    }

                    mensagemApresentarOperador += "\r\n\r\nDeseja autorizar o recebimento do(s) cheque(s) através da senha de um usuário autorizado?";
                    if(!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemApresentarOperador, TiposMensagem.Atencao)) {
                        FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
                        return false;
                    }
                    PapeisUsuario papelUsuarioSolicitarLiberacao = PapeisUsuario.LiberarConsultaCheque;
                    if(perfilPermitirRecebimentoChequeConformeConsulta == 1)
                        papelUsuarioSolicitarLiberacao = PapeisUsuario.Administrador;
                    else if(perfilPermitirRecebimentoChequeConformeConsulta == 3)
                        papelUsuarioSolicitarLiberacao = PapeisUsuario.Supervisor;

                    Data.Usuario usuarioLiberou = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Recebimento de cheque sem consulta (houve erro na consulta)", papelUsuarioSolicitarLiberacao);

                    if(usuarioLiberou == null) {
                        FocusHelper.Focus(maskedBoxCPF_CNPJ_Titular);
                        return false;
                    }
                    string detalheRegistroAuditoriaLiberacaoUsuario = "Autorizado recebimento de cheque sem consulta (ocorreu erro na consulta) - (CPF/CNPJ: " + string.Join(", ", listaCPF_CNPJ_ErroNaConsultaCheque);
                    Auditoria.Registrar(detalheRegistroAuditoriaLiberacaoUsuario, usuarioLiberou.Id, OperacoesTrilhaAuditoria.AutorizacaoPapelesUsuario, idVenda);
                    Util.GerarLog(TiposLog.LOG_ALERTA, detalheRegistroAuditoriaLiberacaoUsuario + " - mais detalhes na trilha de auditoria");
                    if(Business.PDV.VendaAtual.Iniciada)
                        Business.PDV.VendaAtual.FuncoesLiberadasComSenha |= Data.Enum.FuncoesLiberadasComSenha.ChequeCPFCNPJComOcorrencia;
                }

                // The credit limit check runs last, after any authorizations have been granted.
                if(!validarDisponibilidadeSaldoCreditoCheque()) {
                    return false;
                }
            } else {
                // The header line is added only when there is more than one problem.
                string mensagemApresentarOperador = inconsistencias.Count > 1 ? "Corrija as inconsistências abaixo:\r\n\r\n" : string.Empty;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemApresentarOperador + string.Join("\r\n", inconsistencias), TiposMensagem.Atencao);

                if(controleFocar != null) {
                    // CampoPesquisa gets focus through its own SetFocus; other controls go through
                    // FocusHelper.
                    if(controleFocar is CampoPesquisa)
                        (controleFocar as CampoPesquisa).SetFocus();
                    else
                        FocusHelper.Focus(controleFocar);
                }

                return false;
            }

            // Only a fully accepted cheque is flagged; barraBotoesOKCancelar_eventoOKClick refuses
            // while any cheque lacks this flag.
            ChequesEsperados[numeroChequeApresentado - 1].ChequeValidado = true;
            return true;
        }

        /// <summary>
        /// Checks the cheque credit limit. The person checked is the responsible one when it has a
        /// CPF/CNPJ, else the cheque titular, and the check applies only when that person's limit
        /// parameter is positive.
        /// </summary>
        private bool validarDisponibilidadeSaldoCreditoCheque() { 
            Data.Pessoa pessoaTitular = pessoaResponsavelOperacao != null && !Util.IsNullOrTrimEmpty(pessoaResponsavelOperacao.NumeroCPFCNPJ) ? pessoaResponsavelOperacao : pessoaTitularCheque;

            if(pessoaTitular != null) {
                if(pessoaTitular.ParametroLimiteCreditoCheque > 0) {
                    double totalValorAVencer = 0;

                    // Writes the typed value into the current cheque first, so an unsaved edit is
                    // counted.
                    ChequesEsperados[numeroChequeApresentado - 1].Valor = Util.ToDouble(textBoxValorCheque.Text);

                    int qtdeChequesCalculados = 0;
                    // Sums the cheques attributed to the same person, comparing digits only.
                    // Attribution uses the responsible person when present, else the cheque's own
                    // titular; for example, two cheques of 50.00 each for the same CPF total
                    // 100.00.
                    foreach(Cheque cheque in ChequesEsperados) {
                        Data.Pessoa pessoaChequeValidacao = null;
                        if(pessoaResponsavelOperacao != null && !Util.IsNullOrTrimEmpty(pessoaResponsavelOperacao.NumeroCPFCNPJ))
                            pessoaChequeValidacao = pessoaResponsavelOperacao;
                        else if(cheque.PessoaTitular != null && !Util.IsNullOrTrimEmpty(cheque.PessoaTitular.NumeroCPFCNPJ))
                            pessoaChequeValidacao = cheque.PessoaTitular;

                        if(pessoaChequeValidacao == null)
                            //Ignora cheques sem CPF/CNPJ informado (já ocorre apresentação de mensagem p/ outros/diferentes titulares de cheques de alguns pergfis)
                            continue;
                        else if(Util.ObterApenasNumeros(pessoaChequeValidacao.NumeroCPFCNPJ) == Util.ObterApenasNumeros(pessoaTitular.NumeroCPFCNPJ)) {
                            qtdeChequesCalculados++;
                            totalValorAVencer = Math.Round(totalValorAVencer + cheque.Valor, 2);
                        }
                    }

                    // Payments already registered on the first active operation are passed so the
                    // credit check can include them; the list stays null when no operation is
                    // active.
                    List<Data.Pagamento> pagamentosJaRegistrados = null;

                    if(Business.PDV.VendaAtual.Iniciada)
                        pagamentosJaRegistrados = Business.PDV.VendaAtual.Pagamentos.ToList();
                    else if(Business.PDV.ReceitaAtual != null)
                        pagamentosJaRegistrados = Business.PDV.ReceitaAtual.Pagamentos.ToList();
                    else if(Business.PDV.QuitacaoAtual != null)
                        pagamentosJaRegistrados = Business.PDV.QuitacaoAtual.Pagamentos.ToList();
                    else if(Business.PDV.TrocaFormasPgtoAtual != null)
                        pagamentosJaRegistrados = Business.PDV.TrocaFormasPgtoAtual.Pagamentos.ToList();

                    if(!Business.Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.Cheque, Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CREDITO_LIMITECHEQUEEXCEDIDO)), totalValorAVencer, Business.PDV.VendaAtual.Iniciada ? Business.PDV.VendaAtual : null, null, pessoaTitular, pagamentosJaRegistrados))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The effective date is the later of the picked date and the movement date plus the day
        /// count; for example, movement on the 1st, 10 days and a pick on the 5th give the 11th.
        /// </summary>
        private bool validarDataDeposito(ref string motivoRecusa) {
            DateTime dataDeposito = datePickerDataDeposito.SelectedDate.GetValueOrDefault().Date;

            if(Sistema.UltimoCaixa.DataMovimento.AddDays(Util.ToInt32(textBoxDiasDeposito.Text)) > dataDeposito)
                dataDeposito = Sistema.UltimoCaixa.DataMovimento.AddDays(Util.ToInt32(textBoxDiasDeposito.Text));
            
            Cheque cheque = ChequesEsperados[numeroChequeApresentado - 1];
            // A date already authorized for this cheque is accepted without prompts when the new
            // effective date is not later and not before the movement date.
            if(cheque.DataDepositoValidada >= dataDeposito && dataDeposito >= Sistema.UltimoCaixa.DataMovimento)
                return true;

            bool permissaoDataFutura = false;
            motivoRecusa = string.Empty;

            // A date before the movement date is refused with no option of authorization.
            if(dataDeposito < Sistema.UltimoCaixa.DataMovimento) {
                motivoRecusa = "A data para depósito não pode ser anterior à data de movimento do caixa atual";
                return false;
            } else if(tipoPagamentoCheque == TiposPagamentoCheque.Parcelamento || tipoPagamentoCheque == TiposPagamentoCheque.Entrada) {
                int diasPrazoMaximo = cheque.DataDepositoOriginal.Subtract(Sistema.UltimoCaixa.DataMovimento).Days;
                
                if(dataDeposito > cheque.DataDepositoOriginal) {
                    motivoRecusa = string.Format("A data para depósito não pode ser posterior a {0} ({1} dias)", cheque.DataDepositoOriginal.ToString("dd/MM/yyyy"), diasPrazoMaximo);
                    permissaoDataFutura = true;
                }
            } else if(tipoPagamentoCheque == TiposPagamentoCheque.AVista) {
                if(dataDeposito > Sistema.UltimoCaixa.DataMovimento.AddYears(1))
                    motivoRecusa = "A data para depósito deve estar dentro do período de um ano, a partir da data de movimento do caixa atual";
            }

            // Profile value "n" removes the password release in every mode.
            if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUEVALIDACOES_LIBERARDATAS) == "n")
                permissaoDataFutura = false;

            if(!Util.IsNullOrTrimEmpty(motivoRecusa)) {
                if(!permissaoDataFutura)
                    return false;

                // If the operator declines or the password fails, motivoRecusa is cleared so
                // callers do not show a second message.
                if(!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(motivoRecusa + "\r\n\r\nDeseja liberar esta data através da senha de um usuário autorizado?", TiposMensagem.Confirmacao)) {
                    motivoRecusa = string.Empty;
                    return false;
                }
                
                Data.Usuario usuarioLiberou = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Cheque com data posterior ao limite definido", PapeisUsuario.LiberarConsultaCheque);

                if(usuarioLiberou == null) {
                    motivoRecusa = string.Empty;
                    return false;
                }
                
                int idVenda = 0;

                if(Business.PDV.VendaAtual.Iniciada)
                    idVenda = Business.PDV.VendaAtual.Id;
                else if(Business.PDV.ReceitaAtual != null)
                    idVenda = Business.PDV.ReceitaAtual.Id;
                else if(Business.PDV.QuitacaoAtual != null)
                    idVenda = Business.PDV.QuitacaoAtual.Id;
                else if(Business.PDV.TrocaFormasPgtoAtual != null)
                    idVenda = Business.PDV.TrocaFormasPgtoAtual.Id;

                Auditoria.Registrar("Liberado cheque com data para " + dataDeposito.ToString("dd/MM/yyyy"), usuarioLiberou.Id, OperacoesTrilhaAuditoria.AutorizacaoPapelesUsuario, idVenda);

                if(Business.PDV.VendaAtual.Iniciada)
                    Business.PDV.VendaAtual.FuncoesLiberadasComSenha |= Data.Enum.FuncoesLiberadasComSenha.ChequeComDataPosteriorAoLimite;
            }

            // Records the accepted effective date so later checks reach the quick acceptance path
            // above.
            cheque.DataDepositoValidada = dataDeposito;
            return true;
        }

        /// <summary>
        /// Asks for confirmation, with "cheques" in the plural when the list holds more than one.
        /// </summary>
        private void barraBotoesOKCancelar_eventoCancelarClick() {
            if(!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja realmente cancelar o pagamento com cheque{0}?", ChequesEsperados.Count > 1 ? "s" : string.Empty), TiposMensagem.Confirmacao))
                return;

            CancelarClick.Invoke();
        }

        /// <summary>
        /// Validates the date first with its own message, then the whole form including the sum
        /// check, then captures the form and refreshes the totals before the per-cheque check.
        /// </summary>
        private void barraBotoesOKCancelar_eventoOKClick() {
            string motivoRecusa = string.Empty;
            if(!validarDataDeposito(ref motivoRecusa)) {
                if(!Util.IsNullOrTrimEmpty(motivoRecusa))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(motivoRecusa, TiposMensagem.Atencao);
                return;
            }

            if(!validarDadosTela(true))
                return;

            capturarDadosTela();

            acertarNavegacaoCheques();

            // Cheques loaded by preencherCamposTela and never validated since then block
            // confirmation.
            foreach(Cheque cheque in ChequesEsperados) {
                if(!cheque.ChequeValidado) {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, confira os dados de todos os cheques antes de confirmar", TiposMensagem.Exclamacao);
                    return;
                }
            }

            OKClick.Invoke();
        }

        private void datePickerDataDeposito_CalendarClosed(object sender, RoutedEventArgs e) {
            focarProximoCampoAposData();
        }

        /// <summary>
        /// Removes the shown cheque and moves the position back when it was the last one; deleting
        /// cheque 3 of 3 shows cheque 2 of 2.
        /// </summary>
        private void buttonExcluirCheque_Click(object sender, RoutedEventArgs e) {
            if(!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente excluir este cheque?", TiposMensagem.Confirmacao))
                return;

            ChequesEsperados.RemoveAt(numeroChequeApresentado - 1);

            if(ChequesEsperados.Count < numeroChequeApresentado)
                numeroChequeApresentado = ChequesEsperados.Count;

            preencherCamposTela();
            acertarNavegacaoCheques();

            focarPrimeiroCampoDisponivel();
        }
        
        /// <summary>
        /// Enter or Tab without modifiers processes the CMC7. An empty box either reports the
        /// mandatory rule or consults the titular and unlocks the manual fields; the key is not
        /// marked handled in the second case, so it goes on to the next field.
        /// </summary>
        private void textBoxCMC7_PreviewKeyDown(object sender, KeyEventArgs e) {
            if(e.KeyboardDevice.Modifiers == ModifierKeys.None && (e.Key == Key.Return || e.Key == Key.Tab)) {
                try {
                    string CMC7Cheque = textBoxCMC7.Text;

                    if(Util.IsNullOrTrimEmpty(CMC7Cheque)) {
                        textBlockErroCMC7.Visibility = Visibility.Collapsed;

                        if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_OBRIGARLEITURACMC7) == "s") {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A leitura ou digitação do CMC7 do cheque é obrigatória", TiposMensagem.Atencao);
                            e.Handled = true;
                        } else {
                            consultarSituacaoCheque();
                            habilitarCamposCheque(true);
                        }

                        return;
                    }

                    bool resetarCMC7_cheque7 = false;

                    // A 30-character reading gets delimiters inserted: "<", 8 characters, "<", 10
                    // characters, ">", 12 characters, ":", giving the 34 characters expected
                    // below.
                    if(CMC7Cheque.Length == 30) {
                        resetarCMC7_cheque7 = true;
                        CMC7Cheque = "<" + CMC7Cheque.Substring(0, 8) + "<" + CMC7Cheque.Substring(8, 10) + ">" + CMC7Cheque.Substring(18, 12) + ":";
                    }

                    // Bank fields are cleared before parsing so an unreadable CMC7 leaves them
                    // empty.
                    campoPesquisaBanco.LimparSelecao();
                    textBoxAgencia.Clear();
                    textBoxContaCorrente.Clear();
                    textBoxNumeroCheque.Clear();

                    // A valid line needs exactly 34 characters, no '?' and a pass from
                    // Util.ValidarCMC7.
                    bool cmc7Valido = CMC7Cheque.Length == 34 && CMC7Cheque.IndexOf('?') < 0;
                    if(cmc7Valido)
                        cmc7Valido = Util.ValidarCMC7(CMC7Cheque);

                    if(cmc7Valido) {
                        // The reformatted 34-character text is written back only when it is valid.
                        if(resetarCMC7_cheque7)
                            textBoxCMC7.Text = CMC7Cheque;

                        int codigoBanco = 0;
                        int numeroAgencia = 0;
                        int numeroConta = 0;
                        int numeroCheque = 0;

                        Util.ExtrairDadosCMC7(CMC7Cheque, ref codigoBanco, ref numeroAgencia, ref numeroConta, ref numeroCheque);

                        // The bank id extracted from the CMC7 must exist in the registry; if it
                        // does not, the method returns before marking the key handled.
                        Data.Banco banco = Business.Banco.RecuperarPorId(codigoBanco);

                        // banco
                        if(banco == null) {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse banco não está cadastrado no sistema (código " + codigoBanco.ToString() + ")", TiposMensagem.Informacao);

                            textBoxCMC7.SelectAll();
                            FocusHelper.Focus(textBoxCMC7);

                            return;
                        }
                        campoPesquisaBanco.AtribuirObjeto(banco);

                        // agência
                        textBoxAgencia.Text = numeroAgencia.ToString();

                        // conta
                        textBoxContaCorrente.Text = numeroConta.ToString();

                        // número do cheque
                        textBoxNumeroCheque.Text = numeroCheque.ToString();

                        textBlockErroCMC7.Visibility = Visibility.Collapsed;

                        // After a good read the manual fields are locked; under the CMC7 profile
                        // they are already locked.
                        if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_OBRIGARLEITURACMC7) != "s")
                            habilitarCamposCheque(false);
                        
                        consultarSituacaoCheque();

                        // Focus skips the name box when it is read-only because the titular is
                        // registered.
                        if(!textBoxNomeTitular.IsReadOnly)
                            FocusHelper.Focus(textBoxNomeTitular);
                        else
                            FocusHelper.Focus(textBoxObservacao);
                    } else {
                        textBlockErroCMC7.Visibility = Visibility.Visible;

                        textBoxCMC7.SelectAll();
                        FocusHelper.Focus(textBoxCMC7);

                        return;
                    }
                } catch {
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Editing the CMC7 or any bank field hides the CMC7 error marker.
        /// </summary>
        private void textBoxCMC7_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            textBlockErroCMC7.Visibility = Visibility.Collapsed;
        }

        private void textBoxCodigoBanco_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            textBlockErroCMC7.Visibility = Visibility.Collapsed;
        }

        private void textBoxAgencia_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            textBlockErroCMC7.Visibility = Visibility.Collapsed;
        }

        private void textBoxContaCorrente_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            textBlockErroCMC7.Visibility = Visibility.Collapsed;
        }

        private void textBoxNumeroCheque_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            textBlockErroCMC7.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shortcuts with no modifiers reuse the click handlers with null arguments: Esc cancels,
        /// F4 confirms when the bar shows shortcuts, and F3 opens details when the panel is
        /// visible. F7 deletes, and PageDown or PageUp move, only when the matching button is
        /// visible and enabled.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e) {
            if(e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                e.Handled = true;
                barraBotoesOKCancelar_eventoCancelarClick();
            } else if(barraBotoesOKCancelar.ApresentarTeclasAtalho && e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                e.Handled = true;
                barraBotoesOKCancelar_eventoOKClick();
            } else if(stackPanelResultadoConsulta.Visibility == Visibility.Visible && e.Key == Key.F3 && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                e.Handled = true;
                buttonDetalhesResultadoConsulta_Click(this, null);
            } else if(buttonExcluirCheque.Visibility == Visibility.Visible && buttonExcluirCheque.IsEnabled && e.Key == Key.F7 && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                e.Handled = true;
                buttonExcluirCheque_Click(this, null);
            } else if(buttonProximoCheque.Visibility == Visibility.Visible && buttonProximoCheque.IsEnabled && e.Key == Key.Next && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                e.Handled = true;
                buttonProximoCheque_Click(this, null);
            } else if(buttonChequeAnterior.Visibility == Visibility.Visible && buttonChequeAnterior.IsEnabled && e.Key == Key.Prior && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                e.Handled = true;
                buttonChequeAnterior_Click(this, null);
            }
        }

        /// <summary>
        /// Tab with any modifier, or Enter with none, validates the number; F2 opens the client
        /// search.
        /// </summary>
        private void maskedBoxCPF_CNPJ_Titular_PreviewKeyDown(object sender, KeyEventArgs e) {
            if(e.Key == Key.Tab || (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)) {
                validaCPFCNPJ(ref e);
            }
            if(e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                buttonPesquisaCliente_Click(maskedBoxCPF_CNPJ_Titular, null);
            }

        }

        /// <summary>
        /// Clears the current titular and name, then checks the format, sets the mask, checks the
        /// client with messages shown, stores a registered titular, and checks credit. Any failure
        /// marks the key handled so focus stays; e is null when called from the search button.
        /// </summary>
        private void validaCPFCNPJ(ref KeyEventArgs e) {
            ChequesEsperados[numeroChequeApresentado - 1].PessoaTitular = null;
            textBoxNomeTitular.Clear();
            bool pj = false;
            if(!analisarCPF_CNPJ(ref pj)) {
                if(e != null)  
                    e.Handled = true;
                return;
            }
            acertarMascaraCPF_CNPJ(pj);

            string mensagemErro = string.Empty;

            if(!consultarSituacaoCliente(true, ref mensagemErro)) {
                if(e != null)
                    e.Handled = true;
                return;
            }

            if(pessoaTitularCheque != null && pessoaTitularCheque.Id > 0)
                ChequesEsperados[numeroChequeApresentado - 1].PessoaTitular = pessoaTitularCheque;
            else
                ChequesEsperados[numeroChequeApresentado - 1].PessoaTitular = null;

            if(!validarDisponibilidadeSaldoCreditoCheque()) {
                if(e != null)
                    e.Handled = true;
                return;
            }

            if(pessoaTitularCheque != null && pessoaTitularCheque.Id > 0) {
                textBoxNomeTitular.Text = pessoaTitularCheque.Nome;
                habilitarCampo(textBoxNomeTitular, false);
            } else {
                habilitarCampo(textBoxNomeTitular, true);
            }
        }

        /// <summary>
        /// Besides being read-only, a disabled field leaves the tab order and cannot take focus, so
        /// keyboard navigation skips it.
        /// </summary>
        private void habilitarCampo(TextBox campo, bool habilitar) {
            campo.IsReadOnly = !habilitar;
            campo.IsTabStop = habilitar;
            campo.Focusable =habilitar;
            campo.IsReadOnlyCaretVisible = habilitar;
        }

        /// <summary>
        /// Reuses pessoaTitularCheque when it has a positive Id and the same digits. Otherwise it
        /// looks for a titular with that number on another cheque, then in the registry. Situation,
        /// credit-authorization and third-party rules are applied afterwards according to profiles.
        /// </summary>
        private bool consultarSituacaoCliente(bool apresentarMensagemErro, ref string mensagemErro) {
            mensagemErro = string.Empty;

            string cpfCnpj = Util.ObterApenasNumeros(maskedBoxCPF_CNPJ_Titular.Text);

            if(pessoaTitularCheque == null || pessoaTitularCheque.Id < 1 || Util.IsNullOrTrimEmpty(pessoaTitularCheque.NumeroCPFCNPJ) || Util.ObterApenasNumeros(pessoaTitularCheque.NumeroCPFCNPJ) != cpfCnpj) {
                pessoaTitularCheque = null;

                foreach(Cheque cheque in ChequesEsperados) {
                    if(cheque.PessoaTitular != null && cheque.PessoaTitular.NumeroCPFCNPJ == cpfCnpj) {
                        pessoaTitularCheque = cheque.PessoaTitular;
                        break;
                    }
                }
                
                if(pessoaTitularCheque == null) {
                    bool pj = false;
                    IList<ClassesPessoa> classesPessoaIgnorar = new List<Data.Enum.ClassesPessoa>() { ClassesPessoa.Cliente, ClassesPessoa.Conveniado };
                    pessoaTitularCheque = Business.Pessoa.RecuperarPorCPF_CNPJ(cpfCnpj, out pj, classesPessoaIgnorar, false);

                    if(pessoaTitularCheque != null && pessoaTitularCheque.Id > 0) {
                        Data.Cliente clienteValidarSituacao = null;
                        Data.Conveniado conveniadoValidarSituacao = null;
                        // A conveniado is checked through its conveniador client. A failed or
                        // blocked result returns false without setting mensagemErro.
                        if(pessoaTitularCheque is Data.Cliente)
                            clienteValidarSituacao = pessoaTitularCheque as Data.Cliente;
                        else if(pessoaTitularCheque is Data.Conveniado) {
                            conveniadoValidarSituacao = pessoaTitularCheque as Data.Conveniado;
                            clienteValidarSituacao = conveniadoValidarSituacao.Conveniador as Data.Cliente;
                        }

                        if(clienteValidarSituacao != null) {
                            bool exibirSenhaClienteBloqueadoTravado = false;
                            bool bloqueado = false;
                            bool bloqueadoTravado = false;

                            if(!Business.Cliente.ValidarSelecaoClienteConveniadoVeiculo(clienteValidarSituacao, conveniadoValidarSituacao, null, conveniadoValidarSituacao != null ? TiposEntidadePesquisada.Conveniado : TiposEntidadePesquisada.Cliente, false, out exibirSenhaClienteBloqueadoTravado, out bloqueado, out bloqueadoTravado, FinalidadesValidacaoCliente.RecebimentoPagamento) || bloqueado)
                                return false;
                        }
                    }
                }

                // A person without a positive Id counts as unregistered.
                if(pessoaTitularCheque != null && !(pessoaTitularCheque.Id > 0))
                    pessoaTitularCheque = null;

                // Loads pending cheques and balance once per person, and only when there is no
                // responsible person and the titular has a cheque credit limit.
                if(pessoaResponsavelOperacao == null && pessoaTitularCheque != null && pessoaTitularCheque.ParametroLimiteCreditoCheque > 0 && !pessoaTitularCheque.SaldoCreditoChequeConsultado)
                    Business.Cheque.RecuperarChequesPendentesESaldo(ref pessoaTitularCheque);
            }

            // Bloqueia estar autorizado a receber com cheque
            if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_TODOS_OS_TITULARES_SERAO_CADASTRADOS_NO_SISTEMA) == "n") {
                if(pessoaTitularCheque == null) {
                    mensagemErro = "O titular do cheque deve ser um cliente cadastrado no sistema.";
                    if(apresentarMensagemErro)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Atencao);
                    return false;
                }
            } 

            // Bloqueia autorizado a comprar
            if(pessoaTitularCheque != null && (!pessoaTitularCheque.SituacaoCreditoAutorizado && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CREDITO_PERMITIRCOMPRANOCREDIARIOBLOQUEADO) == "n")) {
                mensagemErro = "O cliente titular do cheque (" + pessoaTitularCheque.Codigo.ToString() + " - " + pessoaTitularCheque.Nome + ") não está autorizado a efetuar compras.";
                if(apresentarMensagemErro)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Atencao);
                return false;
            }

            // Bloqueia permitiu
            if((pessoaTitularCheque == null || pessoaTitularCheque.LerParametro((int)ParametrosPessoa.PermiteChequePessoaDiferente) != "s") && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CHEQUES_PERMITIR_CHEQUE_CPFDIFERENTECADASTRADO) == "n") {
                bool venda = Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Iniciada && Business.PDV.VendaAtual.ClientePrecoEspecial != null && Business.PDV.VendaAtual.ClientePrecoEspecial.Id > 0 && Util.IsNullOrTrimEmpty(Business.PDV.VendaAtual.ClientePrecoEspecial.NumeroCPFCNPJ);
                if(!venda) {
                    if(pessoaResponsavelOperacao != null && pessoaResponsavelOperacao.Id > 0) {
                        if(Util.IsNullOrTrimEmpty(pessoaResponsavelOperacao.NumeroCPFCNPJ) || pessoaResponsavelOperacao.NumeroCPFCNPJ != cpfCnpj || (pessoaTitularCheque != null && pessoaResponsavelOperacao.Id != pessoaTitularCheque.Id)) {
                            mensagemErro = "O titular do cheque deve ser o mesmo cliente identificado anteriormente nesta venda.\r\nO recebimento de cheques de terceiros não está autorizado.";
                            if(apresentarMensagemErro)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Atencao);
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Skips the consultation and hides the panel when no digits are typed. A non-Branco result
        /// for the same CPF/CNPJ on any cheque is reused; only otherwise is
        /// Business.Cheque.ConsultarCheque called, with its returned-cheque notes shown in a grid.
        /// </summary>
        private void consultarSituacaoCheque() {
            string cpf_cnpj = Util.ObterApenasNumeros(maskedBoxCPF_CNPJ_Titular.Text);

            if(Util.IsNullOrTrimEmpty(cpf_cnpj)) {
                acertarVisualizacaoResultadoConsulta(null);
                return;
            }

            RetornoConsultaCheque retornouConsulta = null;

            foreach(Cheque chequeConsultado in ChequesEsperados) {
                if(chequeConsultado.RetornoConsulta == null || chequeConsultado.RetornoConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.Branco)
                    continue;
                
                if(chequeConsultado.RetornoConsulta.CPF_CNPJ == cpf_cnpj) {
                    retornouConsulta = chequeConsultado.RetornoConsulta;
                    break;
                }
            }
            
            if(retornouConsulta == null) {
                string CMC7Cheque = textBoxCMC7.Text;
                DateTime dataDeposito = datePickerDataDeposito.SelectedDate.GetValueOrDefault().Date;
                double valorCheque = Util.ToDouble(textBoxValorCheque.Text);

                retornouConsulta = Business.Cheque.ConsultarCheque(pessoaTitularCheque, cpf_cnpj, pessoaResponsavelOperacao, Sistema.UltimoCaixa.ResponsavelAtual, dataDeposito, valorCheque, CMC7Cheque);
                
                List<ChequeDevolvido> mensagensOperador = new List<ChequeDevolvido>();
                if(retornouConsulta.ChequesDevolvidos != null) {
                    foreach(ChequeDevolvido chequeDevolvido in retornouConsulta.ChequesDevolvidos) {
                        if(Util.IsNullOrTrimEmpty(chequeDevolvido.MensagemOperador))
                            continue;
                        
                        mensagensOperador.Add(chequeDevolvido);
                    }

                    if(mensagensOperador.Count > 0) {
                        List<Data.Interfaces.ColunaGridSelecao> colunasCheques = new List<Data.Interfaces.ColunaGridSelecao>();
                        colunasCheques.Add(new Data.Interfaces.ColunaGridSelecao() { Descricao = "Número", Propriedade = "NumeroCheque", TipoCampo = Data.Enum.TiposCampoPesquisa.Texto, LarguraMinima = 60 });
                        colunasCheques.Add(new Data.Interfaces.ColunaGridSelecao() { Descricao = "Mensagem ao Operador", Propriedade = "MensagemOperador", TipoCampo = Data.Enum.TiposCampoPesquisa.Nenhum, LarguraMinima = 170 });
                        colunasCheques.Add(new Data.Interfaces.ColunaGridSelecao() { Descricao = "Valor (R$)", Propriedade = "Valor", TipoCampo = Data.Enum.TiposCampoPesquisa.NumeroDouble, LarguraMinima = 70 });
                        colunasCheques.Add(new Data.Interfaces.ColunaGridSelecao() { Descricao = "Motivo", Propriedade = "Alineas.Descricao", TipoCampo = Data.Enum.TiposCampoPesquisa.Texto, LarguraMinima = 60 });

                        // One note gives "Cheque Devolvido - Mensagem ao Operador"; several give
                        // "Cheques Devolvidos - Mensagens ao Operador".
                        string labelLista = string.Format("Cheque{0} Devolvido{0} - Mensage{1} ao Operador", mensagensOperador.Count > 1 ? "s" : string.Empty, mensagensOperador.Count > 1 ? "ns" : "m");

                        CacheDados.ComunicacaoUsuario.ApresentarGridInformativo(labelLista, colunasCheques, mensagensOperador, null);
                    }
                }
            }

            // The result and digits are stored on the current cheque, which lets the occurrence
            // scan in validarDadosTela and later lookups reuse them.
            ChequesEsperados[numeroChequeApresentado - 1].CPF_CNPJ_Titular = cpf_cnpj;
            ChequesEsperados[numeroChequeApresentado - 1].RetornoConsulta = retornouConsulta;

            acertarVisualizacaoResultadoConsulta(retornouConsulta);
        }

        /// <summary>
        /// Hides the panel for a missing or Branco result. A Consta or external occurrence shows
        /// red CONSTA, which outranks ERRO. NadaConsta is green and NaoConsta goldenrod with the
        /// same text; other results leave the previous text.
        /// </summary>
        private void acertarVisualizacaoResultadoConsulta(RetornoConsultaCheque retornoConsulta) {
            if(retornoConsulta == null || retornoConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.Branco) {
                stackPanelResultadoConsulta.Visibility = Visibility.Hidden;
            } else {
                textBlockTituloResultadoConsulta.Text = "Consulta (ID " + retornoConsulta.IdConsulta.ToString() + ")";
                stackPanelResultadoConsulta.Visibility = Visibility.Visible;

                if(retornoConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.Consta || retornoConsulta.ConsultaServicoExternoRetornouOcorrencia) {
                    textBlockResultadoConsulta.Text = "CONSTA";
                    textBlockResultadoConsulta.Foreground = Brushes.Red;
                } else if(retornoConsulta.ErroConsultaServicoExterno) {
                    textBlockResultadoConsulta.Text = "ERRO";
                    textBlockResultadoConsulta.Foreground = Brushes.Red;
                } else if(retornoConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.NadaConsta) {
                    textBlockResultadoConsulta.Text = "NADA CONSTA";
                    textBlockResultadoConsulta.Foreground = Brushes.Green;
                } else if(retornoConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.NaoConsta) {
                    textBlockResultadoConsulta.Text = "NADA CONSTA";
                    textBlockResultadoConsulta.Foreground = Brushes.Goldenrod;
                }
            }
        }

        private void acertarMascaraCPF_CNPJ(bool pj) {
            if(pj)
                maskedBoxCPF_CNPJ_Titular.Mask = "99,999,999/9999-99";
            else
                maskedBoxCPF_CNPJ_Titular.Mask = "999,999,999-99";
        }

        /// <summary>
        /// Same CPF-first test as acatarCPF_CNPJ_Venda, but it reports empty or invalid input to
        /// the operator; pj comes out true only for a valid CNPJ.
        /// </summary>
        private bool analisarCPF_CNPJ(ref bool pj) {
            string cpf_cnpj = maskedBoxCPF_CNPJ_Titular.Text;

            pj = false;

            if(Util.IsNullOrTrimEmpty(cpf_cnpj)) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É obrigatória a informação do CPF ou CNPJ do titular do cheque", TiposMensagem.Exclamacao);
                return false;
            } else if(Util.CPFValido(cpf_cnpj))
                return true;
            else if(Util.CNPJValido(cpf_cnpj)) {
                pj = true;
                return true;
            } else {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF ou CNPJ informado é inválido", TiposMensagem.Atencao);
                return false;
            }
        }

        /// <summary>
        /// The mask is removed whenever the box gains or loses focus; only acertarMascaraCPF_CNPJ
        /// applies it again.
        /// </summary>
        private void maskedBoxCPF_CNPJ_Titular_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            maskedBoxCPF_CNPJ_Titular.Mask = string.Empty;
        }

        /// <summary>
        /// Ticking "print all" ticks and locks the current cheque's box, and unticking unticks and
        /// unlocks it. Other cheques are ticked as they are shown, through acertarNavegacaoCheques.
        /// </summary>
        private void checkBoxImprimirTodosCheques_Changed(object sender, RoutedEventArgs e) {
            CheckBox checkBox = sender as CheckBox;
            imprimirTodosCheques = checkBox.IsChecked.GetValueOrDefault();
            if(imprimirTodosCheques) {
                checkBoxImprimirEsteCheque.IsChecked = true;
                checkBoxImprimirEsteCheque.IsEnabled = false;
            } else {
                checkBoxImprimirEsteCheque.IsChecked = false;
                checkBoxImprimirEsteCheque.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reports when the current cheque has no consultation yet; otherwise raises the event with
        /// the responsible-first person and CPF/CNPJ.
        /// </summary>
        private void buttonDetalhesResultadoConsulta_Click(object sender, RoutedEventArgs e) {
            if(ChequesEsperados[numeroChequeApresentado - 1].RetornoConsulta == null) {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem detalhes da consulta para serem exibidos.", TiposMensagem.Exclamacao);
                return;
            }

            EventoBotaoDetalhesConsultaClick(ChequesEsperados[numeroChequeApresentado - 1].RetornoConsulta, pessoaResponsavelOperacao != null ? pessoaResponsavelOperacao : pessoaTitularCheque, pessoaResponsavelOperacao != null && !Util.IsNullOrTrimEmpty(pessoaResponsavelOperacao.NumeroCPFCNPJ) ? pessoaResponsavelOperacao.NumeroCPFCNPJ : ChequesEsperados[numeroChequeApresentado - 1].CPF_CNPJ_Titular);
        }

        /// <summary>
        /// Enter in the date picker keeps the date and moves on; the validation runs only through
        /// SelectedDateChanged.
        /// </summary>
        private void datePickerDataDeposito_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if(e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None) {
                e.Handled = true;
                focarProximoCampoAposData();
            }
        }

        /// <summary>
        /// Raises the search event, which may fill the CPF/CNPJ box, then validates the box with no
        /// key event and sends focus to the CMC7.
        /// </summary>
        private void buttonPesquisaCliente_Click(object sender, RoutedEventArgs e) {
            PesquisaEventArgs pesquisaEventArgs = new PesquisaEventArgs();

            this.eventoPesquisaClienteAcionada(pesquisaEventArgs);
            KeyEventArgs eventArgs = null;
            validaCPFCNPJ(ref eventArgs);

            FocusHelper.Focus(textBoxCMC7);
        }

        /// <summary>
        /// Validates and captures the shown cheque, then jumps to a new cheque at the end; in
        /// AVista it is appended with the remaining value. Only titular data is copied, taken from
        /// the cheque being left.
        /// </summary>
        private void buttonAdicionarCheque_Click(object sender, RoutedEventArgs e) {
            if(!validarDadosTela(false))
                return;

            capturarDadosTela();

            int numeroChequeOrigem = numeroChequeApresentado;
            numeroChequeApresentado = ChequesEsperados.Count + 1;

            if(numeroChequeApresentado > ChequesEsperados.Count && tipoPagamentoCheque == TiposPagamentoCheque.AVista) {
                double valorTotalCheques = 0;

                foreach(Cheque cheque in ChequesEsperados)
                    valorTotalCheques = Math.Round(valorTotalCheques + cheque.Valor, 2);

                valorRestanteCheques = Math.Round(valorEsperado - valorTotalCheques, 2);

                incluirCheque(valorRestanteCheques);
            }

            Cheque chequesIncluido = ChequesEsperados[ChequesEsperados.Count - 1];

            chequesIncluido.CPF_CNPJ_Titular = Util.ObterApenasNumeros(ChequesEsperados[numeroChequeOrigem - 1].CPF_CNPJ_Titular);
            chequesIncluido.NomeTitular = ChequesEsperados[numeroChequeOrigem - 1].NomeTitular;
            chequesIncluido.PessoaTitular = ChequesEsperados[numeroChequeOrigem - 1].PessoaTitular;

            preencherCamposTela();
            acertarNavegacaoCheques();
            focarPrimeiroCampoDisponivel();
        }

        private void maskedBoxCPF_CNPJ_Titular_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
            maskedBoxCPF_CNPJ_Titular.Mask = string.Empty;
        }
    }
}
