/*
 * Shows a modal search over a preloaded list, wrapping each object in ItemGridSelecaoListagem so a
 * Selecionado flag travels with it, and builds the grid columns from the ColunaResultadoPesquisa
 * descriptions in the constructor. Executar attaches the list, applies the optional sort and the
 * initial filter, and shows the dialog. pesquisar installs a view filter that matches either a
 * prefix on one column or every typed word somewhere in the searchable columns. Typing restarts a
 * 500 ms timer whose Elapsed handler returns to the UI thread to run pesquisar again. The
 * window-level key handler drives navigation, check-all, clear, toggle and confirm. The dialog
 * ends with DialogResult true and ItemSelecionado set, or false with OpcaoPesquisaPorOutroCriterio
 * holding -1 for cancel or the index chosen from the other-criteria list.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    public partial class Pesquisa : BaseWindow
    {
        /// <summary>
        /// Column descriptions, kept after construction because the filter predicates read
        /// NomeFisico, ExibirNaLista and Pesquisa from them on every evaluation.
        /// </summary>
        private IList<ColunaResultadoPesquisa> listaCampos = null;
        /// <summary>
        /// Wrapper list that becomes the grid's ItemsSource; selection counts and the
        /// multiple-selection result are read from this full list, not from the filtered view.
        /// </summary>
        private List<ItemGridSelecaoListagem> listaPreCarregada = null;
        /// <summary>
        /// Captions shown by the "Pesquisar por..." list; the chosen position is reported through
        /// OpcaoPesquisaPorOutroCriterio.
        /// </summary>
        private List<string> opcoesPesquisarPorOutrosCriterios = null;
        /// <summary>
        /// Property path for the ascending sort applied in Executar; it is resolved against the
        /// wrapper items, so it must be a path valid on ItemGridSelecaoListagem.
        /// </summary>
        private string ordem;
        /// <summary>
        /// Index into listaCampos, counting hidden columns too, of the field used by the simple
        /// prefix filter.
        /// </summary>
        private int _indiceColunaPesquisa = 0;
        /// <summary>
        /// Set to -1 on OK and on cancel, and to the chosen index when another criterion is picked,
        /// so the two false outcomes of Executar can be told apart.
        /// </summary>
        public int OpcaoPesquisaPorOutroCriterio { get; set; }
        /// <summary>
        /// Stored by Executar before ShowDialog and read in Window_Loaded to decide whether the
        /// first or the last row starts selected.
        /// </summary>
        private bool selectLastItem = false;
        private bool multiplaSelecao = false;
        /// <summary>
        /// Debounce timer: each text change restarts it, so the filter only runs once typing pauses
        /// for the full interval.
        /// </summary>
        private Timer delayTimer;
        /// <summary>
        /// Set when Ctrl+Return opens the customer details and cleared at the start of every window
        /// key press, so it only affects the keystroke that opened them.
        /// </summary>
        private bool exibiuInformacoesCliente = false;
        private int delay = 500; // 0,5 segundo

        /// <summary>
        /// Returns the same wrapper list instance the grid shows, so changes to Selecionado through
        /// it are seen by the dialog.
        /// </summary>
        public List<ItemGridSelecaoListagem> ListaDados
        {
            get { return listaPreCarregada; }
        }

        /// <summary>
        ///     Pesquisa padrão
        /// </summary>
        /// <param name="listaCampos">Lista de Campos a serem exibidos na pesquisa, Type: List of ColunaResultadoPesquisa</param>
        /// <remarks>O campo que será pesquisado é o primeiro campo exibido na lista</remarks>
        public Pesquisa(string titulo, IList<ColunaResultadoPesquisa> listaCampos, IList listaPreCarregada, string ordem = null) : this(titulo, listaCampos, listaPreCarregada, ordem, 0, null)
        {

        }

        /// <summary>
        ///     Pesquisa padrão
        /// </summary>
        /// <param name="listaCampos">Lista de Campos a serem exibidos na pesquisa, Type: List of ColunaResultadoPesquisa</param>
        /// <param name="indiceColunaPesquisa">Indicar o índice da coluna que será realizada a pesquisar</param>
        /// <param name="opcoesPesquisarPor">Lista de opções de pesquisa por outro campos/coluna, Type: List of String</param>
        public Pesquisa(string titulo, IList<ColunaResultadoPesquisa> listaCampos, IList listaPreCarregada, string ordem, int indiceColunaPesquisa, List<string> opcoesPesquisarPor = null) :
            this(titulo, listaCampos, listaPreCarregada, ordem, indiceColunaPesquisa, opcoesPesquisarPor, null)
        {
        }

        /// <summary>
        ///     Pesquisa padrão
        /// </summary>
        /// <param name="listaCampos">Lista de Campos a serem exibidos na pesquisa, Type: List of ColunaResultadoPesquisa</param>
        /// <param name="indiceColunaPesquisa">Indicar o índice da coluna que será realizada a pesquisar</param>
        /// <param name="opcoesPesquisarPor">Lista de opções de pesquisa por outro campos/coluna, Type: List of String</param>
        /// <param name="textoInstrucao">Texto explicativo sobr a pesquisa que será exibido ao usuário</param>
        public Pesquisa(string titulo, IList<ColunaResultadoPesquisa> listaCampos, IList listaPreCarregada, string ordem, int indiceColunaPesquisa, List<string> opcoesPesquisarPor, string textoInstrucao) : this(titulo, listaCampos, listaPreCarregada, ordem, indiceColunaPesquisa, opcoesPesquisarPor, textoInstrucao, false)
        {

        }

        /// <summary>
        ///     Pesquisa padrão
        /// </summary>
        /// <param name="listaCampos">Lista de Campos a serem exibidos na pesquisa, Type: List of ColunaResultadoPesquisa</param>
        /// <param name="indiceColunaPesquisa">Indicar o índice da coluna que será realizada a pesquisar</param>
        /// <param name="opcoesPesquisarPor">Lista de opções de pesquisa por outro campos/coluna, Type: List of String</param>
        /// <param name="textoInstrucao">Texto explicativo sobr a pesquisa que será exibido ao usuário</param>
        /// <param name="multiplaSelecao">indicar se a pesquisa será feita com múltipla seleção</param>
        public Pesquisa(string titulo, IList<ColunaResultadoPesquisa> listaCampos, IList listaPreCarregada, string ordem, int indiceColunaPesquisa, List<string> opcoesPesquisarPor, string textoInstrucao, bool multiplaSelecao) : this(titulo, listaCampos, listaPreCarregada, ordem, indiceColunaPesquisa, opcoesPesquisarPor, textoInstrucao, multiplaSelecao, false)
        {

        }

        /// <summary>
        ///     Pesquisa padrão
        /// </summary>
        /// <param name="listaCampos">Lista de Campos a serem exibidos na pesquisa, Type: List of ColunaResultadoPesquisa</param>
        /// <param name="indiceColunaPesquisa">Indicar o índice da coluna que será realizada a pesquisar</param>
        /// <param name="opcoesPesquisarPor">Lista de opções de pesquisa por outro campos/coluna, Type: List of String</param>
        /// <param name="textoInstrucao">Texto explicativo sobr a pesquisa que será exibido ao usuário</param>
        /// <param name="multiplaSelecao">indicar se a pesquisa será feita com múltipla seleção</param>
        /// <param name="exibeInformacoesCliente">Indicar se o botão que exibe informações de cliente deve estar visível</param>
        public Pesquisa(string titulo, IList<ColunaResultadoPesquisa> listaCampos, IList listaPreCarregada, string ordem, int indiceColunaPesquisa, List<string> opcoesPesquisarPor, string textoInstrucao, bool multiplaSelecao, bool exibeInformacoesCliente)
        {
            // The grid and controls from TelaPesquisa must exist before the column, button and
            // event setup below touches them.
            InitializeComponent();

            headerTitulo.Header = titulo;
            this.multiplaSelecao = multiplaSelecao;
            telaPesquisa.TextoInstrucao = textoInstrucao;

            // System.Timers.Timer raises Elapsed on a pool thread, which is why delayTimer_Elapsed
            // goes through the Dispatcher before touching the grid.
            delayTimer = new System.Timers.Timer(delay);
            delayTimer.Elapsed += new ElapsedEventHandler(delayTimer_Elapsed);

            //Se a pesquisa for de multipla seleção torna visivel e habilita a coluna de seleção
            if (this.multiplaSelecao)
            {
                // Column 0 is the grid's own selection column; the columns built below are
                // appended after it.
                telaPesquisa.DataGrid.Columns[0].Visibility = System.Windows.Visibility.Visible;
                telaPesquisa.TextBlockQtdRegistrosSelecionados.Visibility = Visibility.Visible;
            }

            // Null or empty input leaves an empty wrapper list, so the grid still gets a valid
            // ItemsSource and the counts read zero.
            this.listaPreCarregada = new List<ItemGridSelecaoListagem>();
            List<object> listaObjetos = null;
            if (listaPreCarregada != null && listaPreCarregada.Count > 0)
                listaObjetos = listaPreCarregada.Cast<object>().ToList();

            if (listaObjetos != null && listaObjetos.Count > 0)
            {

                // Every wrapper starts unchecked; the grid binds through its Objeto property,
                // hence the "Objeto." prefix on each binding path.
                foreach (object objeto in listaObjetos)
                    this.listaPreCarregada.Add(new ItemGridSelecaoListagem() { Objeto = objeto, Selecionado = false });
            }

            this.listaCampos = listaCampos;
            this.ordem = ordem;

            DataGridBoundColumn dataGridColuna = null;
            foreach (ColunaResultadoPesquisa campo in listaCampos)
            {
                // Hidden fields get no column and are also skipped by the multi-word filter,
                // though the prefix filter can still target one through _indiceColunaPesquisa.
                if (!campo.ExibirNaLista)
                    continue;

                // OneWay because the columns are read-only views of the source objects.
                Binding binding = new Binding("Objeto." + campo.NomeFisico)
                {
                    Mode = BindingMode.OneWay
                };

                switch (campo.Tipo)
                {
                    // Currency gets right alignment and 2 px side padding but no StringFormat, so
                    // the text is the value's own conversion under the pt-BR culture.
                    case TiposCampoPesquisa.Moeda:
                        dataGridColuna = new DataGridTextColumn();
                        dataGridColuna.ElementStyle = new Style();
                        dataGridColuna.ElementStyle.TargetType = typeof(TextBlock);
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));
                        // The pt-BR culture makes the converter use a comma as decimal separator
                        // whatever the machine's regional settings are.
                        binding.ConverterCulture = CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.Texto:
                        dataGridColuna = new DataGridTextColumn();
                        break;
                    case TiposCampoPesquisa.Data:
                        dataGridColuna = new DataGridTextColumn();
                        binding.ConverterCulture = CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.Hora:
                        dataGridColuna = new DataGridTextColumn();
                        binding.ConverterCulture = CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    case TiposCampoPesquisa.DataHora:
                        dataGridColuna = new DataGridTextColumn();
                        binding.ConverterCulture = CultureInfo.GetCultureInfo("pt-BR");
                        break;
                    // The checkbox is display-only: without hit testing, focus and tab stop,
                    // clicks and keyboard cannot toggle it or take focus from the search box.
                    case TiposCampoPesquisa.Booleano:
                        dataGridColuna = new DataGridCheckBoxColumn();
                        dataGridColuna.ElementStyle = new Style();
                        dataGridColuna.ElementStyle.TargetType = typeof(CheckBox);
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(CheckBox.VerticalAlignmentProperty, VerticalAlignment.Center));
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(CheckBox.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(CheckBox.IsHitTestVisibleProperty, false));
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(CheckBox.FocusableProperty, false));
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(CheckBox.IsTabStopProperty, false));
                        break;
                    case TiposCampoPesquisa.Numero:
                        dataGridColuna = new DataGridTextColumn();
                        dataGridColuna.ElementStyle = new Style();
                        dataGridColuna.ElementStyle.TargetType = typeof(TextBlock);
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                        dataGridColuna.ElementStyle.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(2, 0, 2, 0)));

                        // A CasasDecimais of zero or less falls back to two places; for example
                        // CasasDecimais 3 gives "0.000", and with pt-BR the value 1234.5 shows as
                        // "1234,500" with no thousands separator.
                        int casasDecimais = 2;
                        if (campo.CasasDecimais > 0)
                            casasDecimais = campo.CasasDecimais;

                        binding.StringFormat = "0." + new string('0', casasDecimais);

                        binding.ConverterCulture = CultureInfo.GetCultureInfo("pt-BR");
                        break;

                    default:
                        dataGridColuna = new DataGridTextColumn();
                        break;
                }
                // MaxWidth is only set for a positive LarguraMaxima, so zero leaves the column
                // free to grow.
                dataGridColuna.MinWidth = campo.LarguraMinima;
                if (campo.LarguraMaxima > 0)
                    dataGridColuna.MaxWidth = campo.LarguraMaxima;

                dataGridColuna.Binding = binding;
                dataGridColuna.Header = campo.Descricao;
                dataGridColuna.IsReadOnly = true;
                telaPesquisa.DataGrid.Columns.Add(dataGridColuna);
            }

            _indiceColunaPesquisa = indiceColunaPesquisa;
            
            // The customer-details button needs both the constructor flag and a nonzero value of
            // this profile setting; the same setting later decides whether a password is asked.
            bool habilitarBotaoExibeInformacoesCliente = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarVisualizacaoInformacoesClienteNaPesquisaNoFrente).ToInt32() != 0;
            if (exibeInformacoesCliente && habilitarBotaoExibeInformacoesCliente)
            {
                telaPesquisa.ButtonExibeInformacoesCliente.Visibility = Visibility.Visible;
                telaPesquisa.ButtonExibeInformacoesCliente.IsEnabled = true;
                // The click handler is only attached in this branch, so a hidden button never
                // opens the details.
                telaPesquisa.ButtonExibeInformacoesCliente.Click += ButtonExibeInformacoesCliente_Click;
            }
            else
            {
                telaPesquisa.ButtonExibeInformacoesCliente.Visibility = Visibility.Collapsed;
                telaPesquisa.ButtonExibeInformacoesCliente.IsEnabled = false;
            }

            if (opcoesPesquisarPor != null && opcoesPesquisarPor.Count > 0)
            {
                telaPesquisa.ButtonPesquisarPor.Visibility = Visibility.Visible;
                telaPesquisa.ButtonPesquisarPor.IsEnabled = true;
                telaPesquisa.PesquisarPorClick += telaPesquisa_PesquisarPorClick;
            }
            else
            {
                // Hidden keeps the button's layout space, unlike the Collapsed customer button
                // above; F6 is also blocked in Window_PreviewKeyDown when there are no options.
                telaPesquisa.ButtonPesquisarPor.Visibility = Visibility.Hidden;
                telaPesquisa.ButtonPesquisarPor.IsEnabled = false;
            }
            opcoesPesquisarPorOutrosCriterios = opcoesPesquisarPor;

            // All user actions come from TelaPesquisa events; the handlers below only react to
            // them and share state through the fields above.
            telaPesquisa.OKClick += telaPesquisa_OKClick;
            telaPesquisa.CancelarClick += telaPesquisa_CancelarClick;
            telaPesquisa.ChangeCheckBoxPesquisaAvancada += telaPesquisa_CheckBoxPesquisaAvancadaChange;
            telaPesquisa.PreviewKeyDownTextPesquisar += textPesquisar_PreviewKeyDown;
            telaPesquisa.ChangeTextPesquisar += telaPesquisa_ChangeTextPesquisar;
            telaPesquisa.MouseDoubleClickDataGridPesquisa += dataGridPesquisa_MouseDoubleClick;
            telaPesquisa.CheckBoxChanged += telaPesquisa_CheckBoxChanged;

            // The search box takes focus first so typing filters immediately.
            telaPesquisa.FocusTextPesquisar();
        }

        /// <summary>
        /// Opens the details for the selected row only when its object is a Cliente; other object
        /// types are ignored.
        /// </summary>
        private void ButtonExibeInformacoesCliente_Click(object sender, RoutedEventArgs e)
        {
            object objeto = null;
            if (telaPesquisa.DataGrid.SelectedItem != null)
                objeto = ((ItemGridSelecaoListagem)telaPesquisa.DataGrid.SelectedItem).Objeto;

            if (objeto != null && objeto is Cliente)
            {
                // Any setting value other than 4 requires a password release before showing the
                // details; with 4 the details open directly.
                bool solicitarLiberacaoSenha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarVisualizacaoInformacoesClienteNaPesquisaNoFrente).ToInt32() != 4;

                if (solicitarLiberacaoSenha)
                {
                    PapeisUsuario papelUsuario = Business.Usuario.ObterPapelUsuario(PerfisLogicos.HabilitarVisualizacaoInformacoesClienteNaPesquisaNoFrente);
                    Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Visualizar detalhes do cliente", papelUsuario);
                    // A null user means the password release was refused or cancelled, so nothing
                    // is shown.
                    if (usuario == null)
                        return;
                }
                Cliente cliente = (Cliente)objeto;
                // The details window is opened modally with the customer's Id, owned by the active
                // window and kept on top.
                InformacoesCliente informacoes = new InformacoesCliente(cliente.Id);
                informacoes.Owner = UIFunctions.ObterJanelaAtiva();
                informacoes.ShowActivated = true;
                informacoes.Topmost = true;
                informacoes.ShowDialog();
            }
        }

        /// <summary>
        /// O item retornado pela pesquisa
        /// </summary>
        public object ItemSelecionado { get; set; }

        /// <summary>
        /// Lista dos itens retornado pela pesquisa
        /// </summary>
        public List<object> ItensSelecionados { get; set; }

        /// <summary>
        /// Replaces the grid view's filter predicate; the predicate is evaluated per wrapper item
        /// and reads values by reflection through the "Objeto." path.
        /// </summary>
        private void pesquisar(string filtro)
        {
            if (filtro.IsNullOrTrimEmpty())
            {
                // Blank or whitespace-only text removes the filter, showing every row.
                telaPesquisa.DataGrid.Items.Filter = null;
            }
            else
            {
                filtro = filtro ?? string.Empty;
                // One reflector and one uppercased copy of the text are captured by the predicate
                // and reused for every row it tests.
                PropertyReflector propertyReflector = new PropertyReflector();
                string filtroUpper = filtro.ToUpper();

                if (telaPesquisa.CheckPesquisaAvancada.IsChecked.GetValueOrDefault(false))
                {
                    // Multi-word mode: the text is split on spaces and each word must be contained
                    // in at least one visible, searchable column; for example "CAF 500" keeps a
                    // row with "CAFE" in one column and "500 G" in another, but drops a row
                    // missing either word.
                    telaPesquisa.DataGrid.Items.Filter = new Predicate<object>(delegate (object item)
                    {
                        bool encontrou = false;
                        bool passouNosFiltros = true;
                        object valorColuna = null;

                        foreach (string filtrodigitado in filtroUpper.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            encontrou = false;
                            // Stops at the first column that contains the word; a word found
                            // nowhere ends the row's test at once as false.
                            foreach (ColunaResultadoPesquisa coluna in listaCampos)
                            {
                                if (!coluna.ExibirNaLista)
                                    continue;

                                if (!coluna.Pesquisa)
                                    continue;

                                valorColuna = propertyReflector.GetValue(item, "Objeto." + coluna.NomeFisico);

                                // Null values compare as an empty string, so they only match when
                                // no words remain, which Split with RemoveEmptyEntries prevents
                                // for non-blank text.
                                if ((valorColuna ?? string.Empty).ToString().ToUpper().Contains(filtrodigitado))
                                {
                                    encontrou = true;
                                    break;
                                }
                            }
                            if (!encontrou)
                            {
                                passouNosFiltros = false;
                                break;
                            }
                        }

                        return passouNosFiltros;
                    });
                }
                else
                {
                    // Simple mode: case-insensitive prefix match against one column, so "CA" keeps
                    // "Caneta" but not "Oca".
                    telaPesquisa.DataGrid.Items.Filter = new Predicate<object>(delegate (object item)
                    {
                        object valorColuna = propertyReflector.GetValue(item, "Objeto." + listaCampos[_indiceColunaPesquisa].NomeFisico);

                        return (valorColuna ?? string.Empty).ToString().ToUpper().StartsWith(filtroUpper);
                    });
                }
            }

            //O if de verificação IsVisible é uma tentativa fajuta de evitar o problema de pesquisa de material (produtos) interno funciona, tela não é aberto, mas há um objeto grid no back e a seleção da primeira linha gera uma exceção 
            if (this.IsVisible)
            {
                // When the window is shown and the list has rows, the first row of the filtered
                // view is selected and scrolled into view so Return can confirm it.
                if (listaPreCarregada.Count > 0)
                {
                    telaPesquisa.DataGrid.SelectedIndex = 0;

                    if (telaPesquisa.DataGrid.SelectedItem != null)
                        telaPesquisa.DataGrid.ScrollIntoView(telaPesquisa.DataGrid.SelectedItem);
                }
            }

            // Refreshes the row-count display after the filter changes.
            telaPesquisa.AtualizarContagemRegistros();
        }

        /// <summary>
        /// The overloads fill in defaults: no last-item selection and no row style.
        /// </summary>
        public new bool Executar(string filtro = "")
        {
            return Executar(filtro, false);
        }
        public new bool Executar(string filtro, bool selectLastItem)
        {
            return Executar(filtro, selectLastItem, null);
        }
        /// <summary>
        /// Shows the dialog and returns true only when OK set DialogResult to true; cancel, closing
        /// and another-criterion selection all return false.
        /// </summary>
        public new bool Executar(string filtro, bool selectLastItem, Style rowStyle)
        {
            if (rowStyle != null)
                telaPesquisa.RowStyle = rowStyle;

            // Sorting is ascending only, and replaces any previous sort when the dialog is reused.
            if (!ordem.IsNullOrTrimEmpty())
            {
                telaPesquisa.DataGrid.Items.SortDescriptions.Clear();
                telaPesquisa.DataGrid.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Objeto." + ordem, System.ComponentModel.ListSortDirection.Ascending));
            }
            // The source and the first filter are set before ShowDialog; since the window is not
            // yet visible, pesquisar skips the row selection, and Window_Loaded makes it.
            telaPesquisa.DataGrid.ItemsSource = listaPreCarregada;
            pesquisar(filtro);
            this.selectLastItem = selectLastItem;
            telaPesquisa.TextPesquisar.Text = filtro;
            this.delayTimer.Enabled = false;
            Owner = UIFunctions.ObterJanelaAtiva();
            return ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Checking or unchecking a row's box only refreshes the selected-count text.
        /// </summary>
        void telaPesquisa_CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            AtualizarQtdRegistrosSelecionados();
        }

        void telaPesquisa_OKClick(object sender, RoutedEventArgs e)
        {
            // Rejects confirming with no row or the new-item placeholder row selected.
            if (this.telaPesquisa.DataGrid.SelectedItem == null || telaPesquisa.DataGrid.SelectedItem.Equals(CollectionView.NewItemPlaceholder))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione um item antes de confirmar", TiposMensagem.Alerta);
            }
            else
            {
                if (multiplaSelecao)
                {
                    // In multiple-selection mode the result is a List of every checked object
                    // across the whole list, including rows hidden by the current filter.
                    ItemSelecionado = listaPreCarregada.Where(c => c.Selecionado).Select(c => c.Objeto).ToList();
                }
                else
                {
                    ItemSelecionado = ((ItemGridSelecaoListagem)this.telaPesquisa.DataGrid.SelectedItem).Objeto;
                }
                OpcaoPesquisaPorOutroCriterio = -1;
                // Setting DialogResult ends the ShowDialog call in Executar with true.
                DialogResult = true;
                Close();
            }
        }

        void telaPesquisa_CancelarClick(object sender, RoutedEventArgs e)
        {
            OpcaoPesquisaPorOutroCriterio = -1;
            ItemSelecionado = null;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Dims this window to 60% opacity while the options list is open, restores it afterwards,
        /// and does nothing if no option was chosen.
        /// </summary>
        void telaPesquisa_PesquisarPorClick(object sender, RoutedEventArgs e)
        {
            ListaOpcoes selecaoOpcoesPesquisa = new ListaOpcoes("Pesquisar por...", opcoesPesquisarPorOutrosCriterios);
            double opacidade = this.Opacity;
            this.Opacity = 0.6;
            selecaoOpcoesPesquisa.Owner = UIFunctions.ObterJanelaAtiva();
            selecaoOpcoesPesquisa.ShowDialog();
            this.Opacity = opacidade;
            if (selecaoOpcoesPesquisa.OpcaoSelecionada < 0)
                return;

            OpcaoPesquisaPorOutroCriterio = selecaoOpcoesPesquisa.OpcaoSelecionada;
            ItemSelecionado = null;
            // Setting DialogResult to false closes the modal dialog, so Executar returns false
            // with OpcaoPesquisaPorOutroCriterio holding the chosen index.
            DialogResult = false;
        }

        /// <summary>
        /// Handles keys typed in the search box after the window-level handler has seen them.
        /// </summary>
        private void textPesquisar_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // elimina o efeito colateral do botão exibe informações do cliente que desfocava a tela de pesquisa assim que era aberta
            if (exibiuInformacoesCliente)
                return;

            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None ||
                e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Return stops the pending debounce; with a selected row it confirms, otherwise it
                // filters now and restarts the timer.
                e.Handled = true;
                this.delayTimer.Enabled = false;
                if (this.telaPesquisa.DataGrid.SelectedItem != null)
                    this.telaPesquisa.barraBotoesOKCancelar_eventoOKClick();
                else
                {
                    this.pesquisar(this.telaPesquisa.TextPesquisar.Text);
                    this.delayTimer.Enabled = true;
                }
            }
            else
                this.telaPesquisa.BarraBotoesOkCancelar.TratarTeclaAtalho(e);
        }

        /// <summary>
        /// Restarts the 500 ms countdown on each change: turning Enabled off and on resets the
        /// interval, so only the last keystroke of a burst triggers a search.
        /// </summary>
        private void telaPesquisa_ChangeTextPesquisar(object sender, TextChangedEventArgs e)
        {
            if (!this.delayTimer.Enabled)
                this.delayTimer.Enabled = true;
            else
            {
                this.delayTimer.Enabled = false;
                this.delayTimer.Enabled = true;
            }
        }

        private void delayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Disabling first makes the auto-resetting timer fire once per pause; Invoke runs
            // pesquisar on the UI thread that owns the grid and text box.
            delayTimer.Enabled = false;
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { pesquisar(this.telaPesquisa.TextPesquisar.Text); }));
        }

        /// <summary>
        /// Runs for every key before the focused control sees it; each branch marks the key handled
        /// so the search box does not also process it.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            exibiuInformacoesCliente = false;

            // Alt+F4 goes through the cancel path so ItemSelecionado and
            // OpcaoPesquisaPorOutroCriterio are reset.
            if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                telaPesquisa_CancelarClick(this, null);
                e.Handled = true;
            }
            else if (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None && this.telaPesquisa.CheckPesquisaAvancada.Visibility == Visibility.Visible && this.telaPesquisa.CheckPesquisaAvancada.IsEnabled)
            {
                // F2 flips the multi-word mode when the checkbox is shown and enabled; the
                // checkbox change handler then filters again.
                telaPesquisa.CheckPesquisaAvancada.IsChecked = !telaPesquisa.CheckPesquisaAvancada.IsChecked.GetValueOrDefault();
                e.Handled = true;
            }
            else if (!opcoesPesquisarPorOutrosCriterios.IsNullOrEmpty() && e.Key == Key.F6 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                telaPesquisa_PesquisarPorClick(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Down && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Down stops at the last row, and Up stops at the first, instead of wrapping.
                if (telaPesquisa.DataGrid.SelectedIndex < telaPesquisa.DataGrid.Items.Count - 1)
                    telaPesquisa.DataGrid.SelectedIndex += 1;
                if (telaPesquisa.DataGrid.SelectedItem != null)
                    telaPesquisa.DataGrid.ScrollIntoView(telaPesquisa.DataGrid.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Up && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (telaPesquisa.DataGrid.SelectedIndex > 0)
                    telaPesquisa.DataGrid.SelectedIndex -= 1;
                if (telaPesquisa.DataGrid.SelectedItem != null)
                    telaPesquisa.DataGrid.ScrollIntoView(telaPesquisa.DataGrid.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Next && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Page Down and Page Up focus a cell of the current row (row 0 if none is
                // selected) and are not marked handled, so the grid itself performs the paging.
                if (telaPesquisa.DataGrid.SelectedIndex < 0)
                    telaPesquisa.DataGrid.SelectedIndex = 0;
                DataGridCell cell = UIFunctions.GetCell(telaPesquisa.DataGrid, telaPesquisa.DataGrid.SelectedIndex, 1);

                if (cell != null && !cell.IsFocused)
                    cell.Focus();
            }
            else if (e.Key == Key.Prior && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (telaPesquisa.DataGrid.SelectedIndex < 0)
                    telaPesquisa.DataGrid.SelectedIndex = 0;

                DataGridCell cell = UIFunctions.GetCell(telaPesquisa.DataGrid, telaPesquisa.DataGrid.SelectedIndex, 1);

                if (cell != null && !cell.IsFocused)
                    cell.Focus();
            }
            else if (e.Key == Key.Home && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                telaPesquisa.DataGrid.SelectedIndex = 0;
                if (telaPesquisa.DataGrid.SelectedItem != null)
                    telaPesquisa.DataGrid.ScrollIntoView(telaPesquisa.DataGrid.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.End && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // On an empty view this sets -1, which clears the selection, so the null check
                // skips the scroll.
                telaPesquisa.DataGrid.SelectedIndex = telaPesquisa.DataGrid.Items.Count - 1;
                if (telaPesquisa.DataGrid.SelectedItem != null)
                    telaPesquisa.DataGrid.ScrollIntoView(telaPesquisa.DataGrid.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.T && e.KeyboardDevice.Modifiers == ModifierKeys.Control && multiplaSelecao)
            {
                // Check-all and clear-all walk DataGrid.Items, the filtered view, so only rows
                // matching the current text change; the count still covers the whole list.
                foreach (object objeto in telaPesquisa.DataGrid.Items)
                    ((ItemGridSelecaoListagem)objeto).Selecionado = true;
                AtualizarQtdRegistrosSelecionados();
            }
            else if (e.Key == Key.L && e.KeyboardDevice.Modifiers == ModifierKeys.Control && multiplaSelecao)
            {
                foreach (object item in telaPesquisa.DataGrid.Items)
                    ((ItemGridSelecaoListagem)item).Selecionado = false;
                AtualizarQtdRegistrosSelecionados();
            }
            else if (e.Key == Key.Space && e.KeyboardDevice.Modifiers == ModifierKeys.None && telaPesquisa.TextPesquisar.Text.Trim().IsNullOrEmpty() && multiplaSelecao)
            {
                if (telaPesquisa.DataGrid.SelectedItem != null)
                {
                    var item = ((ItemGridSelecaoListagem)telaPesquisa.DataGrid.SelectedItem);
                    if (item.Selecionado)
                        item.Selecionado = false;
                    else
                        item.Selecionado = true;
                    // After toggling, the selection moves down one row unless it is already on the
                    // last, so repeated Space checks consecutive rows, and focus returns to the
                    // search box.
                    if (telaPesquisa.DataGrid.SelectedIndex > -1 && telaPesquisa.DataGrid.SelectedIndex < telaPesquisa.DataGrid.Items.Count - 1)
                    {
                        telaPesquisa.DataGrid.SelectedIndex++;

                        FocusHelper.Focus(UIFunctions.GetCell(telaPesquisa.DataGrid, telaPesquisa.DataGrid.SelectedIndex, 0));
                    }
                    FocusHelper.Focus(telaPesquisa.TextPesquisar);
                    AtualizarQtdRegistrosSelecionados();
                }

                e.Handled = true;
            }
            else if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.Control && this.telaPesquisa.ButtonExibeInformacoesCliente.Visibility == Visibility.Visible && this.telaPesquisa.ButtonExibeInformacoesCliente.IsEnabled)
            {
                // The flag makes the search box's own key handler ignore this same Return, so it
                // does not also confirm the selection.
                exibiuInformacoesCliente = true;
                ButtonExibeInformacoesCliente_Click(sender, e);
                e.Handled = true;
            }
            else if ((e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None || 
                      e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None) && this.telaPesquisa.DataGrid.SelectedItem != null)
            {
                // A plain Return with a selected row confirms, as the OK button does.
                e.Handled = true;
                this.telaPesquisa.barraBotoesOKCancelar_eventoOKClick();
            }
            else
            {
                // Any other key sends focus back to the search box so typing keeps feeding the
                // filter.
                FocusHelper.Focus(telaPesquisa.TextPesquisar);
            }
        }

        /// <summary>
        /// Double-clicking a row confirms through the same path as OK, including its
        /// empty-selection check.
        /// </summary>
        private void dataGridPesquisa_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            telaPesquisa.barraBotoesOKCancelar_eventoOKClick();
        }

        /// <summary>
        /// Logs the end of loading, hides the wait indicator and makes the initial row selection
        /// that pesquisar skipped while the window was hidden.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Util.GerarLog(TiposLog.Debug, "Terminou carregamento da tela de pesquisa");
            AguardarProgresso.Ocultar();

            if (telaPesquisa.DataGrid.Items.Count > 0)
            {
                if (selectLastItem)
                {
                    int ultimoItem = telaPesquisa.DataGrid.Items.Count - 1;

                    // The new-item placeholder is never selected as the last item; for 5 rows plus
                    // the placeholder, index 4 is chosen rather than 5.
                    if (telaPesquisa.DataGrid.Items[ultimoItem].Equals(CollectionView.NewItemPlaceholder))
                        ultimoItem--;
                    telaPesquisa.DataGrid.SelectedIndex = ultimoItem;
                }
                else
                    telaPesquisa.DataGrid.SelectedIndex = 0;
            }
            Activate();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Switching the multi-word mode filters the current text again under the new mode and puts
        /// focus back in the search box.
        /// </summary>
        void telaPesquisa_CheckBoxPesquisaAvancadaChange(object sender, RoutedEventArgs e)
        {
            pesquisar(telaPesquisa.TextPesquisar.Text);
            telaPesquisa.FocusTextPesquisar();
        }

        /// <summary>
        /// Counts over the full list, so hidden checked rows still count; the {1} placeholder adds
        /// the plural "s" to both words, for example 3 gives "3 registros selecionados" and 0 or 1
        /// stay singular.
        /// </summary>
        private void AtualizarQtdRegistrosSelecionados()
        {
            if (multiplaSelecao)
            {
                int qtdSelecionados = listaPreCarregada.Where(i => i.Selecionado).Count();
                telaPesquisa.TextBlockQtdRegistrosSelecionados.Text =
                string.Format("{0} registro{1} selecionado{1}", qtdSelecionados, (qtdSelecionados > 1) ? "s" : string.Empty);
            }
        }
    }
}
