using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaFiltroHistoricoVendas.xaml
    /// </summary>
    public partial class TelaFiltroHistoricoVendas : UserControl
    {
        /// <summary>
        /// Set only by the Shift+Tab handler so that the next DropDownClosed does not send focus to
        /// OK; that handler then clears it.
        /// </summary>
        public bool voltouFoco;

        #region TelaFiltroHistoricoVendas()
        /// <summary>
        /// Método TelaFiltroHistoricoVendas
        /// </summary>
        public TelaFiltroHistoricoVendas()
        {
            InitializeComponent();
        }
        #endregion

        #region Propriedades

        #region BarraBotoesOkCancelar
        /// <summary>
        /// Propriedade pública acessando a barra de botões para que a tela principal faça o controle do ok 
        /// e cancelar
        /// </summary>
        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }
        #endregion

        #region CampoPesquisaCliente
        /// <summary>
        /// Propriedade pública acessando o campo de pesquisa de clientes para que a tela principal 
        /// possa acessar o cliente selecionado
        /// </summary>
        public CampoPesquisa CampoPesquisaCliente
        {
            get { return campoPesquisaCliente; }
            set { campoPesquisaCliente = value; }
        }
        #endregion

        #region CampoPesquisaVendedor
        /// <summary>
        /// Propriedade pública acessando o campo de pesquisa de vendedores para que a tela principal 
        /// possa acessar o vendedor selecionado
        /// </summary>
        public CampoPesquisa CampoPesquisaVendedor
        {
            get { return campoPesquisaVendedor; }
            set { campoPesquisaVendedor = value; }
        }
        #endregion

        #region DatePickerDataInicioMovimento
        /// <summary>
        /// Propriedade pública acessando o controle para seleção de  data de 
        /// início de movimento
        /// </summary>
        public DatePicker DatePickerDataInicioMovimento
        {
            get { return datePickerDataInicioMovimento; }
            set { datePickerDataInicioMovimento = value; }
        }
        #endregion

        #region DatePickerDataTerminoMovimento
        /// <summary>
        /// Propriedade pública acessando o controle para seleção de  data de 
        /// término de movimento
        /// </summary>
        public DatePicker DatePickerDataTerminoMovimento
        {
            get { return datePickerDataTerminoMovimento; }
            set { datePickerDataTerminoMovimento = value; }
        }
        #endregion

        #region Placa
        /// <summary>
        /// Propriedade pública acessando a caixa de texto com a placa digitada.
        /// </summary>
        public MaskedInfoTextbox TextBoxPlaca
        {
            get { return textBoxPlacaVeiculo; }
            set { textBoxPlacaVeiculo = value; }
        }
        #endregion

        #region TextBoxNumeroCOO
        /// <summary>
        /// Propriedade pública acessando a caixa de texto com o número do COO digitado.
        /// </summary>
        public InfoTextBox TextBoxNumeroCOO
        {
            get { return textBoxNumeroCOO; }
            set { textBoxNumeroCOO = value; }
        }
        #endregion

        #region TextBoxNumeroDocPgto
        /// <summary>
        /// Propriedade pública acessando a caixa de texto com o número do documento de pagamento
        /// </summary>
        public InfoTextBox TextBoxNumeroDocPgto
        {
            get { return textBoxNumeroDocPgto; }
            set { textBoxNumeroDocPgto = value; }
        }
        #endregion

        #region ComboBoxOrigemDados
        /// <summary>
        /// Propriedade pública que acessa o componente Combo para selecionar a origem dos dados
        /// </summary>
        public ComboBox ComboBoxOrigemDados
        {
            get { return comboBoxOrigemDados; }
            set { comboBoxOrigemDados = value; }
        }
        #endregion

        #endregion

        #region datePickerDataMovimento_PreviewKeyDown(object sender, KeyEventArgs e)
        /// <summary>
        /// Método datePickerDataMovimento_PreviewKeyDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void datePickerDataMovimento_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Preview handler, so it runs before the DatePicker's own key handling. Enter with no
            // modifier moves to the end date, and Handled keeps the DatePicker from also acting on
            // the key.
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                FocusHelper.Focus(datePickerDataTerminoMovimento);
            }
        }
        #endregion

        #region datePickerDataTerminoMovimento_PreviewKeyDown(object sender, KeyEventArgs e)
        /// <summary>
        /// Método datePickerDataTerminoMovimento_PreviewKeyDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void datePickerDataTerminoMovimento_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter with no modifier on the end date goes on to the customer search field.
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                campoPesquisaCliente.SetFocus();
            }
        }
        #endregion

        #region comboBoxOrigemDados_PreviewGotKeyboardFocus
        /// <summary>
        /// Método comboBoxOrigemDados_PreviewGotKeyboardFocus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comboBoxOrigemDados_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The list opens only when focus comes from outside the combo. Moving between the
            // combo and its own items must not reopen it, and a null OldFocus is skipped too.
            if (e.OldFocus == null || e.OldFocus.GetType() == typeof(ComboBox)
                || e.OldFocus.GetType() == typeof(ComboBoxItem))
                return;

            // The type check is exact, so a subclass of ComboBox returns here.
            if (sender.GetType() != typeof(ComboBox)) return;

            ComboBox combo = (ComboBox)sender;

            combo.IsDropDownOpen = true;

            // With nothing selected the first item is highlighted. The combo needs at least one
            // item, and every item must be a ComboBoxItem, or the indexing or cast throws.
            int index = combo.SelectedIndex;
            if (index < 0) index = 0;
            ComboBoxItem cItem = (ComboBoxItem)(combo.Items[index]);
            combo.SelectedItem = cItem;

            cItem.IsSelected = true;
            combo.SelectedIndex = index;

            // Keyboard focus is put on the item so arrow keys move inside the open list.
            FocusHelper.Focus(cItem);
        }

        #endregion

        #region comboBoxOrigemDados_DropDownClosed
        /// <summary>
        /// Método comboBoxOrigemDados_DropDownClosed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comboBoxOrigemDados_DropDownClosed(object sender,EventArgs e)
        {
            // A close that did not come from Shift+Tab moves on to the OK button. The flag is
            // cleared after every close either way.
            if (!voltouFoco)
            {
                barraBotoesOKCancelar.ButtonOKSetFocus();
            }
            voltouFoco = false;
        }
        #endregion

        #region comboBoxOrigemDados_PreviewKeyDown
        /// <summary>
        /// Método comboBoxOrigemDados_PreviewKeyDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comboBoxOrigemDados_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tab inside the open list commits the keyboard-focused item as the selection. If no
            // item has keyboard focus, the selection is left as it is.
            if (e.Key == Key.Tab)
            {
                int index = 0;
                foreach (ComboBoxItem cItem in comboBoxOrigemDados.Items)
                {
                    if (cItem.IsKeyboardFocused)
                    {
                        comboBoxOrigemDados.SelectedIndex = index;
                        break;
                    }
                    index++;
                }

                // Only Shift alone counts as backwards; Ctrl+Shift+Tab takes the forward branch.
                if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift)
                {
                    // Set before moving focus, so the DropDownClosed that follows skips the jump
                    // to OK.
                    voltouFoco = true;

                    comboBoxOrigemDados.MoveFocus(new TraversalRequest(
                        FocusNavigationDirection.Previous));
                }
                else
                {
                    // Closing the list raises DropDownClosed, which moves focus to OK.
                    comboBoxOrigemDados.IsDropDownOpen = false;
                }

                // Marked handled so WPF's default Tab navigation does not move focus a second
                // time.
                e.Handled = true;
            }
        }
 
        #endregion
    }
}
