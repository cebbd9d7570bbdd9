/*
 * Drives a dialog where the cashier keys in a hand-issued sales invoice item by item and saves it,
 * in one of two modes fixed at construction. Codes typed in the inner screen raise
 * LocalizarProduto: F2 opens a product or service search, and Enter or Tab resolve the text
 * through Business.PDV.IdentificarEntidadeItemVenda. A pending-dispensing code opens a pump panel,
 * and its selection event adds fuel items directly. Any other match is parked in
 * itemSelecionadoVenda until the quantity or value box loses focus, where the item is built,
 * validated and appended to the active mode's list. atualizarItemGrid then clears the entry row
 * and rebinds the grid. OK (button or F4) saves a VendaLancamentoManual or a
 * NotaFiscalAcobertamentoCupomPendente from that list, and Cancel (button or Escape) undoes
 * reservations on selected dispensings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for LancamentoVendaManual.xaml
    /// </summary>
    public partial class LancamentoVendaManual : BaseWindow
    {
        #region Propriedades

        /// <summary>
        /// Items of the normal mode. Each item's NumeroItem is taken from Count + 1 when it is
        /// added, so the order of addition sets the numbering, starting at 1. atualizarItemGrid
        /// binds this list to the grid when the normal mode is active.
        /// </summary>
        List<ItemVendaLancamentoManual> itensVendaManual;

        /// <summary>
        /// Items of the no-automation mode. The single-nozzle rule in LocalizarProduto compares
        /// every new nozzle with the nozzle of element 0, so all items here share one nozzle.
        /// </summary>
        List<ItemNotaFiscalAcobertamentoCupomPendente> itensNotaFiscalCupomPendente;

        /// <summary>
        /// Dispensings that passed validation in the panel handler and became items. Cancel passes
        /// this list to DesfazerReservaAbastecimentoParaVenda. Rejected dispensings never enter it,
        /// because their reservation is released at once.
        /// </summary>
        List<AbastecimentoPendente> abastecimentosPendentesSelecionados;

        /// <summary>
        /// Holds what identification or the F2 search returned: a Produto, a Servico, a
        /// List&lt;Bico&gt;, a List&lt;Produto&gt;, a List&lt;Servico&gt; or null. The focus-loss
        /// handlers read it to build the item. atualizarItemGrid resets it to null, so a later
        /// focus loss with nothing selected returns without adding anything.
        /// </summary>
        object itemSelecionadoVenda = null;

        /// <summary>
        /// Set only after a normal-mode save succeeds, and stays null in the other mode. The caller
        /// can read it once the dialog returns true.
        /// </summary>
        public VendaLancamentoManual VendaLancamentoManualRegistrada { get; set; }

        /// <summary>
        /// Set only after a no-automation save succeeds. It stays null in the normal mode and when
        /// the save throws.
        /// </summary>
        public NotaFiscalAcobertamentoCupomPendente NotaFiscalAcobertamentoCupomPendenteRegistrada { get; set; }

        /// <summary>
        /// Selects which list is filled, which record OK saves, whether F2 search is offered and
        /// whether typed codes get a leading dash.
        /// </summary>
        public Boolean ModoExecucaoVendaCombustivelSemAutomacao { get; set; }

        /// <summary>
        /// Not read here except as a pass-through to SalvarNotaFiscalCupomPendente when the invoice
        /// is saved.
        /// </summary>
        public Boolean ReservarAbastecimentosParaVenda { get; set; }

        /// <summary>
        /// When the caller sets this, that nozzle skips the offline-for-10-minutes check. The
        /// invoice is then also limited to a single dispensing.
        /// </summary>
        public Bico BicoRetornandoComunicacao { get; set; }

        /// <summary>
        /// Forwarded unchanged to SalvarNotaFiscalCupomPendente together with the invoice.
        /// </summary>
        public double EncerranteMomentoPerdaComunicacao { get; set; }

        #endregion

        #region Construtores

        /// <summary>
        /// Opens in the normal mode, which records products, services and pending dispensings.
        /// </summary>
        public LancamentoVendaManual() : this(false) { }

        /// <summary>
        /// The mode has to be given here: the constructor copies it into the inner screen and sets
        /// the field label and the header. Setting the property afterwards changes neither.
        /// </summary>
        public LancamentoVendaManual(Boolean modoExecucaoVendaCombustivelSemAutomacao)
        {
            InitializeComponent();

            ModoExecucaoVendaCombustivelSemAutomacao = modoExecucaoVendaCombustivelSemAutomacao;
            // The inner screen keeps its own copy of the flag, so the two have to be set together.
            telaLancamentoVendaManual.ModoExecucaoVendaCombustivelSemAutomacao = modoExecucaoVendaCombustivelSemAutomacao;

            if (telaLancamentoVendaManual.ModoExecucaoVendaCombustivelSemAutomacao)
                telaLancamentoVendaManual.TextBoxCodigoItem.TextBoxInfo = "Núm. Bico";
            if (ModoExecucaoVendaCombustivelSemAutomacao)
                headerTitulo.Header = "Lançamento de NF de Venda de Combustível sem Automação";

            // LocalizarProduto is the only way items get identified. The inner screen raises it
            // with the key and the typed text.
            telaLancamentoVendaManual.LocalizarProduto += new LocalizarProdutoHandler(telaLancamentoVendaManual_LocalizarProduto);
            this.telaLancamentoVendaManual.BarraBotoesOkCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOkCancelar_eventoCancelarClick);
            this.telaLancamentoVendaManual.BarraBotoesOkCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOkCancelar_eventoOKClick);
            // An item is committed when the quantity or value box loses focus, not when a key is
            // pressed. Escape in these boxes abandons the half-entered item.
            this.telaLancamentoVendaManual.TextBoxQuantidadeItem.PreviewLostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(TextBoxQuantidadeItem_PreviewLostKeyboardFocus);
            this.telaLancamentoVendaManual.TextBoxQuantidadeItem.PreviewKeyDown += new KeyEventHandler(TextBoxQuantidadeItem_PreviewKeyDown);
            this.telaLancamentoVendaManual.TextBoxValorItem.PreviewLostKeyboardFocus += new KeyboardFocusChangedEventHandler(TextBoxValorItem_PreviewLostKeyboardFocus);
            this.telaLancamentoVendaManual.TextBoxValorItem.PreviewKeyDown += new KeyEventHandler(TextBoxValorItem_PreviewKeyDown);

            // All three lists start empty, so item numbering starts at 1 and OK with no items
            // saves a total of zero.
            itensVendaManual = new List<ItemVendaLancamentoManual>();
            itensNotaFiscalCupomPendente = new List<ItemNotaFiscalAcobertamentoCupomPendente>();
            abastecimentosPendentesSelecionados = new List<AbastecimentoPendente>();
        }

        #endregion

        #region Métodos

        /// <summary>
        /// If ValidarCamposTela fails, nothing happens and the dialog stays open. Otherwise one
        /// record is built for the active mode, saved, and the dialog closes with true.
        /// </summary>
        private void BarraBotoesOkCancelar_eventoOKClick()
        {
            bool todosCamposValidos = this.telaLancamentoVendaManual.ValidarCamposTela();

            if (todosCamposValidos)
            {
                if (ModoExecucaoVendaCombustivelSemAutomacao)
                {
                    NotaFiscalAcobertamentoCupomPendente notaFiscalPendente = new NotaFiscalAcobertamentoCupomPendente();
                    // int.Parse throws on text that is not an integer, and the only check before
                    // it is ValidarCamposTela.
                    notaFiscalPendente.Numero = int.Parse(telaLancamentoVendaManual.TextBoxNumero.Text);
                    notaFiscalPendente.Serie = telaLancamentoVendaManual.TextBoxSerie.Text;
                    // The CPF/CNPJ is stored with punctuation stripped, keeping letters and
                    // digits; for example "12.345.678/0001-95" becomes "12345678000195".
                    notaFiscalPendente.CPF_CNPJ = telaLancamentoVendaManual.TextBoxCPF_CNPJ.TextoDigitado.ObterApenasLetrasENumeros();
                    // Date, shift and PDV number come from the last cash session, not from the
                    // clock. DataHoraCPU is the only value read from the clock.
                    notaFiscalPendente.DataEmissao = Business.Sistema.UltimoCaixa.DataMovimento;
                    // This record stores the shift as an int, so the enum is cast. The normal-mode
                    // record takes the shift value directly.
                    notaFiscalPendente.Turno = (int)Business.Sistema.UltimoCaixa.Turno;
                    notaFiscalPendente.NumeroPDV = Business.Sistema.UltimoCaixa.NumeroPDV;
                    notaFiscalPendente.DataHoraCPU = DateTime.Now;

                    // Items are copied into the record's own collection. The window's list remains
                    // as it is.
                    foreach (ItemNotaFiscalAcobertamentoCupomPendente item in itensNotaFiscalCupomPendente)
                        notaFiscalPendente.Itens.Add(item);

                    // The total is the sum of item totals rounded to two decimals; for example
                    // 50.004 + 20.003 = 70.007 is stored as 70.01.
                    notaFiscalPendente.ValorTotal = Math.Round(notaFiscalPendente.Itens.Sum(i => i.ValorTotal), 2);

                    // If the save throws, the exception leaves this handler before the success
                    // message. The Registrada property stays unset and the dialog stays open.
                    Business.Venda.SalvarNotaFiscalCupomPendente(notaFiscalPendente, this.ReservarAbastecimentosParaVenda, this.EncerranteMomentoPerdaComunicacao);

                    // Assigned only after the save returned, so a caller that sees a non-null
                    // value knows it was stored.
                    this.NotaFiscalAcobertamentoCupomPendenteRegistrada = notaFiscalPendente;
                }
                else
                {
                    // The normal-mode record also carries SubSerie, which the no-automation record
                    // does not have.
                    VendaLancamentoManual vendaLancamentoManual = new VendaLancamentoManual();
                    vendaLancamentoManual.Numero = int.Parse(telaLancamentoVendaManual.TextBoxNumero.Text);
                    vendaLancamentoManual.Serie = telaLancamentoVendaManual.TextBoxSerie.Text;
                    vendaLancamentoManual.SubSerie = telaLancamentoVendaManual.TextBoxSubSerie.Text;
                    vendaLancamentoManual.CPF_CNPJ = telaLancamentoVendaManual.TextBoxCPF_CNPJ.TextoDigitado.ObterApenasLetrasENumeros();
                    vendaLancamentoManual.DataEmissao = Business.Sistema.UltimoCaixa.DataMovimento;
                    vendaLancamentoManual.Turno = Business.Sistema.UltimoCaixa.Turno;
                    vendaLancamentoManual.NumeroPDV = Business.Sistema.UltimoCaixa.NumeroPDV;

                    foreach (ItemVendaLancamentoManual item in itensVendaManual)
                        vendaLancamentoManual.Itens.Add(item);

                    // Same two-decimal rounding of the summed item totals as in the other mode.
                    vendaLancamentoManual.ValorTotal = Math.Round(vendaLancamentoManual.Itens.Sum(i => i.ValorTotal), 2);

                    // A failure here propagates out the same way as in the other mode, leaving
                    // VendaLancamentoManualRegistrada null.
                    Business.Venda.SalvarVendaLancamentoManual(vendaLancamentoManual);

                    this.VendaLancamentoManualRegistrada = vendaLancamentoManual;
                }

                // Once the success message is confirmed, DialogResult = true closes the modal
                // dialog.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A nota fiscal foi registrada com sucesso.");
                this.DialogResult = true;
            }
        }

        /// <summary>
        /// Escape in the value box drops only the item being entered. Items already in the list are
        /// kept.
        /// </summary>
        private void TextBoxValorItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // atualizarItemGrid clears the entry fields and the selection, so the abandoned
                // item is never added.
                atualizarItemGrid();
                FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
            }
        }

        /// <summary>
        /// Escape in the quantity box drops only the item being entered, like the value box.
        /// </summary>
        private void TextBoxQuantidadeItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Clearing the selection here keeps the quantity focus-loss handler from adding
                // the item when focus moves on.
                atualizarItemGrid();
                FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
            }
        }

        /// <summary>
        /// Commits a fuel item from a money amount. In the no-automation mode an empty value box
        /// hands entry over to the quantity box, so the cashier can give litres instead. Only
        /// nozzle selections are added here; products and services are added through the quantity
        /// box.
        /// </summary>
        void TextBoxValorItem_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (ModoExecucaoVendaCombustivelSemAutomacao && this.telaLancamentoVendaManual.TextBoxValorItem.Text.IsNullOrEmpty())
            {
                this.telaLancamentoVendaManual.TextBoxValorItem.IsEnabled = false;
                this.telaLancamentoVendaManual.TextBoxQuantidadeItem.IsEnabled = true;
                FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
            }
            else
            {
                // Nothing selected, or no amount typed: leave without adding anything.
                if (this.itemSelecionadoVenda == null || this.telaLancamentoVendaManual.TextBoxValorItem.Text.IsNullOrEmpty())
                    return;
                if (this.itemSelecionadoVenda is List<Bico>)
                {
                    // Identification returns a list of nozzles, and only the first one is used.
                    Bico bico = ((List<Bico>)this.itemSelecionadoVenda).FirstOrDefault();

                    if (ModoExecucaoVendaCombustivelSemAutomacao)
                    {
                        ItemNotaFiscalAcobertamentoCupomPendente itemPendente = new ItemNotaFiscalAcobertamentoCupomPendente();
                        itemPendente.Combustivel = bico.Tanque.Combustivel;
                        itemPendente.Bico = bico;

                        // The unit price is the fuel's current cash price. A missing
                        // PrecoVendaVista becomes 0 through GetValueOrDefault.
                        Data.PrecoCombustivel precoCombustivel = Business.Combustivel.RecuperarPrecoVigente(itemPendente.Combustivel);

                        // Numbered from the current count; for example with two items already
                        // listed this becomes item 3.
                        itemPendente.NumeroItem = itensNotaFiscalCupomPendente.Count + 1;
                        itemPendente.PrecoUnitario = precoCombustivel.PrecoVendaVista.GetValueOrDefault();
                        itemPendente.ValorTotal = Convert.ToDouble(this.telaLancamentoVendaManual.TextBoxValorItem.Text);
                        // The litres are derived from the amount and the unit price by the PDV
                        // helper; for example 50.00 at 6.00 a litre gives about 8.33 litres.
                        itemPendente.Quantidade = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(itemPendente.ValorTotal, itemPendente.PrecoUnitario);

                        itensNotaFiscalCupomPendente.Add(itemPendente);
                    }
                    else
                    {
                        ItemVendaLancamentoManual itemVenda = new ItemVendaLancamentoManual();
                        itemVenda.Combustivel = bico.Tanque.Combustivel;
                        itemVenda.Bico = bico;
                        // Fuel items in the normal mode always get the ICMC tax type, here and in
                        // the dispensing panel handler.
                        itemVenda.TipoTributacao = TiposTributacaoItemVenda.ICMC;

                        Data.PrecoCombustivel precoCombustivel = Business.Combustivel.RecuperarPrecoVigente(itemVenda.Combustivel);

                        itemVenda.NumeroItem = itensVendaManual.Count + 1;
                        itemVenda.PrecoUnitario = precoCombustivel.PrecoVendaVista.GetValueOrDefault();
                        itemVenda.ValorTotal = Convert.ToDouble(this.telaLancamentoVendaManual.TextBoxValorItem.Text);
                        itemVenda.Quantidade = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(itemVenda.ValorTotal, itemVenda.PrecoUnitario);

                        itensVendaManual.Add(itemVenda);
                    }

                    // Clearing the row and returning focus to the code box readies the screen for
                    // the next item.
                    atualizarItemGrid();
                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                }
            }
        }

        /// <summary>
        /// Commits a product or service from a quantity. In the no-automation mode it commits a
        /// fuel item from litres.
        /// </summary>
        void TextBoxQuantidadeItem_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Moving focus to another InfoTextBox, or to the button named "buttoncancelar"
            // (case-insensitive; a null name counts as empty), does not commit. This lets the
            // cashier move between fields or cancel without adding an item.
            if (e.NewFocus is InfoTextBox || (e.NewFocus is Button && ((e.NewFocus as Button).Name ?? String.Empty).ToLower() == "buttoncancelar")) return;

            // Nothing selected means nothing to commit, for example right after atualizarItemGrid.
            if (this.itemSelecionadoVenda == null)
                return;

            // A zero result is taken below as "no quantity typed".
            double quantidadeItem = Util.ToDouble(this.telaLancamentoVendaManual.TextBoxQuantidadeItem.Text);

            if (ModoExecucaoVendaCombustivelSemAutomacao)
            {
                // Zero litres switches entry back to the value box. Together with the empty-value
                // case in the value handler, the cashier can switch between the two boxes until
                // one of them holds a number.
                if (quantidadeItem == 0)
                {
                    this.telaLancamentoVendaManual.TextBoxValorItem.IsEnabled = true;
                    this.telaLancamentoVendaManual.TextBoxQuantidadeItem.IsEnabled = false;
                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxValorItem);
                    return;
                }

                // In this mode the selection is read as a nozzle list, and its first nozzle is
                // used.
                Bico bico = ((List<Bico>)this.itemSelecionadoVenda)[0];

                ItemNotaFiscalAcobertamentoCupomPendente itemPendente = new ItemNotaFiscalAcobertamentoCupomPendente();
                itemPendente.Combustivel = bico.Tanque.Combustivel;
                itemPendente.Bico = bico;

                Data.PrecoCombustivel precoCombustivel = Business.Combustivel.RecuperarPrecoVigente(itemPendente.Combustivel);

                itemPendente.NumeroItem = itensNotaFiscalCupomPendente.Count + 1;
                itemPendente.PrecoUnitario = precoCombustivel.PrecoVendaVista.GetValueOrDefault();
                itemPendente.Quantidade = quantidadeItem;
                // The total is litres × unit price. Whether it is rounded is decided by
                // VerificarNecessidadeArredondarValorTotalItem for fuel; for example 10 litres at
                // 5.999 gives 59.99 before that rule is applied.
                itemPendente.ValorTotal = Business.Venda.CalcularValorTotalItem(itemPendente.Quantidade, itemPendente.PrecoUnitario, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Combustivel, false));

                itensNotaFiscalCupomPendente.Add(itemPendente);
            }
            else
            {
                // In the normal mode a blank or zero quantity counts as 1 unit.
                if (quantidadeItem == 0)
                    quantidadeItem = 1;

                ItemVendaLancamentoManual itemVenda = new ItemVendaLancamentoManual();
                // The number is assigned before validation. A failing item is never added, so the
                // numbers stay contiguous.
                itemVenda.NumeroItem = itensVendaManual.Count + 1;
                itemVenda.Quantidade = quantidadeItem;

                // A list result is reduced to its first element and stored back in the field, so
                // the type checks below see a single Produto or Servico. An empty list becomes
                // null, matches no branch, and nothing is added.
                if (this.itemSelecionadoVenda is List<Produto>)
                    this.itemSelecionadoVenda = ((List<Produto>)this.itemSelecionadoVenda).FirstOrDefault();
                else if (this.itemSelecionadoVenda is List<Servico>)
                    this.itemSelecionadoVenda = ((List<Servico>)this.itemSelecionadoVenda).FirstOrDefault();

                // Filled by each validation call and shown only when not blank.
                String mensagem = null;

                // Products are checked in order: entity, then quantity, then total. An entity
                // failure sends focus to the code box. Quantity and total failures send focus to
                // the quantity box and keep the selection, so the cashier can type again.
                if (itemSelecionadoVenda is Produto)
                {
                    bool valido;

                    if (!Business.PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.Produto, this.itemSelecionadoVenda, ModosIdentificacaoEntidadeItemVenda.ValorConfirmado, out mensagem, out valido))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                        return;
                    }

                    itemVenda.Produto = (Produto)this.itemSelecionadoVenda;
                    // The total is computed once for the value box, shown with two decimals, and
                    // computed again for the item with the same arguments.
                    this.telaLancamentoVendaManual.TextBoxValorItem.Text = Business.Venda.CalcularValorTotalItem(quantidadeItem, itemVenda.Produto.PrecoVendaVista.Value, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Produto, itemVenda.AditivoReagente)).ToString("0.00");
                    // The product's cash price becomes the item's unit price. PrecoVendaVista is
                    // read through .Value.
                    itemVenda.PrecoUnitario = itemVenda.Produto.PrecoVendaVista.Value;
                    itemVenda.ValorTotal = Business.Venda.CalcularValorTotalItem(quantidadeItem, itemVenda.Produto.PrecoVendaVista.Value, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Produto, itemVenda.AditivoReagente));

                    // The quantity is validated after the total has been shown, so a rejected
                    // quantity still leaves the computed amount visible in the value box.
                    if (!Business.PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.Produto, itemSelecionadoVenda, quantidadeItem, false, out mensagem))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
                        return;
                    }

                    // The total is checked against the product's rules. On failure the item is not
                    // added and the selection is kept.
                    if (!Business.PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.Produto, itemSelecionadoVenda, itemVenda.ValorTotal, out mensagem))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
                        return;
                    }
                }
                else if (itemSelecionadoVenda is Servico)
                {
                    // Services are checked for entity and total only. No quantity validation is
                    // done for them.
                    bool valido;

                    if (!Business.PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.Servico, this.itemSelecionadoVenda, ModosIdentificacaoEntidadeItemVenda.ValorConfirmado, out mensagem, out valido))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                        return;
                    }

                    // As with products, the service total is shown in the value box and then
                    // stored on the item.
                    this.telaLancamentoVendaManual.TextBoxValorItem.Text = Business.Venda.CalcularValorTotalItem(quantidadeItem, ((Servico)this.itemSelecionadoVenda).PrecoVendaVista, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Servico, false)).ToString("0.00");
                    itemVenda.Servico = (Servico)this.itemSelecionadoVenda;
                    itemVenda.PrecoUnitario = itemVenda.Servico.PrecoVendaVista;
                    itemVenda.ValorTotal = Business.Venda.CalcularValorTotalItem(quantidadeItem, ((Servico)this.itemSelecionadoVenda).PrecoVendaVista, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.Servico, false));

                    // A rejected total returns focus to the quantity box with the service still
                    // selected.
                    if (!Business.PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.Servico, itemSelecionadoVenda, itemVenda.ValorTotal, out mensagem))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
                        return;
                    }
                }

                // Only an item with a product or service of positive Id is added. If neither
                // applies, nothing is appended, but the row is still cleared below.
                if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
                {
                    // The tax rate is the product's ICMS percentage; null becomes 0.
                    itemVenda.PercentualImposto = itemVenda.Produto.PercentualICMS.GetValueOrDefault();

                    // Maps the product's CT code to a tax type: 1 gives T, 2 gives ICMC, 3 gives
                    // I, 4 gives F. Any other code leaves TipoTributacao at its default.
                    switch (itemVenda.Produto.CT)
                    {
                        case 1: itemVenda.TipoTributacao = TiposTributacaoItemVenda.T; break;
                        case 2: itemVenda.TipoTributacao = TiposTributacaoItemVenda.ICMC; break;
                        case 4: itemVenda.TipoTributacao = TiposTributacaoItemVenda.F; break;
                        case 3: itemVenda.TipoTributacao = TiposTributacaoItemVenda.I; break;
                    }

                    this.itensVendaManual.Add(itemVenda);
                }
                else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
                {
                    // For services the tax rate is the applicable ISSQN percentage.
                    itemVenda.PercentualImposto = itemVenda.Servico.PercentualISSQNAplicavel;

                    // The four known service types are copied as they are. Any other type is
                    // decided by the rate: for example 5 gives S, 0 gives Na.
                    switch (itemVenda.Servico.TipoTributacao)
                    {
                        case TiposTributacaoItemVenda.S: itemVenda.TipoTributacao = TiposTributacaoItemVenda.S; break;
                        case TiposTributacaoItemVenda.Na: itemVenda.TipoTributacao = TiposTributacaoItemVenda.Na; break;
                        case TiposTributacaoItemVenda.Nao: itemVenda.TipoTributacao = TiposTributacaoItemVenda.Nao; break;
                        case TiposTributacaoItemVenda.St: itemVenda.TipoTributacao = TiposTributacaoItemVenda.St; break;
                        default:
                            if (itemVenda.PercentualImposto > 0)
                                itemVenda.TipoTributacao = TiposTributacaoItemVenda.S;
                            else
                                itemVenda.TipoTributacao = TiposTributacaoItemVenda.Na;
                            break;
                    }

                    // Added only after every check passed and the tax fields were set.
                    this.itensVendaManual.Add(itemVenda);
                }
            }

            // Reached after a successful add and when no product or service matched. Both cases
            // clear the selection and return to the code box.
            atualizarItemGrid();
            FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
        }

        /// <summary>
        /// Clears the entry row, disables the quantity and value boxes so only the code box accepts
        /// input, and rebinds the grid and total to the active mode's list. Items.Refresh is needed
        /// because a List&lt;T&gt; sends no change notifications to WPF.
        /// </summary>
        private void atualizarItemGrid()
        {
            // Clearing the selection makes later focus-loss events on the entry boxes return
            // without adding anything.
            itemSelecionadoVenda = null;

            telaLancamentoVendaManual.TextBoxCodigoItem.Text = String.Empty;
            telaLancamentoVendaManual.TextBoxDescricaoItem.Text = String.Empty;
            telaLancamentoVendaManual.TextBoxQuantidadeItem.Text = String.Empty;
            telaLancamentoVendaManual.TextBoxValorItem.Text = String.Empty;
            telaLancamentoVendaManual.TextBoxPrecoUnitario.Text = String.Empty;
            telaLancamentoVendaManual.TextBoxQuantidadeItem.IsEnabled = false;
            telaLancamentoVendaManual.TextBoxValorItem.IsEnabled = false;

            if (ModoExecucaoVendaCombustivelSemAutomacao)
            {
                telaLancamentoVendaManual.DataGridItensVendaManual.ItemsSource = itensNotaFiscalCupomPendente;
                // The displayed total is the unrounded sum, and the "0.00" format rounds it for
                // display; for example 70.007 shows as "70.01".
                telaLancamentoVendaManual.TextBlockValorTotal.Text = itensNotaFiscalCupomPendente.Sum(i => i.ValorTotal).ToString("0.00");
            }
            else
            {
                telaLancamentoVendaManual.DataGridItensVendaManual.ItemsSource = itensVendaManual;
                telaLancamentoVendaManual.TextBlockValorTotal.Text = itensVendaManual.Sum(i => i.ValorTotal).ToString("0.00");
            }

            // Refresh makes the grid pick up items added to the same list instance since the last
            // binding.
            telaLancamentoVendaManual.DataGridItensVendaManual.Items.Refresh();
        }

        /// <summary>
        /// Asks for confirmation first. Answering no leaves everything as it was and keeps the
        /// dialog open.
        /// </summary>
        private void BarraBotoesOkCancelar_eventoCancelarClick()
        {
            bool confirmaCancelamento = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o lançamento?", TiposMensagem.Pergunta);

            if (!confirmaCancelamento)
                return;

            // Only dispensings added from the panel hold reservations, so only they are released.
            // Products, services and nozzle items need no undo.
            if (this.abastecimentosPendentesSelecionados.Count > 0)
                Business.Venda.DesfazerReservaAbastecimentoParaVenda(this.abastecimentosPendentesSelecionados);

            // Closes with false. Neither Registrada property is set on this path.
            this.DialogResult = false;
        }

        /// <summary>
        /// F2 opens the search (normal mode only), and Enter or Tab identify the typed text. Any
        /// other key, and F2 in the no-automation mode, does nothing.
        /// </summary>
        private void telaLancamentoVendaManual_LocalizarProduto(object sender, LocalizarProdutoEventArgs e)
        {
            //tecla F2 - pesquisa de produtos/serviços
            if (e.Tecla == Key.F2 && !ModoExecucaoVendaCombustivelSemAutomacao)
            {

                // Index of the search variant, matching the order of opcoesOutroCriterioPesquisa:
                // 0 products by cash price, 1 products by term price, 2 products by short
                // description, 3 services. The loop opens the search again whenever the cashier
                // picks another variant.
                int outroCriterioPesquisa = 0;
                bool mostrarPesquisaComCriterio = false;
                // Services are loaded once per F2 press and reused if the cashier switches back to
                // them.
                IList<Servico> servicos = null;

                do
                {
                    Util.GerarLog(TiposLog.Diagnostico, "Começou carregamento da tela de pesquisa de produtos/serviços");

                    //popular as colunas da pesquisa
                    string tipoPesquisa = "Produtos (Preço à vista)";
                    // Reset on every pass, so the loop ends unless the cashier picks another
                    // variant this time.
                    mostrarPesquisaComCriterio = false;
                    Pesquisa pesquisa = null;

                    IList<ColunaResultadoPesquisa> colunasConsulta = new List<ColunaResultadoPesquisa>();

                    // Columns depend on the variant. Services get Id, description, ST, service
                    // type and price. Products also get unit, NCM and product type, plus IAT and
                    // IPPT when VersaoClientePadraoNacional is set.
                    colunasConsulta.Add(new ColunaResultadoPesquisa("Id", "Código", 70, TiposCampoPesquisa.Numerico, null, false, true, HorizontalAlignment.Right));

                    if (outroCriterioPesquisa == 2)
                    {
                        tipoPesquisa = "Produtos (Descrição abreviada)";
                        colunasConsulta.Add(new ColunaResultadoPesquisa("DescricaoAbreviada", "Descrição Abreviada", 200, TiposCampoPesquisa.Alfabetico, null, true, true, HorizontalAlignment.Left) { LarguraMaxima = 220 });
                    }
                    else
                        colunasConsulta.Add(new ColunaResultadoPesquisa("Descricao", "Descrição", 200, TiposCampoPesquisa.Alfabetico, null, true, true, HorizontalAlignment.Left) { LarguraMaxima = 220 });

                    if (outroCriterioPesquisa != 3)
                    {
                        colunasConsulta.Add(new ColunaResultadoPesquisa("SiglaUnidadeMedida", "Un.", 28, TiposCampoPesquisa.Alfabetico, null, false, true, HorizontalAlignment.Left));
                    }

                    colunasConsulta.Add(new ColunaResultadoPesquisa("CodigoSituacaoTributaria", "ST", 42, TiposCampoPesquisa.Alfabetico, null, false, true, HorizontalAlignment.Left));

                    if (Business.Sistema.VersaoClientePadraoNacional)
                        colunasConsulta.Add(new ColunaResultadoPesquisa("IAT", "IAT", 22, TiposCampoPesquisa.Alfabetico, null, false, true, HorizontalAlignment.Left));

                    if (outroCriterioPesquisa != 3)
                    {
                        if (Business.Sistema.VersaoClientePadraoNacional)
                            colunasConsulta.Add(new ColunaResultadoPesquisa("IPPT", "IPPT", 28, TiposCampoPesquisa.Alfabetico, null, false, true, HorizontalAlignment.Left));

                        colunasConsulta.Add(new ColunaResultadoPesquisa("CodigoNCM", "NCM", 58, TiposCampoPesquisa.Numerico, "", false, true, HorizontalAlignment.Right));

                        colunasConsulta.Add(new ColunaResultadoPesquisa("DescricaoTipoProdutoNivel1", "Tipo Produto Nível 1", 120, TiposCampoPesquisa.Alfabetico, null, true, true, HorizontalAlignment.Left));
                    }
                    else
                        colunasConsulta.Add(new ColunaResultadoPesquisa("DescricaoTipoServicoNivel1", "Tipo Serviço Nível 1", 120, TiposCampoPesquisa.Alfabetico, null, true, true, HorizontalAlignment.Left));

                    if (outroCriterioPesquisa == 1)
                    {
                        tipoPesquisa = "Produtos (Preço a prazo)";
                        colunasConsulta.Add(new ColunaResultadoPesquisa("PrecoVendaPrazo", "A Prazo (R$)", 66, TiposCampoPesquisa.Decimal2, null, false, true, HorizontalAlignment.Right));
                    }
                    else if (outroCriterioPesquisa == 3)
                    {
                        tipoPesquisa = "Serviços";
                        colunasConsulta.Add(new ColunaResultadoPesquisa("PrecoVendaVista", "Preço (R$)", 62, TiposCampoPesquisa.Decimal2, null, false, true, HorizontalAlignment.Right));
                    }
                    else
                        colunasConsulta.Add(new ColunaResultadoPesquisa("PrecoVendaVista", "À Vista (R$)", 62, TiposCampoPesquisa.Decimal2, null, false, true, HorizontalAlignment.Right));

                    // Rows shown by the search: services as loaded, or lightweight product rows.
                    IList itensConsulta = null;

                    if (outroCriterioPesquisa == 3)
                    {
                        AguardarProgresso.Exibir(this, "Pesquisando serviços");
                        // The ?? reuses services loaded on an earlier pass of this loop.
                        servicos = servicos ?? Business.Servico.RecuperarTodos("Descricao");
                        itensConsulta = (IList)servicos;
                    }
                    else
                    {
                        AguardarProgresso.Exibir(this, "Pesquisando produtos");
                        // Product rows are reloaded on every pass. Only a chosen row's Id is used
                        // afterwards, to load the full Produto.
                        List<Business.DadosProdutoConsulta> dadosProdutos = Melnorel.RenlaZa.Business.Produto.RecuperarDadosProdutosConsulta();
                        itensConsulta = dadosProdutos;
                    }

                    List<String> opcoesOutroCriterioPesquisa = new List<string>() { "Nome Produto (Preço à vista)", "Nome Produto (Preço a prazo)", "Descrição abreviada", "Serviços" };

                    // The option list's indexes are the same values that outroCriterioPesquisa
                    // takes above.
                    pesquisa = new Pesquisa(tipoPesquisa, colunasConsulta, itensConsulta, null, 1, opcoesOutroCriterioPesquisa);

                    // True means a row was chosen. Otherwise OpcaoPesquisaPorOutroCriterio above
                    // -1 means another variant was asked for and the loop runs again; -1 ends the
                    // loop.
                    if (pesquisa.Executar(String.Empty))
                    {
                        // A service row is used as it is. A product row is replaced by the full
                        // Produto loaded by Id.
                        if (outroCriterioPesquisa == 3)
                            itemSelecionadoVenda = pesquisa.ItemSelecionado;
                        else
                            itemSelecionadoVenda = Business.Produto.RecuperarPorId(((Business.DadosProdutoConsulta)pesquisa.ItemSelecionado).Id);

                        // The F2 key is passed on, so a null result shows the "not found" message.
                        verificarItemSelecionado(itemSelecionadoVenda, e.Tecla);
                    }
                    else
                    {
                        outroCriterioPesquisa = pesquisa.OpcaoPesquisaPorOutroCriterio;

                        if (outroCriterioPesquisa > -1)
                            mostrarPesquisaComCriterio = true;
                    }

                } while (mostrarPesquisaComCriterio);
            }
            else if (e.Tecla == Key.Enter || e.Tecla == Key.Tab)
            {
                //tecla Enter ou Tab - indentificar a entidade e quantidade do item de venda
                TiposEntidadeItemVenda tipoEntidadeIdentificada;
                // The identification call fills this. Product and service quantities are typed in
                // the quantity box instead.
                Double quantidade;
                ModosIdentificacaoEntidadeItemVenda modoIdentificacao;
                Bico bico = null;
                bool contingenciaValida;

                //carregar lista de bicos disponíveis
                if (CacheDados.ListaBicosDisponiveisParaVendaNestePDV == null)
                    Business.Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();

                //verifica se o caixa está recebendo abastecimentos da automação dos bicos
                Business.Sistema.VerificarAtivacaoAutomacaoBombas();

                // In the no-automation mode a leading dash is forced onto the text; for example
                // "3" becomes "-3". The changed text stays on the event args and is read again
                // below.
                if (ModoExecucaoVendaCombustivelSemAutomacao && !e.Texto.StartsWith("-"))
                    e.Texto = "-" + e.Texto;

                // The result replaces any earlier selection in the field.
                itemSelecionadoVenda = Business.PDV.IdentificarEntidadeItemVenda(e.Texto, out tipoEntidadeIdentificada, out quantidade, out modoIdentificacao, out contingenciaValida);

                // The no-automation rules run in order: one dispensing when a returning nozzle is
                // set, nozzle found, nozzle offline, same nozzle as the first item. Each failure
                // shows a message and returns to the code box.
                if (ModoExecucaoVendaCombustivelSemAutomacao)
                {
                    //Apenas um Abastecimento por Nota
                    if (this.BicoRetornandoComunicacao != null && !this.itensNotaFiscalCupomPendente.IsNullOrEmpty())
                    {
                        // With a returning nozzle set, a second entry is refused once one item is
                        // listed.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nesta tela só é permitido informar um único abastecimento, para não ultrapassar o limite de abastecimentos no cupom fiscal que será emitido em referência a esta nota fiscal.\r\nPara informar mais abastecimentos, por favor, registre outras notas fiscais.");
                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                        return;
                    }

                    // The nozzle stays null unless the result is a non-empty nozzle list.
                    bico = (this.itemSelecionadoVenda == null || !(this.itemSelecionadoVenda is List<Bico>) || ((List<Bico>)this.itemSelecionadoVenda).IsNullOrEmpty()) ? null : ((List<Bico>)this.itemSelecionadoVenda)[0];

                    if (bico == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Bico não encontrado.");
                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                        return;
                    }

                    // A pending-dispensing result is turned into fuel here, so in this mode the
                    // panel branch below is skipped and the nozzle goes to
                    // verificarItemSelecionado for value entry.
                    if (tipoEntidadeIdentificada == TiposEntidadeItemVenda.AbastecimentoPendente)
                        tipoEntidadeIdentificada = TiposEntidadeItemVenda.Combustivel;

                    bico = ((List<Bico>)this.itemSelecionadoVenda)[0];

                    /*Só é possível lançar NFCe pendente de abastecimento em bico sem comunicação*/
                    if ((this.BicoRetornandoComunicacao == null || this.BicoRetornandoComunicacao.Id != bico.Id) && !Business.Bico.VerificarBicoOfflineHaMais10Minutos(bico.Id))
                    {
                        // The returning nozzle is exempt. Any other nozzle must pass
                        // VerificarBicoOfflineHaMais10Minutos for its Id.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nessa tela só é permitido registrar abastecimentos de bicos que estejam sem comunicação há mais de 10 minutos.");
                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                        return;
                    }

                    //Apenas um Bico por Nota
                    if (!this.itensNotaFiscalCupomPendente.IsNullOrEmpty() && this.itensNotaFiscalCupomPendente[0].Bico.Id != bico.Id)
                    {
                        // The nozzle is compared with the first listed item's nozzle, so one
                        // invoice never mixes nozzles.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido registrar abastecimentos de bicos diferentes na mesma nota.\r\nPor favor, lance outra nota para registrar abastecimentos de outro bico.");
                        FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                        return;
                    }
                }


                // In the normal mode a pending-dispensing code opens the pump panel instead of
                // filling the entry row.
                if (tipoEntidadeIdentificada == TiposEntidadeItemVenda.AbastecimentoPendente)
                {
                    // A bare "-" leaves the nozzle null and asks for all dispensings. Any other
                    // code uses the first identified nozzle.
                    if (itemSelecionadoVenda != null && e.Texto.Trim() != "-")
                    {
                        bico = ((List<Bico>)this.itemSelecionadoVenda)[0];
                    }
                    
                    // The panel is built here only to drive the selection. Its counts and last
                    // dispensings are filled from a freshly loaded list.
                    PainelAbastecimentos painelAbastecimentos = new PainelAbastecimentos();
                    painelAbastecimentos.atualizarPainelBicos();

                    // Replaces the shared cache of pending dispensings before the panel is filled
                    // from it.
                    CacheDados.ListaAbastecimentos = Business.Abastecimento.RecuperarListaAbastecimentosPendentes(true);

                    foreach (ControleBico controleBico in painelAbastecimentos.Bicos.Values)
                    {
                        // For each nozzle control, keeps the dispensings whose Bico.Id equals the
                        // control's NumeroBico. The count and the first entry of that list are
                        // shown as the nozzle's last dispensing.
                        painelAbastecimentos.Abastecimentos[controleBico.NumeroBico] = CacheDados.ListaAbastecimentos.Where(a => a.Bico.Id == controleBico.NumeroBico).ToList();
                        painelAbastecimentos.Bicos[controleBico.NumeroBico].QuantidadeAbastecimentos = painelAbastecimentos.Abastecimentos[controleBico.NumeroBico].Count;

                        if (painelAbastecimentos.Abastecimentos[controleBico.NumeroBico].Count > 0)
                            painelAbastecimentos.Bicos[controleBico.NumeroBico].DefinirUltimoAbastecimento(painelAbastecimentos.Abastecimentos[controleBico.NumeroBico].FirstOrDefault());
                        else
                            painelAbastecimentos.Bicos[controleBico.NumeroBico].RemoverUltimoAbastecimento();
                    }

                    // Dispensings the cashier picks in the panel come back through
                    // painelAbastecimentos_SelecionarAbastecimento, which adds them as items.
                    painelAbastecimentos.SelecionarAbastecimento += new SelecionarAbastecimentoHandler(painelAbastecimentos_SelecionarAbastecimento);

                    // A bare dash with no nozzle asks the panel for every pending dispensing.
                    if (itemSelecionadoVenda == null && e.Texto.Trim() == "-")
                    {
                        painelAbastecimentos.SolicitarSelecaoAbastecimentosTodos();
                    }
                    else
                    {
                        // A nozzle code that matched no nozzle shows an error, and the panel is
                        // not asked for a selection.
                        if (bico == null)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Bico inválido.", TiposMensagem.Erro);
                        else
                            painelAbastecimentos.SolicitarSelecaoAbastecimentosBico(bico);
                    }
                }
                else
                {
                    // Products, services, nozzles and failed matches go to
                    // verificarItemSelecionado, which fills the entry row or reports "not found".
                    verificarItemSelecionado(itemSelecionadoVenda, e.Tecla);
                }
            }
        }

        /// <summary>
        /// Lets the cashier pick pending dispensings and adds each one that passes validation. With
        /// none pending, a message matched to the selection type is shown. A selection mixing
        /// agreement clients is refused as a whole. Otherwise each dispensing is checked on its
        /// own: passing ones become items, and failing ones have their reservation released.
        /// </summary>
        private void painelAbastecimentos_SelecionarAbastecimento(object sender, SelecaoAbastecimento e)
        {
            if (e.AbastecimentosPendentes.IsNullOrEmpty())
            {
                if (e.TipoSelecaoAbastecimento == TiposSelecaoAbastecimento.Funcionario)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não existem abastecimentos pendentes do funcionário {0}.", e.Funcionario.Nome), TiposMensagem.Erro);
                else if (e.TipoSelecaoAbastecimento == TiposSelecaoAbastecimento.ClienteConveniado)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não existem abastecimentos pendentes do {0} {1}.", Business.Pessoa.ObterNomeClassePessoa(Business.Pessoa.ObterClassePessoa(e.ClienteConveniado), true), e.ClienteConveniado.Nome), TiposMensagem.Erro);
                else
                {
                    if (e.ControleBico != null)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Não existem abastecimentos pendentes no bico {0}.", e.ControleBico.NumeroBico.ToString()), TiposMensagem.Erro);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes.", TiposMensagem.Erro);
                }

                return;
            }

            ListagemAbastecimento listagem = new ListagemAbastecimento();
            // Nozzle and pump numbers default to -1 when the event carries no control for them.
            e.AbastecimentosSelecionados = listagem.Selecionar(e.AbastecimentosPendentes, e.ControleBico != null ? e.ControleBico.NumeroBico : -1, e.ControleBomba != null ? e.ControleBomba.NumeroBomba : -1, e.Funcionario, e.ClienteConveniado, e.TipoSelecaoAbastecimento);

            if (e.AbastecimentosSelecionados.IsNullOrEmpty())
                return;

            // Dispensings without a client (null or Id ≤ 0) are ignored in this check. For example
            // client A, none, A is accepted; A then B stops at B.
            List<Int64> idClientesConveniadosDaSelecao = new List<long>();
            bool clienteDiferenteNaSelecao = false;

            foreach (AbastecimentoPendente abastecimentoSelecionado in e.AbastecimentosSelecionados)
            {
                if (abastecimentoSelecionado.ClienteConveniado != null && abastecimentoSelecionado.ClienteConveniado.Id > 0)
                {
                    if (idClientesConveniadosDaSelecao.Count > 0 && !idClientesConveniadosDaSelecao.Contains(abastecimentoSelecionado.ClienteConveniado.Id))
                    {
                        clienteDiferenteNaSelecao = true;
                        break;
                    }

                    idClientesConveniadosDaSelecao.Add(abastecimentoSelecionado.ClienteConveniado.Id);
                }
            }

            if (clienteDiferenteNaSelecao)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido baixar abastecimentos de clientes diferentes na mesma venda", TiposMensagem.Alerta);

                foreach (AbastecimentoPendente abastecimentoRecusado in e.AbastecimentosSelecionados)
                    Business.Abastecimento.LiberarReservaAbastecimentoPendente(abastecimentoRecusado.Id);

                return;
            }

            // Each dispensing is validated on its own, so one rejection does not stop the rest.
            foreach (AbastecimentoPendente abastecimentoSelecionado in e.AbastecimentosSelecionados)
            {
                // Each later check runs only while this is still true. The first failure decides
                // the outcome.
                bool podeIdentificarEntidade = true;
                string mensagem = String.Empty;

                bool valido;

                if (podeIdentificarEntidade)
                {
                    if (!Business.PDV.ValidarEntidadeItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado, ModosIdentificacaoEntidadeItemVenda.CodigoCEmissaoSelecao, out mensagem, out valido))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        podeIdentificarEntidade = false;
                    }
                }

                // The litres come from the dispensing's own amount and unit price. This is
                // computed even after a failed check, but then not used.
                double quantidadeItem = Business.PDV.CalcularQuantidadeUsandoTruncamentoValores(abastecimentoSelecionado.ValorTotal, abastecimentoSelecionado.PrecoUnitario);

                if (podeIdentificarEntidade)
                {
                    if (!Business.PDV.ValidarQuantidadeItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado, quantidadeItem, false, out mensagem))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        podeIdentificarEntidade = false;
                    }
                }

                if (podeIdentificarEntidade)
                {
                    // The current cost price is 0 when the fuel has no price record. It is passed
                    // to the unit-price validation.
                    Data.PrecoCombustivel prcCombus = Business.Combustivel.RecuperarPrecoVigente(abastecimentoSelecionado.Combustivel);
                    double precoCustoAtual = 0;

                    if (prcCombus != null)
                        precoCustoAtual = prcCombus.PrecoCusto.GetValueOrDefault();

                    TipoInconsistencia tpoInconsistencia = TipoInconsistencia.Critica;

                    // A critical result shows the message and rejects the item. An alert asks
                    // yes/no, and yes keeps the item. A failure with a blank message always
                    // rejects.
                    if (!Business.PDV.ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado, abastecimentoSelecionado.PrecoUnitario, precoCustoAtual, out mensagem, out tpoInconsistencia))
                    {
                        bool prosseguirValidacao = false;

                        if (!mensagem.IsNullOrTrimEmpty())
                        {
                            if (tpoInconsistencia == TipoInconsistencia.Critica)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);
                            else if (tpoInconsistencia == TipoInconsistencia.Alerta)
                            {
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Alerta, false))
                                    prosseguirValidacao = true;
                            }
                        }

                        if (!prosseguirValidacao)
                            podeIdentificarEntidade = false;
                    }
                }


                if (podeIdentificarEntidade)
                {
                    // The dispensing's recorded amount is validated as the item total.
                    double valorItem = abastecimentoSelecionado.ValorTotal;

                    if (!Business.PDV.ValidarValorTotalItemVenda(TiposEntidadeItemVenda.AbastecimentoPendente, abastecimentoSelecionado, valorItem, out mensagem))
                    {
                        if (!mensagem.IsNullOrTrimEmpty())
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem);

                        podeIdentificarEntidade = false;
                    }
                }

                if (podeIdentificarEntidade)
                {
                    // The item's price and amount come from the dispensing, not from the current
                    // price table.
                    ItemVendaLancamentoManual itemVenda = new ItemVendaLancamentoManual();
                    itemVenda.NumeroItem = itensVendaManual.Count + 1;
                    itemVenda.Quantidade = quantidadeItem;
                    itemVenda.AbastecimentoPendente = abastecimentoSelecionado;
                    // The automation dispensing linked to the pending one supplies the item's fuel
                    // and nozzle.
                    itemVenda.Abastecimento = Business.Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoSelecionado);
                    itemVenda.Combustivel = itemVenda.Abastecimento.Combustivel;
                    itemVenda.Bico = itemVenda.Abastecimento.Bico;
                    itemVenda.TipoTributacao = TiposTributacaoItemVenda.ICMC;
                    itemVenda.PrecoUnitario = abastecimentoSelecionado.PrecoUnitario;
                    itemVenda.ValorTotal = abastecimentoSelecionado.ValorTotal;

                    itensVendaManual.Add(itemVenda);
                    // The automation link is set back on the pending dispensing before it is
                    // listed for undo on cancel.
                    abastecimentoSelecionado.AbastecimentoAutomacao = itemVenda.Abastecimento;
                    this.abastecimentosPendentesSelecionados.Add(abastecimentoSelecionado);

                    // The grid is refreshed after each added dispensing, so a partly rejected
                    // selection still shows the ones that passed.
                    atualizarItemGrid();
                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                }
                else
                    Business.Abastecimento.LiberarReservaAbastecimentoPendente(abastecimentoSelecionado.Id);
            }
        }

        /// <summary>
        /// Fills the entry row from the selection and moves focus. Products and services go to the
        /// quantity box, nozzles to the value box. A null selection with Key.None clears the row
        /// silently; with any other key it also reports "not found".
        /// </summary>
        private void verificarItemSelecionado(object itemSelecionado, Key Tecla)
        {
            if (itemSelecionado == null && Tecla != Key.None)
            {
                this.Focusable = false;
                atualizarItemGrid();
                FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum produto, serviço ou combustível foi encontrado.");
                FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
            }
            else if (itemSelecionado == null && Tecla == Key.None)
            {
                this.Focusable = false;
                atualizarItemGrid();
            }
            else
            {
                // Default for products and services: quantity entry on, value entry off. The
                // nozzle branch reverses this.
                telaLancamentoVendaManual.TextBoxQuantidadeItem.IsEnabled = true;
                telaLancamentoVendaManual.TextBoxValorItem.IsEnabled = false;

                // The branches test the field itemSelecionadoVenda. Both callers pass that field,
                // so it is the same object as the parameter.
                if (itemSelecionadoVenda is Produto)
                {
                    telaLancamentoVendaManual.TextBoxCodigoItem.Text = ((Produto)itemSelecionadoVenda).Id.ToString();
                    telaLancamentoVendaManual.TextBoxDescricaoItem.Text = ((Produto)itemSelecionadoVenda).Descricao;
                    telaLancamentoVendaManual.TextBoxPrecoUnitario.Text = ((Produto)itemSelecionadoVenda).PrecoVendaVista.Value.ToString("0.00");

                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
                }
                else if (itemSelecionadoVenda is Servico)
                {
                    telaLancamentoVendaManual.TextBoxCodigoItem.Text = ((Servico)itemSelecionadoVenda).Id.ToString();
                    telaLancamentoVendaManual.TextBoxDescricaoItem.Text = ((Servico)itemSelecionadoVenda).Descricao;
                    telaLancamentoVendaManual.TextBoxPrecoUnitario.Text = ((Servico)itemSelecionadoVenda).PrecoVendaVista.ToString("0.00");

                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
                }
                else if (itemSelecionadoVenda is List<Bico> && ((List<Bico>)itemSelecionado).FirstOrDefault() != null)
                {
                    // For a nozzle the row shows the fuel description and its current cash price.
                    // The item is then entered as an amount.
                    telaLancamentoVendaManual.TextBoxDescricaoItem.Text = ((List<Bico>)itemSelecionadoVenda).FirstOrDefault().DescricaoCombustivel;
                    Data.PrecoCombustivel precoVista = Business.Combustivel.RecuperarPrecoVigente(((List<Bico>)itemSelecionadoVenda).FirstOrDefault().Tanque.Combustivel);

                    this.telaLancamentoVendaManual.TextBoxPrecoUnitario.Text = precoVista.PrecoVendaVista.Value.ToString("0.00");
                    telaLancamentoVendaManual.TextBoxQuantidadeItem.IsEnabled = false;
                    telaLancamentoVendaManual.TextBoxValorItem.IsEnabled = true;

                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxValorItem);
                }
                else if (itemSelecionadoVenda is List<Produto> && ((List<Produto>)itemSelecionado).FirstOrDefault() != null)
                {
                    // The list stays in the field. It is reduced to its first product only when
                    // the quantity is committed.
                    telaLancamentoVendaManual.TextBoxCodigoItem.Text = ((List<Produto>)itemSelecionadoVenda).FirstOrDefault().Id.ToString();
                    telaLancamentoVendaManual.TextBoxDescricaoItem.Text = ((List<Produto>)itemSelecionadoVenda).FirstOrDefault().Descricao;
                    telaLancamentoVendaManual.TextBoxPrecoUnitario.Text = ((List<Produto>)itemSelecionadoVenda).FirstOrDefault().PrecoVendaVista.Value.ToString("0.00");

                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
                }
                else if (itemSelecionadoVenda is List<Servico> && ((List<Servico>)itemSelecionado).FirstOrDefault() != null)
                {
                    // Like the product list: the first service fills the row, and the list is
                    // reduced at commit.
                    telaLancamentoVendaManual.TextBoxCodigoItem.Text = ((List<Servico>)itemSelecionadoVenda).FirstOrDefault().Id.ToString();
                    telaLancamentoVendaManual.TextBoxDescricaoItem.Text = ((List<Servico>)itemSelecionadoVenda).FirstOrDefault().Descricao;
                    telaLancamentoVendaManual.TextBoxPrecoUnitario.Text = ((List<Servico>)itemSelecionadoVenda).FirstOrDefault().PrecoVendaVista.ToString("0.00");

                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxQuantidadeItem);
                }
                else
                {
                    // Any other result, such as an empty nozzle list, is handled like a failed
                    // match.
                    this.Focusable = false;
                    atualizarItemGrid();
                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum produto, serviço ou combustível foi encontrado.");
                    FocusHelper.Focus(this.telaLancamentoVendaManual.TextBoxCodigoItem);
                }
            }
        }

        /// <summary>
        /// F4 triggers OK and Escape triggers Cancel, only with no modifier key pressed. This
        /// preview handler runs before the entry boxes' own PreviewKeyDown and does not set
        /// Handled, so their Escape handlers still get the key afterwards.
        /// </summary>
        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                BarraBotoesOkCancelar_eventoOKClick();
            else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                BarraBotoesOkCancelar_eventoCancelarClick();
        }

        #endregion
    }
}
