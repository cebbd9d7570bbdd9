/*
 * Exposes the totals, the payment-value box, the receipt and refund labels, and the panels of a
 * settlement-information screen, so host code can fill them in and show or hide them. The
 * control's only behaviour of its own is moving focus to the payment-value box when it loads.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaInformacoesQuitacao.xaml
    /// </summary>
    public partial class TelaInformacoesQuitacao : UserControl
    {
        //---------------------------------------------------------------------------------
        public BotoesOKCancelar BarraBotoesOKCancelar
        {
            // Each setter only swaps the generated field reference. The element actually shown in
            // the visual tree does not change, so assigning through a setter does not replace what
            // the user sees.
            get { return barraBotoesOKCancelar; }
            set { barraBotoesOKCancelar = value; }
        }
        /// <summary>
        /// The three total boxes and the payment box are handed out as InfoTextBox instances, so
        /// the host reads and writes their values directly.
        /// </summary>
        public InfoTextBox TextBoxTotalNotas
        {
            get { return textBoxTotalNotas; }
            set { textBoxTotalNotas = value; }
        }
        public InfoTextBox TextBoxTotalHaver
        {
            get { return textBoxTotalHaver; }
            set { textBoxTotalHaver = value; }
        }
        public InfoTextBox TextBoxTotalPagar
        {
            get { return textBoxTotalPagar; }
            set { textBoxTotalPagar = value; }
        }
        public InfoTextBox TextBoxValorPagamento
        {
            get { return textBoxValorPagamento; }
            set { textBoxValorPagamento = value; }
        }
        /// <summary>
        /// The receipt and refund captions are separate blocks, so the host can show the wording
        /// that matches the direction of the payment.
        /// </summary>
        public TextBlock TextBlockPagtoRecebimento
        {
            get { return textBlockPgtoRecebimento; }
            set { textBlockPgtoRecebimento = value; }
        }
        public TextBlock TextBlockPagtoDevolucao
        {
            get { return textBlockPagamentoDevolucao; }
            set { textBlockPagamentoDevolucao = value; }
        }
        /// <summary>
        /// The panels are exposed so the host can collapse the rows that do not apply to the
        /// current settlement.
        /// </summary>
        public StackPanel StackPanelValorPagamento
        {
            get { return stackPanelValorPagamento; }
            set { stackPanelValorPagamento = value; }
        }
        public StackPanel StackPanelValorHaveres
        {
            get { return stackPanelHaver; }
            set { stackPanelHaver = value; }
        }
        public StackPanel StackPanelValorNotas
        {
            get { return stackPanelNotas; }
            set { stackPanelNotas = value; }
        }
        public StackPanel StackPanelValorAPagarReceber
        {
            get { return stackPanelValorAPagarReceber; }
            set { stackPanelValorAPagarReceber = value; }
        }

        public TelaInformacoesQuitacao()
        {
            InitializeComponent();
        }

        //---------------------------------------------------------------------------------
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus goes to the payment value because it is the one field the user is expected to
            // type into on this screen.
            FocusHelper.Focus(textBoxValorPagamento);
        }
    }
}
