/*
 * Shows the shelf stock products for the current coverage in a DevExpress grid and lets the user
 * renumber their display order, either by typing in the order column or by dragging rows. Edits go
 * into OrdemExposicaoEdicaoGrid and are copied to OrdemExposicao only on save, after which the
 * list is reloaded. Two modes drive the buttons: browse mode enables only Fechar, and edit mode
 * enables Gravar and Cancelar. Any edit or order-changing drop switches to edit mode. Saving or
 * cancelling reloads the list and returns to browse mode.
 */
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.DragDrop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para TelaOrdemPrateleira.xaml
    /// </summary>
    public partial class TelaOrdemPrateleira : UserControl
    {
        #region Propriedades
        /// <summary>
        /// Grid data source; OrdenarGrid and CarregarListComBanco replace this reference, so it
        /// must be reassigned to ItemsSource afterwards.
        /// </summary>
        private List<Data.EstoqueProdutoLocal> produtosPrateleira;
        /// <summary>
        /// Order values captured by list position when a drag starts. Created in
        /// UserControl_Loaded, so a drag cannot be handled before the control has loaded.
        /// </summary>
        private List<short> ordenacaoDasPratileirasOld;

        /// <summary>
        /// True only when the button is both enabled and visible, so a host can ask whether the
        /// current mode allows closing.
        /// </summary>
        public bool PodeFechar { get { return this.buttonFechar.IsEnabled && this.buttonFechar.IsVisible; } }
        public bool PodeGravar { get { return this.buttonGravar.IsEnabled && this.buttonGravar.IsVisible; } }
        public bool PodeCancelar { get { return this.buttonCancelar.IsEnabled && this.buttonCancelar.IsVisible; } }
        #endregion Propriedades

        public event RoutedEventHandler FecharClick;

        #region Construtor
        public TelaOrdemPrateleira()
        {
            InitializeComponent();
        }
        #endregion Construtor

        #region EventosObjetosGUI
        /// <summary>
        /// Records each row's order value in list order, one entry per row. Dropped restores these
        /// by position.
        /// </summary>
        private void GridDragDropManager_StartDrag(object sender, GridStartDragEventArgs e)
        {
            this.ordenacaoDasPratileirasOld.Clear();
            foreach (Data.EstoqueProdutoLocal item in this.produtosPrateleira)
                this.ordenacaoDasPratileirasOld.Add(item.OrdemExposicaoEdicaoGrid);
        }

        /// <summary>
        /// Writes the snapshot back by position. If the drop moved items within the list, each item
        /// takes the order value of the slot it now occupies. Example: snapshot 1,2,3 and the third
        /// row is dropped first, so that row gets 1 and the other two get 2 and 3. This relies on
        /// the list having the same row count as at StartDrag.
        /// </summary>
        private void GridDragDropManager_Dropped(object sender, GridDroppedEventArgs e)
        {
            bool houveAlteracao = false;
            int i = 0;
            foreach (Data.EstoqueProdutoLocal item in this.produtosPrateleira)
            {
                item.OrdemExposicaoEdicaoGrid = this.ordenacaoDasPratileirasOld[i];
                if (item.OrdemExposicaoAlterada)
                    houveAlteracao = true;
                i++;
            }
            if (houveAlteracao)
                ModoTelaEdicao();

            // Re-sorting makes the grid match the renumbered values.
            OrdenarGrid();
        }

        private void buttonOrdenarGrid_Click(object sender, RoutedEventArgs e)
        {
            OrdenarGrid();
            focarPrimeiraLinhaGridEmEdicao();
        }
        #endregion EventosObjetosGUI

        #region EventosProprios
        /// <summary>
        /// The active editor is posted first so a value still being typed counts in the sort.
        /// OrderBy is stable, so rows with equal order keep their current relative position. It
        /// builds a new list and rebinds the grid.
        /// </summary>
        public void OrdenarGrid()
        {
            if (this.tableViewOrdemPrateleira.ActiveEditor != null)
                this.tableViewOrdemPrateleira.PostEditor();
            this.produtosPrateleira = this.produtosPrateleira.OrderBy(T => T.OrdemExposicaoEdicaoGrid).ToList();
            this.gridOrdemPrateleira.ItemsSource = produtosPrateleira;
            this.gridOrdemPrateleira.RefreshData();
        }

        /// <summary>
        /// Browse mode leaves Fechar as the only enabled button. It also focuses the first row when
        /// nothing is focused and opens its order editor.
        /// </summary>
        private void ModoTelaBrowser()
        {
            this.buttonGravar.IsEnabled = false;
            this.buttonCancelar.IsEnabled = false;
            this.buttonFechar.IsEnabled = true;
            if (this.tableViewOrdemPrateleira.FocusedRow == null && produtosPrateleira.Count > 0)
                this.tableViewOrdemPrateleira.FocusedRowHandle = 0;
            // Runs even when the list is empty or a row was already focused.
            IniciarEdicaoLinhaSelecionada();
        }

        private void ModoTelaEdicao()
        {
            this.buttonGravar.IsEnabled = true;
            this.buttonCancelar.IsEnabled = true;
            this.buttonFechar.IsEnabled = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarListComBanco();
            // Must exist before any drag starts, since StartDrag clears and fills it.
            ordenacaoDasPratileirasOld = new List<short>();
            ordenacaoDasPratileirasOld.Clear();
            this.gridOrdemPrateleira.ItemsSource = produtosPrateleira;
            this.gridOrdemPrateleira.RefreshData();
            OrdenarGrid();
            ConfigurarTelaInicio();
        }

        private void CarregarListComBanco()
        {
            // The session is cleared before the query runs. Only the list returned by the query
            // reaches the grid.
            Business.Sistema.Sessao.Clear();
            produtosPrateleira = new List<Data.EstoqueProdutoLocal>();
            produtosPrateleira.Clear();
            produtosPrateleira = Business.Produto.RecuperarTodosEstoquesReferentesCoberturaAtual();
        }

        private void ConfigurarTelaInicio()
        {
            // Adding and deleting rows is not offered on this screen, only reordering.
            buttonExcluir.Visibility = Visibility.Collapsed;
            buttonIncluir.Visibility = Visibility.Collapsed;
            ModoTelaBrowser();
            focarPrimeiraLinhaGridEmEdicao();
        }

        private void focarPrimeiraLinhaGridEmEdicao()
        {
            tableViewOrdemPrateleira.Focus();
            if (this.produtosPrateleira.Count > 0)
            {
                this.tableViewOrdemPrateleira.FocusedRowHandle = 0;
                // Opening the editor is deferred to application-idle priority so it runs after the
                // grid has processed the focus and refresh. The null check avoids reopening an
                // editor that is already active.
                this.tableViewOrdemPrateleira.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate ()
                {
                    if (this.tableViewOrdemPrateleira.ActiveEditor == null)
                        IniciarEdicaoLinhaSelecionada();
                }));
            }
        }

        private void buttonGravar_Click(object sender, RoutedEventArgs e)
        {
            GravarOrdemPrateleira();
        }

        public void GravarOrdemPrateleira()
        {
            // Pending edits are posted before validation so the checks see the typed value.
            // Duplicate and zero orders are only warnings: the user may confirm and save anyway.
            if (MessageBox.Show("Deseja gravar as informações preenchidas?", "Ordem de Exposição da Prateleira", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                if (this.tableViewOrdemPrateleira.ActiveEditor != null)
                    this.tableViewOrdemPrateleira.PostEditor();
                int ordemRepetida;
                if (!validarOrdemRepetida(out ordemRepetida))
                    if (System.Windows.MessageBox.Show("Existem dois ou mais produtos com a mesma ordem de exibição (" + ordemRepetida.ToString() + ").\r\nConfirma essa alteração?", "Ordem de Exposição da Prateleira", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                        return;
                if (verificarOrdemZerada())
                    if (System.Windows.MessageBox.Show("Existe ao menos um produto com a ordem zerada.\r\nConfirma essa alteração?", "Ordem de Exposição da Prateleira", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                        return;

                // Only rows flagged as changed are copied to OrdemExposicao and sent to be saved.
                List<Data.EstoqueProdutoLocal> produtosAlterados = this.produtosPrateleira.Where(p => p.OrdemExposicaoAlterada == true).ToList();
                foreach (Data.EstoqueProdutoLocal item in produtosAlterados)
                    item.OrdemExposicao = item.OrdemExposicaoEdicaoGrid;
                Business.Produto.SalvarAlteracoesOrdemExposicaoProdutosPrateleira(produtosAlterados);
                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // The grid is unbound before the reload so it does not show the old list while the
                // new one is fetched.
                this.gridOrdemPrateleira.ItemsSource = null;
                CarregarListComBanco();
                OrdenarGrid();
                focarPrimeiraLinhaGridEmEdicao();
                ModoTelaBrowser();
            }
        }

        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            CancelarAlteracoesOrdemPrateleira();
        }

        public void CancelarAlteracoesOrdemPrateleira()
        {
            // Discards the edits by reloading from storage. OrdenarGrid already rebinds the grid,
            // and the binding and refresh are then repeated.
            if (MessageBox.Show("Deseja cancelar a alteração?", "Ordem de Exposição da Prateleira", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                CarregarListComBanco();
                OrdenarGrid();
                this.gridOrdemPrateleira.ItemsSource = produtosPrateleira;
                this.gridOrdemPrateleira.RefreshData();
                ModoTelaBrowser();
            }
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            // Raised only when a handler is subscribed; the host decides what closing means.
            if (FecharClick != null)
                FecharClick(this, e);
        }

        private void tableViewOrdemPrateleira_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {

        }

        /// <summary>
        /// Always targets the order column, whichever cell was clicked.
        /// </summary>
        private void IniciarEdicaoLinhaSelecionada()
        {
            this.tableViewOrdemPrateleira.FocusedColumn = this.colOrdemExposicao;
            this.tableViewOrdemPrateleira.ShowEditor();
        }

        /// <summary>
        /// Returns false with the first positive order value, in list order, that appears on more
        /// than one row, and true with 0 otherwise. Zeros are skipped here because
        /// verificarOrdemZerada reports them. Example: orders 1,3,0,3,0 give false and 3; orders
        /// 1,2,0,0 give true and 0. Each row rescans the whole list.
        /// </summary>
        private bool validarOrdemRepetida(out int OrdemRepetida)
        {
            foreach (Data.EstoqueProdutoLocal item in produtosPrateleira)
            {
                if (item.OrdemExposicaoEdicaoGrid > 0)
                {
                    var rowsFound = from rows in produtosPrateleira
                                    where rows.OrdemExposicaoEdicaoGrid == item.OrdemExposicaoEdicaoGrid
                                    select rows;
                    if (rowsFound != null && rowsFound.Count() > 1)
                    {
                        OrdemRepetida = item.OrdemExposicaoEdicaoGrid;
                        return false;
                    }
                }
            }
            OrdemRepetida = 0;
            return true;
        }

        /// <summary>
        /// True when at least one row has order 0.
        /// </summary>
        private bool verificarOrdemZerada()
        {
            var rowsFound = from rows in produtosPrateleira
                            where rows.OrdemExposicaoEdicaoGrid == 0
                            select rows;
            return rowsFound.Count() > 0;
        }
        #endregion EventosProprios

        #region EventosTableView

        /// <summary>
        /// Any cell edit switches to edit mode, disabling Fechar until the user saves or cancels.
        /// </summary>
        private void tableViewOrdemPrateleira_CellValueChanging(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            ModoTelaEdicao();
        }

        private void tableViewOrdemPrateleira_MouseUp(object sender, MouseButtonEventArgs e)
        {

            // Only clicks that land inside a grid cell move focus; clicks on headers or empty
            // space do nothing here.
            GridCellContentPresenter cell = this.gridOrdemPrateleira.View.GetCellElementByTreeElement(e.OriginalSource as DependencyObject) as GridCellContentPresenter;
            if (cell != null)
            {
                this.tableViewOrdemPrateleira.FocusedRow = cell.RowData.Row;
                IniciarEdicaoLinhaSelecionada();
            }
        }

        private void tableViewOrdemPrateleira_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking a cell outside the order column closes the active editor, so that column is
            // the only one that stays in edit. MouseUp then reopens the editor on the order column
            // of the clicked row.
            TableViewHitInfo vi = this.tableViewOrdemPrateleira.CalcHitInfo(e.OriginalSource as DependencyObject);
            GridColumn cm = null;
            if (vi.InRowCell)
            {
                cm = vi.Column;
            }
            if (cm != null)
            {
                if (cm != this.colOrdemExposicao)
                    if (this.tableViewOrdemPrateleira.ActiveEditor != null)
                    {
                        this.tableViewOrdemPrateleira.CloseEditor();
                    }
            }
        }
        #endregion EventosTableView
    }
}
