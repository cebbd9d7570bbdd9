/*
 * Collects the filters for a daily product-sales report and then shows the report on screen or
 * prints it. The constructor wires the button bar, sets the date to today and builds the two
 * cascade delegates. BaseWindow_Loaded then fills four selection lists (shifts, product groups,
 * product sub-groups, service groups) and attaches those delegates to the product items, so groups
 * and sub-groups stay in step. On OK, the ticked shift numbers, sub-group ids and service ids go
 * to Venda, which fetches the sales and formats a text report. If a fiscal printer answers, the
 * user chooses between the screen and the printer.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Produto = Melnorel.RenlaZa.Data.Produto;
using Servico = Melnorel.RenlaZa.Data.Servico;
using Venda = Melnorel.RenlaZa.Data.Venda;

#endregion

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for FiltroVendasProdutosDia.xaml
    /// </summary>
    public partial class FiltroVendasProdutosDia : BaseWindow
    {
        #region COnstrutores
        /// <summary>
        /// The two delegates must exist before BaseWindow_Loaded attaches them to the items.
        /// Keeping one instance per level lets the handlers later detach and reattach the very same
        /// delegate.
        /// </summary>
        public FiltroVendasProdutosDia()
        {
            InitializeComponent();

            telaFiltroVendasProdutosDia.BarraBotoes.EventoOKClick += BarraBotoes_eventoOKClick;
            telaFiltroVendasProdutosDia.BarraBotoes.EventoCancelarClick += BarraBotoes_eventoCancelarClick;

            telaFiltroVendasProdutosDia.DatePickerDataVenda.SelectedDate = DateTime.Now;

            tratamentoEventoMarcacaoCheckBoxProdutoNivel1
                = new ItemListaSelecao.DelegateAtualizarValores(itemProdutoN1_OnSelectionChanged);

            tratamentoEventoMarcacaoCheckBoxProdutoNivel2
                = new ItemListaSelecao.DelegateAtualizarValores(itemProdutoN2_OnSelectionChanged);
        }

        #endregion

        #region Variáveis

        #region Listas
        /// <summary>
        /// Every list stays null until BaseWindow_Loaded runs. OK reads all of them except
        /// ListaProdutosNivel1.
        /// </summary>
        List<ItemListaSelecao> ListaTurnos = null;
        List<ItemListaSelecao> ListaProdutosNivel1 = null;
        List<ItemListaSelecao> ListaProdutosNivel2 = null;
        List<ItemListaSelecao> ListaServicosNivel1 = null;
        #endregion

        #endregion

        #region Métodos - Eventos

        /// <summary>
        /// Setting DialogResult closes the dialog and reports it as cancelled.
        /// </summary>
        void BarraBotoes_eventoCancelarClick()
        {
            DialogResult = false;
        }

        /// <summary>
        /// Order of steps: check the shifts, fetch the sales, build the report, choose the output,
        /// then close. Every early return leaves the window open, so the user can change the
        /// filters and try again.
        /// </summary>
        void BarraBotoes_eventoOKClick()
        {
            // ao menos um turno deve ser selecionado
            var TurnosSelecionados = ListaTurnos.Where(t => t.Selecionado).Select(t => ((object)t.Objeto).ToString().ToInt32()).ToList();
            // Objeto holds a shift number from 1 to 10; it is turned back into an int through
            // ToString. If no shift is ticked, no query is sent.
            if (TurnosSelecionados.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione ao menos um turno");
                return;
            }

            // Only sub-group ids are sent. Group ticks matter only through the cascade: unticking
            // a group unticks its sub-groups, so their ids drop out of this list.
            var TipoProdutoSelecionados = ListaProdutosNivel2.Where(t => t.Selecionado).Select(t => ((ProdutoNivel2)t.Objeto).Id).ToList();
            var TipoServicoSelecionados = ListaServicosNivel1.Where(t => t.Selecionado).Select(t => ((ServicoNivel1)t.Objeto).Id).ToList();

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo dados das vendas");

            // obtém
            var vendasProdutos = Business.Venda.RecuperarItensVendasPorDiaCaixaSelectDireto(telaFiltroVendasProdutosDia.DatePickerDataVenda.SelectedDate.Value.Date, TurnosSelecionados, TipoProdutoSelecionados, TipoServicoSelecionados);
            if (vendasProdutos == null || vendasProdutos.Count == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma venda foi encontrada");
                return;
            }

            // gera relatório
            var relatorio = Business.Venda.GerarRelatorioVendasProdutosDia(vendasProdutos, telaFiltroVendasProdutosDia.DatePickerDataVenda.SelectedDate.Value.Date, TurnosSelecionados, telaFiltroVendasProdutosDia.ExibirQtdeFracionada);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // An empty report returns without showing anything and without closing.
            if (relatorio.IsNullOrEmpty()) return;

            // exibe para o usuário ou imprime em impressora fiscal
            bool visualizar = true;

            // The screen-or-print choice is offered only when a printer is detected; otherwise
            // visualizar stays true and the report always goes to the screen.
            Sistema.VerificarComunicacaoImpressora();
            if (Sistema.ExisteImpressoraConectada)
            {
                var opcoes = new List<ItemListaOpcoes>();
                opcoes.Add(new ItemListaOpcoes(1, "Visualizar na tela"));
                opcoes.Add(new ItemListaOpcoes(2, "Imprimir"));

                var retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Venda de Produtos", opcoes, true, false, "Escolha uma opção:");

                // Cancelling the choice returns before DialogResult is set, so the window stays
                // open.
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Cancelar) return;

                // Option id 1 is the screen; any other choice prints.
                visualizar = (retorno.Conteudo as ItemListaOpcoes).Id == 1;
            }

            if (visualizar)
            {
                // Courier New is fixed-width, so every character in the text report takes the same
                // width.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(relatorio, TiposMensagem.Informacao
                    , "Relatório de Venda de Produtos (Diário)", new System.Windows.Media.FontFamily("Courier New"));
            }
            else
            {
                // The handler is attached only when none is present, so repeated prints do not
                // subscribe it again.
                if (!ComunicacaoECF.EventoErroECF_PossuiHandler) ComunicacaoECF.EventoErroECF += new ComunicacaoECF.EventHandlerErroECF(PDV.ComunicacaoECF_EventoErroECF);
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de vendas");
                ComunicacaoECF.ImprimirRelatorioGerencial(relatorio);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            // Reached after the report has been shown or printed; a true result closes the dialog.
            DialogResult = true;
        }

        /// <summary>
        /// All four lists must be filled here before OK can use them. The cascade handlers read
        /// both product lists, but only when a box changes, so the load order of the two product
        /// lists does not matter.
        /// </summary>
        private void BaseWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            CarregarTurnos();
            CarregarTiposProdutosNivel1();
            CarregarTiposProdutosNivel2();            
            CarregasTiposServicosNivel1();
        }

        /// <summary>
        /// Every group starts ticked, which matches the sub-groups, since they also start ticked.
        /// </summary>
        private void CarregarTiposProdutosNivel1()
        {
            var t = Business.Produto.RecuperarTodosProdutoNivel1(true);
            ListaProdutosNivel1 = new List<ItemListaSelecao>();
            foreach (var p in t)
            {
                var item = new ItemListaSelecao()
                {
                    Descricao = p.Descricao,
                    Objeto = p,
                    IdObjeto = p.Id,
                    Selecionado = true,
                };
                item.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                ListaProdutosNivel1.Add(item);
            }
            telaFiltroVendasProdutosDia.ListBoxTiposProdutoNivel1.ItemsSource = ListaProdutosNivel1;
        }

        ItemListaSelecao.DelegateAtualizarValores tratamentoEventoMarcacaoCheckBoxProdutoNivel1 = null;
        /// <summary>
        /// Gives every sub-group of the changed group the group's state. The sub-group handler is
        /// detached while each item is set, so a child does not push its change back onto the
        /// parent. Example: unticking group 5 with sub-groups 12 and 13 unticks both, and the group
        /// is touched only once.
        /// </summary>
        void itemProdutoN1_OnSelectionChanged(bool objetoSelecionado, object objeto)
        {
            var produtoN1 = (ProdutoNivel1)objeto;
            // recupera os resultados dos produto N2
            var produtosN2 = ListaProdutosNivel2.Where(p => ((ProdutoNivel2)p.Objeto).ProdutoNivel1.Id == produtoN1.Id).ToList();
            // aplica a marcação do produto N1 aos produtos N2
            foreach (var p in produtosN2)
            {
                p.OnSelectionChanged -= tratamentoEventoMarcacaoCheckBoxProdutoNivel2;
                p.Selecionado = objetoSelecionado;
                p.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel2;
            }
        }

        /// <summary>
        /// Sub-groups start ticked, so by default every product type is included in the query.
        /// </summary>
        private void CarregarTiposProdutosNivel2()
        {
            var t = Business.Produto.RecuperarTodosProdutoNivel2(true);
            ListaProdutosNivel2 = new List<ItemListaSelecao>();
            foreach (var p in t)
            {
                var item = new ItemListaSelecao()
                {
                    Descricao = p.Descricao,
                    Objeto = p,
                    Selecionado = true,
                };
                item.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel2;
                ListaProdutosNivel2.Add(item);
            }
            telaFiltroVendasProdutosDia.ListBoxTiposProdutoNivel2.ItemsSource = ListaProdutosNivel2;
        }
        ItemListaSelecao.DelegateAtualizarValores tratamentoEventoMarcacaoCheckBoxProdutoNivel2 = null;
        /// <summary>
        /// Ticking any sub-group ticks its group. Unticking the last ticked sub-group of a group
        /// unticks the group. The group handler is detached while the group is set; otherwise it
        /// would cascade back onto all the siblings. Example: group 5 has sub-groups 12 and 13,
        /// both unticked. Ticking 12 ticks group 5 but leaves 13 unticked.
        /// </summary>
        void itemProdutoN2_OnSelectionChanged(bool objetoSelecionado, object objeto)
        {
            // se marcado
            if (objetoSelecionado)
            {
                // garantir que será apresentada sua vendas independente da configuração do P1
                var p2 = ((ProdutoNivel2)objeto);
                // First requires every sub-group's parent group to be present in
                // ListaProdutosNivel1.
                var p1 = ListaProdutosNivel1.First(p => ((ProdutoNivel1)p.Objeto).Id == p2.ProdutoNivel1.Id);
                p1.OnSelectionChanged -= tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                p1.Selecionado = true;
                p1.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
            }
            else // desmarca
            {
                var itemProdutoNivel2Desmarcado = objeto as ProdutoNivel2;
                // Looks for any other ticked sub-group in the same group. The group is unticked
                // only when none is found.
                var temProdutosN2Marcados = ListaProdutosNivel2.Any(n2 => (n2.Objeto as ProdutoNivel2).ProdutoNivel1.Id == itemProdutoNivel2Desmarcado.ProdutoNivel1.Id && n2.Selecionado);
                if (!temProdutosN2Marcados)
                {
                    // nenhum marcado, desmarcar o P1 do item desmarcado
                    var p1 = ListaProdutosNivel1.First(p => ((ProdutoNivel1)p.Objeto).Id == itemProdutoNivel2Desmarcado.ProdutoNivel1.Id);
                    p1.OnSelectionChanged -= tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                    p1.Selecionado = false;
                    p1.OnSelectionChanged += tratamentoEventoMarcacaoCheckBoxProdutoNivel1;
                }
            }
        }

        /// <summary>
        /// Service items get no selection handler, because services have a single level with
        /// nothing to keep in step.
        /// </summary>
        private void CarregasTiposServicosNivel1()
        {
            var t = Business.Servico.RecuperarTodosServicoNivel1();
            ListaServicosNivel1 = new List<ItemListaSelecao>();
            foreach (var s in t) ListaServicosNivel1.Add(new ItemListaSelecao() { Descricao = s.Descricao, Objeto = s, Selecionado = true, });
            telaFiltroVendasProdutosDia.ListBoxTiposServicoNivel1.ItemsSource = ListaServicosNivel1;
        }

        /// <summary>
        /// Ten fixed shifts, each carrying its number as an int in Objeto; OK converts that number
        /// back. No Selecionado value is set here.
        /// </summary>
        private void CarregarTurnos()
        {
            ListaTurnos = new List<ItemListaSelecao>();
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "1 - Primeiro", Objeto = 1, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "2 - Segundo", Objeto = 2, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "3 - Terceiro", Objeto = 3, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "4 - Quarto", Objeto = 4, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "5 - Quinto", Objeto = 5, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "6 - Sexto", Objeto = 6, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "7 - Sétimo", Objeto = 7, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "8 - Oitavo", Objeto = 8, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "9 - Nono", Objeto = 9, });
            ListaTurnos.Add(new ItemListaSelecao() { Descricao = "10 - Décimo", Objeto = 10, });            
            telaFiltroVendasProdutosDia.ListBoxTurnos.ItemsSource = ListaTurnos;
        }

        #endregion

        #region Métodos - Teclado
        /// <summary>
        /// Works in the preview phase, so shortcut keys reach the button bar before the focused
        /// control handles them.
        /// </summary>
        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            telaFiltroVendasProdutosDia.BarraBotoes.TratarTeclaAtalho(e);
        }
        #endregion
    }
}
