/*
 * Hosts the tank physical measurement control as a modal dialog and hands back the typed
 * measurements. The caller sets MedicaoFisicaMensalPAFECF before showing the window, because the
 * control loads its rows only once the content is rendered. OK validates the entries and copies
 * the control's list into ListaMedicoesFisicas. Cancel asks for confirmation, while the control's
 * own close request ends the dialog without asking.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;


using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para MedicaoFisicaDigitacao.xaml
    /// </summary>
    public partial class MedicaoFisicaDigitacao : BaseWindow
    {
        #region Propriedades Públicas

        /// <summary>
        /// Stays null unless the dialog ends through a successful OK.
        /// </summary>
        public List<MedicaoFisica> ListaMedicoesFisicas;

        public bool MedicaoFisicaMensalPAFECF
        {
            get; set;
        }

        #endregion

        #region Construtores

        public MedicaoFisicaDigitacao()
        {
            InitializeComponent();

            telaMedicaoFisica.EventoOK += telaMedicaoFisica_EventoOK;
            telaMedicaoFisica.EventoCancelar += telaMedicaoFisica_EventoCancelar;
            telaMedicaoFisica.OnClose += telaMedicaoFisica_OnClose;
        }

        #endregion

        #region Métodos Privados

        private void telaMedicaoFisica_EventoCancelar()
        {
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o registro das medições físicas dos tanques?", TiposMensagem.Confirmacao)) return;
            DialogResult = false;
        }

        private void telaMedicaoFisica_EventoOK()
        {
            if (!telaMedicaoFisica.ValidarMedicoesInformadas()) return;

            ListaMedicoesFisicas = telaMedicaoFisica.MedicoesFisicas;
            DialogResult = true;
        }

        #endregion

        #region Eventos

        private void telaMedicaoFisica_OnClose()
        {
            DialogResult = false;
        }

        #endregion

        #region Métodos Protegidos

        /// <summary>
        /// Every key, including Enter and Escape, is forwarded to the control; this window maps
        /// none itself.
        /// </summary>
        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            this.telaMedicaoFisica.TratarTeclaPressionada(e);
        }

        #endregion

        private void BaseWindow_ContentRendered(object sender, EventArgs e)
        {
            telaMedicaoFisica.CarregarMedicoes(MedicaoFisicaMensalPAFECF);
        }

        /// <summary>
        /// Runs on every activation, so focus returns to the grid whenever the window comes back to
        /// the front.
        /// </summary>
        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            telaMedicaoFisica.AcertarFocoGrid();
        }
    }
}
