/*
 * Lets one form edit either a user or a group. ModoUsuario and ModoGrupo choose which fields and
 * tabs are shown, and ModoPesquisa and ModoCadastro switch between looking a record up and editing
 * it. Button clicks are only forwarded as events, so the hosting code carries out every action.
 * Field edits set Alterado; its first change enables Gravar, disables Excluir and raises
 * CampoAlterado. ModoPesquisa reads the visibility of tabGrupos, so calling ModoUsuario or
 * ModoGrupo first decides which tab it selects.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaCadastroUsuarioGrupo : UserControl
    {
        public event RoutedEventHandler IncluirClick;
        public event RoutedEventHandler GravarClick;
        public event RoutedEventHandler ExcluirClick;
        public event RoutedEventHandler FecharClick;
        public event RoutedEventHandler CancelarClick;
        /// <summary>
        /// This is raised only when Alterado goes from false to true. The host must set Alterado
        /// back to false to receive it again.
        /// </summary>
        public event RoutedEventHandler CampoAlterado;
        public event RoutedEventHandler TabEfetivoSelected;
        /// <summary>
        /// These checks need IsVisible, which is false whenever the control itself is not
        /// displayed, even if the button's Visibility is Visible.
        /// </summary>
        public bool PodeGravar => buttonGravar.IsEnabled && buttonGravar.IsVisible;
        public bool PodeIncluir => buttonIncluir.IsEnabled && buttonIncluir.IsVisible;
        public bool PodeCancelar => buttonCancelar.IsEnabled && buttonCancelar.IsVisible;
        public bool PodeFechar => buttonFechar.IsEnabled && buttonFechar.IsVisible;
        public bool PodeExcluir => buttonExcluir.IsEnabled && buttonExcluir.IsVisible;

        private bool alterado = false;
        private bool modoPesquisa = true;

        public TelaCadastroUsuarioGrupo()
        {
            InitializeComponent();

            // The tree styles and templates are taken from this control's resources. ModoUsuario
            // and ModoGrupo later swap only the permissions template.
            TreeViewPermissoes.ItemContainerStyle = (Style)this.Resources["TreeViewItemStyle"];
            TreeViewPermissoes.ItemTemplate = (DataTemplate)this.Resources["CheckBoxItemTemplate"];

            TreeViewRestricoes.ItemContainerStyle = (Style)this.Resources["TreeViewItemStyleRestricoes"];
            TreeViewRestricoes.ItemTemplate = (DataTemplate)this.Resources["CheckBoxItemTemplateRestricoes"];

            treeViewEfetivo.ItemContainerStyle = (Style)this.Resources["TreeViewItemStyleEfetiva"];
            treeViewEfetivo.ItemTemplate = (DataTemplate)this.Resources["CheckBoxItemTemplateEfetiva"];
        }

        public void ModoUsuario()
        {
            textBlockLogin.Text = "Login";
            groupSenha.Visibility = Visibility.Visible;
            groupPapel.Visibility = Visibility.Visible;

            tabGrupos.Visibility = Visibility.Visible;
            tabRestricoes.Visibility = Visibility.Visible;
            tabEfetivo.Visibility = Visibility.Visible;
            tabFormasPagamento.Visibility = Visibility.Visible;
            TreeViewPermissoes.ItemTemplate = (DataTemplate)this.Resources["CheckBoxItemTemplate"];
        }

        public void ModoGrupo()
        {
            textBlockLogin.Text = "Nome";
            groupSenha.Visibility = Visibility.Collapsed;
            groupPapel.Visibility = Visibility.Collapsed;

            tabGrupos.Visibility = Visibility.Collapsed;
            tabRestricoes.Visibility = Visibility.Collapsed;
            tabEfetivo.Visibility = Visibility.Collapsed;
            tabFormasPagamento.Visibility = Visibility.Collapsed;
            TreeViewPermissoes.ItemTemplate = (DataTemplate)this.Resources["CheckBoxItemTemplateGrupo"];
        }

        /// <summary>
        /// With novo true, the record has not been stored yet, so Excluir starts disabled. Gravar
        /// stays disabled until the first edit sets Alterado. The identification group is locked,
        /// so the login or name cannot change while the record is being edited.
        /// </summary>
        public void ModoCadastro(bool novo)
        {
            modoPesquisa = false;
            // Hiding the search button also stops Return and F2 in the login box from raising
            // Search during editing.
            searchLoginNome.IsSearchButtonEnabled = false;

            buttonIncluir.Visibility = Visibility.Collapsed;
            buttonGravar.Visibility = Visibility.Visible;
            buttonCancelar.Visibility = Visibility.Visible;
            buttonExcluir.Visibility = Visibility.Visible;
            buttonFechar.Visibility = Visibility.Collapsed;
            buttonExcluir.IsEnabled = !novo;
            buttonGravar.IsEnabled = false;

            groupIdentificacao.IsEnabled = false;
            groupSenha.IsEnabled = true;
            groupPapel.IsEnabled = true;
            tabControlPermissoesGrupos.IsEnabled = true;

            FocusHelper.Focus(passwordSenha);
        }

        public void ModoPesquisa()
        {
            modoPesquisa = true;
            searchLoginNome.IsSearchButtonEnabled = true;

            buttonIncluir.Visibility = Visibility.Visible;
            buttonGravar.Visibility = Visibility.Collapsed;
            buttonCancelar.Visibility = Visibility.Collapsed;
            buttonExcluir.Visibility = Visibility.Visible;
            buttonFechar.Visibility = Visibility.Visible;
            buttonExcluir.IsEnabled = false;
            groupIdentificacao.IsEnabled = true;

            groupSenha.IsEnabled = false;
            groupPapel.IsEnabled = false;
            tabControlPermissoesGrupos.IsEnabled = false;
            // In group mode tabGrupos is collapsed, so the permissions tab is selected instead.
            tabControlPermissoesGrupos.SelectedItem = (tabGrupos.Visibility == Visibility.Visible) ? (object)tabGrupos : (object)tabPermissoes;

            FocusHelper.Focus(searchLoginNome.TextBox);
        }

        public SearchTextBox SearchTextBox => searchLoginNome;

        public PasswordBox PasswordSenha => passwordSenha;

        public PasswordBox PasswordConfirmacaoSenha => passwordConfirmacaoSenha;

        public TreeView TreeViewPermissoes => treeViewPermissoes;

        public TreeView TreeViewRestricoes => treeViewRestricoes;

        public TreeView TreeViewEfetivo => treeViewEfetivo;

        public ListBox ListBoxFormasPagamento => listBoxFormasPagamento;

        public ListBox ListGrupos => listGrupos;

        public bool EmModoPesquisa => modoPesquisa;

        /// <summary>
        /// The button toggling and the event happen only on a false-to-true change, and only while
        /// something is subscribed to CampoAlterado. Without a subscriber the flag is still stored
        /// but the buttons stay as they were. Setting false just resets the flag.
        /// </summary>
        public bool Alterado
        {
            get => alterado;
            set
            {
                if (CampoAlterado != null && !alterado && value)
                {
                    this.buttonExcluir.IsEnabled = false;
                    this.buttonGravar.IsEnabled = true;

                    // The event is raised with null args, so handlers must not read them.
                    CampoAlterado(this, null);
                }

                alterado = value;
            }
        }

        public string Papel
        {
            // The role is stored as a one-letter code taken from the radio buttons. If neither
            // Operador nor Administrador is checked, the code is "S". In the setter, any value
            // other than "O" or "A", null included, checks Supervisor.
            get => radioOperador.IsChecked == true ? "O" : radioAdministrador.IsChecked == true ? "A" : "S";
            set
            {
                if (value == "O")
                    radioOperador.IsChecked = true;
                else if (value == "A")
                    radioAdministrador.IsChecked = true;
                else
                    radioSupervisor.IsChecked = true;
            }
        }

        private void buttonGravar_Click(object sender, System.Windows.RoutedEventArgs e) => GravarClick?.Invoke(sender, e);

        private void buttonExcluir_Click(object sender, System.Windows.RoutedEventArgs e) => ExcluirClick?.Invoke(sender, e);

        private void buttonFechar_Click(object sender, System.Windows.RoutedEventArgs e) => FecharClick?.Invoke(sender, e);

        private void buttonIncluir_Click(object sender, System.Windows.RoutedEventArgs e) => IncluirClick?.Invoke(sender, e);

        /// <summary>
        /// Widens the second column of listGrupos to fit the widest text loaded so far. For
        /// example, texts measuring 80, 120 and 100 leave the column at 120. An automatic (NaN)
        /// width is replaced by the first measured value.
        /// </summary>
        private void textBlock_Loaded(object sender, RoutedEventArgs e)
        {
            var gridView = listGrupos.View as GridView;
            if (gridView != null && gridView.Columns.Count >= 2)
            {
                var textBlock = (TextBlock)sender;
                // Measuring against an unbounded size gives the text's natural width, without
                // wrapping or clipping.
                textBlock.Measure(new Size(double.MaxValue, double.MaxValue));
                double width = textBlock.DesiredSize.Width;
                var columns = gridView.Columns;
                if (double.IsNaN(columns[1].Width) || width > columns[1].Width)
                {
                    columns[1].Width = width;
                }
                var parent = VisualTreeHelper.GetParent(textBlock) as ContentPresenter;
                if (parent != null)
                {
                    // Clearing the presenter's margin keeps the measured width from being cut by
                    // surrounding padding.
                    parent.Margin = new Thickness(0);
                }
            }

        }

        private void buttonCancelar_Click(object sender, RoutedEventArgs e) => CancelarClick?.Invoke(sender, e);

        /// <summary>
        /// Keystrokes and password edits count as changes even in search mode, where Gravar is
        /// collapsed.
        /// </summary>
        private void searchLoginNome_TextChanged(object sender, RoutedEventArgs e) => Alterado = true;

        private void passwordSenha_PasswordChanged(object sender, RoutedEventArgs e) => Alterado = true;

        private void radioPapel_Click(object sender, RoutedEventArgs e) => Alterado = true;

        private void treeViewCheckBox_Click(object sender, RoutedEventArgs e)
        {
            Alterado = true;

            // Trata o estado inderminado
            var ckb = (CheckBox)sender;
            // When a click leaves a three-state check box indeterminate, it is forced back to
            // unchecked. The user can then only switch between checked and unchecked.
            if (ckb.IsChecked == null)
                ckb.IsChecked = false;
        }

        private void checkBoxListView_Click(object sender, RoutedEventArgs e) => Alterado = true;

        private void tabControlPermissoesGrupos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs. This test only checks
            // the current tab, so TabEfetivoSelected can fire again while the effective tab stays
            // open.
            if (tabControlPermissoesGrupos.SelectedItem == tabEfetivo)
                TabEfetivoSelected?.Invoke(sender, e);
        }

        private void treeViewEfetivo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking these keys handled in the tunnelling preview stops them from reaching the
            // tree and its item check boxes. The keyboard therefore cannot toggle anything there.
            if (e.Key == Key.Return || e.Key == Key.Space)
                e.Handled = true;
        }

        public void CriarOpcoesTabFormasPagamento(List<FormaPagamentoPadrao> formasPgtoPadrao)
        {
            // The list is rebuilt from scratch, and an empty input leaves it empty. Each check box
            // keeps its FormaPagamentoPadrao in Tag, so the host can map checked boxes back to
            // entries. Clicking a box sets Alterado.
            listBoxFormasPagamento.Items.Clear();

            foreach (var formaPgtoPadrao in formasPgtoPadrao)
            {
                var checkBox = new CheckBox();
                checkBox.Content = Util.GetDescription(formaPgtoPadrao.Classe);
                checkBox.Tag = formaPgtoPadrao;
                checkBox.Click += checkBoxListView_Click;

                listBoxFormasPagamento.Items.Add(checkBox);
            }
        }
    }
}
