/*
 * Tab page that hosts TelaRoteamentoFilaProducao and fills its two search boxes. One box finds a
 * product and the other a ProdutoNivel2, either by an all-digit code or by picking from a Pesquisa
 * list of every record. The chosen entity goes to the inner control, and focus then moves to that
 * control's matching production-queue combo. The close button asks for confirmation before the
 * hosting tab is removed. The inner control's FecharTela event removes the tab without asking.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    /// <summary>
    /// Lógica interna para RoteamentoFilaProducao.xaml
    /// </summary>
    public partial class RoteamentoFilaProducao : UserControl
    {
        #region MÉTODOS

        #region CONSTRUTORES

        /// <summary>
        /// Construtor da classe <see cref="RoteamentoFilaProducao"/>.
        /// </summary>
        public RoteamentoFilaProducao()
        {
            InitializeComponent();

            // This path closes the tab without the confirmation asked by the FecharClick handler
            // attached in the XAML.
            telaRoteamentoFilaProducao.FecharTela += new RoutedEventHandler(telaRoteamentoFilaProducao_FecharTela);

            // Both search boxes accept at most 15 characters.
            telaRoteamentoFilaProducao.SearchTextBoxProduto.TextBox.MaxLength = 15;
            telaRoteamentoFilaProducao.SearchTextBoxProduto.Search += new RoutedEventHandler(SearchTextBoxProduto_Search);

            telaRoteamentoFilaProducao.SearchTextBoxProdutoNivel2.TextBox.MaxLength = 15;
            telaRoteamentoFilaProducao.SearchTextBoxProdutoNivel2.Search += new RoutedEventHandler(SearchTextBoxProdutoNivel2_Search);
        }

        #endregion

        #region EVENTOS DA TELA
        private void telaRoteamentoFilaProducao_FecharClick(object sender, RoutedEventArgs e)
        {
            // Fechar_Executed never reads its event args, so null is passed in their place.
            Fechar_Executed(sender, null);
        }

        private void Fechar_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Only a No answer keeps the tab open.
            if (MessageBox.Show("Deseja realmente fechar?", "Roteamento Fila de Produção", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            UIFunctions.CloseTabItem(this);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key presses are sent to the inner control before its children see them.
            telaRoteamentoFilaProducao.TratarTeclaPressionada(e);
        }

        void telaRoteamentoFilaProducao_FecharTela(object sender, RoutedEventArgs e)
        {
            UIFunctions.CloseTabItem(this);
        }

        #endregion

        #region CAMPOS DE PESQUISA
        /// <summary>
        /// Search handler that takes a PesquisaEventArgs. It sets ObjetoSelecionado to the row
        /// picked in the list and leaves it untouched when the dialog returns false. Unlike
        /// SearchTextBoxProduto_Search, it does not load the picked row again.
        /// </summary>
        private void CampoPesquisaProduto_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando produtos");

            List<Data.Produto> listaCompleta = Business.Produto.RecuperarTodos("id");

            List<ColunaResultadoPesquisa> listaColunasResultado = new List<ColunaResultadoPesquisa>();
            listaColunasResultado.Clear();
            // Each column names a property of the listed object, a header and a width: "Id" is 50
            // wide and "Descricao" is 250.
            listaColunasResultado.Add(new ColunaResultadoPesquisa("Id", "Código", 50));
            listaColunasResultado.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 250));

            Pesquisa telaPesquisa = new Pesquisa("Produtos", listaColunasResultado, listaCompleta);
            if (telaPesquisa.Executar())
            {
                pesquisaEventArgs.ObjetoSelecionado = telaPesquisa.ItemSelecionado;
            }
            Util.CarregarTemaAntigo();
        }

        private void SearchTextBoxProduto_Search(object sender, RoutedEventArgs e)
        {
            Data.Produto produtoSelecionado = null;
            List<ColunaResultadoPesquisa> listaColunasResultado = new List<ColunaResultadoPesquisa>();
            string filtroPesquisa = telaRoteamentoFilaProducao.SearchTextBoxProduto.Text;

            // The text counts as a code only when it is non-blank and consists entirely of digits.
            // For example, "123" loads product 123 directly, while "12a" or blank text opens the
            // full list.
            if (!Util.IsNullOrTrimEmpty(filtroPesquisa) && Util.ObterApenasNumeros(filtroPesquisa).Length == filtroPesquisa.Length)
            {
                //Se foram digitados apenas números considera como código do produto
                produtoSelecionado = Business.Produto.RecuperarPorId(Util.ToInt32(Util.ObterApenasNumeros(filtroPesquisa)));
                if (produtoSelecionado != null)
                    AtribuirProdutoSelecionado(produtoSelecionado);
                else
                {
                    // On a missing code the handler restores focus to the text box and returns
                    // early, so the final focus move to the combo does not happen.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Código não encontrado.");
                    Util.CarregarTemaAntigo();
                    FocusHelper.Focus(telaRoteamentoFilaProducao.SearchTextBoxProduto.TextBox);
                    return;
                }
            }
            else
            {
                // The typed text is not passed to Pesquisa; the whole product list is shown.
                List<Data.Produto> listaCompleta = Business.Produto.RecuperarTodos("id");
                listaColunasResultado.Clear();
                listaColunasResultado.Add(new ColunaResultadoPesquisa("Id", "Código", 50));
                listaColunasResultado.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 250));
                Pesquisa telaPesquisa = new Pesquisa("Produtos", listaColunasResultado, listaCompleta);
                if (telaPesquisa.Executar())
                {
                    // The picked row is loaded again by its Id, so the inner control receives the
                    // instance that RecuperarPorId returns rather than the list row.
                    produtoSelecionado = Business.Produto.RecuperarPorId((telaPesquisa.ItemSelecionado as Data.Produto).Id);
                    AtribuirProdutoSelecionado(produtoSelecionado);
                }
            }
            // Reached after a code hit and after the list dialog, whether or not something was
            // picked, so focus always moves to the queue combo.
            Util.CarregarTemaAntigo();
            FocusHelper.Focus(telaRoteamentoFilaProducao.ComboFilasProducao);
        }


        private void SearchTextBoxProdutoNivel2_Search(object sender, RoutedEventArgs e)
        {
            ProdutoNivel2 produtoNivel2Selecionado = null;
            List<ColunaResultadoPesquisa> listaColunasResultado = new List<ColunaResultadoPesquisa>();
            string filtroPesquisa = telaRoteamentoFilaProducao.SearchTextBoxProdutoNivel2.Text;

            // Same all-digit rule as the product box, but the lookup goes through
            // DAO.RecuperarUnico for ProdutoNivel2.
            if (!Util.IsNullOrTrimEmpty(filtroPesquisa) && Util.ObterApenasNumeros(filtroPesquisa).Length == filtroPesquisa.Length)
            {
                //Se foram digitados apenas números considera como código do produto nível 2
                produtoNivel2Selecionado = DAO.RecuperarUnico<ProdutoNivel2>(Util.ToInt32(Util.ObterApenasNumeros(filtroPesquisa)));
                if (produtoNivel2Selecionado != null)
                    AtribuirProdutoNivel2Selecionado(produtoNivel2Selecionado);
                else
                {
                    // On a missing code the handler restores focus to the text box and returns
                    // early, so the final focus move to the combo does not happen.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Código não encontrado.");
                    Util.CarregarTemaAntigo();
                    FocusHelper.Focus(telaRoteamentoFilaProducao.SearchTextBoxProdutoNivel2.TextBox);
                    return;
                }
            }
            else
            {
                List<ProdutoNivel2> listaCompleta = DAO.RecuperarLista<ProdutoNivel2>();
                listaColunasResultado.Clear();
                // Only this list gives the Id column the InteiroComZerosAEsquerda30 field type.
                listaColunasResultado.Add(new ColunaResultadoPesquisa("Id", "Código", 50, TiposCampoPesquisa.InteiroComZerosAEsquerda30));
                listaColunasResultado.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 250));
                Pesquisa telaPesquisa = new Pesquisa("Produto Nível 2", listaColunasResultado, listaCompleta);
                if (telaPesquisa.Executar())
                {
                    // As with products, the selected row is fetched again by Id before it is
                    // assigned.
                    produtoNivel2Selecionado = DAO.RecuperarUnico<ProdutoNivel2>((telaPesquisa.ItemSelecionado as ProdutoNivel2).Id);
                    AtribuirProdutoNivel2Selecionado(produtoNivel2Selecionado);
                }
            }
            Util.CarregarTemaAntigo();
            FocusHelper.Focus(telaRoteamentoFilaProducao.ComboFilasProducaoProdutoNivel2);
        }

        #endregion

        #region OUTROS MÉTODOS

        /// <summary>
        /// Atribui o ProdutoNivel2 Atual
        /// </summary>
        private void AtribuirProdutoNivel2Selecionado(ProdutoNivel2 produtoNivel2Selecionado)
        {
            // A null from either lookup leaves the inner control's current selection unchanged.
            if (produtoNivel2Selecionado == null)
                return;

            telaRoteamentoFilaProducao.AtribuirProdutoNivel2Selecionado(produtoNivel2Selecionado);
        }

        /// <summary>
        /// Atribui o produto Atual
        /// </summary>
        private void AtribuirProdutoSelecionado(Data.Produto produtoSelecionado)
        {
            if (produtoSelecionado == null)
                return;

            telaRoteamentoFilaProducao.AtribuirProdutoSelecionado(produtoSelecionado);
        }
        #endregion

        #endregion
    }
}
