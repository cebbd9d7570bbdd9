/*
 * Shows a caller-supplied collection in a modal grid whose columns are built at run time, then
 * returns what the user picked. A caller constructs the window, optionally wiring a third button,
 * and calls Selecionar, which adds one bound column per ColunaListagem, fills the grid and blocks
 * in ShowDialog. The OK, cancel and forced-return paths decide Tag before closing, and Selecionar
 * returns Tag once the dialog ends. In multiple-selection mode each record is wrapped in an
 * ItemGridSelecaoListagem so its tick can be toggled by checkbox or keyboard, and OK unwraps the
 * ticked records into a list.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Classe interna usada para determinar as propriedades de cada coluna da listagem.
    /// </summary>
    public class ColunaListagem
    {
        /// <summary>
        /// Nome da propriedade que será apresentada na coluna da listagem.
        /// </summary>
        public string Propriedade { get; set; }
        /// <summary>
        /// Descrição que será apresentado com o título da coluna.
        /// </summary>
        public string Descricao { get; set; }
        /// <summary>
        /// Largura minima para coluna, caso maior que 0 (zero).
        /// </summary>
        public double LarguraMinima { get; set; }
        /// <summary>
        /// Número de casas decimais caso a coluna seja numérico.
        /// </summary>
        public int NumeroCasasDecimais { get; set; }
        /// <summary>
        /// Tipo do campo a ser apresentado, sendo data, numérico etc.
        /// </summary>
        public TiposCampoPesquisa TipoCampo { get; set; }
    }

    /// <summary>
    /// Janela de Listagem.
    /// Recebe parâmetros de como devem ser exibidos os dados em uma listagem
    /// </summary>
    public partial class Listagem : BaseWindow
    {
        /// <summary>
        /// Holds the records passed to Selecionar; the removal handler replaces it with a filtered
        /// copy each time it runs and rebinds the grid to that copy.
        /// </summary>
        private IEnumerable lista;
        private IList<ColunaListagem> colunas;
        /// <summary>
        /// Habilitar somente leitura para todos os campos
        /// </summary>
        public bool SomenteLeitura { get; set; }

        /// <summary>
        /// Set by each Selecionar call. It decides whether rows are wrappers with a tick, which
        /// changes the binding paths, the keys handled in PreviewKeyDown and the shape of the value
        /// that OK returns.
        /// </summary>
        private bool multiplaSelecao { get; set; }
        /// <summary>
        /// Força o retorno da listagem apresentada via parâmetro.
        /// </summary>
        /// <param name="objetoRetorno">Objeto a ser retornado</param>
        public void ForcarRetornoListagem(Object objetoRetorno)
        {
            // Tag is set before Close because Selecionar returns Tag once ShowDialog comes back,
            // so this value becomes the result of the pending Selecionar call.
            Tag = objetoRetorno;
            DialogResult = true;
            Close();
        }

        private void telaListagem_CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            if (telaListagem.DataGrid.SelectedItem == null)
                return;

            // The toggle is applied only when the item's Selecionado differs from the checkbox's
            // new state, with null counting as unchecked. When they already match, nothing is
            // done, so the item is not flipped back.
            if ((telaListagem.DataGrid.SelectedItem as Data.Interfaces.ItemGridSelecaoListagem).Selecionado == (sender as CheckBox).IsChecked.GetValueOrDefault())
                return;

            selecionarItemGrid();
        }

        /// <summary>
        /// Flips the highlighted row's tick, then moves the highlight one row down so repeated
        /// presses of Space tick a run of rows. With 5 rows and row 2 highlighted, row 2 is toggled
        /// and row 3 gets the highlight and focus on its first cell. On row 4, the last, the tick
        /// flips but the highlight stays.
        /// </summary>
        private void selecionarItemGrid()
        {
            if (telaListagem.DataGrid.SelectedItem == null)
                return;

            if ((telaListagem.DataGrid.SelectedItem as Data.Interfaces.ItemGridSelecaoListagem).Selecionado == true)
                (telaListagem.DataGrid.SelectedItem as Data.Interfaces.ItemGridSelecaoListagem).Selecionado = false;
            else
                (telaListagem.DataGrid.SelectedItem as Data.Interfaces.ItemGridSelecaoListagem).Selecionado = true;
            // The upper bound Items.Count - 1 keeps the increment from running past the last row.
            if ((telaListagem.DataGrid.SelectedIndex > -1) && (telaListagem.DataGrid.SelectedIndex < telaListagem.DataGrid.Items.Count - 1))
            {
                telaListagem.DataGrid.SelectedIndex++;
                // Selection is set by both index and item, and the first cell is focused so later
                // key presses act on the new row.
                telaListagem.DataGrid.SelectedItem = telaListagem.DataGrid.Items[telaListagem.DataGrid.SelectedIndex];
                FocusHelper.Focus(UIFunctions.GetCell(telaListagem.DataGrid, telaListagem.DataGrid.SelectedIndex, 0));
            }
        }

        /// <summary>
        /// Construtor da janela de listagem com botões específicados e texto do botão personalizado.
        /// </summary>
        /// <param name="titulo">Título da listagem.</param>
        /// <param name="somenteLeitura">Somente leitura na listagem.</param>
        /// <param name="textoInstrucao">Texto do cabeçalho da listagem.</param>
        /// <param name="botoes">Tipo de botões a serem exibidos na listagem.</param>
        /// <param name="_metodoBotao3">Método que será executado caso o botão 3 seja pressionado.</param>
        /// <param name="textoBotao3">Texto a ser exibido na imagem do botão 3.</param>
        /// <param name="teclaAtalhoBotao3">Tecla de atalho que será executado o método do botão3. Ex: (Key.F5)</param>
        public Listagem(string titulo, bool somenteLeitura, string textoInstrucao, BotoesMensagem botoes, Data.Interfaces.DelegateMetodoBotao3TelaListagem _metodoBotao3, string textoBotao3, Key teclaAtalhoBotao3)
            : this(titulo, somenteLeitura, textoInstrucao, botoes)
        {
            // The other constructor has already run through the this(...) call, so the grid and
            // its handlers exist before the third button is configured.
            telaListagem.MetodoBotao3 = _metodoBotao3;
            if (!Util.IsNullOrEmpty(textoBotao3))
                telaListagem.TextoBotao3 = textoBotao3;
            // The shortcut key and its label are assigned only when a key other than Key.None is
            // given; otherwise neither property is touched.
            if (teclaAtalhoBotao3 != Key.None)
            {
                telaListagem.TeclaAtalhoBotao3 = teclaAtalhoBotao3;
                telaListagem.TextoTeclaAtalhoBotao3 = Util.SubstringEx(teclaAtalhoBotao3.ToString(), 3);
            }
        }

        /// <summary>
        /// Construtor da janela de listagem, com todos os parametros para carregamento da tela.
        /// </summary>
        /// <param name="titulo">Título da listagem.</param>
        /// <param name="somenteLeitura">Somente leitura na listagem.</param>
        /// <param name="textoInstrucao">Texto do cabeçalho da listagem.</param>
        /// <param name="botoes">Tipo de botões a serem exibidos na listagem.</param>
        public Listagem(string titulo, bool somenteLeitura, string textoInstrucao = null, BotoesMensagem botoes = BotoesMensagem.ApenasOK)
        {
            // InitializeComponent must come first, because headerTitulo and telaListagem are
            // created by it and are used on every following line.
            InitializeComponent();
            headerTitulo.Header = titulo;
            // These four events are how TelaListagem reports the user's actions back to this
            // window.
            telaListagem.OKClick += new RoutedEventHandler(telaListagem_OKClick);
            telaListagem.CancelarClick += new RoutedEventHandler(telaListagem_CancelarClick);
            telaListagem.CheckBoxChanged += new RoutedEventHandler(telaListagem_CheckBoxChanged);
            telaListagem.AtualizarGridExcluindoItemSelecionado += new RoutedEventHandler(telaListagem_AtualizarGridExcluindoItemSelecionado);
            SomenteLeitura = somenteLeitura;
            telaListagem.TextoInstrucao = textoInstrucao;
            // Read-only mode swaps the cell style, makes the grid non-editable and removes it from
            // focus and tab order, so Window_Loaded sends focus to the OK button instead.
            if (somenteLeitura)
            {
                telaListagem.DataGrid.CellStyle = (Style)FindResource("DataGridCellReadOnlyStyle");
                telaListagem.DataGrid.IsReadOnly = true;
                telaListagem.DataGrid.Focusable = false;
                telaListagem.DataGrid.IsTabStop = false;
                telaListagem.SomenteLeitura = SomenteLeitura;
            }
            telaListagem.Botoes = botoes;
        }

        /// <summary>
        /// Método da janela de listagem, para exibição de um novo grupo de dados com suas respectivas colunas.
        /// </summary>
        /// <param name="lista">Lista de dados a ser apresentada na listagem.</param>
        /// <param name="colunas">Lista de colunas que será dinâmicamente carregada na listagem.</param>
        /// <returns>Objeto a ser retornado da listagem, antes é forçada a conversão para classe correspondente</returns>
        public Object Selecionar(IEnumerable lista, IList<ColunaListagem> colunas)
        {
            return Selecionar(lista, colunas, null);
        }

        /// <summary>
        /// Método da janela de listagem, para exibição de um novo grupo de dados com suas respectivas colunas.
        /// </summary>
        /// <param name="lista">Lista de dados a ser apresentada na listagem.</param>
        /// <param name="colunas">Lista de colunas que será dinâmicamente carregada na listagem.</param>
        /// <param name="rowStyle">Estilo de cada linha que será carregado dinâmicamente</param>
        /// <returns>Objeto a ser retornado da listagem, antes é forçada a conversão para classe correspondente</returns>
        public Object Selecionar(IEnumerable lista, IList<ColunaListagem> colunas, Style rowStyle)
        {
            return Selecionar(lista, colunas, rowStyle, false);
        }

        /// <summary>
        /// Método da janela de listagem, para exibição de um novo grupo de dados com suas respectivas colunas.
        /// </summary>
        /// <param name="lista">Lista de dados a ser apresentada na listagem.</param>
        /// <param name="colunas">Lista de colunas que será dinâmicamente carregada na listagem.</param>
        /// <param name="rowStyle">Estilo de cada linha que será carregado dinâmicamente</param>
        /// <param name="permitirMultiplaSelecao">Permite selecionar múltiplas linhas por vez</param>
        /// <returns>Objeto a ser retornado da listagem, antes é forçada a conversão para classe correspondente</returns>
        public Object Selecionar(IEnumerable lista, IList<ColunaListagem> colunas, Style rowStyle, bool permitirMultiplaSelecao)
        {
            // Stored first because the binding paths built below, and later the key and OK
            // handlers, depend on it.
            multiplaSelecao = permitirMultiplaSelecao;

            if (rowStyle != null)
                telaListagem.RowStyle = rowStyle; 

            this.lista = lista;
            this.colunas = colunas;
            foreach (ColunaListagem c in colunas)
            {
                // Booleano fields become checkbox columns and every other type is shown as text.
                // All columns are read-only, so the records cannot be edited through the grid.
                DataGridBoundColumn col = null;
                if (c.TipoCampo == TiposCampoPesquisa.Booleano)
                    col = new DataGridCheckBoxColumn();
                else
                    col = new DataGridTextColumn();
                col.IsReadOnly = true;
                col.Header = c.Descricao;

                Binding bd = null;
                // In multiple-selection mode rows are ItemGridSelecaoListagem wrappers, so each
                // path is prefixed with Objeto to reach the wrapped record's property.
                if (permitirMultiplaSelecao)
                    bd = new Binding("Objeto." + c.Propriedade);
                else
                    bd = new Binding(c.Propriedade);
                // Without this the binding would format with the element's language rather than
                // the user's culture, giving the wrong decimal and date separators.
                bd.ConverterCulture = CultureInfo.CurrentCulture;
                if (c.TipoCampo == TiposCampoPesquisa.Decimal)
                {
                    col.ElementStyle = new Style();
                    col.ElementStyle.TargetType = typeof(TextBlock);
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                    // With NumeroCasasDecimais 3 the format is 0.000, so 12.5 shows as 12.500 with
                    // the culture's decimal mark. With 0 or less it falls back to two places,
                    // 0.00.
                    if (c.NumeroCasasDecimais > 0)
                        bd.StringFormat = "0." + new string('0', c.NumeroCasasDecimais);
                    else
                        bd.StringFormat = "0.00";
                }
                else if (c.TipoCampo == TiposCampoPesquisa.Inteiro)
                {
                    col.ElementStyle = new Style();
                    col.ElementStyle.TargetType = typeof(TextBlock);
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                    // Integers get a format only when decimal places are requested. With 2, the
                    // value 7 shows as 7.00; otherwise the value is shown without a format string.
                    if (c.NumeroCasasDecimais > 0)
                        bd.StringFormat = "0." + new string('0', c.NumeroCasasDecimais);
                }
                else if (c.TipoCampo == TiposCampoPesquisa.DataHora)
                {
                    // Short date plus long time, so seconds are shown. Hora columns below use the
                    // short time pattern instead.
                    bd.StringFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                                            CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
                }
                else if (c.TipoCampo == TiposCampoPesquisa.Data)
                {
                    bd.StringFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                }
                else if (c.TipoCampo == TiposCampoPesquisa.Hora)
                {
                    bd.StringFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
                    col.ElementStyle = new Style();
                    col.ElementStyle.TargetType = typeof(TextBlock);
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                    col.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                }
                col.Binding = bd;
                // A LarguraMinima of 0 or less leaves MinWidth unchanged.
                if (c.LarguraMinima > 0)
                    col.MinWidth = c.LarguraMinima;

                telaListagem.DataGrid.Columns.Add(col);
            }
            if (!permitirMultiplaSelecao)
            {
                // Single selection has no ticks, so the ColunaSelecao column is taken out and the
                // records are bound directly.
                telaListagem.DataGrid.Columns.Remove(telaListagem.ColunaSelecao);
                telaListagem.DataGrid.ItemsSource = lista;
            }
            else
            {
                // Each record is wrapped with Selecionado false, so nothing starts ticked. The
                // wrappers live in a new list, and the caller's collection itself is not changed.
                List<Data.Interfaces.ItemGridSelecaoListagem> lstTemp = new List<Data.Interfaces.ItemGridSelecaoListagem>();
                List<Object> listaObjetos = ((IEnumerable)lista).Cast<object>().ToList();
                foreach (var item in listaObjetos)
                    lstTemp.Add(new Data.Interfaces.ItemGridSelecaoListagem() { Objeto = item, Selecionado = false });
                telaListagem.DataGrid.ItemsSource = lstTemp;
            }
            // Owner is set to the active window so the dialog stays above it. ShowDialog then
            // blocks until one of the close paths runs, and Tag holds the result by the time it
            // returns.
            Owner = UIFunctions.ObterJanelaAtiva();
            ShowDialog();
            return Tag;
        }

        void telaListagem_CancelarClick(object sender, RoutedEventArgs e)
        {
            // Cancelling makes Selecionar return null. Alt+F4 and the removal handler on an
            // emptied grid also end here.
            DialogResult = false;
            Tag = null;
            Close();
        }

        void telaListagem_OKClick(object sender, RoutedEventArgs e)
        {
            // Read-only lists have nothing to pick, so OK just closes without touching Tag.
            if (SomenteLeitura)
            {
                DialogResult = true;
                Close();
            }
            else if (telaListagem.DataGrid.SelectedItem == null || telaListagem.DataGrid.SelectedItem.Equals(CollectionView.NewItemPlaceholder))
            {
                // Reached when no row is highlighted or the highlighted row is the new-item
                // placeholder; the dialog stays open.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione um item antes de confirmar", TiposMensagem.Aviso);
            }
            else
            {
                DialogResult = true;
                // Single selection returns the highlighted record itself.
                if (!multiplaSelecao)
                    Tag = telaListagem.DataGrid.SelectedItem;
                else
                {
                    // Collects the wrapped records of every ticked row, in grid order, as a
                    // List<object>.
                    Tag = ((IEnumerable)telaListagem.DataGrid.Items).Cast<Data.Interfaces.ItemGridSelecaoListagem>().Where(a => a.Selecionado).Select(b => b.Objeto).ToList();
                    if (!(Tag is IList) || (Tag as IList).Count == 0)
                    {
                        // When nothing is ticked, the highlighted row alone is returned, still as
                        // a one-element list, so callers in this mode get a list either way. For
                        // example, with 3 rows, none ticked and row 1 highlighted, the result
                        // holds only row 1's record.
                        if (telaListagem.DataGrid.SelectedItem != null)
                        {
                            List<Object> lst = new List<object>();
                            lst.Add((telaListagem.DataGrid.SelectedItem as Data.Interfaces.ItemGridSelecaoListagem).Objeto);
                            Tag = lst;
                        }
                    }
                }
                Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The processing status indicator is hidden once the dialog is on screen.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            telaListagem.FocusDataGrid();
            // In read-only mode no row starts highlighted and focus goes to the OK button.
            if (SomenteLeitura)
            {
                telaListagem.DataGrid.SelectedIndex = -1;
                telaListagem.BarraBotoesOkCancelar.ButtonOKSetFocus();
            }
            else if (telaListagem.DataGrid.Items.Count > 0)
            {
                // Queued on the dispatcher so it runs after the grid has generated its rows.
                // Selecting and focusing the first cell directly in Loaded could find no cell yet.
                telaListagem.DataGrid.Dispatcher.BeginInvoke(new Action(() =>
                {
                    telaListagem.DataGrid.SelectedIndex = 0;
                    telaListagem.DataGrid.SelectedItem = telaListagem.DataGrid.Items[0];
                    FocusHelper.Focus(UIFunctions.GetCell(telaListagem.DataGrid, 0, 0));
                }));
            }
        }
        private void Window_Activated(object sender, EventArgs e)
        {
            // Runs on every activation, including when focus returns to this window from another
            // one.
            telaListagem.PrepararTela();
        }
        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt+F4 arrives as a system key. It is routed through the cancel handler, so it takes
            // the same path as the cancel button, setting DialogResult false and Tag null.
            if ((e.SystemKey == Key.F4) && (e.KeyboardDevice.Modifiers == ModifierKeys.Alt))
            {
                telaListagem_CancelarClick(this, null);  //sair
            }
            else
            {
                if (multiplaSelecao)
                {
                    // Space toggles the highlighted row and is marked handled, so the grid does
                    // not also act on it.
                    if ((e.Key == Key.Space) && (e.KeyboardDevice.Modifiers == ModifierKeys.None))
                    {
                        selecionarItemGrid();
                        e.Handled = true;
                    }
                    else if ((e.Key == Key.T) && (e.KeyboardDevice.Modifiers == ModifierKeys.Control))
                    {
                        // Ctrl+T ticks and Ctrl+L clears every row. Unlike Space, these keys are
                        // not marked handled, so they still reach TratarTeclaPressionada.
                        foreach (var item in telaListagem.DataGrid.Items)
                            (item as Data.Interfaces.ItemGridSelecaoListagem).Selecionado = true;
                    }
                    else if ((e.Key == Key.L) && (e.KeyboardDevice.Modifiers == ModifierKeys.Control))
                    {
                        foreach (var item in telaListagem.DataGrid.Items)
                            (item as Data.Interfaces.ItemGridSelecaoListagem).Selecionado = false;
                    }
                }
                // Every key except Alt+F4 is passed on to TelaListagem, in both modes.
                telaListagem.TratarTeclaPressionada(e);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
        private void Window_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text is forwarded unchanged to TelaListagem.
            telaListagem.TratarTextoDigitado(e);
        }

        /// <summary>
        /// Removes the highlighted record from the list and rebinds the grid to what is left. When
        /// nothing is left, the dialog is cancelled.
        /// </summary>
        public void telaListagem_AtualizarGridExcluindoItemSelecionado(object sender, RoutedEventArgs e)
        {
            IList lista = new ArrayList();//poderia utilizar outra lista ao invés de arraylsit mas o update na lista de Listagem.Selecionar atualizava as duas listas, entao eu criei outra lista de origem comum e apontei para as duas, dessa maneira nao afeta a lista principal 
            int index = telaListagem.DataGrid.SelectedIndex;

            // Records are compared with Equals, so every record equal to the highlighted one is
            // dropped, not just the first.
            foreach (var item in this.lista)
            {
                if (!item.Equals(telaListagem.DataGrid.SelectedItem))
                    lista.Add(item);//como eu jáe excluí oitem selecionado fica apenas os itens que nao queria excluir, e jogo na outra lista que apontará no item source 

            }
            this.lista = lista;

            // Clearing ItemsSource before assigning the new list forces the grid to rebuild its
            // rows.
            telaListagem.DataGrid.ItemsSource = null; //atualiza grid de forma forçada
            telaListagem.DataGrid.ItemsSource = this.lista;
            telaListagem.DataGrid.Items.Refresh();
            // When rows remain, one is highlighted again; when none remain, the window closes as
            // if cancelled.
            if (telaListagem.DataGrid.Items.Count > 0)
            {
                if (index > 0)//caso seja indice 0 mantém 0, caso seja > 0 mantém o índice, limitado ao último da lista.
                {
                    if (index > telaListagem.DataGrid.Items.Count - 1)
                        index = telaListagem.DataGrid.Items.Count - 1;
                }
                // The highlight and focus are moved to the chosen row so keyboard navigation keeps
                // working after the removal.
                telaListagem.DataGrid.SelectedIndex = index;
                telaListagem.DataGrid.SelectedItem = telaListagem.DataGrid.Items[index];
                FocusHelper.Focus(UIFunctions.GetCell(telaListagem.DataGrid, index, 0));
            }
            else
                telaListagem_CancelarClick(null, null);
        }
    }
}
