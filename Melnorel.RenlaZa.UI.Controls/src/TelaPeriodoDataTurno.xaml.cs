/*
 * Collects a period as a start date and shift and an end date and shift, and exposes the entries
 * through read-only properties that read the controls on every access. The OK handler raises its
 * event only after validarDados passes, and validarDados shows its own alert for the first failed
 * check. SugerirDados can prefill any subset of the four fields before the user edits them. The
 * host forwards key presses through TratarTeclaPressionada to the OK/Cancel bar, and Enter in a
 * date picker moves focus to the shift box next to it.
 */
using static Melnorel.RenlaZa.Data.CacheDados;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para TelaPeriodoDataTurno.xaml
    /// </summary>
    public partial class TelaPeriodoDataTurno : UserControl
    {
        /// <summary>
        /// The instruction text is stored only in the text block, so reading it back returns
        /// whatever the block shows.
        /// </summary>
        public string TextoInstrucao { get { return this.textBlockInstrucao.Text; } set { this.textBlockInstrucao.Text = value; } }
        /// <summary>
        /// With no date chosen this gives DateTime.MinValue, which validarDados rejects as being
        /// before 2015.
        /// </summary>
        public DateTime DataInicial { get { return this.datePickerDataInicial.SelectedDate.GetValueOrDefault(); } }
        public DateTime DataFinal { get { return this.datePickerDataFinal.SelectedDate.GetValueOrDefault(); } }
        /// <summary>
        /// The shift properties convert the text box contents on each read, so they always reflect
        /// the current text and are never cached.
        /// </summary>
        public int TurnoInicial { get { return Util.ToInt32(this.textBoxTurnoInicial.Text); } }
        public int TurnoFinal { get { return Util.ToInt32(this.textBoxTurnoFinal.Text); } }
        
        /// <summary>
        /// Both events use this control as sender with null event args, so subscribers read the
        /// entered values from the properties.
        /// </summary>
        public event RoutedEventHandler EventButtonOK_Click;
        public event RoutedEventHandler EventButtonCancelar_Click;

        public TelaPeriodoDataTurno()
        {
            InitializeComponent();
        }

        #region Eventos

        /// <summary>
        /// Subscribers are raised only after validation passes, and they receive null event args.
        /// </summary>
        private void buttonOK_Click()
        {
            // No message is shown here on failure because validarDados has already displayed the
            // alert.
            if (validarDados())
                this.EventButtonOK_Click(this, null);
        }

        private void buttonCancelar_Click()
        {
            // Cancel skips validation, so it is raised even when the fields hold invalid entries.
            this.EventButtonCancelar_Click(this, null);
        }

        /// <summary>
        /// Checks run in order and only the first failure is shown. Dates must fall from 1 Jan 2015
        /// to 1 Jan 2099 inclusive, and shifts from 1 to 10.
        /// </summary>
        public bool validarDados()
        {
            // The upper bound compares a full DateTime, so 2 Jan 2099 fails while 1 Jan 2099
            // passes.
            if (this.datePickerDataInicial.SelectedDate.GetValueOrDefault() < new DateTime(2015, 1, 1) || this.datePickerDataInicial.SelectedDate.GetValueOrDefault() > new DateTime(2099, 1, 1))
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data inicial informada é inválida", Data.Enum.TiposMensagem.Alerta);
                return false;
            }
            else if (this.datePickerDataFinal.SelectedDate.GetValueOrDefault() < new DateTime(2015, 1, 1) || this.datePickerDataFinal.SelectedDate.GetValueOrDefault() > new DateTime(2099, 1, 1))
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data final informada é inválida", Data.Enum.TiposMensagem.Alerta);
                return false;
            }
            else if (Util.ToInt32(this.textBoxTurnoInicial.Text) < 1 || Util.ToInt32(this.textBoxTurnoInicial.Text) > 10)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O turno inicial informado é inválido", Data.Enum.TiposMensagem.Alerta);
                return false;
            }
            else if (Util.ToInt32(this.textBoxTurnoFinal.Text) < 1 || Util.ToInt32(this.textBoxTurnoFinal.Text) > 10)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O turno final informado é inválido", Data.Enum.TiposMensagem.Alerta);
                return false;
            }
            else if (this.datePickerDataInicial.SelectedDate.GetValueOrDefault() > this.datePickerDataFinal.SelectedDate.GetValueOrDefault() || (this.datePickerDataInicial.SelectedDate.GetValueOrDefault() == this.datePickerDataFinal.SelectedDate.GetValueOrDefault() && Util.ToInt32(this.textBoxTurnoInicial.Text) > Util.ToInt32(this.textBoxTurnoFinal.Text)))
            {
                // Reached only when all four values are in range. Dates decide first and shifts
                // are compared only on equal dates: 10 Mar shift 5 to 10 Mar shift 3 fails, while
                // 9 Mar shift 8 to 10 Mar shift 1 passes.
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data/turno inicial não pode ser superior à data/turno final", Data.Enum.TiposMensagem.Alerta);
                return false;
            }
            else
                return true;
        }

        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // Which keys act as shortcuts is decided by the bar, not by this control.
            this.barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        /// <summary>
        /// Only arguments with a value overwrite a field. Null leaves the current entry unchanged.
        /// </summary>
        public void SugerirDados(DateTime? dataInicial, int? turnoInicial, DateTime? dataFinal, int? turnoFinal)
        {
            if (dataInicial.HasValue)
                this.datePickerDataInicial.SelectedDate = dataInicial;
            // A turno with a value becomes its digits, so 3 puts "3" in the box.
            if (turnoInicial.HasValue)
                this.textBoxTurnoInicial.Text = turnoInicial.ToString();
            if (dataFinal.HasValue)
                this.datePickerDataFinal.SelectedDate = dataFinal;
            if (turnoFinal.HasValue)
                this.textBoxTurnoFinal.Text = turnoFinal.ToString();
        }
        #endregion Eventos

        /// <summary>
        /// Plain Enter moves to the matching shift box. Enter with any modifier is left for other
        /// handlers.
        /// </summary>
        private void datePickerDataInicial_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                 FocusHelper.Focus(this.textBoxTurnoInicial);
        }

        /// <summary>
        /// Mirrors the initial picker, sending plain Enter to the final shift box.
        /// </summary>
        private void datePickerDataFinal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                FocusHelper.Focus(this.textBoxTurnoFinal);
        }
    }
}
