/*
 * Shows a list of ItemListaOpcoes in a DataGrid, assigned through Opcoes. Enter on the grid, or
 * the OK path, raises the bubbling OKClick routed event with the chosen list entry as the event
 * Source. TratarTeclaPressionada handles Home and End and passes any other key to the button bar.
 */
using Melnorel.RenlaZa.Data.Interfaces;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaListaOpcoesComDescricao.xaml
    /// </summary>
    public partial class TelaListaOpcoesComDescricao : UserControl
    {
        /// <summary>
        /// Registered with bubbling routing, so containers of this control can handle OKClick
        /// without a direct reference to it.
        /// </summary>
        public static readonly RoutedEvent OKClickEvent = EventManager.RegisterRoutedEvent("OKClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TelaListaOpcoesComDescricao));
        public event RoutedEventHandler OKClick
        {
            add { AddHandler(OKClickEvent, value); }
            remove { RemoveHandler(OKClickEvent, value); }
        }
        /// <summary>
        /// Lets a container swap in an external OK/Cancel bar; TratarTeclaPressionada forwards
        /// unhandled keys to whichever bar is set here.
        /// </summary>
        public BotoesOKCancelar BarraBotoesOKCancelar { get { return barraBotoesOKCancelar; } set { barraBotoesOKCancelar = value; } }//Expondo o controle para a utilização de um painel de botões externo

        private List<ItemListaOpcoes> opcoes;

        public TelaListaOpcoesComDescricao()
        {
            InitializeComponent();
        }

        private void dataGridOpcoes_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter without modifiers is handled here, so the grid does not move to the next row
            // and the current selection is confirmed instead.
            if ((e.Key == Key.Enter || e.Key == Key.Return) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                barraBotoesOKCancelar_eventoOKClick();
            }
        }

        public void FocusDataGrid()
        {
            if (dataGridOpcoes.Items.Count > 0)
            {
                // An unselected grid gets its first row selected before the first cell of the
                // selected row is focused.
                if (dataGridOpcoes.SelectedIndex < 0)
                    dataGridOpcoes.SelectedIndex = 0; //Marca o primeiro item do grid, falhando o pedido caso não exista

                DataGridCell cellToFocus = UIFunctions.GetCell(dataGridOpcoes, dataGridOpcoes.SelectedIndex, 0);
                if (cellToFocus != null)
                    FocusHelper.Focus(cellToFocus);
            }
        }

        /// <summary>
        /// Turns on kinetic scrolling on the grid's scroll viewer, only if one is found.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DependencyObject child = UIFunctions.GetScrollViewer(this.dataGridOpcoes);
            if (child != null)
                KineticBehaviour.SetHandleKineticScrolling(child, true);
        }

        /// <summary>
        /// The setter binds the same list instance to the grid, which keeps grid indexes aligned
        /// with opcoes for the OK handler.
        /// </summary>
        public List<ItemListaOpcoes> Opcoes
        {
            get { return this.opcoes; }
            set
            {
                this.opcoes = value;
                this.dataGridOpcoes.ItemsSource = this.opcoes;
            }
        }

        /// <summary>
        /// With no selection a message box asks for one and no event is raised; otherwise OKClick
        /// is raised with Source set to the selected entry of opcoes.
        /// </summary>
        private void barraBotoesOKCancelar_eventoOKClick()
        {
            if (dataGridOpcoes.SelectedIndex < 0)
                MessageBox.Show("Selecione uma opção do menu", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            else
            {
                var evento = new RoutedEventArgs(OKClickEvent);
                evento.Source = opcoes[dataGridOpcoes.SelectedIndex];
                RaiseEvent(evento);
            }
        }

        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // Home and End jump to the first or last row, scroll it into view and focus its first
            // cell; they act only when the grid has rows.
            if (!Util.IsNullOrEmpty(dataGridOpcoes.Items))
            {
                if (e.Key == System.Windows.Input.Key.End && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
                {
                    dataGridOpcoes.SelectedIndex = dataGridOpcoes.Items.Count - 1;
                    dataGridOpcoes.ScrollIntoView(dataGridOpcoes.SelectedItem);
                    DataGridCell cellToFocus = UIFunctions.GetCell(dataGridOpcoes, dataGridOpcoes.SelectedIndex, 0);
                    if (cellToFocus != null) cellToFocus.Focus();
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Home && e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
                {
                    dataGridOpcoes.SelectedIndex = 0;
                    dataGridOpcoes.ScrollIntoView(dataGridOpcoes.SelectedItem);
                    DataGridCell cellToFocus = UIFunctions.GetCell(dataGridOpcoes, dataGridOpcoes.SelectedIndex, 0);
                    if (cellToFocus != null) cellToFocus.Focus();
                    e.Handled = true;
                }
            }

            // Any key not handled above, including Home and End on an empty grid, goes to the
            // OK/Cancel bar's shortcut handling.
            if (!e.Handled) barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }
    }
}
