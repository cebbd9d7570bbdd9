/*
 * Edits the unit price of a pending fuelling and recomputes its total and its discount or
 * surcharge. AtribuirValores must run first, because it stores the fuelling and quantity that
 * CalcularNovoValorTotal uses, fills the read-only fields and focuses the new-price box. Each
 * recalculation publishes ValorDescontoAcrescimo and ValorTotal for the host and rewrites both
 * new-value boxes.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaAlteracaoAbastecimentPendente.xaml
    /// </summary>
    public partial class TelaAlteracaoAbastecimentPendente : UserControl
    {
        AbastecimentoPendente abastecimentoPendente;
        /// <summary>
        /// Passed by ref to AcertarValoresVenda, so an adjusted quantity is kept for later
        /// recalculations.
        /// </summary>
        private double qtdCalculada = 0;

        /// <summary>
        /// Set by CalcularNovoValorTotal: positive for a discount, negative for a surcharge.
        /// </summary>
        public double ValorDescontoAcrescimo
        {
            get;
            set;
        }

        public double ValorTotal
        {
            get;
            set;
        }

        public BotoesOKCancelar BarraBotoesOkCancelar
        {
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }

        public InfoTextBox TextBoxNovoPrecoUnitario
        {
            get { return textBoxNovoPrecoUnitario; }
            set { textBoxNovoPrecoUnitario = value; }
        }

        public InfoTextBox TextBoxNovoValorTotal
        {
            get { return textBoxNovoValorTotal; }
            set { textBoxNovoValorTotal = value; }
        }

        public TelaAlteracaoAbastecimentPendente()
        {
            InitializeComponent();
        }

        public void AtribuirValores(AbastecimentoPendente abastecimento, double _qtdCalculada)
        {
            abastecimentoPendente = abastecimento;
            qtdCalculada = _qtdCalculada;

            textBoxCodigoBico.Text = abastecimento.Bico.BicoFormatado;
            textBoxCombustivel.Text = abastecimento.Descricao;
            // The unit abbreviation comes from the fuel type when the fuelling has a fuel,
            // otherwise from its product.
            textBlockQuantidade.Text = String.Format("Quantidade ({0})", abastecimento.Combustivel != null ? abastecimento.Combustivel.Tipo.SiglaUnidadeMedida : abastecimento.Produto.SiglaUnidadeMedida);
            textBoxQtd.Text = qtdCalculada.ToString("0.000");

            textBoxValorAbastecimento.Text = abastecimento.ValorTotal.ToString("0.00");

            // The decimal count follows the nozzle. For example, 3 decimals build the format
            // "0.000".
            textBoxEncerrante.Text = abastecimento.EncerranteFinal.ToString("0." + new String('0', abastecimento.Bico.NumeroCasasDecimaisEncerrante));

            textBoxPrecoUnitario.Text = abastecimento.PrecoUnitario.ToString("0.000");

            textBoxNovoPrecoUnitario.Text = abastecimento.PrecoUnitario.ToString("0.000");

            textBoxNovoValorTotal.Text = abastecimento.ValorTotal.ToString("0.00");

            // Selecting the price text lets the first keystroke replace it.
            textBoxNovoPrecoUnitario.SelectAll();

            FocusHelper.Focus(textBoxNovoPrecoUnitario);
        }

        /// <summary>
        /// Recalculates before focus leaves, so the total box is current by the time the user
        /// reaches it.
        /// </summary>
        private void textBoxPrecoCliente_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CalcularNovoValorTotal();
        }

        private void textBoxNovoValorTotal_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        public void CalcularNovoValorTotal()
        {
            double novoPrecoUnitario = Util.ToDouble(textBoxNovoPrecoUnitario.Text);

            // The total comes from the quantity and the new price, with rounding applied only if
            // the system requires it for pending-fuelling items.
            double novoValorTotalItem = Business.Venda.CalcularValorTotalItem(qtdCalculada, novoPrecoUnitario, Business.Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.AbastecimentoPendente, false));

            double descontoAcrescimoCalculadoItem = 0;
            // Defaults used if AcertarValoresVenda leaves the ref values unchanged: no adjustment,
            // treated as a discount.
            TiposDescontoAcrescimo tipoDescontoAcrescimoCalculado = TiposDescontoAcrescimo.Desconto;
            // Gets both the original and the new unit price and returns the adjustment amount and
            // its type through the ref arguments.
            Business.Venda.AcertarValoresVenda(TiposEntidadeItemVenda.AbastecimentoPendente, (Object)abastecimentoPendente, novoValorTotalItem, abastecimentoPendente.PrecoUnitario, novoPrecoUnitario, ref qtdCalculada, ref descontoAcrescimoCalculadoItem, ref tipoDescontoAcrescimoCalculado);

            // Folds the type into the sign. A surcharge of 1.50 is stored as -1.50, and a discount
            // of 1.50 stays 1.50.
            if (tipoDescontoAcrescimoCalculado == TiposDescontoAcrescimo.Acrescimo)
                descontoAcrescimoCalculadoItem *= -1;

            ValorDescontoAcrescimo = descontoAcrescimoCalculadoItem;
            ValorTotal = novoValorTotalItem;

            textBoxNovoValorTotal.Text = novoValorTotalItem.ToString("0.00");
            // Writes the parsed price back with three decimals, so the box shows the value
            // actually used.
            textBoxNovoPrecoUnitario.Text = novoPrecoUnitario.ToString("0.000");
        }
    }
}
