/*
 * Builds one tab holding a tree for each top-level profile group, and lets the user filter,
 * expand, collapse and stripe those trees from a search box. CriarTabs must run first, because it
 * fills listaTreeViews in the same order as the tabs. The filter, clear, expand and colour
 * routines then walk that dictionary and reach each tab by its position. Filtering hides items
 * that do not contain every typed word, writes the count of visible leaves into each tab header,
 * then recolours the visible leaves in alternating stripes. Save and cancel are raised only as
 * events, from the buttons or from F4 and Escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaConfiguracao.xaml
    /// </summary>
    public partial class TelaConfiguracao : UserControl
    {
        /// <summary>
        /// Tree of each tab, keyed by the Id of the top-level group that produced it; only
        /// CriarTabs fills it.
        /// </summary>
        Dictionary<int, TreeView> listaTreeViews = new Dictionary<int, TreeView>();
        /// <summary>
        /// Visible leaf count for the tab being processed; tratarFiltroParametros resets it for
        /// each tab, and filtrarParametros and exibirTodos increment it.
        /// </summary>
        int countParametrosPorTab = 0;
        /// <summary>
        /// Background given to the last visible leaf; definirCorTreeViewItem reads it to alternate
        /// stripes across its recursive calls.
        /// </summary>
        Brush corAnterior;

        public TelaConfiguracao()
        {
            InitializeComponent();
        }
        
        public event RoutedEventHandler GravarClick;
        
        public event RoutedEventHandler CancelarClick;

        public TextBlock TextHint
        {
            get
            {
                return this.textHint;
            }
        }

        private void buttonGravar_Click(object sender, RoutedEventArgs e)
        {
            if (GravarClick != null)
            {
                GravarClick(sender, e);
            }
        }

        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (CancelarClick != null)
            {
                CancelarClick(sender, e);
            }
        }

        /// <summary>
        /// Creates tabs only for root groups: a group whose parent has an Id above zero is skipped,
        /// and ObterTabGrupo maps it to its root's tree.
        /// </summary>
        public void CriarTabs(IList<GrupoPerfil> listaGrupoPerfil)
        {
            foreach (GrupoPerfil gp in listaGrupoPerfil)
            {
                if (gp.GrupoPerfilPai != null && gp.GrupoPerfilPai.Id > 0)
                {
                    continue;
                }

                string descricaoTab = gp.Descricao;
                // Group Id 2 is labelled 'PDA n' or 'PDV n' with the terminal number, depending on
                // the running application; Id 1 is labelled 'Cobertura', with
                // Sistema.Cobertura.Descricao appended in Pascal case when it is not blank.
                if (gp.Id == 2)
                {
                    if (CacheDados.ExecutandoAplicativoPDA)
                        descricaoTab = "PDA " + Sistema.NumeroTerminal.ToString();
                    else
                        descricaoTab = "PDV " + Sistema.NumeroTerminal.ToString();
                }
                else if (gp.Id == 1)
                {
                    if (Sistema.Cobertura != null && !Util.IsNullOrTrimEmpty(Sistema.Cobertura.Descricao))
                        descricaoTab = "Cobertura - " + Util.ToPascalCase(Sistema.Cobertura.Descricao);
                    else
                        descricaoTab = "Cobertura";
                }

                TabItem tabItem = new TabItem()
                                      {
                                          Header = descricaoTab,
                                          Name = "tab" + gp.Id.ToString("000000")
                                      };
                TreeView tvTab = new TreeView() 
                                {
                                    Name = "treeView" + gp.Id.ToString("000000"),
                                    Margin = new Thickness(2),
                                };
                tabItem.Content = tvTab;
                // Cycle keeps Tab-key navigation inside the tree instead of leaving it after the
                // last item.
                KeyboardNavigation.SetTabNavigation(tvTab, KeyboardNavigationMode.Cycle);

                // Dictionary.Add throws on a repeated Id, and since it runs before the tab is
                // added, a duplicate leaves no extra tab; this insertion order is what the
                // positional tab lookups rely on.
                listaTreeViews.Add(gp.Id, tvTab);
                this.tabControlPerfis.Items.Add(tabItem);

            }
        }

        /// <summary>
        /// Climbs GrupoPerfilPai links until it reaches a group with no parent or with a parent Id
        /// of zero or less. It then returns that root's tree, or null when CriarTabs made no tab
        /// for it.
        /// </summary>
        public TreeView ObterTabGrupo(GrupoPerfil gp)
        {
            while (gp.GrupoPerfilPai != null && gp.GrupoPerfilPai.Id > 0)
            {
                gp = gp.GrupoPerfilPai;
            }

            if (listaTreeViews.ContainsKey(gp.Id))
                return (TreeView)listaTreeViews[gp.Id];
            else
                return null;
        }

        public void HabilitarBotaoGravar(bool habilitar)
        {
            this.buttonGravar.IsEnabled = habilitar;
        }

        /// <summary>
        /// Preview handler, so these shortcuts are seen before the focused child control handles
        /// the key. F4 saves and Escape cancels only while their buttons are enabled and no
        /// modifier is held.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (buttonGravar.IsEnabled && e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                GravarClick(sender, e);
            }
            else if (this.buttonCancelar.IsEnabled && e.Key == Key.Escape
                        && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                object elementoFocado = UIFunctions.GetFocusedElement(sender as UIElement);
                // While a filter is active, the first Escape only clears it and leaves the key
                // unhandled; a second Escape, with the box empty, cancels.
                if (!Util.IsNullOrTrimEmpty(txtFiltrarParametros.Text))
                {
                    btnLimparFiltro_Click(sender, null);
                }
                else
                {
                    e.Handled = true;
                    CancelarClick(sender, e);
                }
            }
            else if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift && e.Key == Key.Tab)
            {
                object focoAtual = UIFunctions.GetFocusedElement(sender as UIElement);
                if (focoAtual != null)
                {
                    e.Handled = true;
                    (focoAtual as UIElement).MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                }
            }
            else if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                // Ctrl+F jumps to the filter box; the key is not marked handled.
                txtFiltrarParametros.Focus();
            }
        }

        private void btnFiltrarParametros_Click(object sender, RoutedEventArgs e)
        {
            tratarFiltroParametros();
        }

        private void txtFiltrarParametros_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                tratarFiltroParametros();
                // Selecting the text after filtering lets the next typing replace the old search.
                txtFiltrarParametros.SelectAll();
                e.Handled = true;
            }
        }

        private void btnLimparFiltro_Click(object sender, RoutedEventArgs e)
        {
            desfazerFiltro();
        }

        private void btnExpandir_Click(object sender, RoutedEventArgs e)
        {
            tratarExpandirRecolherTreeView(true);
        }

        private void btnRecolher_Click(object sender, RoutedEventArgs e)
        {
            tratarExpandirRecolherTreeView(false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            txtFiltrarParametros.Focus();
        }

        private void chkPalavraInteira_Checked(object sender, RoutedEventArgs e)
        {
            tratarFiltroParametros();
        }

        private void chkPalavraInteira_Unchecked(object sender, RoutedEventArgs e)
        {
            tratarFiltroParametros();
        }

        private void chkPesquisarSubgrupos_Checked(object sender, RoutedEventArgs e)
        {
            tratarFiltroParametros();
        }

        private void chkPesquisarSubgrupos_Unchecked(object sender, RoutedEventArgs e)
        {
            tratarFiltroParametros();
        }

        private void txtFiltrarParametros_GotFocus(object sender, RoutedEventArgs e)
        {
            txtFiltrarParametros.SelectAll();   
        }

        /// <summary>
        /// Blank or whitespace-only text means no filter, so the trees are reset instead. Past that
        /// check the search holds at least one word, so executarRegex never builds an empty
        /// pattern.
        /// </summary>
        private void tratarFiltroParametros()
        {
            if (Util.IsNullOrTrimEmpty(txtFiltrarParametros.Text))
            {
                desfazerFiltro();
                txtFiltrarParametros.Focus();
                return;
            }
            string search = txtFiltrarParametros.Text.Trim();
            int countTabs = 0;
            foreach (KeyValuePair<int, TreeView> kv in listaTreeViews)
            {
                // Reset for each tab so that each header shows only its own tree's count.
                this.countParametrosPorTab = 0;
                foreach (TreeViewItem tvi in kv.Value.Items)
                {
                    filtrarParametros(tvi, search);
                }
                // Tabs are taken by position, so the n-th dictionary entry must match the n-th
                // tab. Everything from the first '(' onward is dropped as the previous count, so
                // 'Cobertura (3)' becomes 'Cobertura (5)' when five leaves remain.
                string descricaoTab = (this.tabControlPerfis.Items.GetItemAt(countTabs) as TabItem).Header.ToString();
                (this.tabControlPerfis.Items.GetItemAt(countTabs) as TabItem).Header = 
                    descricaoTab.Substring(0, descricaoTab.Contains("(") ? descricaoTab.IndexOf('(') : descricaoTab.Length).Trim() + string.Format(" ({0})", this.countParametrosPorTab);

                countTabs++;
            }

            // Stripes are recomputed after visibility changes so that the alternation follows only
            // the leaves still shown.
            ajustarCoresTreeView();

            textHint.Text = string.Empty;
            txtFiltrarParametros.Focus();
        }

        /// <summary>
        /// Items with children are groups and items without children are leaves. A group is visible
        /// when any child stays visible. A leaf carrying a PerfilTela is visible when its Descricao
        /// matches every word, or failing that its ExplicacaoFinalidade does. Leaves without a
        /// PerfilTela tag keep their current visibility and are not counted.
        /// </summary>
        private void filtrarParametros(TreeViewItem tvi, string filtro)
        {
            if (tvi.HasItems)
            {
                bool encontrado = false;
                // With subgroup search on, a nested group (its parent is a tree item, not the
                // TreeView) whose header matches shows its whole subtree; top-level headers are
                // never matched. The header is assumed to be a TextBlock.
                if (this.chkPesquisarSubgrupos.IsChecked == true && (tvi.Parent as TreeViewItem) != null)
                {
                    Match m = this.executarRegex((tvi.Header as TextBlock).Text, filtro);
                    if (m.Captures.Count > 0)
                        encontrado = true;
                }
                if (encontrado)
                {
                    foreach (TreeViewItem tviFilho in tvi.Items)
                    {
                        exibirTodos(tviFilho);
                    }
                }
                else
                {
                    foreach (TreeViewItem tviFilho in tvi.Items)
                    {
                        filtrarParametros(tviFilho, filtro);
                    }
                }

                if (exibirAgrupamento(tvi.Items))
                    tvi.Visibility = System.Windows.Visibility.Visible;
                else
                    tvi.Visibility = System.Windows.Visibility.Collapsed;
                tvi.Items.Refresh();
            }
            else
            {
                if (tvi.Tag is PerfilTela)
                {
                    Visibility visibilidade = Visibility.Visible;
                    Match m = this.executarRegex(((PerfilTela)tvi.Tag).PerfilLogicoCorrespondente.Descricao, filtro);
                    if (m.Captures.Count == 0)
                    {
                        m = this.executarRegex(((PerfilTela)tvi.Tag).PerfilLogicoCorrespondente.ExplicacaoFinalidade, filtro);
                        if (m.Captures.Count == 0)
                            visibilidade = Visibility.Collapsed;
                    }

                    tvi.Visibility = visibilidade;
                    if (visibilidade == Visibility.Visible)
                        countParametrosPorTab++;
                }
            }
        }

        /// <summary>
        /// Makes the whole subtree visible and adds each leaf reached to countParametrosPorTab;
        /// this is how the leaves of a matched subgroup enter the tab count.
        /// </summary>
        private void exibirTodos(TreeViewItem tvi)
        {
            if (tvi.HasItems)
            {
                tvi.Visibility = Visibility.Visible;

                foreach (TreeViewItem tviFilho in tvi.Items)
                {
                    exibirTodos(tviFilho);
                }
            }
            else
            {
                tvi.Visibility = Visibility.Visible;
                countParametrosPorTab++;
            }
        }

        /// <summary>
        /// Builds one lookahead per space-separated word, so all words must occur, in any order,
        /// with accents removed from both sides and case ignored. For 'taxa juros' the pattern is
        /// (?=.*?taxa.*?)(?=.*?juros.*?). With chkInicioPalavra checked, each word gets \b and must
        /// start at a word boundary. Regex.Escape makes characters such as '.' match literally.
        /// Callers test Captures.Count, which is zero when nothing matches.
        /// </summary>
        private Match executarRegex(string input, string search)
        {
            string filtro = string.Empty;
            IList<string> listaFiltros = new List<string>();

            search =Melnorel.RenlaZa.Util.RemoverAcentos(search);
            listaFiltros = search.Split(' ');
            foreach (string testando in listaFiltros)
            {
                if (testando.Trim() == string.Empty)
                    continue;
                filtro += string.Format("(?=.*?{0}{1}.*?)"
                                    ,
                                        this.chkInicioPalavra.IsChecked == true ? @"\b" : ""
                                    ,
                                        Regex.Escape(testando.Trim()));
            }
            input = Melnorel.RenlaZa.Util.RemoverAcentos(input);
            Match m = Regex.Match(input, filtro, RegexOptions.IgnoreCase);
            return m;
        }

        /// <summary>
        /// True as soon as any direct child is visible; an empty collection gives false.
        /// </summary>
        private bool exibirAgrupamento(ItemCollection items)
        {
            foreach (TreeViewItem tviFilho in items)
            {
                if (tviFilho.Visibility == Visibility.Visible)
                    return true;
            }

            return false;
        }

        private void tratarExpandirRecolherTreeView(bool expandir)
        {
            foreach (KeyValuePair<int, TreeView> kv in listaTreeViews)
            {
                foreach (TreeViewItem tviFilho in kv.Value.Items)
                {
                    expandirRecolherTreeViewItem(tviFilho, expandir);
                }
            }
        }

        /// <summary>
        /// Top-level groups (parent is the TreeView) are always expanded so their contents stay
        /// reachable; only nested groups follow the flag. Leaves are left unchanged.
        /// </summary>
        private void expandirRecolherTreeViewItem(TreeViewItem tvi, bool expandir)
        {
            if (tvi.HasItems)
            {
                if (tvi.Parent is TreeViewItem)
                    tvi.IsExpanded = expandir;
                else
                    tvi.IsExpanded = true;
                foreach (TreeViewItem tviFilho in tvi.Items)
                {
                    expandirRecolherTreeViewItem(tviFilho, expandir);
                }
            }
        }

        /// <summary>
        /// Shows every item again and strips the ' (n)' count from each header, matching tabs by
        /// position as tratarFiltroParametros does.
        /// </summary>
        private void desfazerFiltro()
        {
            txtFiltrarParametros.Text = string.Empty;
            int countTabs = 0;

            foreach (KeyValuePair<int, TreeView> kv in listaTreeViews)
            {
                foreach (TreeViewItem tviFilho in kv.Value.Items)
                {
                    exibirTodos(tviFilho);
                }
                string descricaoTab = (this.tabControlPerfis.Items.GetItemAt(countTabs) as TabItem).Header.ToString();
                string desc = descricaoTab.Substring(0, descricaoTab.Contains("(") ? descricaoTab.IndexOf('(') : descricaoTab.Length);
                (this.tabControlPerfis.Items.GetItemAt(countTabs) as TabItem).Header = desc.Trim();

                countTabs++;
            }

            ajustarCoresTreeView();
            
            txtFiltrarParametros.Focus();
        }

        private void ajustarCoresTreeView()
        {
            foreach (KeyValuePair<int, TreeView> kv in listaTreeViews)
            {
                foreach (TreeViewItem tviFilho in kv.Value.Items)
                {
                    definirCorTreeViewItem(tviFilho);
                }
            }
        }

        /// <summary>
        /// Entering any group resets corAnterior to LightGray, so the first visible leaf after that
        /// is Transparent and the next is LightGray. With leaves A, hidden B and C, A is
        /// Transparent and C is LightGray, because hidden leaves neither get a colour nor advance
        /// the alternation. Brushes are compared by reference to the shared static instances.
        /// </summary>
        private void definirCorTreeViewItem(TreeViewItem tvi)
        {
            if (tvi.HasItems)
            {
                corAnterior = Brushes.LightGray;
                foreach (TreeViewItem tviFilho in tvi.Items)
                {
                    definirCorTreeViewItem(tviFilho);
                }
            }
            else
            {
                if (tvi.Visibility == System.Windows.Visibility.Visible)
                {
                    if (corAnterior == Brushes.Transparent)
                        tvi.Background = Brushes.LightGray;
                    else
                        tvi.Background = Brushes.Transparent;
                    corAnterior = tvi.Background;
                }
            }
        }

    }
}
