/*
 * Wraps a customer panel and an OK/Cancel button bar in a WPF user control, exposing both through
 * read-only properties and relaying the bar's OK and Cancel clicks as this control's own events.
 * The host passes key presses to TratarTeclaPressionada so the bar can handle its shortcut keys,
 * and can relabel the Cancel button. Enter with no modifier in the text box counts as an OK click.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para TelaIdentificacaoClienteConveniadoVeiculo.xam
    /// </summary>
    public partial class TelaIdentificacaoClienteConveniadoVeiculo : UserControl
    {
        public PainelClienteConveniadoVeiculo PainelCliente => painelCliente;
        public BotoesOKCancelar BarraBotoesOKCancelar => barraBotoesOKCancelar;

        public TelaIdentificacaoClienteConveniadoVeiculo()
        {
            InitializeComponent();
        }
          
        public delegate void DelegateEventoOKClick();
        public event DelegateEventoOKClick EventoOKClick;
        private void barraBotoesOKCancelar_eventoOKClick()
        {
            // Re-raises the bar's OK click to EventoOKClick subscribers with no checks, unlike the
            // payment swap screen.
            this.EventoOKClick();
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
                // Marking the key handled keeps the Enter from going past this preview stage.
                e.Handled = true;
                barraBotoesOKCancelar_eventoOKClick();
                
            }
        }
    }
}
