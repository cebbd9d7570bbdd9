/*
 * Wraps a DataGrid list with an OK/Cancel bar and an optional third button, and exposes their
 * actions as events. Botoes sets the labels and decides which buttons show. TratarTeclaPressionada
 * and TratarTextoDigitado take key and text events passed in from outside; the latter selects the
 * first row whose first column starts with the text typed so far. A one-shot, one-second timer,
 * restarted on each keystroke, clears that text once typing pauses. The third button calls
 * MetodoBotao3 with the selected row and raises AtualizarGridExcluindoItemSelecionado when the
 * call returns true.
 */
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Business;
using System.Windows.Threading;
using NHibernate;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaListagem.xaml
    /// </summary>
    public partial class TelaListagem : UserControl
    {
        /// <summary>
        /// Last value given to Botoes; TratarTeclaPressionada reads it for the OK-only shortcuts.
        /// </summary>
        private BotoesMensagem botoes;
        private Timer timerLimpezaBuffer;

        public event RoutedEventHandler OKClick;
        public event RoutedEventHandler CancelarClick;
        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get
            {
                return barraBotoesOKCancelar;
            }
            set
            {
                barraBotoesOKCancelar = value;
            }
        }
        public bool SomenteLeitura { get; set; }

        public DataGridTemplateColumn ColunaSelecao
        {
            get
            {
                return colunaSelecao;
            }
            set
            {
                colunaSelecao = value;
            }
        }

        public event RoutedEventHandler CheckBoxChanged;

        public string TextoBotao3
        {
            get
            {
                return textButton3.Text;
            }
            set
            {
                textButton3.Text = value;
            }
        }

        public string TextoTeclaAtalhoBotao3
        {
            get
            {
                return textAtalhoButton3.Text;
            }
            set
            {
                textAtalhoButton3.Text = value;
            }
        }


        /// <summary>
        /// Define a tecla de atalho para o botão 3, que pode ser qualquer tecla, ainda que indesejável.
        /// O valor padrão é F3, e por enquanto deve ser mantido associado ao botão 3, apenas atualizando a imagem exibida da tecla.
        /// </summary>
        public Key TeclaAtalhoBotao3
        {
            get;
            set;
        }

        public event RoutedEventHandler AtualizarGridExcluindoItemSelecionado;

        /// <summary>
        /// Upper-cased type-ahead buffer; each TratarTextoDigitado call extends it until the timer
        /// clears it.
        /// </summary>
        private string textoDigitado = string.Empty;
        
        public BotoesMensagem Botoes
        {
            get
            {
                return botoes;
            }

            // Each value only adds changes: it hides cancel, relabels the buttons to Sim/Não, or
            // shows button 3. Nothing reverts them, so a later assignment keeps earlier changes.
            // The Sim/Não labels are what enable the S and N shortcuts.
            set
            {
                if (value == BotoesMensagem.OK)
                    barraBotoesOKCancelar.buttonCancelar.Visibility = Visibility.Collapsed;
                else if (value == BotoesMensagem.SimNao)
                {
                    this.barraBotoesOKCancelar.textOK.Text = "Sim";
                    this.barraBotoesOKCancelar.textCanc.Text = "Não";
                }
                else if (value == BotoesMensagem.SimNaoVoltar)
                {
                    this.barraBotoesOKCancelar.textOK.Text = "Sim";
                    this.barraBotoesOKCancelar.textCanc.Text = "Não";
                
                    button3.Visibility = Visibility.Visible;
                }
                else if (value == BotoesMensagem.VoltarEntrar)
                {
                    button3.Visibility = Visibility.Visible;
                }

                botoes = value;
            }
        }

        public string TextoInstrucao { get; set; }

        public Style RowStyle
        {
            set
            {
                // Null is ignored, keeping the grid's existing row style.
                if (value != null)
                    dataGrid.RowStyle = value;
            }
        }

        public TelaListagem()
        {
            InitializeComponent();

            // AutoReset false makes it fire once per Start; starting it here means the first
            // expiry just clears an empty buffer.
            this.timerLimpezaBuffer = new Timer(1000);
            this.timerLimpezaBuffer.AutoReset = false;
            this.timerLimpezaBuffer.Elapsed += timerLimpezaBuffer_Elapsed;
            this.timerLimpezaBuffer.Start();

            TeclaAtalhoBotao3 = Key.F3;
        }

        public DataGrid DataGrid
        {
            get
            {
                return this.dataGrid;
            }
        }

        public void FocusDataGrid()
        {
            FocusHelper.Focus(dataGrid);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Done in Loaded because the grid's ScrollViewer exists only once the visual tree is
            // built; if none is found, kinetic scrolling stays off.
            DependencyObject scrollViewer = UIFunctions.GetScrollViewer(this.dataGrid);
            if (scrollViewer != null)
                KineticBehaviour.SetHandleKineticScrolling(scrollViewer, true);
        }

        public void PrepararTela()
        {
            carregarTextBlockInstrucao();
        }

        private void carregarTextBlockInstrucao()
        {
            // ActualWidth is zero before layout, so calling PrepararTela earlier leaves MaxWidth
            // at zero.
            this.textBlockInstrucao.MaxWidth = this.dataGrid.ActualWidth;
            this.textBlockInstrucao.Text = this.TextoInstrucao;
            // The text block is only ever made visible; blank text leaves whatever visibility it
            // already has.
            if (!Util.IsNullOrTrimEmpty(this.textBlockInstrucao.Text))
                this.textBlockInstrucao.Visibility = Visibility.Visible;
        }

        private void dataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is always taken as OK and marked handled, which stops the grid from moving to
            // the next row. Escape cancels only while the cancel button is visible and enabled.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                this.barraBotoesOKCancelar_eventoOKClick();
            }
            else if (e.Key == Key.Escape)
            {
                if (this.barraBotoesOKCancelar.buttonCancelar.IsVisible && this.barraBotoesOKCancelar.buttonCancelar.IsEnabled)
                {
                    e.Handled = true;
                    this.barraBotoesOKCancelar_eventoCancelarClick();
                }
            }
        }

        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In read-only mode the selection is undone and focus moves to OK. Queuing at Render
            // priority lets the current selection change finish first.
            if (SomenteLeitura)
                this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => acertarFoco()));
        }
        private void acertarFoco()
        {
            this.dataGrid.UnselectAllCells();
            FocusHelper.Focus(this.barraBotoesOKCancelar.buttonOK);
        }

        /// <summary>
        /// Order matters. S and N work only when Botoes has labelled the bar Sim/Não. With Botoes
        /// set to OK, Escape, Return and F4 all confirm. Otherwise the button 3 key (F3 by default)
        /// runs button 3 when it is visible, and any other key goes to the bar's own shortcuts.
        /// </summary>
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            if (e.Key == Key.S && e.KeyboardDevice.Modifiers == ModifierKeys.None && barraBotoesOKCancelar.buttonOK.Visibility == Visibility.Visible && barraBotoesOKCancelar.buttonOK.IsEnabled
                                && barraBotoesOKCancelar.textOK.Text == "Sim")
            {
                e.Handled = true;
                barraBotoesOKCancelar_eventoOKClick();
            }
            else if (e.Key == Key.N && e.KeyboardDevice.Modifiers == ModifierKeys.None && barraBotoesOKCancelar.buttonCancelar.Visibility == Visibility.Visible && barraBotoesOKCancelar.buttonCancelar.IsEnabled
                                    && barraBotoesOKCancelar.textCanc.Text == "Não")
            {
                e.Handled = true;
                barraBotoesOKCancelar_eventoCancelarClick();
            }
            else if (Botoes == BotoesMensagem.OK)
            {
                //Adicionado F4 por causa da delegação do "matar" a tecla Return
                //Adicionado Escape para poder fechar as telas palpite que só possuem o botão OK
                if ((e.Key == Key.Escape || e.Key == Key.Return || e.Key == Key.Return || e.Key == Key.F4) 
                    && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    e.Handled = true;
                    barraBotoesOKCancelar_eventoOKClick();
                }
            }
            else if (button3.Visibility == Visibility.Visible && e.Key == this.TeclaAtalhoBotao3 
                                && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                this.button3_Click(this, null);
            }
            else
                barraBotoesOKCancelar.TratarTeclaAtalho(e);

        }

        /// <summary>
        /// Typing 'c' then 'a' within a second searches for 'CA' and selects the first row whose
        /// first-column TextBlock begins with it. Rows without a cell or TextBlock are skipped, and
        /// when nothing matches the selection stays as it was.
        /// </summary>
        public void TratarTextoDigitado(TextCompositionEventArgs e)
        {
            textoDigitado += e.Text.ToUpper();
            for (int i = 0; i < dataGrid.Items.Count; i++)
            {
                DataGridCell cell = UIFunctions.GetCell(dataGrid, i, 0);
                if (cell == null)
                    continue;
                TextBlock textBlock = UIFunctions.FindVisualChildren<TextBlock>(cell).FirstOrDefault();
                if (textBlock == null)
                    continue;
                if (textBlock.Text.ToUpper().StartsWith(textoDigitado))
                {
                    this.dataGrid.SelectedIndex = i;
                    this.dataGrid.SelectedItem = dataGrid.Items[i];
                    cell.Focus();
                    break;
                    
                }

            }
            // Stop then Start restarts the one-second countdown, so the buffer clears one second
            // after the last keystroke.
            timerLimpezaBuffer.Stop();
            timerLimpezaBuffer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread, not the UI thread; it only posts the reset of the string
        /// to the UI thread, where it is skipped when a key has restarted the timer meanwhile.
        /// </summary>
        private void timerLimpezaBuffer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!timerLimpezaBuffer.Enabled)
                    textoDigitado = string.Empty;
            }));
        }

        private void CheckBoxChequeSelecionado_Checked(object sender, RoutedEventArgs e)
        {
            CheckBoxChanged(sender, e);
        }

        private void CheckBoxChequeSelecionado_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBoxChanged(sender, e);
        }

        /// <summary>
        /// Raised with the cancel button as sender and null event args; the OK handler below does
        /// the same with the OK button.
        /// </summary>
        void barraBotoesOKCancelar_eventoCancelarClick()
        {
            if (this.CancelarClick != null)
                this.CancelarClick(this.barraBotoesOKCancelar.buttonCancelar, null);
        }

        void barraBotoesOKCancelar_eventoOKClick()
        {
            if (this.OKClick != null)
                this.OKClick(this.barraBotoesOKCancelar.buttonOK, null);
        }

        private DelegateMetodoBotao3TelaListagem metodoBotao3;
        public DelegateMetodoBotao3TelaListagem MetodoBotao3
        {
            get { return this.metodoBotao3; }
            set { this.metodoBotao3 = value; }
        }

        /// <summary>
        /// Does nothing when MetodoBotao3 is unset. The delegate receives the selected item, which
        /// may be null. Only a boxed true result raises AtualizarGridExcluindoItemSelecionado; any
        /// other value, or null, does not.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            if (MetodoBotao3 != null)
            {
                object returnValue = MetodoBotao3.Invoke(this.DataGrid.SelectedItem);
                
                if (returnValue is bool && (bool)returnValue == true)
                    AtualizarGridExcluindoItemSelecionado(button3, null);
            }
        }

    }
}
