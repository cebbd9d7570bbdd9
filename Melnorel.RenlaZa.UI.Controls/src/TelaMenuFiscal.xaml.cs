/*
 * Shows fiscal-menu options in a data grid and reports the user's choice. The host fills Opcoes,
 * which also binds the grid, and can call FocusDataGrid to give keyboard focus to the current row.
 * Return in the grid goes through barraBotoesOKCancelar_eventoOKClick, which raises the bubbling
 * OKClick routed event with the chosen ItemMenuFiscal as its Source, or shows a message when
 * nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaMenuFiscal.xaml
    /// </summary>
    public partial class TelaMenuFiscal : UserControl
    {
        public TelaMenuFiscal()
        {
            InitializeComponent();
        }

        public BotoesOKCancelar BarraBotoesOKCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }

        public enum OperacaoFiscal
        {
            LX,
            LMF,
            EspelhoMFD,
            ArqMF,
            ArqMFD,
            ArqAC1704,
            RelatorioEncerrantes,
            RelatorioTransferenciaConta,
            IdentificacaoDoPAFECF,
            AbastecimentosPendentes,
            IndiceTecnicoProducao,
            ParametrosConfiguracao,
            RegistrosDoPAFECF,
            ContasClientesAbertas,
            ArquivoXmlPAFReducaoZ,
            ArquivoXmlPAFEstoqueMensal,
            ArquivoVendasIdentificadasPAFECF
        }

        /// <summary>
        /// One grid row: the operation the host should carry out, plus the texts shown for it.
        /// </summary>
        public class ItemMenuFiscal
        {
            public ItemMenuFiscal(OperacaoFiscal operacao, String nome, String descricao)
            {
                this.Operacao = operacao;
                this.Nome = nome;
                this.Descricao = descricao;
            }
            public OperacaoFiscal Operacao { get; set; }
            public String Nome { get; set; }
            public String Descricao { get; set; }
        }


        private List<ItemMenuFiscal> opcoes;

        /// <summary>
        /// Setting the list also rebinds the grid. A plain List does not notify the grid of
        /// changes, so assign a new list when the rows must refresh.
        /// </summary>
        public List<ItemMenuFiscal> Opcoes
        {
            get { return opcoes; }
            set
            {
                opcoes = value;
                dataGridMenuFiscal.ItemsSource = opcoes;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Habilita o recurso de scroll nas colunas do datagrid
            DependencyObject scrollViewer = UIFunctions.GetScrollViewer(this.dataGridMenuFiscal);
            // When no scroll viewer is found, kinetic scrolling is simply left off.
            if (scrollViewer != null)
                KineticBehaviour.SetHandleKineticScrolling(scrollViewer, true);
        }

        /// <summary>
        /// Return is marked handled before submitting, so the grid does not also move the selection
        /// down a row.
        /// </summary>
        private void dataGridMenuFiscal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                barraBotoesOKCancelar_eventoOKClick();
            }
        }

        /// <summary>
        /// Because the event bubbles, a parent element can handle OKClick without a direct
        /// reference to this control.
        /// </summary>
        public static readonly RoutedEvent OKClickEvent = EventManager.
            RegisterRoutedEvent("OKClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                typeof(TelaMenuFiscal));


        // attach a method to the Routed Event
        public event RoutedEventHandler OKClick
        {
            add { AddHandler(OKClickEvent, value); }
            remove { RemoveHandler(OKClickEvent, value); }
        }

        /// <summary>
        /// When there are rows and none is selected, row 0 is selected first, then column 0 of the
        /// selected row gets focus. An empty grid does nothing, and the cell is skipped when
        /// GetCell finds none.
        /// </summary>
        public void FocusDataGrid()
        {
            if (dataGridMenuFiscal.Items.Count > 0)
            {
                if (dataGridMenuFiscal.SelectedIndex < 0)
                    dataGridMenuFiscal.SelectedIndex = 0;

                DataGridCell cell = UIFunctions.GetCell(dataGridMenuFiscal, dataGridMenuFiscal.SelectedIndex, 0);

                if (cell != null)
                    FocusHelper.Focus(cell);
            }
        }

    
        private void barraBotoesOKCancelar_eventoOKClick()
        {
            if (dataGridMenuFiscal.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione uma opção do menu", Util.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            else
            {
                RoutedEventArgs newEventArgs = new RoutedEventArgs(TelaMenuFiscal.OKClickEvent);
                // Maps the grid's selected index straight into opcoes (index 2 gives opcoes[2]),
                // so the grid must show the list in its own order; handlers read the chosen option
                // from the args' Source.
                newEventArgs.Source = opcoes[dataGridMenuFiscal.SelectedIndex];
                RaiseEvent(newEventArgs);
            }
        }
    }
}
