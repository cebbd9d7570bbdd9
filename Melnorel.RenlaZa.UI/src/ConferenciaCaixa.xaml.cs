/*
 * Shows the register counting screen as a modal dialog. The constructor wires the screen's OK and
 * cancel events and keeps the register and payment types, which reach the screen only once the
 * window has loaded. Every key press in the window goes to the screen first, through the preview
 * event. OK or cancel sets DialogResult and closes, and the caller then reads ValoresInformados.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using System.Windows;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class ConferenciaCaixa : BaseWindow
    {
        Caixa caixa = null;
        List<TipoModalidadeCaixa> tiposModalidadesCaixa = null;

        /// <summary>
        /// Not stored here: each access reads the screen's current list.
        /// </summary>
        public List<ModalidadeCaixa> ValoresInformados
        {
            get { return telaConferenciaCaixa.ModalidadesCaixaValoresInformados; }
        }

        public ConferenciaCaixa(Caixa caixa, List<TipoModalidadeCaixa> tiposModalidadesCaixa)
        {
            InitializeComponent();

            telaConferenciaCaixa.EventoOK += new TelaConferenciaCaixa.DelegateEventoOK(telaConferenciaCaixa_EventoOK);
            telaConferenciaCaixa.EventoCancelar += new TelaConferenciaCaixa.DelegateEventoCancelar(telaConferenciaCaixa_EventoCancelar);

            this.caixa = caixa;
            this.tiposModalidadesCaixa = tiposModalidadesCaixa;
        }

        void telaConferenciaCaixa_EventoCancelar()
        {
            DialogResult = false;
            Close();
        }

        void telaConferenciaCaixa_EventoOK()
        {
            DialogResult = true;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            telaConferenciaCaixa.carregarDadosTela(caixa, tiposModalidadesCaixa);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            telaConferenciaCaixa.TratarTeclaPressionada(e);
        }
    }
}
