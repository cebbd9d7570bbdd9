using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaFiltroRelatorioEstoque.xaml
    /// </summary>
    public partial class TelaFiltroRelatorioEstoque : UserControl
    {
        #region TelaFiltroRelatorioEstoque()
        /// <summary>
        /// Método TelaFiltroRelatorioEstoque
        /// </summary>
        public TelaFiltroRelatorioEstoque()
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
            // Read-only: the host can use the button bar but cannot replace it.
            get { return barraBotoesOKCancelar; }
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

        #endregion

        #region mudarSelecaoItens(ListBox listBoxItens,bool seleciona)
        /// <summary>
        /// Método mudarSelecaoItens
        /// </summary>
        /// <param name="listBoxItens"></param>
        /// <param name="seleciona"></param>
        private void mudarSelecaoItens(ListBox listBoxItens,bool seleciona)
        {
            // Check changes raised before Loaded are ignored, so the items keep the Selecionado
            // values they already have.
            if (!IsLoaded) return;

            // Every item must be a Data.ItemListaSelecao, or the cast throws. An empty list is a
            // no-op.
            if (seleciona)
            {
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
            mudarSelecaoItens(ListBoxTiposProdutoNivel1, true);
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
            mudarSelecaoItens(ListBoxTiposProdutoNivel1, false);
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
            mudarSelecaoItens(ListBoxTiposProdutoNivel2, true);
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
            mudarSelecaoItens(ListBoxTiposProdutoNivel2, false);
        }
        #endregion

        #region TratarTeclaPressionada(KeyEventArgs e)
        /// <summary>
        /// Faz o tratamento de atalhos para tecla F2 (OK) e Esc (Cancelar)
        /// </summary>
        /// <param name="e"></param>
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // This control has no key handler of its own, so the host passes key presses in
            // through here to reach the button bar's shortcuts.
            barraBotoesOKCancelar.TratarTeclaAtalho(e);
        }
        #endregion
    }
}
