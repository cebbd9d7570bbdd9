/*
 * A modal dialog for typing rows into a grid. The constructor keeps the title, instruction text,
 * columns and starting list and hooks the OK and Cancel bar. Loaded passes these to the inner
 * screen. On OK, pending edits are posted and the screen's list is taken. On Cancel, the list
 * becomes null. Setting DialogResult then ends the dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    public partial class GridDigitacaoDados : BaseWindow
    {
        private string _textoInstrucao;
        private List<ColunaGridDigitacaoDados> _colunasGrid;

        /// <summary>
        /// Holds the starting list until Loaded. After closing, it holds the edited list on OK or
        /// null on Cancel, so callers can test it for null.
        /// </summary>
        public System.Collections.IList ObjetosDadosInformados { get; set; }

        public GridDigitacaoDados(string titulo, string textoInstrucao, List<ColunaGridDigitacaoDados> colunasGrid, System.Collections.IList objetos)
        {
            InitializeComponent();
            _textoInstrucao = textoInstrucao;
            _colunasGrid = colunasGrid;
            ObjetosDadosInformados = objetos;

            this.headerTitulo.Header = titulo;

            telaGridDigitacaoDados.BarraBotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOKCancelar_EventoOKClick);
            telaGridDigitacaoDados.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_EventoCancelarClick);

        }

        private void BarraBotoesOKCancelar_EventoCancelarClick()
        {
            ObjetosDadosInformados = null;
            base.DialogResult = false;
        }

        private void BarraBotoesOKCancelar_EventoOKClick()
        {
            // Pending edits are posted before the list is read, so a value still being typed in a
            // cell is included.
            telaGridDigitacaoDados.PostarAlteracaoGrid();
            ObjetosDadosInformados = telaGridDigitacaoDados.ObjetosDadosInformados;
            base.DialogResult = true;
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            telaGridDigitacaoDados.PrepararTela(_textoInstrucao, _colunasGrid, ObjetosDadosInformados);
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key is offered to the button bar, which decides which keys act as OK or
            // Cancel.
            telaGridDigitacaoDados.BarraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            // Runs on each activation, so focus returns to the grid whenever the dialog regains
            // focus.
            this.telaGridDigitacaoDados.AcertarFocoGrid();
        }

    }
}
