using Melnorel.RenlaZa.Data;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaFiltroVendasProdutosDia.xaml
    /// </summary>
    public partial class TelaFiltroVendasProdutosDia : UserControl
    {
        #region TelaFiltroVendasProdutosDia()
        /// <summary>
        /// Método TelaFiltroVendasProdutosDia
        /// </summary>
        public TelaFiltroVendasProdutosDia()
        {
            InitializeComponent();
        }
        #endregion

        #region Propriedades

        #region BarraBotoes
        /// <summary>
        /// Propriedade pública acessando a barra de botões para que a tela principal faça o controle do ok 
        /// e cancelar
        /// </summary>
        public BotoesOKCancelar BarraBotoes
        {
            get { return barraBotoesOKCancelar; }
        }
        #endregion

        #region ListBoxTurnos
        /// <summary>
        /// Propriedade pública acessando a ListBox com os turnos para exibição dos dados na 
        /// tela principal
        /// </summary>
        public ListBox ListBoxTurnos
        {
            get { return listBoxTurnos; }
            set { listBoxTurnos = value; }
        }
        #endregion

        #region ListBoxTiposProdutoNivel1
        /// <summary>
        /// Propriedade pública acessando a ListBox com os níveis 1 de produtos para exibição 
        /// dos dados na tela principal
        /// </summary>
        public ListBox ListBoxTiposProdutoNivel1
        {
            get { return listBoxTiposProdutoNivel1; }
            set { listBoxTiposProdutoNivel1 = value; }
        }
        #endregion

        #region ListBoxTiposProdutoNivel2
        /// <summary>
        /// Propriedade pública acessando a ListBox com os níveis 2 de produtos para 
        /// exibição dos dados na tela principal
        /// </summary>
        public ListBox ListBoxTiposProdutoNivel2
        {
            get { return listBoxTiposProdutosNivel2; }
            set { listBoxTiposProdutosNivel2 = value; }
        }
        #endregion

        #region ListBoxTiposServicoNivel1
        /// <summary>
        /// Propriedade pública acessando a ListBox com os níveis 1 de serviços para 
        /// exibição dos dados na tela principal
        /// </summary>
        public ListBox ListBoxTiposServicoNivel1
        {
            get { return listBoxTiposServicoNivel1; }
            set { listBoxTiposServicoNivel1 = value; }
        }
        #endregion

        #region DatePickerDataVenda
        /// <summary>
        /// Propriedade pública acessando o controle para seleção de data 
        /// para exibição dos dados na tela principal
        /// </summary>
        public DatePicker DatePickerDataVenda
        {
            get { return datePickerDataVenda; }
            set { datePickerDataVenda = value; }
        }
        #endregion

        #region ExibirQtdeFracionada
        /// <summary>
        /// Propriedade pública que indica se a quantidade fracionada deve ser exibida para o 
        /// turno selecionado
        /// </summary>
        public bool ExibirQtdeFracionada
        {
            get
            {
                // A null (indeterminate) check state reads as false.
                return checkBoxQtdeFracionada.IsChecked.GetValueOrDefault();
            }
        }
        #endregion

        #endregion

        #region checkBoxSelecionarTodoTurnos_Checked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxSelecionarTodoTurnos_Checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxSelecionarTodoTurnos_Checked(object sender, RoutedEventArgs e)
        {
            bool valorFinal = true;

            // Fractional quantity allows at most one shift. Selecting all shifts therefore turns
            // fractional off first and tells the user, and the shifts are then all selected.
            if(checkBoxQtdeFracionada.IsChecked.GetValueOrDefault())
            {
                // This raises checkBoxQtdeFracionada_Unchecked, which does nothing.
                checkBoxQtdeFracionada.IsChecked = false;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível selecionar mais de um turno para exibir quantidade fracionada.",
                    Data.Enum.TiposMensagem.Informacao);
            }

            mudarSelecaoItens(listBoxTurnos, valorFinal);
        }
        #endregion

        #region checkBoxSelecionarTodoTurnos_Unchecked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxSelecionarTodoTurnos_Unchecked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxSelecionarTodoTurnos_Unchecked(object sender, RoutedEventArgs e)
        {
            mudarSelecaoItens(listBoxTurnos, false);
        }
        #endregion

        #region mudarSelecaoItens(ListBox listBoxItens,bool seleciona)
        /// <summary>
        /// Método mudarSelecaoItens
        /// </summary>
        /// <param name="listBoxItens"></param>
        /// <param name="seleciona"></param>
        private void mudarSelecaoItens(ListBox listBoxItens,bool seleciona)
        {
            // Before Loaded, check changes are ignored and the shift and type items keep their
            // current Selecionado values.
            if (!IsLoaded) return;

            if (seleciona)
            {
                // Every item must be a Data.ItemListaSelecao, or the cast throws. An empty list is
                // a no-op.
                foreach (var item in listBoxItens.Items)
                    ((Data.ItemListaSelecao)item).Selecionado = true;
            }
            else
            {
                foreach (var item in listBoxItens.Items)
                    ((Data.ItemListaSelecao)item).Selecionado = false;
            }
        }
        #endregion

        #region checkBoxProdutosNivel1_Checked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxProdutosNivel1_Checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxProdutosNivel1_Checked(object sender, RoutedEventArgs e)
        {
            mudarSelecaoItens(listBoxTiposProdutoNivel1, true);
        }
        #endregion

        #region checkBoxProdutosNivel1_Unchecked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxProdutosNivel1_Unchecked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxProdutosNivel1_Unchecked(object sender, RoutedEventArgs e)
        {
            mudarSelecaoItens(listBoxTiposProdutoNivel1, false);
        }
        #endregion

        #region checkBoxProdutosNivel2_Checked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxProdutosNivel2_Checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxProdutosNivel2_Checked(object sender, RoutedEventArgs e)
        {
            mudarSelecaoItens(listBoxTiposProdutosNivel2, true);
        }
        #endregion

        #region checkBoxProdutosNivel2_Unchecked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxProdutosNivel2_Unchecked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxProdutosNivel2_Unchecked(object sender, RoutedEventArgs e)
        {
            mudarSelecaoItens(listBoxTiposProdutosNivel2, false);
        }
        #endregion

        #region checkBoxServicosNivel1_Checked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxServicosNivel1_Checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxServicosNivel1_Checked(object sender, RoutedEventArgs e)
        {
            mudarSelecaoItens(listBoxTiposServicoNivel1, true);
        }
        #endregion

        #region checkBoxServicosNivel1_Unchecked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxServicosNivel1_Unchecked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxServicosNivel1_Unchecked(object sender, RoutedEventArgs e)
        {
            mudarSelecaoItens(listBoxTiposServicoNivel1, false);
        }
        #endregion

        #region UserControl_Loaded(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método UserControl_Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised again when the control is re-added to a visual tree, and each
            // time focus goes back to the sale date.
            datePickerDataVenda.Focus();
        }
        #endregion

        #region checkBoxQtdeFracionada_Checked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxQtdeFracionada_Checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxQtdeFracionada_Checked(object sender, RoutedEventArgs e)
        {
            // Rule kept by this handler and CheckBoxSelecao_Checked: fractional quantity is never
            // left on with more than one shift selected. Here the shifts give way. With 0 or 1
            // shifts selected nothing changes.
            int qtdeTurnosSelecionados = obterQtdeTurnosSelecionados();

            if(qtdeTurnosSelecionados > 1)
            {
                // The items are cleared before "select all" is unchecked. If "select all" was
                // checked, its Unchecked handler then clears the items again, which changes
                // nothing.
                mudarSelecaoItens(listBoxTurnos, false);
                checkBoxSelecionarTodoTurnos.IsChecked = false;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível exibir quantidade fracionada para mais de um turno por vez.\r\n\r\nSelecione apenas um turno.",
                    Data.Enum.TiposMensagem.Informacao);
            }
        }
        #endregion

        #region CheckBoxSelecao_Checked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método CheckBoxSelecao_Checked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBoxSelecao_Checked(object sender, RoutedEventArgs e)
        {
            // Same rule in the other direction: ticking a shift while fractional is on turns
            // fractional off, and the shifts stay ticked. For example, with shift 1 ticked,
            // ticking shift 2 counts 2 and fractional is unchecked.
            if(checkBoxQtdeFracionada.IsChecked.GetValueOrDefault())
            {
                // The count reads each item's Selecionado value, not the template's check boxes.
                int qtdeTurnosSelecionados = obterQtdeTurnosSelecionados();

                if(qtdeTurnosSelecionados > 1)
                {
                    checkBoxQtdeFracionada.IsChecked = false;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível exibir quantidade fracionada para mais de um turno por vez.",
                        Data.Enum.TiposMensagem.Informacao);
                }
            }
        }
        #endregion

        #region obterQtdeTurnosSelecionados()
        /// <summary>
        /// Função que retorna a quantidade de turnos selecionados no grid para exibição dos dados
        /// </summary>
        /// <returns></returns>
        private int obterQtdeTurnosSelecionados()
        {
            int qtdeSelecionados = 0;

            // The explicit type in foreach casts each item, so any item that is not an
            // ItemListaSelecao throws. An empty list gives 0.
            foreach (ItemListaSelecao item in listBoxTurnos.Items)
            {
                if (item.Selecionado)
                    qtdeSelecionados++;
            }

            return qtdeSelecionados;
        }
        #endregion

        #region checkBoxQtdeFracionada_Unchecked(object sender, RoutedEventArgs e)
        /// <summary>
        /// Método checkBoxQtdeFracionada_Unchecked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBoxQtdeFracionada_Unchecked(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}
