/*
 * Screen where cash-closing values are typed into a DevExpress grid. PrepararTela shows the shift
 * and employee header lines only for objects that are present and have a positive Id, then binds
 * the item list to the grid. Every change of focused row or column moves focus back to the Valor
 * column with its editor open, so typing goes straight into the value. PostarAlteracaoGrid commits
 * a pending edit, so the host should call it before reading ItensFechamentoCaixaFuncionario.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;
using DevExpress.Xpf.Grid;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaDigitacaoValoresFechamentoCaixa.xaml
    /// </summary>
    public partial class TelaDigitacaoValoresFechamentoCaixa : UserControl
    {
        public BotoesOKCancelar BarraBotoesOKCancelar
        {
            get { return barraBotoesOKCancelar; }
        }

        public List<ItemFechamentoCaixaFuncionario> ItensFechamentoCaixaFuncionario { get; set; }

        public TelaDigitacaoValoresFechamentoCaixa()
        {
            InitializeComponent();
        }

        public void PrepararTela(List<ItemFechamentoCaixaFuncionario> formasPagamentoFechamentoCaixa, Funcionario funcionario,  Caixa caixa)
        {
            // A null caixa or an Id of 0 or less hides the date and shift line instead of showing
            // empty values.
            if (caixa != null && caixa.Id > 0)
            {
                this.textBlockDataTurno.Text = string.Format("{0:dd/MM/yyyy} - Turno {1}", caixa.DataMovimento, caixa.Turno);
                this.textBlockDataTurno.Visibility = Visibility.Visible;
            }
            else
                this.textBlockDataTurno.Visibility = Visibility.Collapsed;
            if (funcionario != null && funcionario.Id > 0)
            {
                // Shown as "code - name", for example "12 - Maria".
                this.textBlockDadosFuncionario.Text = string.Format("{0} - {1}", funcionario.Codigo, funcionario.Nome);
                this.textBlockDadosFuncionario.Visibility = Visibility.Visible;
            }
            else
                this.textBlockDadosFuncionario.Visibility = Visibility.Collapsed;
            // The same list instance is kept and bound, so values edited in the grid end up in the
            // objects the caller passed in.
            this.ItensFechamentoCaixaFuncionario = formasPagamentoFechamentoCaixa;
            gridControlValores.ItemsSource = ItensFechamentoCaixaFuncionario;
        }

        public void AcertarFocoGrid()
        {
            // A negative handle means no row has focus yet, so the first row is chosen.
            if (tableViewValores.FocusedRowHandle < 0)
            {
                tableViewValores.FocusedRowHandle = 0;
            }

            // If the Valor column cannot take focus, only the row is fixed and no editor is
            // opened.
            if (colValor.AllowFocus)
            {
                tableViewValores.FocusedColumn = colValor;
                tableViewValores.ShowEditor();
            }
        }
        private void tableViewValores_FocusedColumnChanged(object sender, FocusedColumnChangedEventArgs e)
        {
            this.AcertarFocoGrid();
        }
        private void tableViewValores_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            this.AcertarFocoGrid();
        }

        public void PostarAlteracaoGrid()
        {
            // Writes the value still open in the active cell editor into the bound item, which
            // would otherwise be missed if the user confirms without leaving the cell.
            this.tableViewValores.PostEditor();
        }
    }
}
