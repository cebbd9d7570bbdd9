/*
 * Hosts the cash-closing entry screen in a dialog. On load it asks the business layer for the
 * employee's items, built from the two calculated values, and passes them to the screen along with
 * the employee and register. OK saves the screen's items and returns true, while Cancel clears
 * them and returns false. Callers must set the properties before the window loads, because loading
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for DigitacaoValoresFechamentoCaixa.xaml
    /// </summary>
    public partial class DigitacaoValoresFechamentoCaixa : BaseWindow
    {

        public List<Data.ItemFechamentoCaixaFuncionario> ItensFechamentoCaixaFuncionario { get; set; } 
        public Funcionario Funcionario { get; set; }
        public Data.Caixa Caixa { get; set; }
        /// <summary>
        /// Read only once, when the window loads, so set both before showing the dialog.
        /// </summary>
        public double ValorNotaPrazoCalculado;
        public double ValorCartaFreteCalculado;

        public DigitacaoValoresFechamentoCaixa()
        {
            this.InitializeComponent();

            // Wiring both handlers here lets the bar's buttons end the dialog through
            // DialogResult.
            this.telaDigitacaoValoresCaixa.BarraBotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOKCancelar_EventoOKClick);
            this.telaDigitacaoValoresCaixa.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_EventoCancelarClick);
        }

        void BarraBotoesOKCancelar_EventoCancelarClick()
        {
            // A null list tells the caller the entries were discarded, and setting DialogResult
            // closes a window opened with ShowDialog.
            this.ItensFechamentoCaixaFuncionario = null;
            this.DialogResult = false;
        }

        void BarraBotoesOKCancelar_EventoOKClick()
        {
            ItensFechamentoCaixaFuncionario = telaDigitacaoValoresCaixa.ItensFechamentoCaixaFuncionario;
            telaDigitacaoValoresCaixa.PostarAlteracaoGrid();
            
            // Saving comes before DialogResult is set, so an exception here leaves the dialog
            // open.
            Business.ItemFechamentoCaixaFuncionario.SalvarItensFechamentoCaixaFuncionario(ItensFechamentoCaixaFuncionario);
            
            this.DialogResult = true;
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            List<Data.ItemFechamentoCaixaFuncionario> itensFechamentoCaixaFuncionario = Business.ItemFechamentoCaixaFuncionario.RecuperarItensFechamentoCaixaFuncionario(Funcionario, ValorNotaPrazoCalculado, ValorCartaFreteCalculado);
            telaDigitacaoValoresCaixa.PrepararTela(itensFechamentoCaixaFuncionario, this.Funcionario, this.Caixa);
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling the preview at window level lets shortcuts reach the bar even while the
            // grid has focus.
            this.telaDigitacaoValoresCaixa.BarraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            telaDigitacaoValoresCaixa.AcertarFocoGrid();
        }
    }


}
