/*
 * Runs a modal dialog for choosing documents to settle. ObterSelecao copies the caller's column
 * definitions and flags into the embedded TelaSelecaoQuitacao. It then calls selecionar, which
 * builds the grid columns, wraps each document in a checkable row when several may be chosen,
 * preselects rows and blocks in ShowDialog. While the dialog is open, checkbox changes, header
 * clicks on the first column, Space, Ctrl+T and Ctrl+L change the Selecionado flags and recompute
 * the totals panel through AtualizarDetalhesValores, which also stores the balance against the
 * expected amount. The OK handler checks that balance, places the chosen row or the list of
 * checked documents in Tag and closes. Cancel clears Tag, so Tag is the window's only output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para SelecaoQuitacao.xaml
    /// </summary>
    public partial class SelecaoQuitacao : BaseWindow
    {
        /// <summary>
        /// When true, OK closes with DialogResult true and skips the balance and selection checks,
        /// and Window_Loaded leaves no row selected; set it before ObterSelecao.
        /// </summary>
        public bool SomenteLeitura { get; set; }
        IEnumerable lista;
        private IList<ColunaListagem> colunas;
        /// <summary>
        /// Decides the shape of Tag on OK: the single selected row object, or a List of the Objeto
        /// of every checked wrapper.
        /// </summary>
        private bool multiplaSelecao { get; set; }
        /// <summary>
        /// Becomes true only after the user confirms the cancel question; nothing here ever resets
        /// it.
        /// </summary>
        public bool Cancelado { get; set; }
        /// <summary>
        /// Text of the cancel confirmation; null or blank falls back to the built-in question.
        /// </summary>
        public string MensagemConfirmacaoCancelamento { get; set; }
        /// <summary>
        /// Copied into the embedded control by ObterSelecao, so it must be set before that call;
        /// while true, Ctrl+T and the first-column header can never check every row.
        /// </summary>
        public bool TratarCamposDataDepositoENomeFavorecidoCheque { get; set; }
        /// <summary>
        /// Read only by ObterSelecao, which shows the search button and turns off column sorting
        /// when this is true.
        /// </summary>
        public bool MostrarBotaoPesquisa { get; set; }

        /// <summary>
        /// Set by ObterSelecao before the grid is built, because AtualizarDetalhesValores reads it
        /// to pick the caption of the selected-items total.
        /// </summary>
        bool quitacaoNotasPrazo;
        bool quitacaoChequesTerceiros;
        /// <summary>
        /// Zero or less turns the expected-amount mode off: the expected fields are collapsed and
        /// OK does not check the balance.
        /// </summary>
        double valorTotalEsperado;
        /// <summary>
        /// Expected amount minus the sum of the selected non-"HAV" documents, rounded to 2 places;
        /// it is refreshed only while valorTotalEsperado is positive, and OK requires it to be
        /// exactly zero.
        /// </summary>
        double saldoValorEsperado;

        public SelecaoQuitacao()
        {
            // The handlers are attached once here, so they are already in place when selecionar
            // fills the grid and calls ShowDialog.
            InitializeComponent();

            telaSelecaoQuitacao.OKClick += telaSelecaoQuitacao_OKClick;
            telaSelecaoQuitacao.CancelarClick += telaSelecaoQuitacao_CancelarClick;
            telaSelecaoQuitacao.CheckBoxChanged += telaSelecaoQuitacao_CheckBoxChanged;
            telaSelecaoQuitacao.EventoChequeSelecionado += telaSelecaoQuitacao_EventoChequeSelecionado;
            // Intercepts header clicks so the first column can act as a check-all toggle instead
            // of sorting.
            telaSelecaoQuitacao.DataGrid.Sorting += DataGrid_Sorting;
        }

        /// <summary>
        /// Lets the user confirm a cheque's deposit date and payee. The ref values go in as
        /// suggestions and are overwritten only when the detail dialog returns true; a false or
        /// null result sets selecaoCancelada and leaves them untouched.
        /// </summary>
        private void telaSelecaoQuitacao_EventoChequeSelecionado(DocumentoQuitacaoPostoFacil doc, ref DateTime dataDeposito,
           ref string nomeFavorecido, ref bool selecaoCancelada)
        {
            //processa o evento de informar dados de cheque
            InformacoesAdicionaisChequeTroco Interface = new InformacoesAdicionaisChequeTroco();
            Interface.ChequeEmitido = doc;
            Interface.DataSugerida = dataDeposito;
            Interface.NomeFavorecidoSugerido = nomeFavorecido;
            Interface.ShowActivated = true;
            // The currently active window becomes the owner, so the detail dialog opens over this
            // picker.
            Interface.Owner = UIFunctions.ObterJanelaAtiva();
            selecaoCancelada = (!Interface.ShowDialog().GetValueOrDefault());
            if (selecaoCancelada == false)
            {
                dataDeposito = Interface.DataInformada;
                nomeFavorecido = Interface.NomeFavorecido;
            }
        }

        /// <summary>
        /// Asks before cancelling; if the user says no, the picker stays open and nothing changes.
        /// </summary>
        private void telaSelecaoQuitacao_CancelarClick(object sender, RoutedEventArgs e)
        {
            var t = MensagemConfirmacaoCancelamento;
            if (t.IsNullOrTrimEmpty())
                t = "Deseja realmente cancelar a quitação?";

            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(t, TiposMensagem.Pergunta))
                return;


            // Clearing Tag makes selecionar, and therefore ObterSelecao, return null after the
            // dialog closes.
            this.Tag = null;
            Cancelado = true;
            Close();
        }

        /// <summary>
        /// Confirms the choice. Read-only mode just closes with DialogResult true. Otherwise the
        /// balance must be zero when an expected amount exists, and some grid row must be current
        /// even in multi-select mode. Only then is the result written to Tag.
        /// </summary>
        private void telaSelecaoQuitacao_OKClick(object sender, RoutedEventArgs e)
        {
            if (SomenteLeitura)
            {
                this.DialogResult = true;
            }
            else
            {
                // Example: expected 150.00 with 120.00 selected leaves a saldo of 30.00, and OK is
                // refused until the selection adds up to exactly 150.00.
                if (valorTotalEsperado > 0.0)
                {
                    if (saldoValorEsperado != 0)
                    {
                        // só posso quitar se o saldo em relação ao total esperado for zero
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor dos itens selecionados não confere com o total esperado", TiposMensagem.Alerta);
                        return;
                    }
                }

                // NewItemPlaceholder is the blank new-row entry a DataGrid can show, and it is not
                // a real document.
                if (telaSelecaoQuitacao.DataGrid.SelectedItem == null ||
                    telaSelecaoQuitacao.DataGrid.SelectedItem.Equals(CollectionView.NewItemPlaceholder))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione um item antes de confirmar", TiposMensagem.Alerta);
                    return;
                }

                // This path closes without setting DialogResult, so after ShowDialog returns,
                // ObterSelecao passes the result on only when permitirSelecao is true.
                if (!multiplaSelecao)
                    this.Tag = telaSelecaoQuitacao.DataGrid.SelectedItem;
                else
                    this.Tag = (from a in telaSelecaoQuitacao.DataGrid.Items.Cast<ItemGridSelecaoListagem>()
                                where a.Selecionado
                                select a.Objeto).ToList();
                Close();
            }
        }

        /// <summary>
        /// A click on the first column's header toggles every row and marks the event handled,
        /// which stops the grid from sorting by that column.
        /// </summary>
        private void DataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (multiplaSelecao && telaSelecaoQuitacao.DataGrid.Columns[0] == e.Column)
            {
                SelecionarItensGrid();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The condition below reduces to "some row is unchecked and the cheque flag is off". In
        /// that case every row is checked; otherwise every row is cleared. Example: three rows with
        /// one unchecked gives all checked and linhasCheckBoxMarcado = [0, 1, 2]. When all rows are
        /// already checked, the grid is empty or TratarCamposDataDepositoENomeFavorecidoCheque is
        /// true, the list is emptied instead.
        /// </summary>
        private void SelecionarItensGrid()
        {
            bool existeNaoSelecionado = false;
            bool existeSelecionado = false;

            foreach (ItemGridSelecaoListagem item in telaSelecaoQuitacao.DataGrid.Items)
            {
                if (item.Selecionado)
                    existeSelecionado = true;
                else
                    existeNaoSelecionado = true;
            }

            if ((existeNaoSelecionado && existeSelecionado || existeNaoSelecionado && !existeSelecionado)
                && !TratarCamposDataDepositoENomeFavorecidoCheque)
            {
                foreach (ItemGridSelecaoListagem item in telaSelecaoQuitacao.DataGrid.Items)
                    item.Selecionado = true;

                //seleciona as linhas "marcar todos"
                telaSelecaoQuitacao.linhasCheckBoxMarcado = new List<int>();
                for (int i = 0; i < telaSelecaoQuitacao.DataGrid.Items.Count; i++)
                {
                    telaSelecaoQuitacao.linhasCheckBoxMarcado.Add(i);
                }
            }
            else
            {
                foreach (ItemGridSelecaoListagem item in telaSelecaoQuitacao.DataGrid.Items)
                    item.Selecionado = false;
                //desseleciona as linhas "desmarcar todos"
                telaSelecaoQuitacao.linhasCheckBoxMarcado = new List<int>();
            }

            // The flags were changed in code, so the totals are recomputed here rather than
            // through a checkbox event.
            AtualizarDetalhesValores();
        }

        /// <summary>
        /// Shows the picker and returns its result. It stores the mode flags and expected amount
        /// before the grid is built, because the first totals refresh happens inside selecionar. It
        /// returns the chosen row, the list of checked documents, or null when the user cancels,
        /// declines the period dialog or closes without OK while permitirSelecao is false.
        /// </summary>
        public object ObterSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos,
            bool permitirSelecao, string textoInstrucao, bool permitirMultiplaSelecao, bool quitacaoNotasPrazo,
            bool quitacaoCheques, double valorTotalEsperado, bool exibirCliente, Cliente clienteSelecionado)
        {
            headerTitulo.Header = titulo;
            this.quitacaoNotasPrazo = quitacaoNotasPrazo;
            this.quitacaoChequesTerceiros = quitacaoCheques;
            this.valorTotalEsperado = valorTotalEsperado;

            telaSelecaoQuitacao.TratarCamposDataDepositoENomeFavorecidoCheque = TratarCamposDataDepositoENomeFavorecidoCheque;
            telaSelecaoQuitacao.TextoInstrucao = textoInstrucao;
            // Turning off user sorting also stops header clicks from raising Sorting, so the
            // first-column toggle-all is available only while the search button is hidden.
            if (MostrarBotaoPesquisa)
            {
                telaSelecaoQuitacao.BotaoPesquisa.Visibility = Visibility.Visible;
                telaSelecaoQuitacao.DataGrid.CanUserSortColumns = false;
            }
            else
            {
                telaSelecaoQuitacao.BotaoPesquisa.Visibility = Visibility.Collapsed;
                telaSelecaoQuitacao.DataGrid.CanUserSortColumns = true;
            }


            // The client name is shown only when both the flag is set and a client was passed.
            if (exibirCliente && clienteSelecionado != null)
            {
                telaSelecaoQuitacao.ExibirCliente(clienteSelecionado.Nome);
            }


            // Converts each caller column into the internal ColunaListagem form, field by field,
            // that selecionar uses to build grid columns.
            List<ColunaListagem> listaCol = new List<ColunaListagem>();
            foreach (ColunaGridSelecao coluna in colunas)
            {
                ColunaListagem col = new ColunaListagem();
                col.Descricao = coluna.Descricao;
                col.LarguraMinima = coluna.LarguraMinima;
                col.Propriedade = coluna.Propriedade;
                col.TipoCampo = coluna.TipoCampo;
                col.NumeroCasasDecimais = coluna.NumeroCasasDecimais;
                listaCol.Add(col);
            }

            var sel = selecionar(listaObjetos, listaCol, null, permitirMultiplaSelecao, quitacaoCheques);

            // DialogResult is true only after a read-only OK; otherwise a non-null selection is
            // returned only when permitirSelecao is true.
            if (DialogResult.GetValueOrDefault() ||
                permitirSelecao && sel != null)
                return sel;

            return null;
        }

        private void telaSelecaoQuitacao_CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            AtualizarDetalhesValores();
        }

        /// <summary>
        /// Sums the checked rows and refreshes the totals panel. Every item must be an
        /// ItemGridSelecaoListagem wrapping a DocumentoQuitacaoPostoFacil, so this only works in
        /// multi-select mode. "HAV" documents add to the credit total only; all others add their
        /// value, interest and discount or surcharge.
        /// </summary>
        private void AtualizarDetalhesValores()
        {
            decimal valorNotas = 0;
            decimal valorHaveres = 0;
            decimal valorDesconto = 0;
            decimal valorAcrescimo = 0;
            decimal valorJuros = 0;
            decimal valorTotal = 0;

            foreach (var it in telaSelecaoQuitacao.DataGrid.Items.Cast<ItemGridSelecaoListagem>().Where(a => a.Selecionado).ToList())
            {
                var doc = (DocumentoQuitacaoPostoFacil)it.Objeto;

                if (doc.Documento == "HAV")
                    valorHaveres += doc.ValorTotal;
                else
                {
                    valorNotas += doc.ValorTotal;
                    valorJuros += doc.ValorJuros;
                    if (doc.Desconto_Acrescimo < 0)
                        valorDesconto += (doc.Desconto_Acrescimo * -1);
                    else if (doc.Desconto_Acrescimo > 0)
                        valorAcrescimo += doc.Desconto_Acrescimo;
                }
            }

            // Example: notes 150.00, credits 30.00, interest 2.00 and a discount of 5.00 give (150
            // - 30) + 0 + 2 - 5 = 117.00.
            valorTotal = Math.Round((valorNotas - valorHaveres) + valorAcrescimo + valorJuros - valorDesconto, 2);

            if (quitacaoNotasPrazo)
                telaSelecaoQuitacao.TextBlockTituloNotasSelecionadas.Text = "Notas selecionadas:";
            else
                telaSelecaoQuitacao.TextBlockTituloNotasSelecionadas.Text = "Cheques selecionados:";

            telaSelecaoQuitacao.TextBlockValorNotas.Text = valorNotas.ToString("0.00");
            // Credit, surcharge, discount and interest rows are each collapsed to zero height when
            // their sum is zero, so only the amounts that apply are shown.
            if (valorHaveres > 0)
            {
                telaSelecaoQuitacao.TextBlockValorHaveres.Text = valorHaveres.ToString("0.00");
                telaSelecaoQuitacao.RowHaver.Height = GridLength.Auto;
            }
            else
            {
                telaSelecaoQuitacao.TextBlockValorHaveres.Text = string.Empty;
                telaSelecaoQuitacao.RowHaver.Height = new GridLength(0);
            }
            if (valorAcrescimo > 0)
            {
                telaSelecaoQuitacao.TextBlockValorAcrescimo.Text = valorAcrescimo.ToString("0.00");
                telaSelecaoQuitacao.RowAcrescimo.Height = GridLength.Auto;
            }
            else
            {
                telaSelecaoQuitacao.TextBlockValorAcrescimo.Text = string.Empty;
                telaSelecaoQuitacao.RowAcrescimo.Height = new GridLength(0);
            }
            if (valorDesconto > 0)
            {
                telaSelecaoQuitacao.TextBlockValorDesconto.Text = valorDesconto.ToString("0.00");
                telaSelecaoQuitacao.RowDesconto.Height = GridLength.Auto;
            }
            else
            {
                telaSelecaoQuitacao.TextBlockValorDesconto.Text = string.Empty;
                telaSelecaoQuitacao.RowDesconto.Height = new GridLength(0);
            }
            if (valorJuros > 0)
            {
                telaSelecaoQuitacao.TextBlockValorJuros.Text = valorJuros.ToString("0.00");
                telaSelecaoQuitacao.RowJuros.Height = GridLength.Auto;
            }
            else
            {
                telaSelecaoQuitacao.TextBlockValorJuros.Text = string.Empty;
                telaSelecaoQuitacao.RowJuros.Height = new GridLength(0);
            }
            System.Windows.Media.Brush cor;
            if (valorTotalEsperado > 0)
            {
                telaSelecaoQuitacao.TextBlockTituloTotalEsperado.Visibility = Visibility.Visible;
                telaSelecaoQuitacao.TextBlockMoedaTotalEsperado.Visibility = Visibility.Visible;
                telaSelecaoQuitacao.TextBlockTotalEsperado.Visibility = Visibility.Visible;
                telaSelecaoQuitacao.TextBlockTotalEsperado.Text = valorTotalEsperado.ToString("0.00");
                // Only the note sum counts against the expected amount; credits, interest,
                // discounts and surcharges are left out. Example: expected 150.00 with notes
                // 180.00 gives -30.00, shown with "Ultrapassou em:" in red.
                saldoValorEsperado = Math.Round(valorTotalEsperado - (double)valorNotas, 2);
                telaSelecaoQuitacao.TextBlockValorTotal.Text = saldoValorEsperado.ToString("0.00");
                if (saldoValorEsperado < 0)
                {
                    telaSelecaoQuitacao.TextBlockTituloTotalPagar.Text = "Ultrapassou em:";
                    cor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                }
                else
                {
                    telaSelecaoQuitacao.TextBlockTituloTotalPagar.Text = "Falta:";
                    cor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                }
            }
            else
            {
                telaSelecaoQuitacao.TextBlockTituloTotalEsperado.Visibility = Visibility.Collapsed;
                telaSelecaoQuitacao.TextBlockMoedaTotalEsperado.Visibility = Visibility.Collapsed;
                telaSelecaoQuitacao.TextBlockTotalEsperado.Visibility = Visibility.Collapsed;
                // A negative total means more credit than debt; it is shown as a positive amount
                // under "Total a devolver:" in red, for example -20.00 shows as 20.00.
                if (valorTotal >= 0)
                {
                    cor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
                    telaSelecaoQuitacao.TextBlockTituloTotalPagar.Text = "Total a receber:";
                    telaSelecaoQuitacao.TextBlockValorTotal.Text = valorTotal.ToString("0.00");
                }
                else
                {
                    cor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    telaSelecaoQuitacao.TextBlockTituloTotalPagar.Text = "Total a devolver:";
                    telaSelecaoQuitacao.TextBlockValorTotal.Text = (valorTotal * -1).ToString("0.00");
                }
            }
            // The caption, value and currency symbol share one brush, so they always appear in the
            // same color.
            telaSelecaoQuitacao.TextBlockTituloTotalPagar.Foreground = cor;
            telaSelecaoQuitacao.TextBlockValorTotal.Foreground = cor;
            telaSelecaoQuitacao.TextBlockMoedaTotalPagar.Foreground = cor;

        }


        /// <summary>
        /// Builds the grid and runs the dialog. Columns are added first, then the rows: the raw
        /// list for single choice, or wrapped items with preselection for multiple choice. Only
        /// then is ShowDialog called, and Tag is returned once the window closes.
        /// </summary>
        private object selecionar(IEnumerable lista, IList<ColunaListagem> colunas, Style rowStyle, bool permitirMultiplaSelecao, bool quitacaoCheques)
        {
            multiplaSelecao = permitirMultiplaSelecao;
            if (rowStyle != null)
                telaSelecaoQuitacao.RowStyle = rowStyle;
            this.lista = lista;
            this.colunas = colunas;

            foreach (ColunaListagem coluna in colunas)
            {
                // Boolean fields get a checkbox column and every other type gets a text column;
                // both are read-only, so the grid never edits the documents.
                var col = coluna.TipoCampo == TiposCampoPesquisa.Booleano
                    ? new DataGridCheckBoxColumn() as DataGridBoundColumn
                    : new DataGridTextColumn() as DataGridBoundColumn;
                col.IsReadOnly = true;

                col.Header = coluna.Descricao;
                Binding b = null;
                // In multi-select mode each row is a wrapper holding the document in Objeto, so
                // the property path must go through it.
                if (permitirMultiplaSelecao)
                    b = new Binding("Objeto." + coluna.Propriedade);
                else
                    b = new Binding(coluna.Propriedade);
                // Number and date formatting follows the current culture rather than the default
                // culture WPF bindings use.
                b.ConverterCulture = CultureInfo.CurrentCulture;

                if (coluna.TipoCampo == TiposCampoPesquisa.Decimal)
                {
                    col.ElementStyle = new Style();
                    col.ElementStyle.TargetType = typeof(TextBlock);
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));

                    // Example: NumeroCasasDecimais 3 gives the format "0.000"; a value of 0 or
                    // less falls back to two places for Decimal columns, while Double columns keep
                    // no format.
                    if (coluna.NumeroCasasDecimais > 0)
                        b.StringFormat = "0." + new string('0', coluna.NumeroCasasDecimais);
                    else
                        b.StringFormat = "0.00";
                }
                else if (coluna.TipoCampo == TiposCampoPesquisa.Double)
                {
                    col.ElementStyle = new Style();
                    col.ElementStyle.TargetType = typeof(TextBlock);
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

                    if (coluna.NumeroCasasDecimais > 0)
                        b.StringFormat = "0." + new string('0', coluna.NumeroCasasDecimais);
                }
                else if (coluna.TipoCampo == TiposCampoPesquisa.DataHora)
                    b.StringFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " "
                        + CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
                else if (coluna.TipoCampo == TiposCampoPesquisa.Data)
                    b.StringFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                else if (coluna.TipoCampo == TiposCampoPesquisa.Booleano)
                {
                    // The column's checkbox cannot be clicked, focused or reached by Tab, so it
                    // only shows the value; selection goes through the separate selection column.
                    col.ElementStyle = new Style();
                    col.ElementStyle.TargetType = typeof(CheckBox);
                    col.ElementStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                    col.ElementStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                    col.ElementStyle.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
                    col.ElementStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));
                    col.ElementStyle.Setters.Add(new Setter(Control.IsTabStopProperty, false));
                }

                col.Binding = b;

                if (coluna.LarguraMinima > 0)
                    col.MinWidth = coluna.LarguraMinima;

                telaSelecaoQuitacao.DataGrid.Columns.Add(col);
            }

            // A single choice needs no checkbox column, so ColunaSelecao is taken out of the grid
            // and the documents are bound directly.
            if (!permitirMultiplaSelecao)
            {
                telaSelecaoQuitacao.DataGrid.Columns.Remove(telaSelecaoQuitacao.ColunaSelecao);
                telaSelecaoQuitacao.DataGrid.ItemsSource = lista;
            }
            else
            {
                //criar uma lista de itens de seleção, adicionar o objeto e a propriedade que indica se está selecionado,
                //e usar essa lista como source do grid
                List<ItemGridSelecaoListagem> listaOrigem = new List<ItemGridSelecaoListagem>();

                // Cheque settlements start with nothing checked; the user picks each cheque.
                if (quitacaoCheques)
                {
                    foreach (DocumentoQuitacaoPostoFacil doc in lista)
                        listaOrigem.Add(new ItemGridSelecaoListagem() { Objeto = doc, Selecionado = false });
                }
                else
                {
                    List<object> docs = lista.Cast<object>().ToList();
                    // With 7 or fewer documents, everything except "BLQ" is checked without
                    // asking; a null Documento also counts as checked here.
                    if (docs.Count <= 7)
                        foreach (DocumentoQuitacaoPostoFacil doc in docs)
                        {
                            bool selecionado = (doc.Documento != "BLQ");
                            listaOrigem.Add(new ItemGridSelecaoListagem() { Objeto = doc, Selecionado = selecionado });
                        }
                    else
                    {
                        // The processing status is hidden before the period dialog opens.
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        PeriodoData janel = new PeriodoData("Quitação", "Informe o período para seleção dos documentos a serem quitados");
                        // The min and max sentinels make the first document set both bounds, so
                        // the period dialog opens on the real date range of the list.
                        DateTime menorData = DateTime.MaxValue;
                        DateTime maiorData = DateTime.MinValue;
                        foreach (DocumentoQuitacaoPostoFacil doc in lista)
                        {
                            if (doc.DataMovimento < menorData)
                                menorData = doc.DataMovimento;
                            if (doc.DataMovimento > maiorData)
                                maiorData = doc.DataMovimento;
                        }
                        janel.SetDatas(menorData, maiorData);
                        // If the period is not confirmed, null is returned at once and the picker
                        // itself is never shown.
                        if (!janel.ShowDialog().GetValueOrDefault())
                            return null;

                        // A document is checked only if its date falls inside the chosen period,
                        // inclusive at both ends, and its type is not null and not one of the
                        // excluded codes. The null test comes before Trim, and Trim lets "NF"
                        // match even with padding spaces.
                        foreach (DocumentoQuitacaoPostoFacil doc in docs)
                        {
                            bool selecionado;
                            if (doc.DataMovimento >= janel.valoresDigitados.DataInicial
                                && doc.DataMovimento <= janel.valoresDigitados.DataFinal
                                && doc.Documento != null
                                && doc.Documento != "BLQ"
                                && doc.Documento != "CHQ"
                                && doc.Documento.Trim() != "NF"
                                && doc.Documento != "EXT")
                            {
                                selecionado = true;
                            }
                            else
                                selecionado = false;
                            listaOrigem.Add(new ItemGridSelecaoListagem() { Objeto = doc, Selecionado = selecionado });
                        }
                    }
                }

                telaSelecaoQuitacao.DataGrid.ItemsSource = listaOrigem;
                // Fills the totals panel for the preselected rows before the window is shown.
                AtualizarDetalhesValores();
            }
            // The window is owned by whatever window is active, and ShowDialog blocks until an OK
            // or Cancel handler calls Close.
            Owner = UIFunctions.ObterJanelaAtiva();
            ShowDialog();
            return this.Tag;

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The processing status is hidden again here, because the picker may open without the
            // period dialog having cleared it.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            Activate();
            telaSelecaoQuitacao.FocusDataGrid();
            // In read-only mode no row is selected, so a row's cell does not take focus.
            if (SomenteLeitura)
            {
                telaSelecaoQuitacao.DataGrid.SelectedIndex = -1;
            }
            else if (telaSelecaoQuitacao.DataGrid.Items.Count > 0)
            {
                telaSelecaoQuitacao.DataGrid.SelectedIndex = 0;
                FocusHelper.Focus(UIFunctions.GetCell(telaSelecaoQuitacao.DataGrid, 0, 0));
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            telaSelecaoQuitacao.FocusDataGrid();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Keyboard shortcuts for the grid. Space checks or unchecks the current row and moves
        /// down. F2 is swallowed. F3 runs the search only while its button is visible. Ctrl+T
        /// checks all rows, Ctrl+L clears them all, and Home and End jump to the first and last
        /// rows. Any other key goes to the OK/Cancel bar's shortcut handling.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space
                && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (multiplaSelecao && telaSelecaoQuitacao.DataGrid.SelectedItem != null)
                {
                    ItemGridSelecaoListagem item = (ItemGridSelecaoListagem)telaSelecaoQuitacao.DataGrid.SelectedItem;
                    if (item.Selecionado)
                        item.Selecionado = false;
                    else
                        item.Selecionado = true;
                    AtualizarDetalhesValores();
                    // The cursor advances only while it is not on the last row, so repeated Space
                    // presses stop at the end of the list.
                    if (telaSelecaoQuitacao.DataGrid.SelectedIndex > -1 && telaSelecaoQuitacao.DataGrid.SelectedIndex < telaSelecaoQuitacao.DataGrid.Items.Count - 1)
                    {
                        telaSelecaoQuitacao.DataGrid.SelectedIndex++;
                        FocusHelper.Focus(UIFunctions.GetCell(telaSelecaoQuitacao.DataGrid, telaSelecaoQuitacao.DataGrid.SelectedIndex, 0));
                    }
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.F2)
                e.Handled = true;
            else if (e.Key == Key.F3
                && e.KeyboardDevice.Modifiers == ModifierKeys.None
                && telaSelecaoQuitacao.BotaoPesquisa.Visibility == Visibility.Visible)
            {
                telaSelecaoQuitacao.AcionarBotaoPesquisa();
                e.Handled = true;
            }
            else if (e.Key == Key.T
                && e.KeyboardDevice.Modifiers == ModifierKeys.Control
                && !TratarCamposDataDepositoENomeFavorecidoCheque
                && multiplaSelecao)
            {
                // Ctrl+T checks every row and rebuilds the index list to match, just like the
                // header toggle; it is ignored while the cheque date and payee handling is on.
                foreach (ItemGridSelecaoListagem item in telaSelecaoQuitacao.DataGrid.Items)
                    item.Selecionado = true;
                //seleciona as linhas "marcar todos"
                telaSelecaoQuitacao.linhasCheckBoxMarcado = new List<int>();
                for (int i = 0; i < telaSelecaoQuitacao.DataGrid.Items.Count; i++)
                    telaSelecaoQuitacao.linhasCheckBoxMarcado.Add(i);

                AtualizarDetalhesValores();
                e.Handled = true;
            }
            else if (e.Key == Key.L
                && e.KeyboardDevice.Modifiers == ModifierKeys.Control
                && multiplaSelecao)
            {
                foreach (ItemGridSelecaoListagem item in telaSelecaoQuitacao.DataGrid.Items)
                    item.Selecionado = false;
                //desseleciona as linhas "desmarcar todos"
                telaSelecaoQuitacao.linhasCheckBoxMarcado = new List<int>();
                AtualizarDetalhesValores();
                e.Handled = true;
            }
            else if (e.Key == Key.Home
                && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // On an empty grid SelectedItem stays null and no cell is found, so the null
                // checks skip the scroll and the focus.
                telaSelecaoQuitacao.DataGrid.SelectedIndex = 0;
                if (telaSelecaoQuitacao.DataGrid.SelectedItem != null)
                    telaSelecaoQuitacao.DataGrid.ScrollIntoView(telaSelecaoQuitacao.DataGrid.SelectedItem);

                var cel = UIFunctions.GetCell(telaSelecaoQuitacao.DataGrid, telaSelecaoQuitacao.DataGrid.SelectedIndex, 0);
                if (cel != null)
                    FocusHelper.Focus(cel);
                e.Handled = true;
            }
            else if (e.Key == Key.End
                && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Items.Count - 1 is -1 on an empty grid, which leaves no row selected; the cell
                // null check then skips the focus.
                telaSelecaoQuitacao.DataGrid.SelectedIndex = telaSelecaoQuitacao.DataGrid.Items.Count - 1;
                if (telaSelecaoQuitacao.DataGrid.SelectedItem != null)
                    telaSelecaoQuitacao.DataGrid.ScrollIntoView(telaSelecaoQuitacao.DataGrid.SelectedItem);

                DataGridCell cel = UIFunctions.GetCell(telaSelecaoQuitacao.DataGrid, telaSelecaoQuitacao.DataGrid.SelectedIndex, 0);
                if (cel != null)
                    FocusHelper.Focus(cel);
                e.Handled = true;
            }
            else
                telaSelecaoQuitacao.BarraBotoesOkCancelar.TratarTeclaAtalho(e);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Typed characters are handed to the embedded control, which handles what was typed.
        /// </summary>
        private void Window_TextInput(object sender, TextCompositionEventArgs e)
        {
            telaSelecaoQuitacao.TratarTextoDigitado(e);
        }
    }
}
