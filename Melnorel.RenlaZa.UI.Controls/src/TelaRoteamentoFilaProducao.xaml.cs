/*
 * Lets the user route products and level-2 products to a production print queue for the current
 * PDA, with one tab for each kind. On first load it fetches the print queues into both combos and
 * the existing routings into two in-memory lists bound to the grids. An item is chosen by an
 * outside call to AtribuirProdutoSelecionado or AtribuirProdutoNivel2Selecionado, or by
 * double-clicking a grid row. Gravar and Excluir then act on the selected tab: they update its
 * list, refresh its grid and persist the change through FilaProducao. F1 and F3 reach those two
 * actions through TratarTeclaPressionada.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using ComboBox = System.Windows.Controls.ComboBox;
using Produto = Melnorel.RenlaZa.Data.Produto;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaRoteamentoFilaProducao : UserControl
    {
        /// <summary>
        /// Raised by buttonFechar_Click only when it has subscribers; the host decides how to
        /// close.
        /// </summary>
        public event RoutedEventHandler FecharClick;
        public event RoutedEventHandler FecharTela;

        /// <summary>
        /// One list feeds both combos, so the same FilaImpressao instances are compared in the
        /// validations and preselected from routings.
        /// </summary>
        public IList<FilaImpressao> FilasImpressao;
        /// <summary>
        /// The product being configured on the first tab; it stays null until
        /// AtribuirProdutoSelecionado runs and is cleared again after each save or delete.
        /// </summary>
        private Produto produtoSelecionado = null;
        private ProdutoNivel2 produtoNivel2Selecionado = null;
        private IList<RoteamentoFilaProducaoPDA> listaRoteamentoProdutoPDA = new List<RoteamentoFilaProducaoPDA>();
        private IList<RoteamentoFilaProducaoPDA> listaRoteamentoProdutoNivel2PDA = new List<RoteamentoFilaProducaoPDA>();
        /// <summary>
        /// WPF can raise Loaded more than once, for example when the control is put back into the
        /// visual tree, so this flag keeps the data from being fetched and rebound each time.
        /// </summary>
        bool carregouTela = false;

        public TelaRoteamentoFilaProducao()
        {
            InitializeComponent();

            // Right-aligns the typed text in both search boxes.
            searchProduto.textBox.HorizontalContentAlignment = HorizontalAlignment.Right;
            searchProdutoNivel2.textBox.HorizontalContentAlignment = HorizontalAlignment.Right;
        }

        public SearchTextBox SearchTextBoxProduto
        {
            get { return searchProduto; }
        }

        public SearchTextBox SearchTextBoxProdutoNivel2
        {
            get { return searchProdutoNivel2; }
        }

        public ComboBox ComboFilasProducao
        {
            get { return comboFilasProducao; }
        }

        public ComboBox ComboFilasProducaoProdutoNivel2
        {
            get { return comboFilasProducaoProdutoNivel2PDA; }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (carregouTela) return;

            FilasImpressao = FilaProducao.RecuperarFilasImpressao();
            comboFilasProducao.ItemsSource = FilasImpressao;
            comboFilasProducaoProdutoNivel2PDA.ItemsSource = FilasImpressao;

            listaRoteamentoProdutoPDA = FilaProducao.RecuperarRoteamentosProdutoPDA();
            gridRoteamento.ItemsSource = listaRoteamentoProdutoPDA;

            listaRoteamentoProdutoNivel2PDA = FilaProducao.RecuperarRoteamentosProdutoNivel2PDA();
            gridRoteamentoProdutoNivel2.ItemsSource = listaRoteamentoProdutoNivel2PDA;

            searchProduto.textBox.Focus();

            carregouTela = true;
        }

        private void buttonGravar_Click(object sender, RoutedEventArgs e)
        {
            // Each tab's block checks its own IsSelected, so only the active tab's product is
            // saved.
            if (tabItemRoteamentoProduto.IsSelected)
            {
                // On a failed validation the message has already been shown and focus moved;
                // Util.CarregarTemaAntigo is still called before returning.
                if (!validarConfiguracoesRoteamentoProduto())
                {
                    Util.CarregarTemaAntigo();
                    return;
                }

                // Single needs exactly one match, so the list is expected to hold at most one
                // routing per product.
                RoteamentoFilaProducaoPDA roteamento = null;

                //Verificando se já existe o roteamento
                if (listaRoteamentoProdutoPDA.Count(x => x.Produto.Equals(produtoSelecionado)) > 0)
                    roteamento = listaRoteamentoProdutoPDA.Single(x => x.Produto.Equals(produtoSelecionado));

                //Se já existe o roteamento, a ser alterado
                if (roteamento != null)
                    listaRoteamentoProdutoPDA.ElementAt(listaRoteamentoProdutoPDA.IndexOf(roteamento)).FilaImpressaoPDA = (FilaImpressao)comboFilasProducao.SelectedItem;
                else //Se não existe, cria um novo
                {
                    // A new routing ties the selected product and queue to the current
                    // Sistema.PDA.
                    roteamento = new RoteamentoFilaProducaoPDA();
                    roteamento.Produto = produtoSelecionado;
                    roteamento.FilaImpressaoPDA = (FilaImpressao)comboFilasProducao.SelectedItem;
                    roteamento.PDA = Sistema.PDA;
                    listaRoteamentoProdutoPDA.Add(roteamento);
                }
                
                // The grid is refreshed by hand so the edited or added row is redrawn, because the
                // change is made in the bound list itself.
                gridRoteamento.Items.Refresh();
                // The in-memory list is changed before the routing is persisted; an edit saves the
                // same object that was found in the list.
                FilaProducao.SalvarRoteamentoFilaProducaoPDA(roteamento);

                // Clears the inputs of both tabs, which also clears any selection on the other
                // tab.
                limparCampos();
                produtoSelecionado = null;
                searchProduto.textBox.Focus();
            }

            if (tabItemRoteamentoProdutoNivel2.IsSelected)
            {
                if (!validarConfiguracoesRoteamentoProdutoNivel2())
                {
                    Util.CarregarTemaAntigo();
                    return;
                }

                // Same flow as the product tab, but it matches on ProdutoNivel2 and reads the
                // level-2 combo.
                RoteamentoFilaProducaoPDA roteamento = null;

                //Verificando se já existe o roteamento
                if (listaRoteamentoProdutoNivel2PDA.Count(x => x.ProdutoNivel2.Equals(produtoNivel2Selecionado)) > 0)
                    roteamento = listaRoteamentoProdutoNivel2PDA.Single(x => x.ProdutoNivel2.Equals(produtoNivel2Selecionado));

                //Se já existe o roteamento, a ser alterado
                if (roteamento != null)
                    listaRoteamentoProdutoNivel2PDA.ElementAt(listaRoteamentoProdutoNivel2PDA.IndexOf(roteamento)).FilaImpressaoPDA = (FilaImpressao)comboFilasProducaoProdutoNivel2PDA.SelectedItem;
                else //Se não existe, cria um novo
                {
                    roteamento = new RoteamentoFilaProducaoPDA();
                    roteamento.ProdutoNivel2 = produtoNivel2Selecionado;
                    roteamento.FilaImpressaoPDA = (FilaImpressao)comboFilasProducaoProdutoNivel2PDA.SelectedItem;
                    roteamento.PDA = Sistema.PDA;
                    listaRoteamentoProdutoNivel2PDA.Add(roteamento);
                }

                gridRoteamentoProdutoNivel2.Items.Refresh();
                FilaProducao.SalvarRoteamentoFilaProducaoPDA(roteamento);

                limparCampos();
                produtoNivel2Selecionado = null;
                searchProdutoNivel2.textBox.Focus();
            }
        }

        /// <summary>
        /// Clears the inputs of both tabs at once, together with the selected product fields.
        /// </summary>
        private void limparCampos()
        {
            searchProduto.textBox.Clear();
            textBoxDescricaoProduto.Clear();
            textBoxFilaProducaoAtualProduto.Clear();
            // SelectedIndex -1 leaves the combo with no selection, so the next save fails
            // validation until a queue is picked.
            comboFilasProducao.SelectedIndex = -1;

            searchProdutoNivel2.textBox.Clear();
            textBoxDescricaoProdutoNivel2.Clear();
            textBoxFilaProducaoAtualProdutoNivel2.Clear();
            comboFilasProducaoProdutoNivel2PDA.SelectedIndex = -1;

            produtoSelecionado = null;
            produtoNivel2Selecionado = null;
        }

        /// <summary>
        /// Runs its checks in order: a product must be chosen, the chosen queue must differ from
        /// the product's current FilaImpressao, and a queue must be chosen. Example: a product
        /// whose current queue is Q with Q picked in the combo is rejected by the second check, and
        /// one with no current queue and nothing picked is rejected by the third.
        /// </summary>
        private bool validarConfiguracoesRoteamentoProduto()
        {
            if (produtoSelecionado == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o produto a ser configurado.");
                searchProduto.textBox.Focus();
                return false;
            }
            else
                if (produtoSelecionado.FilaImpressao != null && produtoSelecionado.FilaImpressao.Equals((FilaImpressao)comboFilasProducao.SelectedItem))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Fila de produção atual igual a fila de produção para o PDA.");
                    comboFilasProducao.Focus();
                    return false;
                }
                else
                        if ((FilaImpressao)comboFilasProducao.SelectedItem == null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe a fila de produção para o PDA.");
                            comboFilasProducao.Focus();
                            return false;
                        }

            // Reached only when all three checks pass; each failure shows its message, focuses the
            // field at fault and returns false.
            return true;
        }

        /// <summary>
        /// Same three checks as validarConfiguracoesRoteamentoProduto, applied to the level-2
        /// product and its combo.
        /// </summary>
        private bool validarConfiguracoesRoteamentoProdutoNivel2()
        {
            if (produtoNivel2Selecionado == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o produto nível 2 a ser configurado.");
                searchProdutoNivel2.textBox.Focus();
                return false;
            }
            else
                if (produtoNivel2Selecionado.FilaImpressao != null && produtoNivel2Selecionado.FilaImpressao.Equals((FilaImpressao)comboFilasProducaoProdutoNivel2PDA.SelectedItem))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Fila de produção atual igual a fila de produção para o PDA.");
                    comboFilasProducaoProdutoNivel2PDA.Focus();
                    return false;
                }
                else
                    if ((FilaImpressao)comboFilasProducaoProdutoNivel2PDA.SelectedItem == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe a fila de produção para o PDA.");
                        comboFilasProducaoProdutoNivel2PDA.Focus();
                        return false;
                    }

            return true;
        }

        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            if (FecharClick != null)
                FecharClick(sender, e);
        }

        /// <summary>
        /// Public so the host can pass in a product found through the search box; the grid
        /// double-click also uses it.
        /// </summary>
        public void AtribuirProdutoSelecionado(Produto produto)
        {
            produtoSelecionado = produto;
            searchProduto.textBox.Text = produto.Id.ToString();
            textBoxDescricaoProduto.Text = produto.Descricao;
            // Shows "Nenhuma" when the product has no current print queue.
            textBoxFilaProducaoAtualProduto.Text = produto.FilaImpressao != null ? produto.FilaImpressao.Descricao : "Nenhuma";
            
            // Preselects the queue of an existing routing; when there is none, the combo keeps
            // whatever it showed before.
            if (listaRoteamentoProdutoPDA.Count(x => x.Produto.Equals(produto)) > 0)
                comboFilasProducao.SelectedItem = listaRoteamentoProdutoPDA.Single(x => x.Produto.Equals(produto)).FilaImpressaoPDA;

            // Focus goes to the combo because the queue is the next input the user needs.
            comboFilasProducao.Focus();
        }

        /// <summary>
        /// Deletes the selected item's routing on the active tab; if no routing exists for it, only
        /// a message is shown.
        /// </summary>
        private void buttonExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (tabItemRoteamentoProduto.IsSelected)
            {
                RoteamentoFilaProducaoPDA roteamento = null;

                //Verificando se já existe o roteamento
                if (listaRoteamentoProdutoPDA.Count(x => x.Produto.Equals(produtoSelecionado)) > 0)
                {
                    roteamento = listaRoteamentoProdutoPDA.Single(x => x.Produto.Equals(produtoSelecionado));
                    // The stored routing is deleted first, and only then removed from the list and
                    // the grid.
                    FilaProducao.ExcluirRoteamentoFilaProducaoPDA(roteamento);

                    listaRoteamentoProdutoPDA.Remove(roteamento);
                    gridRoteamento.Items.Refresh();

                    limparCampos();
                    produtoSelecionado = null;
                    searchProduto.textBox.Focus();
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Configuração de roteamento não encontrada.");
                }
            }

            if (tabItemRoteamentoProdutoNivel2.IsSelected)
            {
                RoteamentoFilaProducaoPDA roteamento = null;

                //Verificando se já existe o roteamento
                if (listaRoteamentoProdutoNivel2PDA.Count(x => x.ProdutoNivel2.Equals(produtoNivel2Selecionado)) > 0)
                {
                    roteamento = listaRoteamentoProdutoNivel2PDA.Single(x => x.ProdutoNivel2.Equals(produtoNivel2Selecionado));
                    FilaProducao.ExcluirRoteamentoFilaProducaoPDA(roteamento);
                    
                    listaRoteamentoProdutoNivel2PDA.Remove(roteamento);
                    gridRoteamentoProdutoNivel2.Items.Refresh();

                    limparCampos();
                    produtoNivel2Selecionado = null;
                    searchProdutoNivel2.textBox.Focus();
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Configuração de roteamento não encontrada.");
                }
            }

            // Called whether or not a routing was found, unlike buttonGravar_Click, which calls it
            // only on a failed validation.
            Util.CarregarTemaAntigo();
        }

        /// <summary>
        /// Double-clicking a row loads that row's product for editing; the SelectedIndex check
        /// ignores clicks that leave no row selected.
        /// </summary>
        private void gridRoteamento_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (gridRoteamento.SelectedIndex >= 0)
            {
                RoteamentoFilaProducaoPDA roteamento = (RoteamentoFilaProducaoPDA)gridRoteamento.SelectedItem;
                searchProduto.textBox.Text = roteamento.Produto.Id.ToString();
                textBoxDescricaoProduto.Text = roteamento.Produto.Descricao;
                // AtribuirProdutoSelecionado sets the selection, the current-queue text and the
                // combo, and focuses the combo.
                AtribuirProdutoSelecionado(roteamento.Produto);
            }
        }

        /// <summary>
        /// Loads a level-2 product from the second grid in the same way as
        /// gridRoteamento_MouseDoubleClick.
        /// </summary>
        private void gridRoteamentoProdutoNivel2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (gridRoteamentoProdutoNivel2.SelectedIndex >= 0)
            {
                RoteamentoFilaProducaoPDA roteamento = (RoteamentoFilaProducaoPDA)gridRoteamentoProdutoNivel2.SelectedItem;
                searchProdutoNivel2.textBox.Text = roteamento.ProdutoNivel2.Id.ToString();
                textBoxDescricaoProdutoNivel2.Text = roteamento.ProdutoNivel2.Descricao;
                AtribuirProdutoNivel2Selecionado(roteamento.ProdutoNivel2);
            }
        }

        /// <summary>
        /// Level-2 counterpart of AtribuirProdutoSelecionado: it shows the item, preselects its
        /// routed queue if one exists, and focuses the level-2 combo.
        /// </summary>
        public void AtribuirProdutoNivel2Selecionado(ProdutoNivel2 produtoNivel2)
        {
            produtoNivel2Selecionado = produtoNivel2;
            searchProdutoNivel2.textBox.Text = produtoNivel2.Id.ToString();
            textBoxDescricaoProdutoNivel2.Text = produtoNivel2.Descricao;
            textBoxFilaProducaoAtualProdutoNivel2.Text = produtoNivel2.FilaImpressao != null ? produtoNivel2.FilaImpressao.Descricao : "Nenhuma";

            if (listaRoteamentoProdutoNivel2PDA.Count(x => x.ProdutoNivel2.Equals(produtoNivel2)) > 0)
                comboFilasProducaoProdutoNivel2PDA.SelectedItem = listaRoteamentoProdutoNivel2PDA.Single(x => x.ProdutoNivel2.Equals(produtoNivel2)).FilaImpressaoPDA;

            comboFilasProducaoProdutoNivel2PDA.Focus();
        }

        // Teclas de atalho
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // Gravar
            if (e.Key == Key.F1 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Passes null event args, which the handler does not read; only plain F1 with no
                // modifiers saves.
                buttonGravar_Click(this, null);
                e.Handled = true;
            }
            // Excluir
            else if (e.Key == Key.F3 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Plain F3 deletes; marking the key handled stops it from being processed further.
                buttonExcluir_Click(this, null);
                e.Handled = true;
            }
        }
    }
}
