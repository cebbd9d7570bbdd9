/*
 * Asks how the change from a sale, payment or receipt is split across payment forms and exposes
 * the resulting list. The constructor derives three flags from the operation's payments: any
 * freight-letter payment, any cash payment, and cash only. It passes the change total to the
 * screen. On Loaded the flags and operation type go to PrepararTela. The screen's closing event
 * supplies the list and closes the dialog with true, and its cancel event closes it with false.
 * Key events are forwarded to the screen, with a guard against handling a key press twice.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para InformeTroco.xaml
    /// </summary>
    public partial class InformeTroco : BaseWindow
    {
        TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco; // tipo da opearação que gerou o troco
        public List<ValorFormaTroco> ValoresFormasTroco { get { return valoresFormasTroco; } } // lista com os valores das formas de pagamento usadas como troco
        /// <summary>
        /// Stays null until the screen raises its closing event, so it is null after a cancel.
        /// </summary>
        List<ValorFormaTroco> valoresFormasTroco = null;

        /// <summary>
        /// Informar se dentre os pagamentos existe Carta Frete
        /// </summary>
        bool operacaoPossuiPgtoCartaFrete = false;

        /// <summary>
        /// Informar se dentre os pagamentos existe algum pagamento em dinheiro
        /// </summary>
        bool operacaoPossuiPgtoDinheiro = false;

        /// <summary>
        /// Informar se TODOS os pagamentos são em dinheiro
        /// </summary>
        bool operacaoPossuiApenasPgtoDinheiro = false;

        bool desconsiderarTeclaPressionada = false;

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="_tipoOperacaoGeradoraTroco">Tipo da opearação que gerou o troco (Venda, Pagamento ou Recebimento)</param>        
        /// <param name="_valorTotalTroco">Valor total do troco</param>
        public InformeTroco(TiposOperacaoGeradoraTroco _tipoOperacaoGeradoraTroco, List<Pagamento> pagamentosOperacao, double _valorTotalTroco)
        {
            InitializeComponent();
            tipoOperacaoGeradoraTroco = _tipoOperacaoGeradoraTroco;

            // Payments with no FormaPagamento are ignored by all three checks. Cash only requires
            // at least one cash payment and no non-cash one. For example, cash plus a freight
            // letter sets the first two flags but not the third, and an empty list leaves all
            // three false.
            operacaoPossuiPgtoCartaFrete = pagamentosOperacao.Any(p => p.FormaPagamento != null && p.FormaPagamento.Classe == ClassesFormaPagamento.CartaFrete);
            operacaoPossuiPgtoDinheiro = pagamentosOperacao.Any(p => p.FormaPagamento != null && p.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro);
            operacaoPossuiApenasPgtoDinheiro = operacaoPossuiPgtoDinheiro && !pagamentosOperacao.Any(p => p.FormaPagamento != null && p.FormaPagamento.Classe != ClassesFormaPagamento.Dinheiro);

            telaInformeTroco.ValorTotalTroco = _valorTotalTroco;
            telaInformeTroco.eventoCancelar += new TelaInformeTroco.delegateEventoCancelar(telaInformeTroco_eventoCancelar);
            telaInformeTroco.eventoEncerramentoInformeTroco += new TelaInformeTroco.delegateEventoEncerramentoInformeTroco(telaInformeTroco_eventoEncerramentoInformeTroco);            
        }

        void telaInformeTroco_eventoEncerramentoInformeTroco(List<ValorFormaTroco> _valoresFormasTroco)
        {
            valoresFormasTroco = _valoresFormasTroco;
            // Stores the list before closing, so ValoresFormasTroco is filled when ShowDialog
            // returns true.
            this.DialogResult = true;
        }

        void telaInformeTroco_eventoCancelar()
        {
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor, after the window and its user control
            // exist.
            telaInformeTroco.PrepararTela(tipoOperacaoGeradoraTroco, operacaoPossuiPgtoCartaFrete, operacaoPossuiPgtoDinheiro, operacaoPossuiApenasPgtoDinheiro);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // correção ao digitar enter, pois dispara desta janela e da janela anterior (Informe valor de pago)
            // esta condição deve ser feita antes dde identificar se a tecla foi tratada pela janela, e dispara ultima
            if (desconsiderarTeclaPressionada)
            {
                return;
            }

            // While this handler runs, any nested PreviewKeyDown that reaches the window returns
            // at once. A key forwarded during TratarTeclaPressionada is therefore processed only
            // once.
            desconsiderarTeclaPressionada = true;

            bool tratarTecla = false;
            if (telaInformeTroco.TratarTeclaPressionada(e, e.KeyboardDevice.ActiveSource, ref tratarTecla))
            {
                // Handled is changed only when the screen reports the key as recognised, and then
                // takes the screen's own decision.
                e.Handled = tratarTecla;
            }

            desconsiderarTeclaPressionada = false;
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Key releases go to the screen together with the modifiers held, so it can release
            // the on-screen numeric keypad button.
            telaInformeTroco.LiberarBotaoTecladoNumerico(e.Key, e.KeyboardDevice.Modifiers);
        }
    }
}
