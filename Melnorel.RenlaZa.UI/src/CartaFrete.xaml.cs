/*
 * Wraps the freight-letter entry screen as a modal dialog for a payment of a given total: the
 * constructor passes the expected total to the screen, the screen's OK and Cancel events set
 * DialogResult, and ListaCartasFretes exposes the letters entered once the dialog returns.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para CartaFrete.xaml
    /// </summary>
    public partial class CartaFrete : BaseWindow
    {
        #region Propriedades públicas
        public List<Melnorel.RenlaZa.Data.CartaFrete> ListaCartasFretes
        {
            // Reads the screen's list at each call rather than holding one here.
            get { return telaCartaFrete.ListaCartasFretesInformadas; }
        }
        #endregion

        #region Construtor
        public CartaFrete(Double valorTotalPgto)
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates telaCartaFrete.
            telaCartaFrete.AtribuirValorTotalEsperado(valorTotalPgto);

            // Eventos tela carta frete
            telaCartaFrete.EventoOK += telaCartaFrete_EventoOK;
            telaCartaFrete.EventoCancelar += telaCartaFrete_EventoCancelar;
        }
        #endregion

        #region Métodos auxiliares da tela
        private void telaCartaFrete_EventoCancelar()
        {
            DialogResult = false;
        }

        private void telaCartaFrete_EventoOK()
        {
            DialogResult = true;
        }
        #endregion

        #region Comandos de teclado
        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            // Runs on every activation, including when focus returns from another window, so grid
            // focus is restored each time.
            telaCartaFrete.AcertarFocoGrid();
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}
