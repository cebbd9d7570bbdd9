/*
 * Lets the user lower the unit prices of an external pre-account's items in a grid, within a
 * discount limit, and writes the accepted discounts back to the pre-account. PreencherGrid must
 * run first: it stores the pre-account, keeps its starting net total and copies each item into an
 * editable row. Each cell edit is checked against that item's original price, then the row's total
 * and discount and the pre-account's net total are recomputed. On OK, the edits are validated
 * again, with a password authorization when the profile asks for one, before discounted rows are
 * copied back and EventoOK is raised.
 */
using DevExpress.Xpf.Grid;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Produto = Melnorel.RenlaZa.Data.Produto;

namespace Melnorel.RenlaZa.UI
{
    /// <remarks>
    /// Foi feita a escolha por carregar uma View Model temporária para a alteração dos preços da pré venda.
    /// Isso foi feito pois grande parte dos controles desta tela são complexos.
    /// </remarks>
    public partial class TelaAlteracaoDadosPreContaExterna : UserControl
    {
        #region Delegates
        /// <summary>
        /// Raised after validation passes and the discounted rows have been copied back into
        /// PreContaExterna.PreConta.Itens.
        /// </summary>
        public delegate void DelegateEventoOK();
        public event DelegateEventoOK EventoOK;

        /// <summary>
        /// Raised when the user cancels, after a confirmation if an edit was already accepted.
        /// </summary>
        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;
        #endregion



        #region Propriedades

        /// <summary>
        /// Set by PreencherGrid; cell edits overwrite its PreConta.ValorTotalLiquido directly, and
        /// atualizarValoresTela reads that value back.
        /// </summary>
        public PreContaExterna PreContaExterna { get; set; }
        /// <summary>
        /// Read on load and in AcertarFocoGrid to decide whether the unit price column can be
        /// edited and focused.
        /// </summary>
        public Boolean PermitirDesconto{ get; set; }

        #endregion

        #region Atributos

        /// <summary>
        /// Set for the whole OK routine so the focused-column handler does not start the OK routine
        /// again while the editor is posted or reopened.
        /// </summary>
        private Boolean processandoBotaoOK = false;
        private Boolean fechandoTela = false;
        /// <summary>
        /// Net total captured in PreencherGrid before any edit; the discount shown on screen is
        /// measured against it.
        /// </summary>
        private Double valorPreContaExternaOriginal = 0;
        /// <summary>
        /// Editable copies of the pre-account items, bound to the grid; originals stay unchanged
        /// until OK succeeds.
        /// </summary>
        private IList<ItemPreContaGrid> listaItensPreContaGrid = new List<ItemPreContaGrid>();
        /// <summary>
        /// Set only when a cell edit passes both price checks; makes cancelling ask for
        /// confirmation.
        /// </summary>
        private Boolean houveAlteracao = false;

        #endregion

        #region Construtor

        public TelaAlteracaoDadosPreContaExterna()
        {
            InitializeComponent();
        }

        #endregion

        #region Métodos de eventos

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without PermitirDesconto the price column keeps its default settings.
            if ( this.PermitirDesconto )
            {
                colPrecoUnitario.AllowEditing = DevExpress.Utils.DefaultBoolean.True;
                colPrecoUnitario.AllowFocus = true;
                colPrecoUnitario.TabStop = true;
            }
        }

        /// <summary>
        /// Preenche a grid.
        /// </summary>
        public void PreencherGrid(PreContaExterna preContaExterna)
        {
            // NumeroItem links each grid row back to its original item, so it must match exactly
            // one original item, or Single throws in the later lookups.
            PreContaExterna = preContaExterna;
            valorPreContaExternaOriginal = preContaExterna.PreConta.ValorTotalLiquido;

            foreach (ItemPreConta itemPreConta in preContaExterna.PreConta.Itens)
            {
                listaItensPreContaGrid.Add(new ItemPreContaGrid
                {
                    NumeroItem = itemPreConta.NumeroItem,
                    Produto = itemPreConta.Produto,
                    Quantidade = itemPreConta.Quantidade,
                    PrecoUnitario = itemPreConta.PrecoUnitario,
                    ValorTotal = itemPreConta.ValorTotal,
                    ValorDesconto = itemPreConta.ValorDescontoAcrescimo
                });
            }

            gridItensPreConta.ItemsSource = listaItensPreContaGrid;
            atualizarValoresTela();
        }

        /// <summary>
        /// Runs after a cell edit. It compares the row's new unit price with the original item's
        /// price and rejects a higher price or a discount above the profile limit. Otherwise it
        /// recomputes the row and the pre-account's net total.
        /// </summary>
        private void tableViewItensPreConta_CellValueChanged(object sender, DevExpress.Xpf.Grid.CellValueChangedEventArgs e)
        {
            Boolean valido = true;
            ItemPreContaGrid itemPreContaGrid = gridItensPreConta.GetFocusedRow() as ItemPreContaGrid;
            ItemPreConta itemOriginal = PreContaExterna.PreConta.Itens.Single(i => i.NumeroItem == itemPreContaGrid.NumeroItem);
            // The limit is read from the profile on every edit, as a whole percentage.
            Int32 descontoMaximo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DescontoMaximoAutorizadoRevisao));

            // Discount as a percentage of the original price, e.g. original 50.00 and new 45.00
            // give (1 - 0.9) * 100 = 10.00%.
            Double percentualDescontoUnitario = Math.Round((1 - ( itemPreContaGrid.PrecoUnitario / itemOriginal.PrecoUnitario )) * 100, 2);

            // A price above the original is rejected first, so the discount percentage check only
            // sees prices at or below the original.
            if ( itemPreContaGrid.PrecoUnitario.CompareTo(itemOriginal.PrecoUnitario) == 1 )
            {
                // O novo preço não pode ser maior que o preço original.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Novo preço unitário não pode ser maior que o preço unitário anterior.", TiposMensagem.Erro);
                itemPreContaGrid.PrecoUnitario = itemOriginal.PrecoUnitario;
                valido = false;
            }
            else if ( percentualDescontoUnitario > descontoMaximo )
            {
                // Desconto concedido ({0:0.00}%) excede o limite permitido ({1:0.00}%).
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Desconto concedido ({0:0.00}%) excede o limite permitido ({1:0.00}%).", percentualDescontoUnitario, descontoMaximo), TiposMensagem.Erro);
                itemPreContaGrid.PrecoUnitario = itemOriginal.PrecoUnitario;
                valido = false;
            }

            // After a rejection the original price has been restored, so the handler runs once
            // more; that pass sees a 0% discount, takes the valid branch and recomputes the row
            // with the original price.
            if ( !valido )
            {
                tableViewItensPreConta_CellValueChanged(sender, e);
            }
            else
            {
                // Example: quantity 3, new price 45.00 and original 50.00 give a total of 135.00
                // and a discount of 15.00.
                itemPreContaGrid.ValorTotal = Math.Round(itemPreContaGrid.PrecoUnitario * itemPreContaGrid.Quantidade, 2);
                itemPreContaGrid.ValorDesconto = Math.Round(( itemOriginal.PrecoUnitario - itemPreContaGrid.PrecoUnitario ) * itemPreContaGrid.Quantidade, 2);

                Double valorTotalPreVenda = 0;
                // The net total is rebuilt from every row, rounding after each addition, and not
                // adjusted by the difference.
                foreach ( ItemPreContaGrid item in listaItensPreContaGrid )
                {
                    valorTotalPreVenda = Math.Round(valorTotalPreVenda + item.ValorTotal, 2);
                }

                PreContaExterna.PreConta.ValorTotalLiquido = valorTotalPreVenda;

                houveAlteracao = true;
            }

            atualizarValoresTela();
        }

        private void tableViewItensPreConta_FocusedColumnChanged(object sender, DevExpress.Xpf.Grid.FocusedColumnChangedEventArgs e)
        {
            // The check below focuses the price column and calls the OK routine, so it is skipped
            // while that routine is already running.
            if ( processandoBotaoOK ) return;
            // Leaving the product code column while the focused row's code is empty or zero is
            // taken as a request to confirm the screen.
            if ( ( e.OldColumn != null )
                && ( e.OldColumn.FieldName == "CodigoProduto" )
                && ( Util.ToInt32(( gridItensPreConta.GetFocusedRowCellValue(colCodigoProduto) ?? "" ).ToString()) == 0 ) )
            {
                tableViewItensPreConta.FocusedColumn = colPrecoUnitario;
                e.Handled = true;

                barraBotoesOkCancelar_eventoOKClick();
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys already handled by the grid or editor are not passed on as shortcuts to the
            // OK/Cancel bar.
            if ( !e.Handled )
                barraBotoesOkCancelar.TratarTeclaAtalho(e);
        }

        #endregion

        #region Métodos de controle do grid

        private void barraBotoesOkCancelar_eventoOKClick()
        {
            processandoBotaoOK = true;
            // Commits a value still open in the editor so the rows and totals include it before
            // validation.
            tableViewItensPreConta.PostEditor();
            atualizarValoresTela();

            if ( !validarDados() )
            {
                // On failure the editor is reopened so the user can fix the price, and the flag is
                // cleared so that focus changes work again.
                tableViewItensPreConta.ShowEditor();
                processandoBotaoOK = false;
                return;
            }

            using ( IEnumerator<ItemPreContaGrid> itemFoisDescontado = listaItensPreContaGrid.GetEnumerator() )
            {
                while ( itemFoisDescontado.MoveNext() )
                {
                    ItemPreContaGrid itemGrid = itemFoisDescontado.Current;

                    // Only rows with a positive discount are written back; originals of
                    // undiscounted rows are left untouched.
                    if ( itemGrid.ValorDesconto > 0 )
                    {
                        PreContaExterna.PreConta.Itens.Single(i => i.NumeroItem == itemGrid.NumeroItem).ValorTotal = itemGrid.ValorTotal;
                        PreContaExterna.PreConta.Itens.Single(i => i.NumeroItem == itemGrid.NumeroItem).ValorDescontoAcrescimo = itemGrid.ValorDesconto;
                        // Marks the item's adjustment type as a discount, the currency amount
                        // computed in the grid.
                        PreContaExterna.PreConta.Itens.Single(i => i.NumeroItem == itemGrid.NumeroItem).TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                    }
                }
            }

            EventoOK();
            // Cleared only after the EventoOK subscribers have run.
            processandoBotaoOK = false;
        }

        /// <summary>
        /// Faz a validação dos preços alterados na pré venda.
        /// </summary>
        private Boolean validarDados()
        {
            // Checks all rows again, because an edit could reach the rows without passing the cell
            // handler. Returns false for any price above its original or for a discount that is
            // not authorized.
            Boolean valido = true;
            Boolean houveDesconto = false;

            using ( IEnumerator<ItemPreContaGrid> item = listaItensPreContaGrid.GetEnumerator() )
            {
                while ( item.MoveNext() )
                {
                    // The loop stops at the first row priced above its original, so houveDesconto
                    // only reflects the rows checked before it.
                    if ( item.Current.PrecoUnitario > PreContaExterna.PreConta.Itens.Single(i => i.NumeroItem == item.Current.NumeroItem).PrecoUnitario )
                    {
                        valido = false;
                        break;
                    }

                    if ( item.Current.ValorDesconto > 0 )
                        houveDesconto = true;
                }
            }

            PapeisUsuario papelUsuario;

            // Caso haja algum problema:
            if ( !valido )
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Novo preço unitário não pode ser maior que o preço unitário original.", TiposMensagem.Erro);
            }
            else if ( houveDesconto )
            {
                // IMPORTANTE:
                // O desconto só deve ser aplicado caso o usuário pertença a algum perfil.
                // Caso não pertença, é porque foi inserido no BD a mão. 
                // Desconsiderar qualquer tentativa de desconto.
                Int32 perfilValidadorDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NivelValidacaoDescontoRevisao));
                // A profile value of zero rejects any discount.
                if ( perfilValidadorDesconto == 0 )
                {
                    valido = false;
                }
                // Verifica o desconto caso exista algum.
                else if ( perfilValidadorDesconto < 4 )
                {
                    papelUsuario = Business.Usuario.ObterPapelUsuario(PerfisLogicos.NivelValidacaoDescontoRevisao);

                    // A null user means the authorization was not given, and the discount is
                    // rejected.
                    Data.Usuario usuarioValidador = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Concessão de desconto", papelUsuario);
                    if (usuarioValidador == null)
                        valido = false;
                    else
                    {
                        ResultadoMetodo resultado = new ResultadoMetodo(true);

                        using (IEnumerator<ItemPreContaGrid> item = listaItensPreContaGrid.GetEnumerator())
                        {
                            while (item.MoveNext())
                            {
                                ItemPreConta itemOriginal = PreContaExterna.PreConta.Itens.Single(i => i.NumeroItem == item.Current.NumeroItem);
                                //Validar o desconto do item.
                                resultado = Business.PreConta.ValidarDescontoItemPreContaExterna(itemOriginal.PrecoUnitario, item.Current.PrecoUnitario, usuarioValidador);
                                if (!resultado.Sucesso)
                                {
                                    valido = false;
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem, TiposMensagem.Erro);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Shown for every failure, so a rejected row is followed by this general message too.
            if (!valido)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Desconto não autorizado.", TiposMensagem.Erro);

            return valido;
        }

        private void barraBotoesOkCancelar_eventoCancelarClick()
        {
            // Confirmation is asked only after an accepted edit; otherwise the cancel event is
            // raised at once.
            if ( houveAlteracao )
                if ( !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a importação desta OS?", TiposMensagem.Advertencia) )
                    return;

            fechandoTela = true;
            EventoCancelar();
        }

        #endregion

        #region Métodos privados

        /// <summary>
        /// Refreshes the totals panel. Example: original 150.00 and current net 135.00 give a
        /// discount of 15.00. The discount and net lines are shown only when the discount is
        /// positive.
        /// </summary>
        private void atualizarValoresTela()
        {
            Double valorDesconto = Math.Round(valorPreContaExternaOriginal - PreContaExterna.PreConta.ValorTotalLiquido, 2);

            this.textBlockValorPreConta.Text = valorPreContaExternaOriginal.ToString("0.00");
            this.textBlockValorDesconto.Text = valorDesconto.ToString("0.00");
            this.textBlockValorLiquido.Text = this.PreContaExterna.PreConta.ValorTotalLiquido.ToString("0.00");

            if ( valorDesconto > 0 )
            {
                this.textBlockLabelDesconto.Visibility = Visibility.Visible;
                this.textBlockMoedaDesconto.Visibility = Visibility.Visible;
                this.textBlockValorDesconto.Visibility = Visibility.Visible;
                this.textBlockLabelValorLiquido.Visibility = Visibility.Visible;
                this.textBlockMoedaValorLiquido.Visibility = Visibility.Visible;
                this.textBlockValorLiquido.Visibility = Visibility.Visible;
            }
            else
            {
                this.textBlockLabelDesconto.Visibility = Visibility.Collapsed;
                this.textBlockMoedaDesconto.Visibility = Visibility.Collapsed;
                this.textBlockValorDesconto.Visibility = Visibility.Collapsed;
                this.textBlockLabelValorLiquido.Visibility = Visibility.Collapsed;
                this.textBlockMoedaValorLiquido.Visibility = Visibility.Collapsed;
                this.textBlockValorLiquido.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Métodos públicos

        /// <summary>
        /// Faz com que o foco da grid de itens da pré venda seja acertado de tal forma a ser possível 
        /// alterar suas propriedades.
        /// </summary>
        public void AcertarFocoGrid()
        {
            // A negative row handle means no row has focus, so the first row is selected before
            // editing starts.
            if ( tableViewItensPreConta.FocusedRowHandle < 0 )
            {
                tableViewItensPreConta.FocusedRowHandle = 0;
            }

            // With discounts allowed, the price editor is opened directly; otherwise only the grid
            // gets keyboard focus.
            if (PermitirDesconto)
            {
                tableViewItensPreConta.FocusedColumn = colPrecoUnitario;
                tableViewItensPreConta.ShowEditor();
            }
            else
                FocusHelper.Focus(gridItensPreConta);
        }

        #endregion
    }

    /// <summary>
    /// Grid-side copy of one pre-account item. Price edits, the recomputed total and the discount
    /// live here until OK copies the discounted rows back to the original items by NumeroItem.
    /// </summary>
    internal class ItemPreContaGrid
    {
        #region Propriedades

        public Int16 NumeroItem { get; set; }

        public Produto Produto { get; set; }

        public Double Quantidade { get; set; }

        public Double PrecoUnitario { get; set; }

        public Double ValorDesconto { get; set; }

        public Double ValorTotal { get; set; }

        #endregion
    }
}
