/*
 * Edits the amounts of a cash-register closing, one grid row per modality type, and reports the
 * outcome to its host through the OK and cancel events. The host calls carregarDadosTela first: it
 * builds the row list and binds the grid, colours each row and opens the value cell of the first
 * inflow row for editing. After that, the host forwards key presses to TratarTeclaPressionada,
 * which moves the selection and opens the value cell again when the new row is not an outflow. OK
 * runs business validation before it raises EventoOK, and cancel asks the user to confirm before
 * it raises EventoCancelar.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaConferenciaCaixa : UserControl
    {
        public delegate void DelegateEventoOK();
        public delegate void DelegateEventoCancelar();

        private List<ModalidadeCaixa> modalidadesCaixaGrid;
        /// <summary>
        /// Returns the same list instance that is bound to the grid, so the caller sees the rows as
        /// they stand after editing.
        /// </summary>
        public List<ModalidadeCaixa> ModalidadesCaixaValoresInformados { get { return this.modalidadesCaixaGrid; } }

        public TelaConferenciaCaixa()
        {
            this.InitializeComponent();
        }

        public void carregarDadosTela(Data.Caixa caixa, List<TipoModalidadeCaixa> tiposModalidadesCaixa)
        {
            // Rebuilds the list on each call, in the order of tiposModalidadesCaixa, so types
            // missing from that list never appear even if the caixa holds them.
            this.modalidadesCaixaGrid = new List<ModalidadeCaixa>();

            foreach (TipoModalidadeCaixa tipoModalidadeCaixa in tiposModalidadesCaixa)
            {
                ModalidadeCaixa modalidadeExistente = null;
                // The first modality with a matching type Id wins. For types A, B and C, where the
                // caixa holds only B with Valor 50, the grid becomes [new A 0, B 50, new C 0].
                foreach (ModalidadeCaixa modalidadeCaixa in caixa.ModalidadesCaixa)
                {
                    if (modalidadeCaixa.TipoModalidadeCaixa.Id == tipoModalidadeCaixa.Id)
                    {
                        modalidadeExistente = modalidadeCaixa;
                        break;
                    }
                }

                if (null == modalidadeExistente)
                {                    
                    modalidadeExistente = new ModalidadeCaixa();
                    modalidadeExistente.TipoModalidadeCaixa = tipoModalidadeCaixa;
                    modalidadeExistente.Valor = 0;
                    modalidadeExistente.Caixa = caixa;
                }                

                this.modalidadesCaixaGrid.Add(modalidadeExistente);
            }

            this.dataGridModalidadesCaixa.ItemsSource = this.modalidadesCaixaGrid;

            // Stays -1 when no row is an inflow, and in that case no row is selected and no cell
            // enters edit.
            int linhaEditavel = -1;
            for (int i = 0; i <= (this.modalidadesCaixaGrid.Count - 1); i++)
            {
                DataGridRow itemGridLine = UIFunctions.GetRow(this.dataGridModalidadesCaixa, i);

                // Inflow rows are blue and any other nature is red; only the first inflow row is
                // kept as the starting edit row.
                if (this.modalidadesCaixaGrid[i].TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Entrada)
                {
                    itemGridLine.Foreground = Brushes.Blue;
                    if (linhaEditavel < 0)
                        linhaEditavel = i;
                }
                else
                    itemGridLine.Foreground = Brushes.Red;
            }


            if (linhaEditavel >= 0)
            {
                this.dataGridModalidadesCaixa.SelectedIndex = linhaEditavel;
                this.habilitarEdicaoValor(this.dataGridModalidadesCaixa.SelectedIndex);
            }
        }

        public event DelegateEventoOK EventoOK;

        private void barraBotoesOkCancelar_eventoOKClick()
        {
            // Focus moves to the OK button before validation, so validation runs after focus has
            // left the grid's editing cell.
            this.barraBotoesOkCancelar.buttonOK.Focus();

            // When validation fails, the method returns without raising EventoOK.
            if (!Business.Caixa.ValidarValoresModalidadesFechamentoCaixa(this.modalidadesCaixaGrid))
                return;

            this.EventoOK();
        }

        public event DelegateEventoCancelar EventoCancelar;

        private void barraBotoesOkCancelar_eventoCancelarClick()
        {
            // Only a "yes" answer raises EventoCancelar; "no" leaves the screen as it was.
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar o fechamento de caixa?", TiposMensagem.Pergunta))
                return;

            this.EventoCancelar();
        }

        /// <summary>
        /// Lets the host trigger the same path as the OK button, including the focus change and
        /// validation.
        /// </summary>
        public void AcionarBotaoOK()
        {
            this.barraBotoesOkCancelar_eventoOKClick();
        }

        public void AcionarBotaoCancelar()
        {
            this.barraBotoesOkCancelar_eventoCancelarClick();
        }

        /// <summary>
        /// Focuses and selects the value cell (column 2) of the row, then starts editing. The
        /// full-row branch selects the row at SelectedIndex, not at linhaGrid. BeginEdit is called
        /// even when the cell was not found.
        /// </summary>
        private void habilitarEdicaoValor(int linhaGrid)
        {
            DataGridCell cellValor = UIFunctions.GetCell(this.dataGridModalidadesCaixa, linhaGrid, 2);
            if (null != cellValor)
            {
                if (!cellValor.IsEditing)
                {
                    if (!cellValor.IsFocused)
                    {
                        cellValor.Focus();
                    }

                    if (this.dataGridModalidadesCaixa.SelectionUnit != DataGridSelectionUnit.FullRow)
                    {
                        if (!cellValor.IsSelected)
                            cellValor.IsSelected = true;
                    }
                    else
                    {
                        DataGridRow rowData = UIFunctions.GetRow(this.dataGridModalidadesCaixa, this.dataGridModalidadesCaixa.SelectedIndex);
                        if (null != rowData)
                        {
                            if (!rowData.IsSelected)
                            {
                                rowData.IsSelected = true;
                            }
                        }
                    }
                }                
            }

            this.dataGridModalidadesCaixa.BeginEdit();
        }

        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // Shortcut keys of the button bar take precedence; when the bar handles the key, grid
            // navigation is skipped.
            if (this.barraBotoesOkCancelar.TratarTeclaAtalho(e))
                return;

            // Keys other than these four return without setting e.Handled, so they continue
            // through normal routing.
            if ((e.Key != Key.Enter) && (e.Key != Key.Up) && (e.Key != Key.Down) && (e.Key != Key.Tab))
                return;

            int linhaGrid = this.dataGridModalidadesCaixa.SelectedIndex;
            // Up stops at row 0. Enter, Down and Tab all move down and stop at the last row. For
            // example, with 3 items and SelectedIndex 2, Down keeps 2, and with SelectedIndex -1
            // it goes to 0.
            if (e.Key == Key.Up)
            {
                if (linhaGrid > 0)
                    linhaGrid--;
                else
                    linhaGrid = 0;                
            }
            else
            {
                if (linhaGrid < (this.dataGridModalidadesCaixa.Items.Count-1))
                    linhaGrid++;
                else
                    linhaGrid = (this.dataGridModalidadesCaixa.Items.Count-1);
            }

            this.dataGridModalidadesCaixa.SelectedIndex = linhaGrid;

            // Outflow rows only receive focus on the value cell, while any other row enters edit
            // mode.
            if (this.modalidadesCaixaGrid[linhaGrid].TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Saida)
            {
                DataGridCell cellTotalCalculado = UIFunctions.GetCell(this.dataGridModalidadesCaixa, linhaGrid, 2);
                FocusHelper.Focus(cellTotalCalculado);
            }
            else
            {
                this.habilitarEdicaoValor(this.dataGridModalidadesCaixa.SelectedIndex);                
            }            

            e.Handled = true;
        }

        /// <summary>
        /// Reopens the value cell for editing whenever the grid gains keyboard focus on a selected
        /// non-outflow row. Outflow rows and an empty selection are left alone.
        /// </summary>
        private void dataGridModalidadesCaixa_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.dataGridModalidadesCaixa.SelectedIndex < 0)
                return;

            if (this.modalidadesCaixaGrid[this.dataGridModalidadesCaixa.SelectedIndex].TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Saida)
                return;            

            this.habilitarEdicaoValor(this.dataGridModalidadesCaixa.SelectedIndex);            
        }
    }
}
