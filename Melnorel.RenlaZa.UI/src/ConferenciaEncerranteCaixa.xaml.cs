/*
 * Shows the meter-reading screen as a modal dialog, with a caller-given title and request reason.
 * The constructor keeps the readings and records whether any of them has an editable final
 * reading. That flag decides whether the screen's activation hook runs each time the window gets
 * focus. On load the readings go to the screen. F4 and Escape with no modifier press the screen's
 * OK and cancel buttons, and the screen gets every other key.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using System.Windows;
using System.Windows.Input;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.UI
{
    public partial class ConferenciaEncerranteCaixa
    {
        private List<EncerranteTurno> encerranteCaixa;

        public List<EncerranteTurno> ValoresInformados
        {
            get { return telaEncerranteCaixa.EncerranteTurnoValoresInformados; }
        }

        public ConferenciaEncerranteCaixa(List<EncerranteTurno> encerrantesCaixa, Data.Enum.MotivosSolicitacaoEncerrantes motivoSolicitacaoEncerrantes, string titulo)
        {
            InitializeComponent();

            headerTitulo.Header = titulo;
            telaEncerranteCaixa.MotivoSolicitacaoEncerrantes = motivoSolicitacaoEncerrantes;
            telaEncerranteCaixa.EventoOK += new TelaEncerranteCaixa.DelegateEventoOK(telaEncerranteCaixa_EventoOK);
            telaEncerranteCaixa.EventoCancelar += new TelaEncerranteCaixa.DelegateEventoCancelar(telaEncerranteCaixa_EventoCancelar);
            this.Activated += new EventHandler(ConferenciaEncerranteCaixa_Activated);
            this.encerranteCaixa = encerrantesCaixa;
            // True when at least one reading has EncerranteFinalEditavel set, so flags false, true
            // give true. A null list gives false instead of throwing.
            telaEncerranteCaixa.PossuiEncerranteEditavel = encerrantesCaixa != null && encerrantesCaixa.Where(x => x.EncerranteFinalEditavel == true).FirstOrDefault() != null;
        }

        private void ConferenciaEncerranteCaixa_Activated(object sender, EventArgs e)
        {
            if (!telaEncerranteCaixa.PossuiEncerranteEditavel)
                return;
            telaEncerranteCaixa.TelaActivated();
        }

        void telaEncerranteCaixa_EventoCancelar()
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it, so no Close
            // call follows.
            DialogResult = false;
        }

        void telaEncerranteCaixa_EventoOK()
        {
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            telaEncerranteCaixa.CarregarDadosTela(encerranteCaixa);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any modifier held, such as Ctrl+F4, sends the key to the screen instead.
            if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                telaEncerranteCaixa.AcionarBotaoOK();
            else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                telaEncerranteCaixa.AcionarBotaoCancelar();
            else
            {
                telaEncerranteCaixa.TratarTeclaPressionada(e);
            }
        }
    }
}
