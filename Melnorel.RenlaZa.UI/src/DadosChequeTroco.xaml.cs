/*
 * Dialog that passes the total value, the search flag and the cheque list to the embedded cheque
 * screen, then returns the cheques the operator entered.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Interação lógica para DadosChequeTroco.xaml
	/// </summary>
	public partial class DadosChequeTroco : BaseWindow
	{

        /// <summary>
        /// Set only when the operator confirms; it stays null after a cancel.
        /// </summary>
        public ListaChequesEmitidos ListaChequesEmitidos;

        public DadosChequeTroco(double valorTotal, bool pesquisarEmChequesPFWIN, List<DocumentoQuitacaoPostoFacil> chequesEmitidosPFWIN)
		{
			InitializeComponent();
            telaChequeTroco.AtribuirDados(valorTotal, pesquisarEmChequesPFWIN, chequesEmitidosPFWIN);
            telaChequeTroco.EventoOK += new TelaDadosChequeTroco.DelegateEventoOK(telaChequeTroco_EventoOK);
            telaChequeTroco.EventoCancelar += new TelaDadosChequeTroco.DelegateEventoCancelar(telaChequeTroco_EventoCancelar);
		}

        private void telaChequeTroco_EventoCancelar()
        {
            DialogResult = false;
        }

        private void telaChequeTroco_EventoOK()
        {
            ListaChequesEmitidos = telaChequeTroco.ListaChequesEmitidos;
            DialogResult = true;
        }

        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            // Runs on every activation, so focus returns to the grid each time the window is
            // reactivated.
            telaChequeTroco.AcertarFocoGrid();
        }
	}
}
