/*
 * Search panel control built from a text box, a data grid, an advanced-search check box, a "search
 * by" button and an OK/Cancel bar. Most handlers only re-raise the child control's event as one of
 * the control's public events, so the hosting screen supplies the real behaviour. Handlers with no
 * subscriber do nothing. The control also shows a record count for the grid, and it forwards text
 * changes so that clearing the box reports once rather than on every empty edit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaPesquisa : UserControl
    {
        public event RoutedEventHandler CheckBoxChanged;
        public event RoutedEventHandler OKClick;
        public event RoutedEventHandler CancelarClick;
        public event RoutedEventHandler ChangeCheckBoxPesquisaAvancada;
        public event KeyEventHandler PreviewKeyDownTextPesquisar;
        public event TextChangedEventHandler ChangeTextPesquisar;
        public event MouseButtonEventHandler MouseDoubleClickDataGridPesquisa;
        public event RoutedEventHandler PesquisarPorClick;

        /// <summary>
        /// The last text passed on through ChangeTextPesquisar. It is used to tell whether clearing
        /// the box is a real change that needs reporting.
        /// </summary>
        private string textoAnteriorPesquisa = string.Empty;

        public TelaPesquisa()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null value is ignored, so the grid keeps its current row style.
        /// </summary>
        public System.Windows.Style RowStyle
        {
            set
            {
                if (value != null)
                    this.dataGridPesquisa.RowStyle = value;
            }
        }

        public System.Windows.Controls.DataGrid DataGrid
        {
            get { return this.dataGridPesquisa; }
        }

        public TextBox TextPesquisar
        {
            get { return textPesquisar; }
        }

        public TextBlock TextBlockQtdRegistrosSelecionados
        {
            get { return textBlockQtdRegistrosSelecionados; }
        }

        public CheckBox CheckPesquisaAvancada
        {
            get { return checkPesquisaAvancada; }
        }

        public Button ButtonPesquisarPor
        {
            get { return buttonPesquisarPor; }
        }

        public Button ButtonExibeInformacoesCliente
        {
            get { return buttonInformacoesCliente; }
        }

        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }

        /// <summary>
        /// Setting a non-blank text makes the instruction visible. Setting blank later only clears
        /// the text and does not hide the block again.
        /// </summary>
        public string TextoInstrucao
        {
            set
            {
                textBlockInstrucao.Text = value;
                if (!Util.IsNullOrTrimEmpty(textBlockInstrucao.Text))
                    textBlockInstrucao.Visibility = Visibility.Visible;
            }
        }

        public void FocusTextPesquisar()
        {
            FocusHelper.Focus(this.textPesquisar);
        }

        public void FocusDataGrid()
        {
            FocusHelper.Focus(this.dataGridPesquisa);
        }

        /// <summary>
        /// Like the other private handlers here, this one passes the original sender and event args
        /// on to subscribers.
        /// </summary>
        private void textPesquisar_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (this.PreviewKeyDownTextPesquisar != null)
                this.PreviewKeyDownTextPesquisar(sender, e);
        }

        private void dataGridPesquisa_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.MouseDoubleClickDataGridPesquisa != null)
                this.MouseDoubleClickDataGridPesquisa(sender, e);
        }

        /// <summary>
        /// Kinetic scrolling is turned on only if the grid's scroll viewer is found. The count then
        /// reflects whatever items the grid holds at load.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DependencyObject scrollViewer = UIFunctions.GetScrollViewer(this.dataGridPesquisa);

            if (scrollViewer != null)
                KineticBehaviour.SetHandleKineticScrolling(scrollViewer, true);

            this.AtualizarContagemRegistros();
        }

        /// <summary>
        /// Keys pressed in the grid go to the OK/Cancel bar, so its shortcuts also work while the
        /// grid has focus.
        /// </summary>
        private void dataGridPesquisa_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            this.barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        private void checkPesquisaAvancada_Change(object sender, RoutedEventArgs e)
        {
            if (this.ChangeCheckBoxPesquisaAvancada != null)
                this.ChangeCheckBoxPesquisaAvancada(sender, e);
        }

        private void buttonPesquisarPor_Click(object sender, RoutedEventArgs e)
        {
            if (this.PesquisarPorClick != null)
                this.PesquisarPorClick(sender, e);
        }

        /// <summary>
        /// The count drops one when the new-item placeholder row sits at either end. Example: three
        /// rows plus the placeholder gives Count 4, shown as "3 registros encontrados". One real
        /// row gives "1 registro encontrado". A grid with only the placeholder shows an empty text.
        /// A grid with no items shows "Nenhum registro encontrado".
        /// </summary>
        public void AtualizarContagemRegistros()
        {
            if (Util.IsNullOrEmpty(this.dataGridPesquisa.Items))
            {
                this.textBlockQtdRegistros.Text = "Nenhum registro encontrado";
            }
            else
            {
                int numeroRegistros = this.dataGridPesquisa.Items.Count;

                if (this.dataGridPesquisa.Items[0].Equals(CollectionView.NewItemPlaceholder) ||
                    this.dataGridPesquisa.Items[this.dataGridPesquisa.Items.Count - 1].Equals(CollectionView.NewItemPlaceholder))
                {
                    numeroRegistros--;
                }

                if (numeroRegistros < 1)
                    this.textBlockQtdRegistros.Text = string.Empty;
                else
                    this.textBlockQtdRegistros.Text = string.Format("{0} registro{1} encontrado{1}", numeroRegistros, (numeroRegistros > 1 ? "s" : string.Empty));
            }
        }

        /// <summary>
        /// Empty text raises the event only if the previous forwarded text was non-empty. So "ab",
        /// then "a", then "" fires three times, and further empty notifications fire nothing. The
        /// previous text is recorded only when a handler is attached.
        /// </summary>
        private void textPesquisar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Util.IsNullOrEmpty(this.textPesquisar.Text))
            {
                this.textPesquisar.Text = string.Empty;
                if ((this.ChangeTextPesquisar != null) && (!Util.IsNullOrEmpty(this.textoAnteriorPesquisa)))
                    this.ChangeTextPesquisar(sender, e);

                this.textoAnteriorPesquisa = string.Empty;
            }
            else
            {
                if (this.ChangeTextPesquisar != null)
                {
                    this.ChangeTextPesquisar(sender, e);
                    this.textoAnteriorPesquisa = this.textPesquisar.Text;
                }
            }
        }

        /// <summary>
        /// Raises CancelarClick with the bar's Cancel button as sender and null event args, so
        /// handlers must not read e.
        /// </summary>
        public void barraBotoesOKCancelar_eventoCancelarClick()
        {
            if (this.CancelarClick != null)
                this.CancelarClick(this.barraBotoesOKCancelar.buttonCancelar, null);
        }

        /// <summary>
        /// Raises OKClick with the bar's OK button as sender and null event args.
        /// </summary>
        public void barraBotoesOKCancelar_eventoOKClick()
        {
            if (this.OKClick != null)
                this.OKClick(this.barraBotoesOKCancelar.buttonOK, null);
        }

        private void checkBoxSelecionado_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.CheckBoxChanged != null)
                CheckBoxChanged(sender, e);
        }
    }
}
