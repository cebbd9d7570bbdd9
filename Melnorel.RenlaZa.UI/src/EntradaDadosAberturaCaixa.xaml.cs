/*
 * Collects the data needed to open the cash drawer for a shift: movement date, responsible
 * employee, shift number and initial change. Each value is read from the hosted control whenever
 * it is requested. The control's OK and Cancel set Confirmado and close the window, so callers
 * test Confirmado instead of DialogResult. Key presses go to the control along with the active
 * presentation source, and key releases go with their key and modifiers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para EntradaDadosAberturaCaixa.xaml
    /// </summary>
    public partial class EntradaDadosAberturaCaixa : BaseWindow
    {
        /// <summary>
        /// These getters read the control's current state each time, so they also work after the
        /// window has closed.
        /// </summary>
        public DateTime DataMovimento { get { return telaEntradaDadosAberturaCaixa.DataMovimento; } }

        public Funcionario FuncionarioResponsavel { get { return telaEntradaDadosAberturaCaixa.FuncionarioResponsavel; } }

        public int Turno { get { return telaEntradaDadosAberturaCaixa.Turno; } }

        public double TrocoInicial { get { return telaEntradaDadosAberturaCaixa.TrocoInicial; } }

        /// <summary>
        /// Stays false when the window is closed without OK or Cancel.
        /// </summary>
        public bool Confirmado { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        public EntradaDadosAberturaCaixa()
        {
            InitializeComponent();
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                telaEntradaDadosAberturaCaixa.EventoOK += new TelaEntradaDadosAberturaCaixa.DelegateEventoOK(telaEntradaDadosAberturaCaixa_EventoOK);
                telaEntradaDadosAberturaCaixa.EventoCancelar += new TelaEntradaDadosAberturaCaixa.DelegateEventoCancelar(telaEntradaDadosAberturaCaixa_EventoCancelar);
            }
        }

        void telaEntradaDadosAberturaCaixa_EventoCancelar()
        {
            Confirmado = false;
            this.Close();
        }

        void telaEntradaDadosAberturaCaixa_EventoOK()
        {
            Confirmado = true;
            this.Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled is changed only when TratarTeclaPressionada returns true; it then takes the
            // value the control reports through the ref, which may still be false.
            bool tratouTecla = false;

            if (telaEntradaDadosAberturaCaixa.TratarTeclaPressionada(e, e.KeyboardDevice.ActiveSource, ref tratouTecla))
            {
                e.Handled = tratouTecla;
            }
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            telaEntradaDadosAberturaCaixa.LiberarBotaoTecladoNumerico(e.Key, e.KeyboardDevice.Modifiers);
        }
    }
}
