/*
 * Collects a start and an end date for a range and reports the result to the host through two
 * events. Before the control loads, the host may set DataInicial, DataFinal and Instrucao. On
 * load, any date left unset becomes today, and the values are copied into the two pickers.
 * Pressing Enter in the start picker moves to the end picker, and Enter in the end picker runs the
 * OK check. That check parses both dates, applies the range rules, and raises EventButtonOK_Click
 * so the host can read RetornoOpcaoValoresInformados.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    //---------------------------------------------------------------------------------
    /// <summary>
    /// Interaction logic for TelaPeriodoData.xaml
    /// </summary>
    public partial class TelaPeriodoData : UserControl
    {
        //---------------------------------------------------------------------------------
        public event RoutedEventHandler EventButtonOK_Click;
        public event RoutedEventHandler EventButtonCancelar_Click;

        /// <summary>
        /// A new object replaces this on each OK attempt, so after a rejected range it still holds
        /// the dates that failed.
        /// </summary>
        private RetornoSelecaoPeriodo ValoresInformados = null;

        //---------------------------------------------------------------------------------
        public RetornoSelecaoPeriodo RetornoOpcaoValoresInformados
        {
            get { return ValoresInformados; }
        }
        public string Instrucao { get; set; }
        /// <summary>
        /// DateTime.MinValue means "not set" here and is replaced by today when the control loads.
        /// </summary>
        public DateTime DataInicial { get; set; }
        public DateTime DataFinal { get; set; }
        //---------------------------------------------------------------------------------
        public TelaPeriodoData()
        {
            InitializeComponent();
        }

        //---------------------------------------------------------------------------------
        private void buttonOK_Click()
        {
            ValoresInformados = new RetornoSelecaoPeriodo();

            // Any exception from parsing or converting either picker's text ends the attempt with
            // a single "invalid dates" message.
            try
            {
                // Formata (DD/MM/AAAA) a data informada.
                ValoresInformados.DataInicial = Util.ToDateTime(Util.TryParseDate(datePickerDataInicial.Text));
                ValoresInformados.DataFinal = Util.ToDateTime(Util.TryParseDate(datePickerDataFinal.Text));
            }
            catch
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Datas inválidas.");

                FocusHelper.Focus(datePickerDataInicial);
                return;
            }

            // Dates are compared in this order: start after end, start in the future, start before
            // 2000. Equal dates pass, while a start of 10/03 with an end of 05/03 stops here.
            if (ValoresInformados.DataInicial > ValoresInformados.DataFinal)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data inicial não pode ser maior que a data final.");
                FocusHelper.Focus(datePickerDataInicial);
            }
            else if (ValoresInformados.DataInicial > DateTime.Now)
            {
                // The comparison is with the current moment, time included. A start date of today,
                // stored as midnight, therefore passes.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data inicial não pode ser maior que a data atual.");
                FocusHelper.Focus(datePickerDataInicial);
            }
            else if (ValoresInformados.DataInicial < Util.ToDateTime("01/01/2000"))
            {
                // Only the start date has a lower bound. The end date is limited only by having to
                // be on or after the start, and it may lie in the future.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Data inicial inválida.");
                FocusHelper.Focus(datePickerDataInicial);
            }
            else
                EventButtonOK_Click(this, null);
        }

        //---------------------------------------------------------------------------------
        private void buttonCancelar_Click()
        {
            EventButtonCancelar_Click(this, null);
        }

        //---------------------------------------------------------------------------------
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without these defaults, an unset property would put DateTime.MinValue into the
            // pickers.
            if (this.DataInicial == DateTime.MinValue)
                this.DataInicial = DateTime.Today;

            if (this.DataFinal == DateTime.MinValue)
                this.DataFinal = DateTime.Today;

            datePickerDataInicial.SelectedDate = DataInicial;

            datePickerDataFinal.SelectedDate = DataFinal;
            
            textBlockInstrucao.Text = Instrucao; 


            FocusHelper.Focus(datePickerDataInicial);
        }

        //---------------------------------------------------------------------------------
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // Lets the host send key presses to the OK/Cancel bar so its shortcuts work while this
            // control is shown.
            barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        //---------------------------------------------------------------------------------
        private void datePickerDataInicial_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking Enter as handled keeps the key from going on to the picker, and focus
                // moves to the end date instead.
                e.Handled = true;
                FocusHelper.Focus(datePickerDataFinal);
            }
        }

        //---------------------------------------------------------------------------------
        private void datePickerDataFinal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                // Enter in the end picker runs the same check as the OK button, so the whole form
                // can be completed from the keyboard.
                this.buttonOK_Click();
            }
        }

    }
}
