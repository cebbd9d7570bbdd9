/*
 * Lists records in a data grid with a checkbox on each row and a select-all checkbox. The control
 * only relays checkbox events and leaves the actual selection and totals to the host, which
 * listens to CheckBoxChanged, CheckBoxAllChanged and CheckBoxAllUnChecked, computes count and sum,
 * and calls Atualizar to show them. Enter in the grid triggers the OK bar. A price-change button
 * is offered depending on a profile setting and a PDV flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.UI
{
    public partial class TelaListagemAbastecimento : UserControl
    {
        public DataGridTextColumn ColunaDescontoAcrescimo { get { return colunaDescontoAcrescimo; } set { colunaDescontoAcrescimo = value; } }

        public BotoesOKCancelar BarraBotoesOkCancelar { get { return barraBotoes; } set { barraBotoes = value; } }
        public DataGrid DataGrid { get { return dataGrid; } }
        public CheckBox CheckBoxAll { get { return checkBoxAll; } }
        // The row checkbox that was last checked or unchecked (each row has its own).
        public CheckBox CheckBoxSelecionado { get { return checkBoxSelecionado; } }
        /// <summary>
        /// Null until the first row checkbox changes; after that it holds the latest one.
        /// </summary>
        private CheckBox checkBoxSelecionado;

        public event RoutedEventHandler CheckBoxChanged;
        public event RoutedEventHandler CheckBoxAllChanged;
        public event RoutedEventHandler CheckBoxAllUnChecked;
        public event RoutedEventHandler AtualizarInformacoesGerais;
        public event RoutedEventHandler AlterarAbastecimentoClick;

        public TelaListagemAbastecimento()
        {
            InitializeComponent();
        }

        public void FocusDataGrid()
        {
            FocusHelper.Focus(dataGrid);
        }

        public void DesabilitarMultiplaSelecao()
        {
            colunaMultiplaSelecao.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DependencyObject scrollViewer = UIFunctions.GetScrollViewer(dataGrid);
            // If no scroll viewer is found, kinetic scrolling is simply not enabled.
            if (scrollViewer != null) KineticBehaviour.SetHandleKineticScrolling(scrollViewer, true);
        }

        private void dataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Marking Enter handled first keeps the grid from also acting on it, so the key
                // only confirms through the OK bar.
                e.Handled = true;
                barraBotoes.buttonOK_Click(sender, e);
            }
            else
            {
                // Any other key goes to the button bar, which may map it to one of its shortcuts.
                this.BarraBotoesOkCancelar.TratarTeclaAtalho(e);
            }
        }

        public void Atualizar(int quantidade, double total)
        {
            // Totals appear only for two or more records: Atualizar(3, 45.5) shows a count of 3
            // and 45.5 as currency in the current culture, while 0 or 1 hides the block.
            if (quantidade > 1)
            {
                textBlockTotais.Text = String.Format("Abastecimentos selecionados: {0}\r\nValor total: {1}", quantidade, total.ToString("c"));
                textBlockTotais.Visibility = Visibility.Visible;
            }
            else
            {
                textBlockTotais.Visibility = Visibility.Collapsed;
            }
        }

        private void checkBoxSelecionado_Changed(object sender, RoutedEventArgs e)
        {
            checkBoxSelecionado = sender as CheckBox;
            CheckBoxChanged(sender, e);
        }

        private void checkBoxSelectedAll_Changed(object sender, RoutedEventArgs e)
        {
            foreach (var obj in DataGrid.Items)
            {
                // Raised once per grid item with the item, not the checkbox, as sender; the
                // general refresh runs only after all items are done.
                CheckBoxAllChanged(obj, e);
            }
            AtualizarInformacoesGerais(sender, e);
        }

        private void checkBoxSelectedAll_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var obj in DataGrid.Items)
            {
                CheckBoxAllUnChecked(obj, e);
            }
            // Passing a count of 0 hides the totals once every row has been cleared.
            this.Atualizar(0, 0);
        }

        private void UserControl_Loaded_1(object sender, RoutedEventArgs e)
        {
            String valor = Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.V2434);
            // The button shows only when the trimmed profile value is not "0" and
            // PDV.RegistrandoOperacaoPerdaOuConsumoProprio is false.
            if (valor.Trim() != "0" && Melnorel.RenlaZa.Business.PDV.RegistrandoOperacaoPerdaOuConsumoProprio == false)
            {
                this.buttonAlterarPreco.Visibility = Visibility.Visible;
            }
            else
            {
                this.buttonAlterarPreco.Visibility = Visibility.Collapsed;
            }
            
        }

        private void buttonAlterarPreco_Click(object sender, RoutedEventArgs e)
        {
            if (AlterarAbastecimentoClick != null)
                AlterarAbastecimentoClick(sender, e);
        }

    }
}
