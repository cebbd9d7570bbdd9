/*
 * Wraps the store-credit installment screen as a modal dialog: the constructor gives the screen
 * the expected total, number of installments and periodicity, OK and Cancel set DialogResult, and
 * ListaParcelasCrediario returns the installments entered.
 */
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.Windows;
using System;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para Crediario.xaml
    /// </summary>
    public partial class Crediario : BaseWindow
    {
        #region Propriedades públicas
        public List<Melnorel.RenlaZa.Data.ParcelaCrediario> ListaParcelasCrediario
        {
            // Reads the screen's list at each call rather than holding one here.
            get { return telaCrediario.ListaParcelasInformadas; }
        }
        #endregion

        #region Construtor
        public Crediario(Double valorTotalPgto, int numeroParcelas, int periodicidade)
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates telaCrediario.
            telaCrediario.AtribuirValorTotalEsperado(valorTotalPgto, numeroParcelas, periodicidade);

            // Eventos tela crediário
            telaCrediario.EventoOK += telaCrediario_EventoOK;
            telaCrediario.EventoCancelar += telaCrediario_EventoCancelar;
        }
        #endregion

        #region Métodos auxiliares da tela
        private void telaCrediario_EventoCancelar()
        {
            DialogResult = false;
        }

        private void telaCrediario_EventoOK()
        {
            DialogResult = true;
        }
        #endregion

        #region Comandos de teclado
        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            // Restores grid focus on every activation, such as when the window regains focus from
            // another window.
            telaCrediario.AcertarFocoGrid();
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}
