/*
 * Hosts a grid of ItemGridSelecaoListagem rows with an OK/Cancel bar and exposes its value and
 * title text blocks so the caller can fill and hide them. Typed characters build a prefix that
 * selects the first row whose first cell starts with it, and a one-second timer clears that prefix
 * after the user stops typing. A cheque-number prompt finds matching rows and asks the user to
 * pick one when several match. When deposit date and payee handling is on, checking a row fills
 * defaults, lets EventoChequeSelecionado edit or cancel them, and stores them on the document.
 * linhasCheckBoxMarcado is seeded on load and records which row indices have already been
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using static Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Timers;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaSelecaoQuitacao : UserControl
    {
        private BotoesMensagem botoes;
        /// <summary>
        /// DateTime.MinValue means no deposit date has been entered yet. Once set, it replaces the
        /// cash register date as the default for the next checked cheque.
        /// </summary>
        private DateTime ultimaDataDepositoInformada = DateTime.MinValue;
        /// <summary>
        /// Blank means no payee has been entered yet, so the next cheque defaults to the current
        /// sale's client name instead.
        /// </summary>
        private string ultimoNomeFavorecidoInformado = String.Empty;

        /// <summary>
        /// The ref parameters let the handler replace the proposed deposit date and payee. Setting
        /// selecaoCancelada to true undoes the check.
        /// </summary>
        public delegate void DelegateEventoChequeSelecionado(DocumentoQuitacaoPostoFacil doc, ref DateTime dataDeposito, ref String nomeFavorecido, ref Boolean selecaoCancelada);
        /// <summary>
        /// Holds indices of rows whose check has already been handled. The Checked handler skips
        /// indices in the list, and the Unchecked handler acts only on indices in it. Because
        /// entries are positions rather than items, they assume the row order does not change while
        /// the control is in use.
        /// </summary>
        public List<Int32> linhasCheckBoxMarcado = new List<Int32>();
        public event RoutedEventHandler OKClick;
        public event RoutedEventHandler CancelarClick;
        public bool SomenteLeitura { get; set; }

        public DataGridTemplateColumn ColunaSelecao
        {
            get { return colunaSelecao; }
            set { colunaSelecao = value; }
        }

        public event RoutedEventHandler CheckBoxChanged;

        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }

        public event DelegateEventoChequeSelecionado EventoChequeSelecionado;

        public TextBlock TextBlockValorTotal
        {
            get { return textBlockValorTotalPagar; }
            set { textBlockValorTotalPagar = value; }
        }

        public TextBlock TextBlockValorNotas
        {
            get { return textBlockValorNotas; }
            set { textBlockValorNotas = value; }
        }

        public TextBlock TextBlockValorHaveres
        {
            get { return textBlockValorHaver; }
            set { textBlockValorHaver = value; }
        }

        public TextBlock TextBlockValorJuros
        {
            get { return textBlockValorJuros; }
            set { textBlockValorJuros = value; }
        }

        public TextBlock TextBlockValorDesconto
        {
            get { return textBlockValorDesconto; }
            set { textBlockValorDesconto = value; }
        }

        public TextBlock TextBlockValorAcrescimo
        {
            get { return textBlockValorAcrescimo; }
            set { textBlockValorAcrescimo = value; }
        }

        public TextBlock TextBlockTotalEsperado
        {
            get { return textBlockTotalEsperado; }
            set { textBlockTotalEsperado = value; }
        }

        public TextBlock TextBlockTituloTotalEsperado
        {
            get { return textBlockTituloTotalEsperado; }
            set { textBlockTituloTotalEsperado = value; }
        }

        public TextBlock TextBlockTituloNotasSelecionadas
        {
            get { return textBlockTituloNotasSelecionadas; }
            set { textBlockTituloNotasSelecionadas = value; }
        }

        public TextBlock TextBlockTituloHaver
        {
            get { return textBlockTituloHaver; }
            set { textBlockTituloHaver = value; }
        }

        public TextBlock TextBlockTituloAcrescimo
        {
            get { return textBlockTituloAcrescimo; }
            set { textBlockTituloAcrescimo = value; }
        }

        public TextBlock TextBlockTituloDesconto
        {
            get { return textBlockTituloDesconto; }
            set { textBlockTituloDesconto = value; }
        }

        public TextBlock TextBlockTituloJuros
        {
            get { return textBlockTituloJuros; }
            set { textBlockTituloJuros = value; }
        }

        public TextBlock TextBlockTituloTotalPagar
        {
            get { return textBlockTituloTotalPagar; }
            set { textBlockTituloTotalPagar = value; }
        }

        public TextBlock TextBlockMoedaTotalPagar
        {
            get { return textBlockMoedaTotalPagar; }
            set { textBlockMoedaTotalPagar = value; }
        }

        public TextBlock TextBlockMoedaTotalEsperado
        {
            get { return textBlockMoedaTotalEsperado; }
            set { textBlockMoedaTotalEsperado = value; }
        }

        public RowDefinition RowDesconto
        {
            get { return rowDesconto; }
            set { rowDesconto = value; }
        }

        public RowDefinition RowAcrescimo
        {
            get { return rowAcrescimo; }
            set { rowAcrescimo = value; }
        }

        public RowDefinition RowJuros
        {
            get { return rowJuros; }
            set { rowJuros = value; }
        }

        public RowDefinition RowHaver
        {
            get { return rowHaver; }
            set { rowHaver = value; }
        }

        public Button BotaoPesquisa
        {
            get { return buttonPesquisa; }
            set { buttonPesquisa = value; }
        }

        public BotoesMensagem Botoes
        {
            get { return this.botoes; }
            set
            {
                // Only OK and SimNao change the bar; other values leave it as it is. A change is
                // not undone by setting another value later, so setting OK and then SimNao leaves
                // Cancel collapsed.
                if (value == BotoesMensagem.OK)
                    barraBotoesOKCancelar.buttonCancelar.Visibility = Visibility.Collapsed;
                else if (value == BotoesMensagem.SimNao)
                {
                    barraBotoesOKCancelar.buttonOK.Content = "Sim";
                    barraBotoesOKCancelar.buttonCancelar.Content = "Não";
                }
                this.botoes = value;
            }
        }

        public string TextoInstrucao
        {
            set
            {
                textBlockInstrucao.Text = value;
                // The block is shown only for non-blank text. Setting blank text later does not
                // hide it again.
                if (!textBlockInstrucao.Text.IsNullOrTrimEmpty())
                    textBlockInstrucao.Visibility = Visibility.Visible;
            }
        }

        public Style RowStyle
        {
            set
            {
                // A null style is ignored, and the grid keeps its current row style.
                if (value != null)
                    this.dataGrid.RowStyle = value;
            }
        }

        public DataGrid DataGrid
        {
            get { return dataGrid; }
        }

        public TelaSelecaoQuitacao()
        {
            InitializeComponent();
            // A System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread. Its
            // handler posts the reset of the typed string to the UI thread. It fires once per Start.
            timerLimpezaBuffer = new System.Timers.Timer(1000);
            timerLimpezaBuffer.AutoReset = false;
            timerLimpezaBuffer.Elapsed += new System.Timers.ElapsedEventHandler(timerLimpezaBuffer_Elapsed);
            timerLimpezaBuffer.Start();
        }

        public void FocusDataGrid()
        {
            // With no selection, the first row is selected so that there is always a cell in
            // column 0 to focus.
            if (this.DataGrid.SelectedIndex < 0)
                this.DataGrid.SelectedIndex = 0;

            FocusHelper.Focus(UIFunctions.GetCell(this.DataGrid, this.DataGrid.SelectedIndex, 0));
        }

        public void ExibirCliente(String nomeCliente)
        {
            stackPanelCliente.Visibility = System.Windows.Visibility.Visible;
            textBlockNomeCliente.Text = nomeCliente;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DependencyObject scrollViewer = UIFunctions.GetScrollViewer(this.dataGrid);
            if (scrollViewer != null)
                KineticBehaviour.SetHandleKineticScrolling(scrollViewer, true);
            // Rows that arrive already selected are recorded here. Their checkboxes are then
            // skipped by the Checked handler and can still be processed by the Unchecked handler.
            // This loop expects ItemsSource to be set, with only ItemGridSelecaoListagem items,
            // before the control loads.
            int index = 0;
            foreach (ItemGridSelecaoListagem item in this.dataGrid.ItemsSource)
            {
                if (item.Selecionado)
                    this.linhasCheckBoxMarcado.Add(index);
                index++;
            }
        }

        private void dataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter as handled in the preview phase keeps the grid from acting on the
                // key itself. Enter always confirms through the OK button.
                e.Handled = true;
                this.barraBotoesOKCancelar.buttonOK_Click(this.barraBotoesOKCancelar.buttonOK, null);
            }
            else if (e.Key == Key.Escape)
            {
                // Escape cancels only when the Cancel button is visible and enabled, for example
                // not in OK-only mode. Otherwise the key is left for the grid and its parents.
                if (this.barraBotoesOKCancelar.buttonCancelar.IsVisible && this.barraBotoesOKCancelar.buttonCancelar.IsEnabled)
                {
                    e.Handled = true;
                    this.barraBotoesOKCancelar.buttonCancelar_Click(this, null);
                }
            }
        }

        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In read-only mode, the grid must not keep a selection. The reset is queued so it
            // runs after the grid finishes processing the current selection change.
            if (this.SomenteLeitura)
                Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() => { acertarFoco(); }));
        }

        private void acertarFoco()
        {
            dataGrid.UnselectAllCells();
            FocusHelper.Focus(barraBotoesOKCancelar.buttonCancelar);
        }

        /// <summary>
        /// Type-ahead buffer. TratarTextoDigitado appends to it, and the timer callback clears it.
        /// Both touch it only on the UI thread.
        /// </summary>
        String textoDigitado = String.Empty;
        public void TratarTextoDigitado(TextCompositionEventArgs e)
        {
            // Matching ignores case because both the buffer and the cell text are upper-cased. For
            // example, typing "m" then "a" within a second gives "MA", which selects the first row
            // whose first cell starts with "MA".
            textoDigitado += e.Text.ToUpper();
            for (int i = 0; i < dataGrid.Items.Count; i++)
            {
                DataGridCell cell = UIFunctions.GetCell(this.dataGrid, i, 0);
                // Rows without a generated cell or text block are skipped and cannot be matched.
                if (cell == null)
                    continue;
                TextBlock textBlock = UIFunctions.FindVisualChildren<TextBlock>(cell).FirstOrDefault();
                if (textBlock == null)
                    continue;
                if (textBlock.Text.ToUpper().StartsWith(textoDigitado))
                {
                    dataGrid.SelectedIndex = i;
                    dataGrid.SelectedItem = dataGrid.Items[i];
                    cell.Focus();
                    break;
                }
            }

            // Stopping and starting again restarts the full one-second window after each
            // keystroke, so the buffer is cleared only after a second with no typing.
            timerLimpezaBuffer.Stop();
            timerLimpezaBuffer.Start();
        }

        private void timerLimpezaBuffer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // If a key was typed after the timer fired but before this queued action ran, the
                // timer has been restarted and Enabled is true, so the newer prefix is kept.
                if (!timerLimpezaBuffer.Enabled)
                    textoDigitado = String.Empty;
            }));
        }

        public bool TratarCamposDataDepositoENomeFavorecidoCheque { get; set; }

        private void CheckBoxChequeSelecionado_Checked(object sender, RoutedEventArgs e)
        {
            // The event is ignored when the selected row's Selecionado value does not match the
            // new state of the checkbox that raised it. This limits processing to the checkbox of
            // the selected row once its state agrees.
            if (dataGrid.SelectedItem != null && dataGrid.SelectedItem is ItemGridSelecaoListagem
                && sender != null && sender is CheckBox && (dataGrid.SelectedItem as ItemGridSelecaoListagem).Selecionado != ((CheckBox)sender).IsChecked.GetValueOrDefault())
                return;
            // A row already processed, whether seeded on load or checked earlier, is not processed
            // again, so the handler does not prompt twice for the same row.
            if (linhasCheckBoxMarcado.Contains(this.dataGrid.SelectedIndex))
                return;
            if (TratarCamposDataDepositoENomeFavorecidoCheque)
            {
                // Rows whose object is not a DocumentoQuitacaoPostoFacil stop here. They are not
                // recorded and CheckBoxChanged is not raised.
                if (dataGrid.SelectedItem == null || !(dataGrid.SelectedItem is ItemGridSelecaoListagem)
                    || !((dataGrid.SelectedItem as ItemGridSelecaoListagem).Objeto is Data.DocumentoQuitacaoPostoFacil))
                    return;

                Data.DocumentoQuitacaoPostoFacil doc = ((dataGrid.SelectedItem as ItemGridSelecaoListagem).Objeto as Data.DocumentoQuitacaoPostoFacil);

                String nomeFavorecido = String.Empty;
                // The payee default comes from the last payee entered. If none has been entered,
                // it is the client of a started sale with a positive client id; otherwise it stays
                // empty.
                if (ultimoNomeFavorecidoInformado.IsNullOrTrimEmpty())
                {
                    if (Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Iniciada && Business.PDV.VendaAtual.Cliente != null && Business.PDV.VendaAtual.Cliente.Id > 0)
                        nomeFavorecido = Business.PDV.VendaAtual.Cliente.Nome;
                }
                else
                    nomeFavorecido = ultimoNomeFavorecidoInformado;

                // The deposit date defaults to the last cash register's movement date unless a
                // date was entered for an earlier cheque.
                DateTime dataDeposito = Business.Sistema.UltimoCaixa.DataMovimento;

                if (ultimaDataDepositoInformada > DateTime.MinValue)
                    dataDeposito = ultimaDataDepositoInformada;

                Boolean selecaoCancelada = false;

                this.EventoChequeSelecionado(doc, ref dataDeposito, ref nomeFavorecido, ref selecaoCancelada);

                // On cancel, the document is left unchanged and the row is not recorded. The
                // uncheck is queued so it happens outside this Checked event.
                if (selecaoCancelada)
                {
                    cancelarSelecaoCheque(sender as CheckBox, dataGrid.SelectedItem as ItemGridSelecaoListagem);
                    e.Handled = true;
                    return;
                }

                doc.DataDeposito = dataDeposito;
                doc.NomeFavorecido = nomeFavorecido;
                // These values become the defaults for the next cheque checked on this control.
                // Unchecking a row does not reset them.
                ultimaDataDepositoInformada = dataDeposito;
                ultimoNomeFavorecidoInformado = nomeFavorecido;
            }

            this.CheckBoxChanged(sender, e);
            this.linhasCheckBoxMarcado.Add(this.dataGrid.SelectedIndex);
            // Raising the "Objeto" change makes bindings on the row reread the document, so the
            // new date and payee appear in the grid.
            if (TratarCamposDataDepositoENomeFavorecidoCheque)
                (dataGrid.SelectedItem as ItemGridSelecaoListagem).OnPropertyChanged("Objeto");
        }

        private void cancelarSelecaoCheque(CheckBox checkbox, ItemGridSelecaoListagem itemGrid)
        {
            // Runs at ApplicationIdle, after the current input and rendering work. The uncheck
            // then raises Unchecked, but that handler returns at once because the row index was
            // never added to linhasCheckBoxMarcado.
            checkbox.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
            {
                Thread.Sleep(200);
                itemGrid.Selecionado = false;
                checkbox.IsChecked = false;
            }));
        }
        private void CheckBoxChequeSelecionado_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only rows recorded as processed are undone. This skips the uncheck issued after a
            // cancelled selection.
            if (!this.linhasCheckBoxMarcado.Contains(this.dataGrid.SelectedIndex))
                return;
            if (TratarCamposDataDepositoENomeFavorecidoCheque)
            {
                if (dataGrid.SelectedItem == null || !(dataGrid.SelectedItem is ItemGridSelecaoListagem)
                    || !((dataGrid.SelectedItem as ItemGridSelecaoListagem).Objeto is Data.DocumentoQuitacaoPostoFacil))
                    return;

                Data.DocumentoQuitacaoPostoFacil doc = ((dataGrid.SelectedItem as ItemGridSelecaoListagem).Objeto as Data.DocumentoQuitacaoPostoFacil);

                // Clears the screen deposit date and the payee for the unchecked cheque, then
                // refreshes the row's bindings.
                doc.DataDepositoTela = null;
                doc.NomeFavorecido = String.Empty;
                (dataGrid.SelectedItem as ItemGridSelecaoListagem).OnPropertyChanged("Objeto");
            }

            this.CheckBoxChanged(sender, e);
            this.linhasCheckBoxMarcado.Remove(this.dataGrid.SelectedIndex);
        }

        private void barraBotoesOKCancelar_eventoOKClick()
        {
            // The relayed events are raised with this control as sender and null arguments, so
            // handlers must not read the arguments.
            if (this.OKClick != null)
                this.OKClick(this, null);
        }

        private void barraBotoesOKCancelar_eventoCancelarClick()
        {
            if (this.CancelarClick != null)
                this.CancelarClick(this, null);
        }

        private void dataGrid_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        System.Timers.Timer timerLimpezaBuffer;

        #region Pesquisa de Cheque

        /// <summary>
        /// Pesquisa o cheque na grid com o numero informado
        /// </summary>
        public void AcionarBotaoPesquisa()
        {
            // Both arguments are null, and the handler does not use them.
            buttonPesquisa_Click(null, null);
        }

        private void buttonPesquisa_Click(object sender, RoutedEventArgs e)
        {
            var retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Pesquisa de Cheque Troco", "Informe o número do cheque", 0, 8, true, false, null);
            if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                return;

            // The entry is converted to an integer. Zero or negative results are rejected before
            // any row is scanned.
            int numeroCheque = ((Object)retorno.Conteudo).ToString().ToInt32();
            if (numeroCheque <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número digitado é inválido", TiposMensagem.Erro);
                return;
            }
            int indice = 0;
            int linhaSelecionar = -1;
            List<DocumentoQuitacaoPostoFacil> docsEncontrados = new List<DocumentoQuitacaoPostoFacil>();
            Dictionary<int, int> dicIndices = new Dictionary<int, int>();
            List<ItemGridSelecaoListagem> listaItemGrid = this.dataGrid.ItemsSource as List<ItemGridSelecaoListagem>;
            foreach (ItemGridSelecaoListagem item in listaItemGrid)
            {
                // Every row's object is compared to the number as a DocumentoQuitacaoPostoFacil.
                // When there is a single match, linhaSelecionar holds that match's index.
                if ((item.Objeto as Data.DocumentoQuitacaoPostoFacil).NumeroDocumento.ToInt32() == numeroCheque)
                {
                    DocumentoQuitacaoPostoFacil docItem = item.Objeto as Data.DocumentoQuitacaoPostoFacil;
                    docsEncontrados.Add(docItem);
                    linhaSelecionar = indice;
                    // Maps each matching document's IdDocumento to its row index, so the choice
                    // made in the selection grid can be traced back to a row.
                    dicIndices.Add(docItem.IdDocumento, indice);
                }

                indice++;
            }
            if (docsEncontrados.Count == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado nenhum cheque com o número " + numeroCheque.ToString(), TiposMensagem.Erro);
                return;
            }
            else if (docsEncontrados.Count > 1)
            {
                List<ColunaGridSelecao> listaColunasGrid = new List<ColunaGridSelecao>();
                listaColunasGrid.Add(new ColunaGridSelecao { Descricao = "Cod", Propriedade = "IdContaCorrente", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Inteiro });
                listaColunasGrid.Add(new ColunaGridSelecao { Descricao = "Conta Corrente", Propriedade = "DescricaoContaCorrente", LarguraMinima = 120, TipoCampo = TiposCampoPesquisa.Alfabetico });
                listaColunasGrid.Add(new ColunaGridSelecao { Descricao = "Núm. Cheque", Propriedade = "NumeroDocumento", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.Inteiro });
                listaColunasGrid.Add(new ColunaGridSelecao { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.Decimal });

                retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Pesquisa de Cheques Troco", listaColunasGrid, docsEncontrados, "Foram encontrados alguns cheques com o número informado. Selecione o cheque desejado");
                if (retorno.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    return;

                // For example, if cheque 150 is in rows 2 and 7 and the user picks the second
                // listed document, its IdDocumento maps to row 7.
                linhaSelecionar = dicIndices[(retorno.Conteudo as Data.DocumentoQuitacaoPostoFacil).IdDocumento];
            }

            this.dataGrid.SelectedIndex = linhaSelecionar;
            // The row is scrolled into view before its cell is looked up, so the row has been
            // generated. If no cell is found, focus is left where it is.
            if (this.dataGrid.SelectedItem != null)
                this.dataGrid.ScrollIntoView(this.dataGrid.SelectedItem);
            DataGridCell cell = UIFunctions.GetCell(this.dataGrid, this.dataGrid.SelectedIndex, 0);
            if (cell != null)
                FocusHelper.Focus(cell);
        }
        #endregion
    }
}
