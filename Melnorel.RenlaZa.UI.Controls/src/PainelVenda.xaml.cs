/*
 * Item-entry panel for a sale: Enter or F2 in the identification field raises LocalizarProduto,
 * and the host answers with AtribuirItemVenda or AtribuirItemAfericao, which switch the panel to
 * show description, quantity and unit price with matching input masks. The ModoAlteracao methods
 * make exactly one field editable; Enter there parses it, sets alterouDadosItem and raises
 * InformouDadosItem with the current values. AguardarProdutoVenda returns everything to
 * identification mode. The desconsiderarTeclaPressionada flag and several timestamps, shared by
 * all key handlers, drop re-entrant Enter presses, detect a double Enter on an empty field and
 * discard repeated reads of the same code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Xpf.Editors.Settings;


namespace Melnorel.RenlaZa.UI
{
    public class LocalizarProdutoEventArgs
    {
        /// <summary>
        /// Text of the identification field when the search was raised.
        /// </summary>
        public string Texto { get; set; }
        /// <summary>
        /// Key that triggered the search: Return when Enter on a filled field starts it, F2 for the
        /// F2 key or the search button.
        /// </summary>
        public Key Tecla { get; set; }
    }

    /// <summary>
    /// Interaction logic for PainelVenda.xaml
    /// </summary>
    public partial class PainelVenda : UserControl
    {
        /// <summary>
        /// Signature of EventoDuploEnter, which is raised when Enter is pressed twice quickly on an
        /// empty identification field.
        /// </summary>
        public delegate void DelegateEventoChamadaTelaPagamento();

        #region Eventos

        /// <summary>
        /// Raised to ask the host to find the item typed in the identification field.
        /// </summary>
        public event LocalizarProdutoHandler LocalizarProduto;
        /// <summary>
        /// Raised when Enter confirms the quantity, unit price or total field; it is invoked
        /// without a null check, so a handler must be subscribed before those fields can be
        /// confirmed.
        /// </summary>
        public event InformouDadosItemHandler InformouDadosItem;

        /// <summary>
        /// Invoked without a null check, so a handler must be subscribed before a double Enter can
        /// occur.
        /// </summary>
        public event DelegateEventoChamadaTelaPagamento EventoDuploEnter;
        

        #endregion

        #region Variaveis

        /// <summary>
        /// Type of the item currently shown; AguardarProdutoVenda resets it to Produto.
        /// </summary>
        Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda tipoEntidadeItemVenda;
        Melnorel.RenlaZa.Data.Enum.ModosIdentificacaoEntidadeItemVenda modoIdentificacaoItemVenda;
        /// <summary>
        /// Item currently shown, or null while waiting for identification; every Enter handler on
        /// the edit fields does nothing while it is null.
        /// </summary>
        object entidadeItemVenda;

        /// <summary>
        /// Set when Enter confirms any edit field, cleared by AguardarProdutoVenda, and read by
        /// PermitirSairSistema and AlterouDadosItem.
        /// </summary>
        private bool alterouDadosItem = false;
        /// <summary>
        /// Re-entrancy guard shared by all key handlers: it is set before a handler raises an event
        /// and cleared afterwards, so an Enter that arrives while the host is still handling the
        /// previous one is ignored.
        /// </summary>
        private bool desconsiderarTeclaPressionada = false;
        /// <summary>
        /// Time of the last single Enter on an empty identification field; MinValue means no
        /// pending first press.
        /// </summary>
        private DateTime dataHoraUltimoEnterPressionadoCampoCodigoProdutoVazio = DateTime.MinValue;
        private DateTime dataHoraUltimoEnterPressionadoCampoCodigoProdutoPreenchido = DateTime.MinValue;
        private DateTime dataHoraUltimoDisparoEventoDuploEnter = DateTime.MinValue;
        /// <summary>
        /// AguardarProdutoVenda does not reset this field, so duplicate-read detection also spans
        /// consecutive items.
        /// </summary>
        private string ultimoCodigoProdutoInformado = string.Empty;

        #endregion

        #region Propriedades

        /// <summary>
        /// Obtem o controle <see cref="TextBox"/> representando o campo de identificação do produto ou serviço.
        /// </summary>
        public TextBox TextBoxIdentificacaoItemVenda
        {
            get { return this.textBoxIdentificacaoItem; }
        }

        /// <summary>
        /// Melnorel.RenlaZa.UI.PainelVenda
        /// </summary>
        public PainelVenda()
        {
            // Quantity defaults to 1 before any item is assigned.
            InitializeComponent();
            this.Quantidade = 1;
        }

        /// <summary>
        /// Unlike the other price properties this one has a public setter; AtribuirItemVenda
        /// overwrites it only with a positive value, and AguardarProdutoVenda resets it to 0.
        /// </summary>
        public double PrecoUnitarioFaturamento
        { 
            get; 
            set;
        }

        /// <summary>
        /// Lets the host raise InformouDadosItem with its own arguments, exactly as the key
        /// handlers do.
        /// </summary>
        public void DispararEventoInformouDadosItem(object sender, InformouDadosItemEventArgs eventArgs)
        {
            this.InformouDadosItem(sender, eventArgs);
        }

        public double Quantidade
        {
            get;
            private set;
        }

        public double ValorItem
        {
            get;
            private set;
        }

        public double PrecoUnitario
        {
            get;
            private set;
        }

        /// <summary>
        /// Baseline for the price colour: it is set only while it is not positive, so later
        /// assignments for the same item keep the first price until AguardarProdutoVenda or
        /// AlterarPrecoUnitarioOriginal resets it.
        /// </summary>
        public double PrecoUnitarioOriginal
        {
            get;
            private set;
        }

        public double PrecoCusto
        {
            get;
            private set;
        }

        public Melnorel.RenlaZa.Data.Enum.TiposDescontoAcrescimo TipoDescontoAcrescimoItem
        {
            get;
            private set;
        }

        public double ValorDescontoAcrescimoItem
        {
            get;
            private set;
        }
        
        public bool PrecoEspecial { get; set; }

        public double PercentualImpostoCombustivel { get; private set; }

        #endregion

        #region Métodos

        /// <summary>
        /// Atribui um produto ou combustivel a venda
        /// </summary>
        public void AtribuirItemVenda(Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda tipoEntidade, object entidade, 
            double quantidade, double precoUnitario, double precoCusto, Melnorel.RenlaZa.Data.Enum.TiposDescontoAcrescimo tipoDescontoAcrescimo,
            double valorDescontoAcrescimo, double valorPrecoEspecial, double precoUnitarioFaturamento, double percentualImpostoCombustivel, Melnorel.RenlaZa.Data.Enum.ModosIdentificacaoEntidadeItemVenda modoIdentificacao)
        {
            // Switches the panel from identification mode to item display.
            this.textBoxIdentificacaoItem.Visibility = Visibility.Collapsed;
            this.buttonPesquisa.Visibility = Visibility.Collapsed;
            this.textBoxDescricao.Visibility = Visibility.Visible;
            this.textBoxQuantidade.Visibility = Visibility.Visible;
            this.textBoxPrecoUnitario.Visibility = Visibility.Visible;
            
            string descricao = string.Empty;

            tipoEntidadeItemVenda = tipoEntidade;
            entidadeItemVenda = entidade;
            // Stored so the InformouDadosItem events raised later can report how the item was
            // identified.
            modoIdentificacaoItemVenda = modoIdentificacao;

            bool permiteDigitarQtdDecimal = false;

            // The entity must be of the class matching tipoEntidade, because each branch
            // dereferences the result of its cast.
            if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Produto)
            {
                Melnorel.RenlaZa.Data.Produto produto = (entidade as Melnorel.RenlaZa.Data.Produto);
                descricao = produto.Descricao;
                // Fractional quantity follows the product's QuantidadeFracionada setting; combos
                // and services keep whole quantities.
                permiteDigitarQtdDecimal = produto.QuantidadeFracionada;
            }
            else if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.ComboMix)
            {
                descricao = (entidade as Melnorel.RenlaZa.Data.ComboMix).Descricao;
            }
            else if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Servico)
            {
                descricao = (entidade as Melnorel.RenlaZa.Data.Servico).Descricao;
            }
            else if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Bico)
            {
                permiteDigitarQtdDecimal = true;
                Melnorel.RenlaZa.Data.Bico bico = (entidade as Melnorel.RenlaZa.Data.Bico);
                            
                // Example: Bico Id 3 whose tank has a fuel gives "B03 - " plus the fuel
                // description; when the tank has no Combustivel, the tank's Produto description is
                // used.
                if (entidade is Melnorel.RenlaZa.Data.Bico)
                    descricao = string.Format("B{0} - {1}", bico.Id.ToString("00"), bico.Tanque.Combustivel != null ? bico.Tanque.Combustivel.Descricao : bico.Tanque.Produto.Descricao);
            }

            // Quantity mask: three decimals up to 9999.999 when fractions are allowed, otherwise
            // whole numbers up to 9999.
            if (permiteDigitarQtdDecimal)            
                this.alterarMascaraCampo(this.textBoxQuantidade, 3, 9999.999);            
            else            
                this.alterarMascaraCampo(this.textBoxQuantidade, 0, 9999);
                            
            // Nozzle prices take three decimals, all other items two.
            if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Bico)
                this.alterarMascaraCampo(this.textBoxPrecoUnitario, 3, 9999.999);
            else
                this.alterarMascaraCampo(this.textBoxPrecoUnitario, 2, 9999.99);

            if (precoUnitarioFaturamento > 0)
                this.PrecoUnitarioFaturamento = precoUnitarioFaturamento;

            // Only the first assignment of an item sets the original price, so a re-assignment
            // after a price change still compares against the first price.
            if(this.PrecoUnitarioOriginal <= 0)
                this.PrecoUnitarioOriginal = precoUnitario;

            // A positive special price replaces the normal unit price and marks the item with
            // PrecoEspecial.
            if (valorPrecoEspecial > 0)
            {
                this.PrecoUnitario = valorPrecoEspecial;
                this.PrecoEspecial = true;
            }
            else
            {
                this.PrecoUnitario = precoUnitario;
                this.PrecoEspecial = false;
            }

            // Colour cue relative to the original price: for example original 10.00 and special
            // price 8.50 gives blue, 11.00 gives red, 10.00 gives black.
            if (this.PrecoUnitario < this.PrecoUnitarioOriginal)
                this.textBoxPrecoUnitario.Foreground = Brushes.Blue;
            else if (this.PrecoUnitario > this.PrecoUnitarioOriginal)
                this.textBoxPrecoUnitario.Foreground = Brushes.Red;
            else
                this.textBoxPrecoUnitario.Foreground = Brushes.Black;
                        
            // For a nozzle the fiscal code is taken from its tank's fuel rather than from the
            // nozzle itself.
            this.textBoxIdentificacaoItem.Text = Melnorel.RenlaZa.Business.Venda.ObterCodigoFiscalItem(tipoEntidade, tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Bico ? ((Melnorel.RenlaZa.Data.Bico)entidade).Tanque.Combustivel : entidade);

            this.Quantidade = quantidade;
            this.PrecoCusto = precoCusto;

            // Products, services and combos show "code - description", with the code from
            // CacheDados; the nozzle text already carries its "B" prefix.
            if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Produto || tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Servico || tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.ComboMix)
                descricao = Melnorel.RenlaZa.Data.CacheDados.ObterCodigoFiscalItem(tipoEntidade, entidade) + " - " + descricao;
            
            this.textBoxDescricao.Text = descricao;
                        
            // "0.000" always shows three decimals for fuel, for example 5.5 becomes "5.500";
            // "0.00#" shows two or three, so 5.5 becomes "5.50" and 5.125 stays "5.125".
            if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Bico)
                this.textBoxPrecoUnitario.Text = this.PrecoUnitario.ToString("0.000");
            else
                this.textBoxPrecoUnitario.Text = this.PrecoUnitario.ToString("0.00#");
            
            // A zero or negative quantity leaves the field empty for the operator to type.
            if (quantidade > 0)
                this.textBoxQuantidade.Text = quantidade.ToString();
            else
                this.textBoxQuantidade.Clear();

            this.TipoDescontoAcrescimoItem = tipoDescontoAcrescimo;
            this.ValorDescontoAcrescimoItem = valorDescontoAcrescimo;
            this.PercentualImpostoCombustivel = percentualImpostoCombustivel;
        }

        /// <summary>
        /// Altera os dados do item de venda para exibir informações de aferição de bico
        /// </summary>
        public void AtribuirItemAfericao(Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda tipoEntidade, object entidade, 
            double quantidade, double precoUnitario)
        {
            // Same display switch as AtribuirItemVenda, with a normal price, black colour and no
            // special price; the identification mode, discount, billing price and fuel tax
            // percentage are left as they were.
            string descricao = string.Empty;

            tipoEntidadeItemVenda = tipoEntidade;
            entidadeItemVenda = entidade;

            bool permiteDigitarQtdDecimal = false;

            if (tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Bico)
            {
                permiteDigitarQtdDecimal = true;
                // The entity must be a Bico with a Tanque, since it is cast and dereferenced
                // without a type check.
                Melnorel.RenlaZa.Data.Bico bico = (entidade as Melnorel.RenlaZa.Data.Bico);
                descricao = string.Format("B{0} - {1}", bico.Id.ToString("00"), bico.Tanque.Combustivel != null ? bico.Tanque.Combustivel.Descricao : bico.Tanque.Produto.Descricao);
                this.alterarMascaraCampo(this.textBoxPrecoUnitario, 3, 9999.999);
            }
            else
            {
                this.alterarMascaraCampo(this.textBoxPrecoUnitario, 2, 9999.99);
            }

            if (permiteDigitarQtdDecimal)
                this.alterarMascaraCampo(this.textBoxQuantidade, 3, 9999.999);
            else
                this.alterarMascaraCampo(this.textBoxQuantidade, 0, 9999);

            if (this.PrecoUnitarioOriginal <= 0)
                this.PrecoUnitarioOriginal = precoUnitario;

            this.textBoxPrecoUnitario.Foreground = Brushes.Black;
            this.PrecoUnitario = precoUnitario;
            this.PrecoEspecial = false;

            // The code comes from the tank's fuel, or else from the tank's product; when the tank
            // has neither, the identification text is left unchanged.
            if ((entidade as Melnorel.RenlaZa.Data.Bico).Tanque.Combustivel != null)
                this.textBoxIdentificacaoItem.Text = Melnorel.RenlaZa.Business.Venda.ObterCodigoFiscalItem(tipoEntidade, tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Bico ? ((Melnorel.RenlaZa.Data.Bico)entidade).Tanque.Combustivel : entidade);
            else if ((entidade as Melnorel.RenlaZa.Data.Bico).Tanque.Produto != null)
                this.textBoxIdentificacaoItem.Text = Melnorel.RenlaZa.Business.Venda.ObterCodigoFiscalItem(tipoEntidade, tipoEntidade == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Bico ? ((Melnorel.RenlaZa.Data.Bico)entidade).Tanque.Produto : entidade);
            
            this.Quantidade = quantidade;
            this.PrecoCusto = this.PrecoCusto;

            this.textBoxDescricao.Text = descricao;
            // Unlike AtribuirItemVenda, this uses "0.00#" even for a nozzle, and the quantity is
            // shown even when it is zero.
            this.textBoxPrecoUnitario.Text = this.PrecoUnitario.ToString("0.00#");
            this.textBoxQuantidade.Text = quantidade.ToString();

            this.textBoxQuantidade.Visibility = Visibility.Visible;
            this.textBoxPrecoUnitario.Visibility = Visibility.Visible;
            this.textBoxIdentificacaoItem.Visibility = Visibility.Collapsed;
            this.textBoxDescricao.Visibility = Visibility.Visible;
            this.buttonPesquisa.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Altera a quantidade do item atual
        /// </summary>
        public void AlterarQuantidade(double qtd)
        {
            // Updates value and field only; InformouDadosItem is not raised.
            this.Quantidade = qtd;
            this.textBoxQuantidade.Text = qtd.ToString();
        }

        /// <summary>
        /// Limpa os campo e prepara aguardar um novo item
        /// </summary>
        public void AguardarProdutoVenda(bool limparCampoIdentificacaoItem)
        {            
            // Callers pass false to keep the typed text, for example when the search found no item
            // and the code should stay visible.
            if(limparCampoIdentificacaoItem)
                this.textBoxIdentificacaoItem.Clear();
            
            this.textBoxValorTotalItem.Visibility = Visibility.Collapsed;
            this.textBoxDescricao.Clear();
            this.textBoxPrecoUnitario.Clear();
            this.textBoxValorTotalItem.Clear();
            // The property returns to 1 while the field is cleared, so a blank quantity later
            // means one unit.
            this.Quantidade = 1;
            this.textBoxQuantidade.Clear();
            this.PrecoUnitario = 0;
            this.ValorItem = 0;
            this.PrecoCusto = 0;
            this.PrecoUnitarioOriginal = 0;
            this.PrecoUnitarioFaturamento = 0;
            this.TipoDescontoAcrescimoItem = Melnorel.RenlaZa.Data.Enum.TiposDescontoAcrescimo.Nenhum;
            this.ValorDescontoAcrescimoItem = 0;
            // PrecoEspecial and PercentualImpostoCombustivel are not reset here and keep their
            // values until the next assignment.
            this.alterouDadosItem = false;

            tipoEntidadeItemVenda = Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Produto;
            // With no current entity, Enter on the quantity, price or total field does nothing
            // until an item is assigned again.
            entidadeItemVenda = null;

            // The next-item data is created on demand so that the two payment blocks below can be
            // cleared for the new item.
            if (Melnorel.RenlaZa.Business.PDV.DadosProximoItemVenda == null)
                Melnorel.RenlaZa.Business.PDV.IniciarNovaOperacao();

            Melnorel.RenlaZa.Business.PDV.DadosProximoItemVenda.BloquearPagamentoCreditoPrazo = false;
            Melnorel.RenlaZa.Business.PDV.DadosProximoItemVenda.BloquearPagamentoCreditoCheque = false;

            this.textBoxIdentificacaoItem.Visibility = Visibility.Visible;
            this.buttonPesquisa.Visibility = Visibility.Visible;
            this.textBoxDescricao.Visibility = Visibility.Collapsed;
            this.textBoxQuantidade.Visibility = Visibility.Collapsed;
            this.textBoxPrecoUnitario.Visibility = Visibility.Collapsed;
            this.textBoxValorTotalItem.Visibility = Visibility.Collapsed;
            this.habilitarEdicaoCampo(CamposItemVenda.Identificacao);
        }

        /// <summary>
        /// Estabelece a mudança de situação exibição de um controle TextBox
        /// </summary>
        private void alterarSituacaoCampo(TextBox campo, bool habilitar)
        {
            // Acts only when the current state differs from the requested one: an editable field
            // is not read-only, can take focus and is a tab stop.
            if (campo.IsReadOnly == habilitar)
            {
                campo.IsReadOnly = !habilitar;
                campo.Focusable = habilitar;
                campo.IsTabStop = habilitar;
            }
        }

        public bool PermitirSairSistema()
        {
            // Leaving is allowed when the panel is hidden, or when Util.IsNullOrTrimEmpty reports
            // the identification text blank and no field has been confirmed since the last reset.
            if (!this.IsVisible)
                return true;
            else if (Util.IsNullOrTrimEmpty(this.textBoxIdentificacaoItem.Text) && !this.alterouDadosItem)
                return true;
            else
                return false;
        }

        public void ModoAlteracaoQuantidade()
        {
            this.habilitarEdicaoCampo(CamposItemVenda.Quantidade);
        }

        public void ModoAlteracaoPrecoUnitario()
        {
            this.habilitarEdicaoCampo(CamposItemVenda.PrecoUnitario);
        }

        /// <summary>
        /// Shows the total field and makes it the only editable one.
        /// </summary>
        public void ModoAlteracaoValorTotalItem()
        {
            this.textBoxValorTotalItem.Visibility = Visibility.Visible;
            
            if(this.tipoEntidadeItemVenda != Data.Enum.TiposEntidadeItemVenda.Bico)
            { 
                // For anything except a nozzle the total is pre-filled from quantity times unit
                // price, calculated by Business.Venda.CalcularValorTotalItem with the rounding
                // rule Business.Sistema gives for this item type.
                this.ValorItem = Melnorel.RenlaZa.Business.Venda.CalcularValorTotalItem(this.Quantidade, this.PrecoUnitario, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(this.tipoEntidadeItemVenda, false));

                if (this.ValorItem > 0)
                    this.textBoxValorTotalItem.Text = this.ValorItem.ToString("0.00");
                else
                    this.textBoxValorTotalItem.Clear();
            }
            else
            {
                // For a nozzle both quantity and total are cleared, so the operator types the
                // amount to sell.
                this.textBoxQuantidade.Clear();
                this.textBoxValorTotalItem.Clear();
            }

            this.habilitarEdicaoCampo(CamposItemVenda.ValorTotal);
        }

        /// <summary>
        /// Exactly one of the four fields ends up editable and focused; the other three become
        /// read-only and leave the tab order.
        /// </summary>
        private void habilitarEdicaoCampo(CamposItemVenda campo)
        {
            this.alterarSituacaoCampo(this.textBoxIdentificacaoItem, campo == CamposItemVenda.Identificacao);
            this.alterarSituacaoCampo(this.textBoxQuantidade, campo == CamposItemVenda.Quantidade);
            this.alterarSituacaoCampo(this.textBoxPrecoUnitario, campo == CamposItemVenda.PrecoUnitario);
            this.alterarSituacaoCampo(this.textBoxValorTotalItem, campo == CamposItemVenda.ValorTotal);

            switch (campo)
            {
                case CamposItemVenda.Identificacao:
                    FocusHelper.Focus(this.textBoxIdentificacaoItem);
                    break;
                case CamposItemVenda.Quantidade:
                    FocusHelper.Focus(this.textBoxQuantidade);
                    break;
                case CamposItemVenda.PrecoUnitario:
                    FocusHelper.Focus(this.textBoxPrecoUnitario);
                    break;
                case CamposItemVenda.ValorTotal:
                    FocusHelper.Focus(this.textBoxValorTotalItem);
                    break;
            }
        }

        private void alterarMascaraCampo(System.Windows.Controls.TextBox textBox, int numeroCasasDecimais, double valorMaximoPermitido)
        {
            // The smallest accepted value is one unit of the last decimal place: 3 decimals gives
            // 0.001, 2 gives 0.01, and 0 decimals gives 1 with an integer mask.
            double valorMinimoPermitido = numeroCasasDecimais > 0 ? 1.0 / System.Math.Pow(10, numeroCasasDecimais) : 1;
            
            TextBoxMask.SetMask(textBox, numeroCasasDecimais > 0 ? MaskType.Decimal : MaskType.Integer);
            TextBoxMask.SetMinimumValue(textBox, valorMinimoPermitido);
            TextBoxMask.SetMaximumValue(textBox, valorMaximoPermitido);
            TextBoxMask.SetMaxDecimalDigits(textBox, numeroCasasDecimais);
        }
        #endregion

        #region Eventos do controle

        public void ModoSelecaoProduto()
        {
            // Makes the panel visible and resets it, also clearing the identification text.
            this.Visibility = Visibility.Visible;
            this.AguardarProdutoVenda(true);
        }

        public bool AlterouDadosItem
        {
            get
            {
                return this.alterouDadosItem;
            }
        }

        private void textBoxIdentificacaoItem_KeyDown(object sender, KeyEventArgs e)
        {
            // Set when Enter on a filled field passes the duplicate checks, so the search below
            // runs as if F2 had been pressed.
            bool buscarCodigoAuxiliarAutomaticamente = false;

            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Ignored while another key handler of this panel is still running.
                if (this.desconsiderarTeclaPressionada)
                    return;

                this.desconsiderarTeclaPressionada = true;

                // Enter on an empty field does not search; it only counts toward a double Enter.
                if (this.textBoxIdentificacaoItem.Text.Length == 0)
                {
                    DateTime dataHoraAtual = DateTime.Now;

                    // Double Enter: a second empty Enter within 400 ms of the first fires
                    // EventoDuploEnter, but at most once every 3 s. Example: presses at 0 ms and
                    // 300 ms fire it; another pair one second later does not, and that second
                    // press is stored as a new first press instead.
                    if (this.dataHoraUltimoEnterPressionadoCampoCodigoProdutoVazio != DateTime.MinValue &&
                        dataHoraAtual.Subtract(this.dataHoraUltimoEnterPressionadoCampoCodigoProdutoVazio).TotalMilliseconds <= 400 &&
                        DateTime.Now.Subtract(this.dataHoraUltimoDisparoEventoDuploEnter).TotalSeconds >= 3)
                    {
                        // Clearing the stored press means a third quick Enter starts a new pair
                        // rather than firing again.
                        this.dataHoraUltimoEnterPressionadoCampoCodigoProdutoVazio = DateTime.MinValue;
                        this.dataHoraUltimoDisparoEventoDuploEnter = DateTime.Now;
                        
                        this.EventoDuploEnter();
                        this.desconsiderarTeclaPressionada = false;
                        return;
                    }

                    this.dataHoraUltimoEnterPressionadoCampoCodigoProdutoVazio = dataHoraAtual;
                }
                else
                {
                    string codigoProdutoInformado = this.textBoxIdentificacaoItem.Text;
                    DateTime dataHoraAtual = DateTime.Now;

                    // The same code confirmed again: repeats within 10 s are only logged, and
                    // repeats within
                    // Business.Sistema.TempoMinimoEntreLeituraCodigoProdutosEmMilisegundos are
                    // discarded.
                    if (codigoProdutoInformado == this.ultimoCodigoProdutoInformado)
                    {
                        double milisegundosDesdeUltimoEnterPressionadoCampoCodigoProdutoPreenchido = dataHoraAtual.Subtract(this.dataHoraUltimoEnterPressionadoCampoCodigoProdutoPreenchido).TotalMilliseconds;
                        
                        if (milisegundosDesdeUltimoEnterPressionadoCampoCodigoProdutoPreenchido <= 10000)
                        {
                            Util.GerarLog(TiposLog.Informacao, string.Format("Código de produto {0} digitado/lido em duplicidade após {1:0.000} milisegundos", codigoProdutoInformado, milisegundosDesdeUltimoEnterPressionadoCampoCodigoProdutoPreenchido));
                            
                            if (milisegundosDesdeUltimoEnterPressionadoCampoCodigoProdutoPreenchido <= Business.Sistema.TempoMinimoEntreLeituraCodigoProdutosEmMilisegundos)
                            {                            
                                // Refreshing the time on a discard means a steady stream of
                                // identical reads keeps being dropped, as each read is measured
                                // against the one before it.
                                this.dataHoraUltimoEnterPressionadoCampoCodigoProdutoPreenchido = dataHoraAtual;
                                this.textBoxIdentificacaoItem.Clear();
                                Util.GerarLog(TiposLog.Informacao, "Descartando código de produto " + codigoProdutoInformado + ", digitado/lido em duplicidade");
                                this.desconsiderarTeclaPressionada = false;
                                return;
                            }
                        }
                    }
                                        
                    this.dataHoraUltimoEnterPressionadoCampoCodigoProdutoPreenchido = dataHoraAtual;
                    this.ultimoCodigoProdutoInformado = codigoProdutoInformado;
                    buscarCodigoAuxiliarAutomaticamente = true;
                }

                // The guard is released here so the search block below can take it again.
                this.desconsiderarTeclaPressionada = false;
            }

            // Enter on a filled field that passed the checks, or F2 with no modifier, asks the
            // host to find the item; F2 searches even when the field is empty.
            if (buscarCodigoAuxiliarAutomaticamente ||
                (e.Key == Key.F2 && e.KeyboardDevice.Modifiers == ModifierKeys.None))
            {
                if (this.desconsiderarTeclaPressionada)
                    return;

                this.desconsiderarTeclaPressionada = true;
                // Marks the key handled so it is not processed further by the text box.
                e.Handled = true;

                if (this.LocalizarProduto != null)
                {
                    LocalizarProdutoEventArgs eventArgs = new LocalizarProdutoEventArgs() { Texto = this.textBoxIdentificacaoItem.Text, Tecla = e.Key };
                    this.LocalizarProduto(this, eventArgs);
                }

                this.desconsiderarTeclaPressionada = false;
            }
        }

        private void textBoxQuantidade_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (this.desconsiderarTeclaPressionada)
                    return;

                this.desconsiderarTeclaPressionada = true;
                e.Handled = true;

                if (entidadeItemVenda != null)
                {
                    string textoQuantidade = this.textBoxQuantidade.Text.Replace(".", ",");

                    if ((tipoEntidadeItemVenda == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Produto || tipoEntidadeItemVenda == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.Servico || tipoEntidadeItemVenda == Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.ComboMix) &&
                        Util.IsNullOrTrimEmpty(textoQuantidade))
                        this.Quantidade = 1;
                    else
                        this.Quantidade = Util.ToDouble(textoQuantidade);

                    // The field is rewritten only for a positive quantity, so zero or negative
                    // input stays as typed while the event still reports it.
                    if (this.Quantidade > 0)
                        this.textBoxQuantidade.Text = this.Quantidade.ToString();

                    this.alterouDadosItem = true;
                    // The quantity event carries quantity, unit price and the special-price flag;
                    // original price and cost stay at zero.
                    this.InformouDadosItem(this, new InformouDadosItemEventArgs() { EntidadeItemVenda = entidadeItemVenda, ModoIdentificacao = this.modoIdentificacaoItemVenda, TipoEntidadeItemVenda = tipoEntidadeItemVenda, DadoItemInformado = CamposItemVenda.Quantidade, Quantidade = Quantidade, PrecoUnitario = PrecoUnitario, PrecoEspecial = PrecoEspecial });
                }

                this.desconsiderarTeclaPressionada = false;
            }
        }

        private void textBoxPrecoUnitario_KeyDown(object sender, KeyEventArgs e)
        {            
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (this.desconsiderarTeclaPressionada)
                    return;

                this.desconsiderarTeclaPressionada = true;
                e.Handled = true;

                if (entidadeItemVenda != null)
                {
                    // Points become commas before parsing, as in the quantity field.
                    this.PrecoUnitario = Util.ToDouble(this.textBoxPrecoUnitario.Text.Replace(".", ","));                    
                    this.textBoxPrecoUnitario.Text = this.PrecoUnitario.ToString("0.00#");
                    this.alterouDadosItem = true;
                    // Only the unit-price event also carries the original price and cost, so the
                    // host can compare the new price with both.
                    this.InformouDadosItem(this, new InformouDadosItemEventArgs() { EntidadeItemVenda = entidadeItemVenda, ModoIdentificacao = this.modoIdentificacaoItemVenda, TipoEntidadeItemVenda = tipoEntidadeItemVenda, DadoItemInformado = CamposItemVenda.PrecoUnitario, Quantidade = Quantidade, PrecoUnitario = PrecoUnitario, PrecoUnitarioOriginal = PrecoUnitarioOriginal, PrecoCusto = PrecoCusto, PrecoEspecial = PrecoEspecial });
                }

                this.desconsiderarTeclaPressionada = false;
            }
            else
            {
                // Any other key, including Enter with a modifier, drops the blue or red cue once
                // the operator starts editing the price.
                this.textBoxPrecoUnitario.Foreground = Brushes.Black;                
            }
        }

        private void textBoxValorTotalItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (this.desconsiderarTeclaPressionada)
                    return;

                this.desconsiderarTeclaPressionada = true;
                e.Handled = true;

                if (entidadeItemVenda != null)
                {
                    // The typed total is parsed like the other fields and reformatted with two
                    // decimals only when positive.
                    this.ValorItem = Util.ToDouble(this.textBoxValorTotalItem.Text.Replace(".", ","));
                    
                    if (this.ValorItem > 0)                    
                        this.textBoxValorTotalItem.Text = this.ValorItem.ToString("0.00");

                    this.alterouDadosItem = true;
                    // The total event carries the typed total and quantity; the unit price is not
                    // sent.
                    this.InformouDadosItem(this, new InformouDadosItemEventArgs() { EntidadeItemVenda = entidadeItemVenda, ModoIdentificacao = this.modoIdentificacaoItemVenda, TipoEntidadeItemVenda = tipoEntidadeItemVenda, DadoItemInformado = CamposItemVenda.ValorTotal, Quantidade = Quantidade, ValorTotal = ValorItem, PrecoEspecial = PrecoEspecial });
                }

                this.desconsiderarTeclaPressionada = false;
            }
        }

        private void textBoxIdentificacaoItem_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }
        #endregion

        public void AlterarPrecoUnitarioOriginal(double precoUnitario)
        {
            // Replaces the colour baseline without touching the display; AtribuirItemVenda sets
            // the baseline again only after it has been reset to zero or below.
            this.PrecoUnitarioOriginal = precoUnitario;
        }

        public void AlterarPrecoUnitario(double precoUnitario)
        {
            // Sets the value only; the field text and its colour are not updated.
            this.PrecoUnitario = precoUnitario;
        }

        private void buttonPesquisa_Click(object sender, RoutedEventArgs e)
        {
            if (this.LocalizarProduto != null)
            {
                // The button behaves like F2: it sends the current text with Key.F2, and the click
                // is marked handled only when a handler is subscribed.
                LocalizarProdutoEventArgs eventArgs = new LocalizarProdutoEventArgs() { Texto = this.textBoxIdentificacaoItem.Text, Tecla = Key.F2 };
                this.LocalizarProduto(this, eventArgs);
                e.Handled = true;
            }

        }

        public bool AceitarLeituraCartaoMagnetico()
        {
            // Card reads are accepted only while the identification field has keyboard focus, that
            // is while waiting for an item.
            return this.textBoxIdentificacaoItem.IsFocused;
        }
    }

    /// <summary>
    /// Which values are filled depends on DadoItemInformado; members not set by the raising handler
    /// keep their defaults.
    /// </summary>
    public class InformouDadosItemEventArgs
    {
        public object EntidadeItemVenda { get; set; }        
        
        public Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda TipoEntidadeItemVenda { get; set; }

        public double Quantidade { get; set; }

        public double PrecoUnitario { get; set; }

        /// <summary>
        /// Filled only by the unit-price event.
        /// </summary>
        public double PrecoUnitarioOriginal { get; set; }

        public double PrecoCusto { get; set; }

        /// <summary>
        /// Filled only by the total event.
        /// </summary>
        public double ValorTotal { get; set; }

        public bool PrecoEspecial { get; set; }

        /// <summary>
        /// Names the field whose confirmation raised the event.
        /// </summary>
        public CamposItemVenda DadoItemInformado { get; set; }

        public Melnorel.RenlaZa.Data.Enum.ModosIdentificacaoEntidadeItemVenda ModoIdentificacao { get; set; }
    }
}
