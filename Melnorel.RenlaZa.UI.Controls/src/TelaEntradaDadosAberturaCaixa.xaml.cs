/*
 * Collects the movement date, shift, initial change and responsible employee, either to open a new
 * cash register or to enter one that is already open. The constructor reads the last register and
 * chooses one of three setups: none, open or otherwise. Each choice fixes which fields are
 * editable and what gets suggested. Every date change goes through validarDataMovimento, and a
 * rejected date is reset to the date suggested at construction. OK runs in stages: it validates,
 * reveals employee identification, asks for confirmation, and then raises EventoOK. The host
 * window forwards keystrokes through TratarTeclaPressionada.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Data = Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaEntradaDadosAberturaCaixa : UserControl
    {
        #region Declarações

        /// <summary>
        /// The field initializer reads the last register once, before the constructor body runs.
        /// Every later check uses this snapshot.
        /// </summary>
        private Data.Caixa ultimoCaixa = Sistema.UltimoCaixa;
        private DateTime ultimaDataSelecionada = DateTime.MinValue;
        private DateTime dataSugeridaOriginal = DateTime.MinValue;

        #endregion


        #region Construtor
        public TelaEntradaDadosAberturaCaixa()
        {
            InitializeComponent();

            // Stays false in the designer, so no profile is read at design time.
            var usuarioFechaCaixaProximoDia = false;
            controleIdentificacaoPessoa.DigitacaoSenha = false;
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // The profile value "s" allows a register to be opened with the next day's date
                // late at night, in the last branch below.
                usuarioFechaCaixaProximoDia = (Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CaixaDiferenteDia) == "s");
                // The profile value "1" switches identification to password entry. Otherwise the
                // employee is chosen through a search screen.
                controleIdentificacaoPessoa.DigitacaoSenha = (Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdentificacaoFuncionarioCaixa) == "1");
            }

            controleIdentificacaoPessoa.ClassePessoa = ClassesPessoa.Funcionario;
            controleIdentificacaoPessoa.MostrarListaSugestoesSelecoesAnteriores = false;

            // Selecting a person feeds straight into the OK sequence, so identification completes
            // the form.
            controleIdentificacaoPessoa.EventoPessoaSelecionada += new ControleIdentificacaoPessoa.DelegateEventoPessoaSelecionada(controleIdentificacaoPessoa_EventoPessoaSelecionada);

            if (controleIdentificacaoPessoa.DigitacaoSenha)
            {
                this.textBlockOperacao.Text = "Digite a senha do funcionário responsável pelo caixa";
            }
            else
            {
                this.textBlockOperacao.Text = "Selecione o funcionário responsável pelo caixa";

                controleIdentificacaoPessoa.MetodoPesquisa = new ControleIdentificacaoPessoa.DelegateMetodoPesquisa(Funcionario.SelecionarGridPesquisa);
                controleIdentificacaoPessoa.PermitirPesquisa = true;
                controleIdentificacaoPessoa.TextoInstrucaoTelaPesquisa = "Selecione o funcionário responsável pelo caixa";
                controleIdentificacaoPessoa.TipoRegistroSelecao = TiposRegistroSelecao.Funcionarios;
                controleIdentificacaoPessoa.TituloTelaPesquisa = Util.ApplicationName;
            }

            // The calendar shows 30 days either side of today. validarDataMovimento narrows the
            // range further, to 5 days back and at most tomorrow.
            datePickerDataMovimento.DisplayDateStart = DateTime.Today.AddDays(-30);
            datePickerDataMovimento.DisplayDateEnd = DateTime.Today.AddDays(30);

            // With no previous register, the date starts at today, the shift at 1 and the change
            // at 0,00. The change panel is hidden and focus goes to the date.
            if (ultimoCaixa == null)
            {
                datePickerDataMovimento.SelectedDate = DateTime.Today;
                sugerirTurnoETrocoInicial(null);
                stackPanelTrocoInicial.Visibility = Visibility.Collapsed;
                FocusHelper.Focus(this.datePickerDataMovimento);
            }
            else if (ultimoCaixa.Status == TiposStatusCaixa.Aberto)
            {
                datePickerDataMovimento.SelectedDate = ultimoCaixa.DataMovimento;
                sugerirTurnoETrocoInicial(null);
                datePickerDataMovimento.IsEnabled = false;
                datePickerDataMovimento.Focusable = false;
                datePickerDataMovimento.IsTabStop = false;
                textBoxTurno.IsReadOnly = true;
                textBoxTurno.Focusable = false;
                textBoxTurno.IsTabStop = false;
                stackPanelTrocoInicial.Visibility = Visibility.Collapsed;
                this.aguardarIdentificacaoFuncionario();
            }
            else
            {
                DateTime dataMovimento = DateTime.Today;
                // Example: at 23:15, with the profile enabled, the date becomes tomorrow and the
                // picker is locked. At 22:59 it stays today and remains editable.
                if (DateTime.Now.Hour >= 23 && usuarioFechaCaixaProximoDia)
                {
                    dataMovimento = DateTime.Today.AddDays(1);
                    datePickerDataMovimento.IsEnabled = false;
                    datePickerDataMovimento.Focusable = false;
                    datePickerDataMovimento.IsTabStop = false;
                }

                datePickerDataMovimento.SelectedDate = dataMovimento.Date;
                sugerirTurnoETrocoInicial(null);
                textBoxTurno.IsReadOnly = true;
                textBoxTurno.Focusable = false;
                textBoxTurno.IsTabStop = false;
                stackPanelTrocoInicial.Visibility = Visibility.Visible;
            }

            // Captured after the branch, so every later revert returns to this suggested date
            // rather than to DateTime.MinValue.
            dataSugeridaOriginal = datePickerDataMovimento.SelectedDate.GetValueOrDefault().Date;

            // The delegate is kept in a field so that retornarDataSugeridaOriginal can detach and
            // re-attach the same instance. It is subscribed last, so the SelectedDate assignments
            // above run no validation.
            handlerDateChanged = datePickerDataMovimento_SelectedDateChanged;
            datePickerDataMovimento.SelectedDateChanged += handlerDateChanged;
        }

        private void controleIdentificacaoPessoa_EventoPessoaSelecionada(Data.Pessoa pessoa)
        {
            // A person that is not a Funcionario yields null here. The OK sequence then asks the
            // identification control again instead of confirming.
            FuncionarioResponsavel = pessoa as Data.Funcionario;

            barraBotoesOKCancelar_eventoOKClick();
        }

        #endregion


        #region Métodos Privados

        private void sugerirTurnoETrocoInicial(short? proximoTurnoValidado)
        {
            if (ultimoCaixa != null)
            {
                // An open register only reports its own shift, and its change is shown as zero.
                if (ultimoCaixa.Status == TiposStatusCaixa.Aberto)
                {
                    textBoxTurno.Text = ultimoCaixa.Turno.ToString();
                    textBoxTrocoInicial.Text = "0,00";
                }
                else
                {
                    var dataMovimento = datePickerDataMovimento.SelectedDate.GetValueOrDefault().Date;
                    // Without a shift already validated by the caller, the next shift for the date
                    // and terminal is queried. If that shift is not valid, the lookup moves to the
                    // next day with shift 1. This moves only the local date used to import the
                    // change; the picker keeps its date.
                    if (proximoTurnoValidado == null)
                    {
                        proximoTurnoValidado = Business.Caixa.ObterProximoTurno(dataMovimento, Sistema.NumeroTerminal);
                        if (!Business.Caixa.ValidarTurno((short)proximoTurnoValidado))
                        {
                            dataMovimento = dataMovimento.AddDays(1);
                            proximoTurnoValidado = 1;
                        }
                    }

                    textBoxTurno.Text = proximoTurnoValidado.ToString();
                    // The initial change is taken from the last register's final change and is
                    // locked against editing.
                    textBoxTrocoInicial.Text = Business.Caixa.ImportarTrocoFinalUltimoCaixa(dataMovimento).ToString("0.00");
                    textBoxTrocoInicial.IsReadOnly = true;
                    textBoxTrocoInicial.Focusable = false;
                    textBoxTrocoInicial.IsTabStop = false;
                    FocusHelper.Focus(this.datePickerDataMovimento);
                }
            }
            else
            {
                // With no previous register, the first shift and zero change are suggested.
                textBoxTurno.Text = "1";
                textBoxTrocoInicial.Text = "0,00";
            }
        }

        private void datePickerDataMovimento_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Enter is intercepted. Marking it handled keeps the DatePicker from
            // acting on it, and then the typed date is either accepted and focus moves on, or
            // reverted.
            if ((e.Key == Key.Return) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                e.Handled = true;
                short proximoTurno = 0;
                if (validarDataMovimento(out proximoTurno))
                    focarProximoCampoAposData();
                else
                    retornarDataSugeridaOriginal();
            }
        }

        private void retornarDataSugeridaOriginal()
        {
            // Detaching first keeps the reset from re-entering
            // datePickerDataMovimento_SelectedDateChanged and validating the restored date again.
            // After re-attaching, suggestions are recomputed for that date.
            datePickerDataMovimento.SelectedDateChanged -= handlerDateChanged;
            datePickerDataMovimento.SelectedDate = dataSugeridaOriginal.Date;
            datePickerDataMovimento.SelectedDateChanged += handlerDateChanged;
            sugerirTurnoETrocoInicial(null);
        }

        private bool validarDataMovimento(out short proximoTurno)
        {
            proximoTurno = 0;

            DateTime dataMovimento;
            // Parses the picker's Text with the current culture's short date pattern, so a date
            // typed but not yet committed to SelectedDate is still checked. Text that does not
            // parse is rejected before any other rule.
            if (!DateTime.TryParseExact(datePickerDataMovimento.Text,
                System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern,
                null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dataMovimento))
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Data inválida");
                return false;
            }

            // Caixa deverá ser maior OU IGUAL a 5 dias
            if (ultimoCaixa == null || ultimoCaixa.Status != TiposStatusCaixa.Aberto)
            {
                // Se caixa estivesse aberto, validar sem considerar 5 dias, pois nesse caso seria sempre igual a data do ultimo caixa
                if (dataMovimento < DateTime.Today.AddDays(-5))
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido abrir o caixa com data passada há mais de 5 (cinco) dias");
                    return false;
                }
            }
            if (ultimoCaixa != null)
            {
                // After a closed register, the new date may equal its date but not precede it.
                if (ultimoCaixa.Status == TiposStatusCaixa.Fechado)
                {
                    if (dataMovimento.Date < ultimoCaixa.DataMovimento.Date)
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data não pode ser anterior à data de movimento do último caixa fechado (" + ultimoCaixa.DataMovimento.ToString("dd/MM/yyyy") + ")");
                        return false;
                    }
                }
            }



            // Any date past tomorrow is rejected. Tomorrow is accepted only when Hour is 18 or
            // more: rejected at 17:59, allowed at 18:00.
            if (dataMovimento > DateTime.Today.AddDays(1) || (dataMovimento == DateTime.Today.AddDays(1) && DateTime.Now.Hour < 18))
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Neste momento, não é possível abrir o caixa com a data de movimento posterior à data atual." +
                    "\r\nApós as 18:00hs será permitido abrir o caixa com a data de amanhã (" + DateTime.Today.AddDays(1).ToString("dd/MM/yyyy") + ")");
                return false;
            }

            // proximoTurno is returned even when no register exists. Whether it is a valid shift
            // is checked only after a closed register, and on failure it is reset to 0.
            proximoTurno = Business.Caixa.ObterProximoTurno(dataMovimento, Sistema.NumeroTerminal);
            if (ultimoCaixa != null && ultimoCaixa.Status == TiposStatusCaixa.Fechado && !Business.Caixa.ValidarTurno(proximoTurno))
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Na data informada, todos os turnos já foram encerrados.");
                proximoTurno = 0;
                return false;
            }

            return true;
        }

        private void focarProximoCampoAposData()
        {
            // Focus goes to the first of shift or change that accepts input. When neither does,
            // the form moves on to employee identification.
            if (textBoxTurno.IsEnabled && !textBoxTurno.IsReadOnly)
                FocusHelper.Focus(textBoxTurno);
            else if (textBoxTrocoInicial.IsEnabled && !textBoxTrocoInicial.IsReadOnly)
                FocusHelper.Focus(textBoxTrocoInicial);
            else
                this.aguardarIdentificacaoFuncionario();
        }

        #endregion


        #region Eventos

        public delegate void DelegateEventoOK();
        public event DelegateEventoOK EventoOK;

        /// <summary>
        /// On the first press the identification control is still hidden, so it is revealed and
        /// nothing else happens. On a later press without an employee, Enter is simulated in that
        /// control. Its selection event then calls this method again, and the message for the
        /// operator is finally built.
        /// </summary>
        private void barraBotoesOKCancelar_eventoOKClick()
        {
            if (!validarDadosCaixa())
            {
                // Clears any employee chosen earlier, so a rejected date does not carry a stale
                // selection into the next attempt.
                FuncionarioResponsavel = null;
                return;
            }

            if (this.controleIdentificacaoPessoa.Visibility == Visibility.Collapsed)
            {
                this.aguardarIdentificacaoFuncionario();
                return;
            }

            if (FuncionarioResponsavel == null)
            {
                this.controleIdentificacaoPessoa.SimularTeclaEnter();
                return;
            }

            // Opening a new register confirms date, shift, change and responsible employee. The
            // change appears only when greater than zero, so 0,00 is omitted.
            if (ultimoCaixa == null || ultimoCaixa.Status == TiposStatusCaixa.Fechado)
            {
                string mensagemOperador = string.Empty;
                mensagemOperador += "Data de Movimento: " + this.DataMovimento.ToString("dd/MM/yyyy") + "\r\n";
                mensagemOperador += "Turno: " + this.Turno.ToString() + "\r\n";
                if (this.TrocoInicial > 0)
                    mensagemOperador += "Troco Inicial: " + this.TrocoInicial.ToString("c") + "\r\n";
                mensagemOperador += "Responsável: " + FuncionarioResponsavel.Codigo.ToString() + " - " + FuncionarioResponsavel.Nome + "\r\n";
                mensagemOperador += "\r\nConfirma a abertura desse caixa?";

                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemOperador, TiposMensagem.Pergunta))
                    return;
            }
            else
            {
                string mensagemOperador = string.Empty;
                mensagemOperador += "Data de Movimento: " + DataMovimento.ToString("dd/MM/yyyy") + "\r\n";
                mensagemOperador += "Turno: " + this.Turno.ToString() + "\r\n";
                mensagemOperador += "Funcionário: " + FuncionarioResponsavel.Codigo.ToString() + " - " + FuncionarioResponsavel.Nome + "\r\n";
                mensagemOperador += "\r\nConfirma a entrada no caixa?";

                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemOperador, TiposMensagem.Pergunta))
                    return;

                // This reminder appears only after the operator confirms entry into a register
                // whose date is before today.
                if (DataMovimento < DateTime.Today)
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Você está entrando em um caixa de uma data passada." +
                        "\r\nNão se esqueça de fechar e reabrir o caixa antes de iniciar as vendas.");
            }

            this.EventoOK();
        }

        /// <summary>
        /// Locks date, shift and change so they cannot be altered while the employee is identified.
        /// For an open register, the code of the responsible employee with the latest
        /// DataHoraEntradaCPU is pre-filled.
        /// </summary>
        private void aguardarIdentificacaoFuncionario()
        {
            datePickerDataMovimento.IsEnabled = false;
            datePickerDataMovimento.Focusable = false;
            datePickerDataMovimento.IsTabStop = false;
            textBoxTurno.IsReadOnly = true;
            textBoxTurno.Focusable = false;
            textBoxTurno.IsTabStop = false;
            textBoxTrocoInicial.IsReadOnly = true;
            textBoxTrocoInicial.Focusable = false;
            textBoxTrocoInicial.IsTabStop = false;

            if (ultimoCaixa != null)
            {
                if (ultimoCaixa.Status == TiposStatusCaixa.Aberto && !Util.IsNullOrEmpty(ultimoCaixa.ResponsaveisCaixa))
                    this.controleIdentificacaoPessoa.SugerirCodigo(ultimoCaixa.ResponsaveisCaixa.OrderByDescending(r => r.DataHoraEntradaCPU).First().Funcionario.Codigo);
            }

            this.controleIdentificacaoPessoa.Visibility = Visibility.Visible;
            this.textBlockOperacao.Visibility = Visibility.Visible;
            this.controleIdentificacaoPessoa.SetFocus();
        }

        private bool validarDadosCaixa()
        {
            short proximoTurno = 0;
            if (!validarDataMovimento(out proximoTurno))
            {
                // A failed check resets the date to the original suggestion and returns focus to
                // the picker.
                retornarDataSugeridaOriginal();
                FocusHelper.Focus(this.datePickerDataMovimento);
                return false;
            }

            return true;
        }

        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;

        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            this.EventoCancelar();
        }

        public DateTime DataMovimento
        {
            // Returns default(DateTime) when the picker has no selection.
            get { return datePickerDataMovimento.SelectedDate.GetValueOrDefault(); }
        }

        public Data.Funcionario FuncionarioResponsavel { get; set; }

        public int Turno
        {
            get { return textBoxTurno.Text.ToInt32(); }
        }

        public Double TrocoInicial
        {
            get { return textBoxTrocoInicial.Text.ToDouble(); }
        }


        #endregion


        #region Eventos

        private EventHandler<SelectionChangedEventArgs> handlerDateChanged;
        /// <summary>
        /// The validated shift is passed on so that suggestions do not query it again. An invalid
        /// date is reverted instead.
        /// </summary>
        private void datePickerDataMovimento_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            short proximoTurno = 0;
            if (!validarDataMovimento(out proximoTurno))
            {
                retornarDataSugeridaOriginal();
                FocusHelper.Focus(datePickerDataMovimento);
                return;
            }

            sugerirTurnoETrocoInicial(proximoTurno);
        }

        #endregion


        #region Métodos Públicos

        public void AcionarBotaoOK()
        {
            this.barraBotoesOKCancelar_eventoOKClick();
        }

        public void AcionarBotaoCancelar()
        {
            this.barraBotoesOKCancelar_eventoCancelarClick();
        }

        /// <summary>
        /// While identification is visible, that control gets the key first and stops processing if
        /// it consumes it. Otherwise the OK/Cancel bar checks its shortcuts, and handled reports
        /// the result.
        /// </summary>
        public bool TratarTeclaPressionada(KeyEventArgs e, PresentationSource presentationSource, ref bool handled)
        {
            if (this.controleIdentificacaoPessoa.IsVisible)
            {
                if (this.controleIdentificacaoPessoa.TratarTeclaPressionada(e, presentationSource, ref handled))
                    return true;
            }

            handled = barraBotoesOKCancelar.TratarTeclaAtalho(e);

            return handled;
        }

        public void LiberarBotaoTecladoNumerico(Key key, ModifierKeys modifierKeys)
        {
            // Numeric keypad releases matter only while the identification control is visible.
            if (!this.controleIdentificacaoPessoa.IsVisible)
                return;

            this.controleIdentificacaoPessoa.LiberarBotaoTecladoNumerico(key, modifierKeys);
        }

        #endregion
    }
}
