/*
 * Lets the user tick product groups in two linked levels for a stock report and exposes the ticked
 * Ids. On Loaded it fetches the level-2 groups that have stock and builds a selectable item for
 * each. It then derives the distinct level-1 parents from them, and every item starts ticked. The
 * two selection handlers keep the levels consistent: ticking a parent sets all its children,
 * ticking a child ticks its parent, and unticking the last ticked child unticks the parent. OK
 * requires at least one ticked level-2 group.
 */
using System.Collections.Generic;

using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para FiltroRelatorioEstoque.xaml
    /// </summary>
    public partial class FiltroRelatorioEstoque : BaseWindow
    {
        /// <summary>
        /// Recomputed on each read from the item lists, so it reflects the current ticks; the lists
        /// are built on Loaded and are null before that.
        /// </summary>
        public List<int> ProdutosNivel1Selecionados
        {
            get
            {
                return listaProdutosNivel1.Where(t => t.Selecionado).Select(t => ((ProdutoNivel1)t.Objeto).Id).ToList();
            }
        }

        public List<int> ProdutosNivel2Selecionados
        {
            get
            {
                return listaProdutosNivel2.Where(t => t.Selecionado).Select(t => ((ProdutoNivel2)t.Objeto).Id).ToList();
            }
        }

        /// <summary>
        /// Todos os produtos que serão listados no 1º nível do controle.
        /// </summary>
        private List<ItemListaSelecao> listaProdutosNivel1 = null;

        /// <summary>
        /// Todos os produtos que serão listados no 2º nível do controle.
        /// </summary>
        private List<ItemListaSelecao> listaProdutosNivel2 = null;

        #region VariaveisEventos
        /// <summary>
        /// Método de tratamento do evento de seleção/deseleção para um produto de primeiro nível.
        /// </summary>
        private ItemListaSelecao.DelegateAtualizarValores tratamentoEventoMarcacaoCheckBoxProdutoNivel1 = null;

        /// <summary>
        /// Método de tratamento do evento de seleção/deseleção para um produto de segundo nível.
        /// </summary>
        private ItemListaSelecao.DelegateAtualizarValores tratamentoEventoMarcacaoCheckBoxProdutoNivel2 = null;
        #endregion VariaveisEventos

        public FiltroRelatorioEstoque()
            : base()
        {
            InitializeComponent();

            telaFiltroRelatorioEstoque.BarraBotoes.EventoOKClick += BarraBotoes_eventoOKClick;
            telaFiltroRelatorioEstoque.BarraBotoes.EventoCancelarClick += BarraBotoes_eventoCancelarClick;

            //Inicializa variáveis relacionadas aos eventos dos produtos de nível 1 e nível 2.
            tratamentoEventoMarcacaoCheckBoxProdutoNivel1 = new ItemListaSelecao.DelegateAtualizarValores(itemProdutoN1_OnSelectionChanged);
            // The handlers are kept in fields so the same delegate can be detached and re-attached
            // around the programmatic changes in the selection handlers.
            tratamentoEventoMarcacaoCheckBoxProdutoNivel2 = new ItemListaSelecao.DelegateAtualizarValores(itemProdutoN2_OnSelectionChanged);
        }

        /// <summary>
        /// Recupera todos os estoques e monta hieraquia de produtos para apresentação na tela, resultado da analise será
        /// os níveis 1 e 2 do produto
        /// </summary>
        private void carregarTiposProdutosTodosNiveis()
        {

            // Level 2 is loaded first because the level-1 list is derived from its parents, which
            // lets the handlers count on every level-2 parent having a level-1 item.
            List<ProdutoNivel2> produtosNivel2EncontradosEstoque = Business.Produto.RecuperarProdutosNivel2ContemProdutosEstoqueCoberturaAtual();

            carregarTiposProdutosNivel2(produtosNivel2EncontradosEstoque);

            //Recupera os produtos de nível 1 dos produtos de nível 2 encontrados anteriormente.
            var produtosNivel1 = produtosNivel2EncontradosEstoque.GroupBy(x => x.ProdutoNivel1.Id)
                                                                 .Select(grupo => grupo.First());

            // Each group keeps its first level-2 entry and takes its parent: children A and B
            // under parent 10 and C under parent 20 give parents 10 and 20, in order of first
            // appearance.
            var todosProdutosNivel1 = (from q in produtosNivel1 select q.ProdutoNivel1).ToList();
            carregarTiposProdutosNivel1(todosProdutosNivel1);
        }

        /// <summary>
        /// Monta lista de produtos nivel2 e apresenta
        /// </summary>
        private void carregarTiposProdutosNivel2(List<ProdutoNivel2> produtosNivel2)
        {
            // Items start ticked, and the handler is attached after the initializer, so building
            // the list does not run the linking logic.
            listaProdutosNivel2 = new List<ItemListaSelecao>();
            //Carrega na hierarquia os produtos de segundo nível em ordem a partir do produtoNivel1
            foreach (ProdutoNivel2 prodN2 in produtosNivel2)
            {
                ItemListaSelecao rowProdutoNivel2 = new ItemListaSelecao { Descricao = prodN2.Descricao, Objeto = prodN2, Selecionado = true };
                rowProdutoNivel2.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel2;
                listaProdutosNivel2.Add(rowProdutoNivel2);
            }

            telaFiltroRelatorioEstoque.ListBoxTiposProdutoNivel2.ItemsSource = listaProdutosNivel2;
        }

        /// <summary>
        /// Monta lista de produtos nivel1 e apresenta
        /// </summary>
        private void carregarTiposProdutosNivel1(List<ProdutoNivel1> produtosNivel1)
        {
            listaProdutosNivel1 = new List<ItemListaSelecao>();

            foreach (ProdutoNivel1 prodN1 in produtosNivel1)
            {
                ItemListaSelecao rowProdutoNivel1 = new ItemListaSelecao { Descricao = prodN1.Descricao, Objeto = prodN1, IdObjeto = prodN1.Id, Selecionado = true };
                rowProdutoNivel1.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                listaProdutosNivel1.Add(rowProdutoNivel1);
            }

            telaFiltroRelatorioEstoque.ListBoxTiposProdutoNivel1.ItemsSource = listaProdutosNivel1;
        }

        #region Eventos
        private void itemProdutoN1_OnSelectionChanged(bool objetoSelecionado, object objeto)
        {
            ProdutoNivel1 prodN1 = (ProdutoNivel1)objeto;

            //aplica a marcação a todos os produtos de nivel 2 desse prod de nivel 1
            List<ItemListaSelecao> produtosNivel2filtrados = listaProdutosNivel2.Where(p => ((ProdutoNivel2)p.Objeto).ProdutoNivel1.Id == prodN1.Id).ToList();

            // Each child's handler is detached while it is set so that, if setting Selecionado
            // raises OnSelectionChanged, the child logic does not run back onto the parent being
            // changed.
            foreach (var ListaSelecao in produtosNivel2filtrados)
            {
                ListaSelecao.OnSelectionChanged -= tratamentoEventoMarcacaoCheckBoxProdutoNivel2;
                ListaSelecao.Selecionado = objetoSelecionado;
                ListaSelecao.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel2;
            }
        }

        private void itemProdutoN2_OnSelectionChanged(bool objetoSelecionado, object objeto)
        {
            if (objetoSelecionado)
            {
                ProdutoNivel2 prodN2 = (ProdutoNivel2)objeto;
                // First always finds a match because the level-1 list was built from the parents
                // of these same level-2 items.
                ItemListaSelecao itemNivel1 = listaProdutosNivel1.First(p => ((ProdutoNivel1)p.Objeto).Id == prodN2.ProdutoNivel1.Id);

                // The parent's handler is detached while it is ticked, so ticking one child does
                // not cascade and re-tick all of its siblings.
                itemNivel1.OnSelectionChanged -= tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                itemNivel1.Selecionado = true;
                itemNivel1.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
            }
            else
            {
                //caso o segundo nivel for tirado e o primeiro está selecionado
                //preciso desmarcar o primeiro somente se desmarcar todos os filhos
                ProdutoNivel2 itemProdutoNivel2Desmarcado = objeto as ProdutoNivel2;

                // Looks for any level-2 item with the same parent that is still ticked: with A and
                // B under parent 10, unticking A leaves B ticked and the parent stays; unticking B
                // as well unticks parent 10.
                bool selecionadouProdutoN1 = listaProdutosNivel2.Any(n2 => (n2.Objeto as ProdutoNivel2).ProdutoNivel1.Id == itemProdutoNivel2Desmarcado.ProdutoNivel1.Id && n2.Selecionado == true);

                if (!selecionadouProdutoN1)
                {
                    ItemListaSelecao itemProdutoN1 = listaProdutosNivel1.First(p => ((ProdutoNivel1)p.Objeto).Id == itemProdutoNivel2Desmarcado.ProdutoNivel1.Id);

                    itemProdutoN1.OnSelectionChanged -= tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                    itemProdutoN1.Selecionado = false;
                    itemProdutoN1.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                }
            }
        }

        private void BaseWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

            // The lists are built here rather than in the constructor, so the selected-Id
            // properties can be read only after the window has loaded.
            carregarTiposProdutosTodosNiveis();
        }

        private void BarraBotoes_eventoCancelarClick()
        {
            this.DialogResult = false;
        }

        private void BarraBotoes_eventoOKClick()
        {
            // Only level-2 ticks are checked, since the linking handlers keep a parent from
            // staying ticked once it has no ticked child; the warning leaves the dialog open.
            if (ProdutosNivel2Selecionados.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum grupo de produtos foi selecionado", TiposMensagem.Advertencia);
            }
            else
                this.DialogResult = true;
        }

        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key handling is passed to the screen control before the focused element receives it.
            telaFiltroRelatorioEstoque.TratarTeclaPressionada(e);
        }
        #endregion

    }
}
