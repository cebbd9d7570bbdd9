/*
 * Shows a customer panel and a trade-value text box with an OK/Cancel bar, and raises
 * EventoOKClick only for a positive value. OK works in two stages: if the value box lacks focus,
 * the panel is told to finish its data entry instead; with the box focused, the value is checked.
 * Enter without modifiers in the box runs the same OK logic, and Cancel is relayed unchanged.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para TelaTrocaFormasPagamento.xam
    /// </summary>
    public partial class TelaTrocaFormasPagamento : UserControl
    {
        public PainelClienteConveniadoVeiculo PainelCliente => painelCliente;
        public InfoTextBox TextBoxValorTroca => textBoxValorTroca;

        public TelaTrocaFormasPagamento()
        {
            InitializeComponent();
        }

        public delegate void DelegateEventoOKClick();
        public event DelegateEventoOKClick EventoOKClick;
        private void barraBotoesOKCancelar_eventoOKClick()
        {
            // Focus decides the path: away from the value box, OK only finalizes the panel's entry
            // and does not raise EventoOKClick.
            if (!textBoxValorTroca.IsFocused)
                this.painelCliente.ForcarFinalizacaoEntradaDados();
            else
            {
                // Positivo?
                if (Util.ToDouble(textBoxValorTroca.Text) <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o valor total da troca", TiposMensagem.Erro);
                    FocusHelper.Focus(textBoxValorTroca);
                }
                else
                    this.EventoOKClick();
            }
        }

        public delegate void DelegateEventoCancelarClick();
        public event DelegateEventoCancelarClick EventoCancelarClick;
        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            this.EventoCancelarClick();
        }

       
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            this.barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        public void AlterarTextoBotaoCancelar(string texto)
        {
            this.barraBotoesOKCancelar.AlterarTextoBotaoCancelar(texto);
        }

        private void textBoxValorTroca_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Return)
                && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                // Marking the key handled keeps the Enter from going past this preview stage
                // before the OK logic runs.
                e.Handled = true;
                barraBotoesOKCancelar_eventoOKClick();
            }
        }
    }
}
