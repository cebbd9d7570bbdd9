/*
 * Stand-in for the DevExpress WPF grid (DevExpress.Xpf.Grid), not served by a registry: a GridControl that
 * keeps its rows (ItemsSource), columns, focused row/column and cell values by reflection over the row objects,
 * with the TableView events the screens handle. It draws no grid of its own; WPF does not run on this machine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using DevExpress.Utils;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid.DragDrop")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors.Settings")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/gauges", "DevExpress.Xpf.Gauges")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]

namespace DevExpress.Xpf.Grid
{
    public class GridColumnCollection : ObservableCollection<GridColumn> { }

    public abstract class DataControlBase : Control
    {
        public const int NewItemRowHandle = -2147483647;
        public const int InvalidRowHandle = -2147483648;
    }

    [ContentProperty("Columns")]
    public class GridControl : DataControlBase
    {

        private readonly GridColumnCollection columns = new GridColumnCollection();
        private DataViewBase view;

        public GridControl()
        {
            View = new TableView();
        }

        public GridColumnCollection Columns { get { return columns; } }
        public bool AutoPopulateColumns { get; set; }

        public DataViewBase View
        {
            get { return view; }
            set { view = value; if (view != null) view.Grid = this; }
        }

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(object), typeof(GridControl), new PropertyMetadata(null));

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            // Focus moves to the first row only when this CLR setter runs. A binding that sets
            // ItemsSourceProperty skips it and leaves the focused handle as it was, whereas
            // DevExpress reacts to the property however it is set.
            set { SetValue(ItemsSourceProperty, value); if (view != null) view.FocusedRowHandle = VisibleRowCount > 0 ? 0 : InvalidRowHandle; }
        }

        internal IList Linhas
        {
            get
            {
                IEnumerable origem = ItemsSource as IEnumerable;
                return origem == null ? new ArrayList() : (origem as IList ?? origem.Cast<object>().ToList());
            }
        }

        public int VisibleRowCount { get { return Linhas.Count; } }

        public object GetRow(int rowHandle)
        {
            IList linhas = Linhas;
            return rowHandle >= 0 && rowHandle < linhas.Count ? linhas[rowHandle] : null;
        }

        public object GetFocusedRow() { return view == null ? null : GetRow(view.FocusedRowHandle); }

        // The stand-in neither sorts nor groups, so a row handle is its list index.
        public int GetRowListIndex(int rowHandle) { return rowHandle; }

        public object GetCellValue(int rowHandle, string fieldName)
        {
            object linha = GetRow(rowHandle);
            // Values are read only from public CLR properties of the row object, so rows such as
            // DataRowView give null here, while the DevExpress grid also reads DataTable and
            // DataView columns.
            PropertyInfo propriedade = linha == null ? null : linha.GetType().GetProperty(fieldName);
            return propriedade == null ? null : propriedade.GetValue(linha, null);
        }

        public object GetCellValue(int rowHandle, GridColumn column) { return GetCellValue(rowHandle, column.FieldName); }

        public void SetCellValue(int rowHandle, string fieldName, object value)
        {
            object linha = GetRow(rowHandle);
            PropertyInfo propriedade = linha == null ? null : linha.GetType().GetProperty(fieldName);
            if (propriedade == null || !propriedade.CanWrite) return;
            Type tipo = Nullable.GetUnderlyingType(propriedade.PropertyType) ?? propriedade.PropertyType;
            object valor = value == null || tipo.IsInstanceOfType(value) ? value : Convert.ChangeType(value, tipo);
            propriedade.SetValue(linha, valor, null);
        }

        public void SetCellValue(int rowHandle, GridColumn column, object value) { SetCellValue(rowHandle, column.FieldName, value); }

        public object GetFocusedRowCellValue(string fieldName) { return GetCellValue(view.FocusedRowHandle, fieldName); }
        public object GetFocusedRowCellValue(GridColumn column) { return GetCellValue(view.FocusedRowHandle, column.FieldName); }
        public void SetFocusedRowCellValue(string fieldName, object value) { SetCellValue(view.FocusedRowHandle, fieldName, value); }
        public void SetFocusedRowCellValue(GridColumn column, object value) { SetCellValue(view.FocusedRowHandle, column.FieldName, value); }

        public void RefreshData()
        {
            ICollectionView colecao = CollectionViewSource.GetDefaultView(ItemsSource);
            if (colecao != null) colecao.Refresh();
        }

        public object SelectedItem
        {
            get { return GetFocusedRow(); }
            set { int indice = Linhas.IndexOf(value); if (indice >= 0) view.FocusedRowHandle = indice; }
        }

        public object CurrentItem { get { return SelectedItem; } set { SelectedItem = value; } }

        public GridColumn CurrentColumn { get { return view == null ? null : view.FocusedColumn; } set { if (view != null) view.FocusedColumn = value; } }
    }

    public class GridColumn : FrameworkContentElement
    {
        public GridColumn() { Visible = true; AllowEditing = DefaultBoolean.Default; AllowFocus = true; TabStop = true; }

        public string FieldName { get; set; }
        public object Header { get; set; }
        public DefaultBoolean AllowEditing { get; set; }
        public bool AllowFocus { get; set; }
        public bool ReadOnly { get; set; }
        public bool TabStop { get; set; }
        public bool Visible { get; set; }
        public int VisibleIndex { get; set; }
        public double Width { get; set; }
        public Visibility Visibility { get { return Visible ? Visibility.Visible : Visibility.Collapsed; } set { Visible = value == Visibility.Visible; } }
        public BindingBase DisplayMemberBinding { get; set; }
        public BaseEditSettings EditSettings { get; set; }
        public DataTemplate CellTemplate { get; set; }

        public event GridCellValidationEventHandler Validate;

        internal bool Validar(GridCellValidationEventArgs e)
        {
            if (Validate != null) Validate(this, e);
            return e.IsValid;
        }
    }

    /// <summary>Elemento visual de uma célula, com os dados da célula.</summary>
    public class GridCellContentPresenter : ContentControl
    {
        public RowData RowData { get; set; }
        public GridColumn Column { get; set; }
    }

    public enum GridViewNavigationStyle { Row, Cell, None }
    public enum NewItemRowPosition { None, Top, Bottom }

    public class RowData
    {
        public RowData(object row, int rowHandle) { Row = row; RowHandle = rowHandle; }
        public object Row { get; private set; }
        public int RowHandle { get; private set; }
    }

    public class GridCellData
    {
        public GridCellData(RowData rowData, GridColumn column) { RowData = rowData; Column = column; }
        public RowData RowData { get; private set; }
        public GridColumn Column { get; private set; }
        public object Value { get { return RowData.Row == null || Column == null ? null : RowData.Row.GetType().GetProperty(Column.FieldName)?.GetValue(RowData.Row, null); } }
    }

    public abstract class DataViewBase : Control
    {
        private int focusedRowHandle = GridControl.InvalidRowHandle;
        private GridColumn focusedColumn;

        public GridControl Grid { get; internal set; }

        public bool AllowEditing { get; set; } = true;
        public bool AutoWidth { get; set; }
        public bool ShowGroupPanel { get; set; } = true;
        public GridViewNavigationStyle NavigationStyle { get; set; }

        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event FocusedColumnChangedEventHandler FocusedColumnChanged;
        public event CellValueChangedEventHandler CellValueChanged;
        public event CellValueChangedEventHandler CellValueChanging;
        public event ShowingEditorEventHandler ShowingEditor;
        public event EditorEventHandler ShownEditor;

        public int FocusedRowHandle
        {
            get { return focusedRowHandle; }
            set
            {
                if (focusedRowHandle == value) return;
                object anterior = Grid == null ? null : Grid.GetRow(focusedRowHandle);
                focusedRowHandle = value;
                if (FocusedRowChanged != null) FocusedRowChanged(this, new FocusedRowChangedEventArgs(anterior, FocusedRow));
            }
        }

        public object FocusedRow
        {
            get { return Grid == null ? null : Grid.GetRow(focusedRowHandle); }
            set { if (Grid != null) { int indice = Grid.Linhas.IndexOf(value); if (indice >= 0) FocusedRowHandle = indice; } }
        }

        public RowData FocusedRowData { get { return new RowData(FocusedRow, focusedRowHandle); } }

        public GridColumn FocusedColumn
        {
            get { return focusedColumn; }
            set
            {
                if (focusedColumn == value) return;
                GridColumn anterior = focusedColumn;
                focusedColumn = value;
                if (FocusedColumnChanged != null) FocusedColumnChanged(this, new FocusedColumnChangedEventArgs(anterior, value));
            }
        }

        /// <summary>
        /// Columns come in collection order and VisibleIndex is ignored, whereas DevExpress orders
        /// its visible columns by VisibleIndex.
        /// </summary>
        public IList<GridColumn> VisibleColumns { get { return Grid == null ? new List<GridColumn>() : Grid.Columns.Where(c => c.Visible).ToList(); } }

        public BaseEdit ActiveEditor { get; private set; }

        public void ShowEditor()
        {
            if (FocusedColumn == null || FocusedRow == null) return;
            ShowingEditorEventArgs showing = new ShowingEditorEventArgs(FocusedColumn, focusedRowHandle, FocusedRow);
            if (ShowingEditor != null) ShowingEditor(this, showing);
            if (showing.Cancel) return;
            // The editor is a new control outside any visual tree. Neither AllowEditing nor
            // ReadOnly is checked, whereas DevExpress opens no editor in a column that is not
            // editable.
            ActiveEditor = FocusedColumn.EditSettings is ComboBoxEditSettings ? new ComboBoxEdit() : new TextEdit();
            ActiveEditor.EditValue = Grid.GetCellValue(focusedRowHandle, FocusedColumn.FieldName);
            if (ShownEditor != null) ShownEditor(this, new EditorEventArgs(ActiveEditor, FocusedColumn, focusedRowHandle));
        }

        /// <summary>Grava no registro o valor do editor ativo, depois da validação da coluna.</summary>
        public bool PostEditor()
        {
            if (ActiveEditor == null || FocusedColumn == null) return true;
            object valor = ActiveEditor.EditValue;
            GridCellValidationEventArgs validacao = new GridCellValidationEventArgs(valor, FocusedRow, FocusedColumn, focusedRowHandle);
            if (!FocusedColumn.Validar(validacao)) return false;
            CellValueChangedEventArgs alteracao = new CellValueChangedEventArgs(FocusedColumn, focusedRowHandle, validacao.Value, Grid.GetCellValue(focusedRowHandle, FocusedColumn.FieldName));
            if (CellValueChanging != null) CellValueChanging(this, alteracao);
            Grid.SetCellValue(focusedRowHandle, FocusedColumn.FieldName, validacao.Value);
            if (CellValueChanged != null) CellValueChanged(this, alteracao);
            return true;
        }

        public void CloseEditor() { PostEditor(); ActiveEditor = null; }
        public void HideEditor() { ActiveEditor = null; }
        public void CancelRowEdit() { ActiveEditor = null; }

        public void MoveNextRow() { if (Grid != null && focusedRowHandle + 1 < Grid.VisibleRowCount) FocusedRowHandle = focusedRowHandle + 1; }
        public void MovePrevRow() { if (focusedRowHandle > 0) FocusedRowHandle = focusedRowHandle - 1; }

        public void MoveNextCell()
        {
            IList<GridColumn> colunas = VisibleColumns;
            int indice = colunas.IndexOf(FocusedColumn);
            if (indice + 1 < colunas.Count) FocusedColumn = colunas[indice + 1];
            else if (colunas.Count > 0) { MoveNextRow(); FocusedColumn = colunas[0]; }
        }

        public void MovePrevCell()
        {
            IList<GridColumn> colunas = VisibleColumns;
            int indice = colunas.IndexOf(FocusedColumn);
            if (indice > 0) FocusedColumn = colunas[indice - 1];
            else if (colunas.Count > 0) { MovePrevRow(); FocusedColumn = colunas[colunas.Count - 1]; }
        }

        /// <summary>
        /// This only moves focus to the new-item handle and adds no row. Because the handle is
        /// negative, GetRow returns null for it, while DevExpress creates a new item there.
        /// </summary>
        public void AddNewRow() { FocusedRowHandle = GridControl.NewItemRowHandle; }

        /// <summary>Célula (GridCellContentPresenter) que contém o elemento visual informado; null fora de uma célula.</summary>
        public FrameworkElement GetCellElementByTreeElement(DependencyObject d)
        {
            for (DependencyObject atual = d; atual != null; atual = System.Windows.Media.VisualTreeHelper.GetParent(atual))
                if (atual is GridCellContentPresenter) return (FrameworkElement)atual;
            return null;
        }
    }

    public class TableView : DataViewBase
    {
        public NewItemRowPosition NewItemRowPosition { get; set; }

        /// <summary>
        /// Neither event is raised anywhere in this stub, so row validation handlers never run,
        /// whereas DevExpress raises ValidateRow when a row's edits are committed.
        /// </summary>
        public event GridRowValidationEventHandler ValidateRow;
        public event InvalidRowExceptionEventHandler InvalidRowException;

        /// <summary>
        /// This always returns an empty hit info (InvalidRowHandle, no column), so InRow and
        /// InRowCell are false for any element, unlike DevExpress, which finds the row and column
        /// under the element.
        /// </summary>
        public TableViewHitInfo CalcHitInfo(DependencyObject d) { return new TableViewHitInfo(); }
    }

    public class TableViewHitInfo
    {
        public int RowHandle { get; internal set; } = GridControl.InvalidRowHandle;
        public GridColumn Column { get; internal set; }
        public bool InRow { get { return RowHandle != GridControl.InvalidRowHandle; } }
        public bool InRowCell { get { return InRow && Column != null; } }
    }

    public class FocusedRowChangedEventArgs : RoutedEventArgs
    {
        public FocusedRowChangedEventArgs(object oldRow, object newRow) { OldRow = oldRow; NewRow = newRow; }
        public object OldRow { get; private set; }
        public object NewRow { get; private set; }
    }
    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class FocusedColumnChangedEventArgs : RoutedEventArgs
    {
        public FocusedColumnChangedEventArgs(GridColumn oldColumn, GridColumn newColumn) { OldColumn = oldColumn; NewColumn = newColumn; }
        public GridColumn OldColumn { get; private set; }
        public GridColumn NewColumn { get; private set; }
    }
    public delegate void FocusedColumnChangedEventHandler(object sender, FocusedColumnChangedEventArgs e);

    public class CellValueChangedEventArgs : RoutedEventArgs
    {
        public CellValueChangedEventArgs(GridColumn column, int rowHandle, object value, object oldValue)
        { Column = column; RowHandle = rowHandle; Value = value; OldValue = oldValue; }
        public GridColumn Column { get; private set; }
        public int RowHandle { get; private set; }
        public object Value { get; private set; }
        public object OldValue { get; private set; }
        /// <summary>
        /// The cell is built with a null row, so Cell.Value is always null here, whereas DevExpress
        /// cell data carries the edited row's value.
        /// </summary>
        public GridCellData Cell { get { return new GridCellData(new RowData(null, RowHandle), Column); } }
    }
    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class ShowingEditorEventArgs : CancelRoutedEventArgs
    {
        public ShowingEditorEventArgs(GridColumn column, int rowHandle, object row) { Column = column; RowHandle = rowHandle; Row = row; }
        public GridColumn Column { get; private set; }
        public int RowHandle { get; private set; }
        public object Row { get; private set; }
    }
    public delegate void ShowingEditorEventHandler(object sender, ShowingEditorEventArgs e);

    public class CancelRoutedEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }

    public class EditorEventArgs : RoutedEventArgs
    {
        public EditorEventArgs(BaseEdit editor, GridColumn column, int rowHandle) { Editor = editor; Column = column; RowHandle = rowHandle; }
        public BaseEdit Editor { get; private set; }
        public GridColumn Column { get; private set; }
        public int RowHandle { get; private set; }
    }
    public delegate void EditorEventHandler(object sender, EditorEventArgs e);

    public class GridCellValidationEventArgs : ValidationEventArgs
    {
        public GridCellValidationEventArgs(object value, object row, GridColumn column, int rowHandle) : base(value)
        { Row = row; Column = column; RowHandle = rowHandle; }
        public object Row { get; private set; }
        public GridColumn Column { get; private set; }
        public int RowHandle { get; private set; }
        public object CellValue { get { return Value; } }
    }
    public delegate void GridCellValidationEventHandler(object sender, GridCellValidationEventArgs e);

    public enum ExceptionMode { DisplayError, ThrowException, NoAction, Ignore }

    public class GridRowValidationEventArgs : ValidationEventArgs
    {
        public GridRowValidationEventArgs(object row, int rowHandle) : base(row) { Row = row; RowHandle = rowHandle; }
        public object Row { get; private set; }
        public int RowHandle { get; private set; }
    }
    public delegate void GridRowValidationEventHandler(object sender, GridRowValidationEventArgs e);

    public class InvalidRowExceptionEventArgs : RoutedEventArgs
    {
        public InvalidRowExceptionEventArgs(object row, int rowHandle, string errorText) { Row = row; RowHandle = rowHandle; ErrorText = errorText; }
        public object Row { get; private set; }
        public int RowHandle { get; private set; }
        public string ErrorText { get; set; }
        public ExceptionMode ExceptionMode { get; set; }
    }
    public delegate void InvalidRowExceptionEventHandler(object sender, InvalidRowExceptionEventArgs e);
}

namespace DevExpress.Xpf.Grid.DragDrop
{
    using System.Collections;
    using DevExpress.Xpf.Grid;

    /// <summary>Arraste de linhas entre grades: só levanta os eventos que as telas tratam.</summary>
    public class GridDragDropManager : System.Windows.Interactivity.Behavior<GridControl>
    {
        public event GridStartDragEventHandler StartDrag;
        public event GridDroppedEventHandler Dropped;

        /// <summary>
        /// No mouse dragging exists here: StartDrag and Dropped are raised only by this call, and
        /// Dropped is skipped when a handler clears CanStartDrag. DevExpress raises these events
        /// from drag gestures in the grid.
        /// </summary>
        public void Arrastar(IList linhas, object destino)
        {
            GridStartDragEventArgs inicio = new GridStartDragEventArgs(linhas);
            if (StartDrag != null) StartDrag(this, inicio);
            if (!inicio.CanStartDrag) return;
            if (Dropped != null) Dropped(this, new GridDroppedEventArgs(linhas, destino));
        }
    }

    public class GridStartDragEventArgs : EventArgs
    {
        public GridStartDragEventArgs(IList draggedRows) { DraggedRows = draggedRows; CanStartDrag = true; }
        public IList DraggedRows { get; private set; }
        public bool CanStartDrag { get; set; }
    }
    public delegate void GridStartDragEventHandler(object sender, GridStartDragEventArgs e);

    public class GridDroppedEventArgs : EventArgs
    {
        public GridDroppedEventArgs(IList draggedRows, object targetRow) { DraggedRows = draggedRows; TargetRow = targetRow; }
        public IList DraggedRows { get; private set; }
        public object TargetRow { get; private set; }
    }
    public delegate void GridDroppedEventHandler(object sender, GridDroppedEventArgs e);
}
