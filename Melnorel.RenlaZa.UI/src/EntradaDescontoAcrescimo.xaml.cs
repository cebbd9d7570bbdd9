/*
 * Modal window that hosts the discount/surcharge control for one sale and returns the entered
 * value. The constructor hands the sale to the control, resets its values and subscribes to its OK
 * and cancel events. OK copies ValorDesconto from the control and cancel sets it to 0, and both
 * close with a matching DialogResult. Key presses are routed through the control first, so its
 * numeric pad logic sees them before focused child elements do.
 */
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para EntradaDescontoAcrescimo.xaml
    /// </summary>
    public partial class EntradaDescontoAcrescimo : BaseWindow
    {
        #region Propriedades

        /// <summary>
        /// Obtém ou define o valor do desconto.
        /// </summary>
        public double ValorDesconto { get; set; }

        #endregion Propriedades

        #region Construtores

        /// <summary>
        /// Inicializa uma nova instância da classe EntradaDescontoAcrescimo.
        /// </summary>
        /// <param name="venda">Venda vigente.</param>
        public EntradaDescontoAcrescimo(Venda venda)
        {
            this.InitializeComponent();

            this.telaEntradaDescontoAcrescimo.Venda = venda;
            this.telaEntradaDescontoAcrescimo.ZerarValores();
            this.telaEntradaDescontoAcrescimo.eventoOK += new TelaEntradaDescontoAcrescimo.delegateEventoOK(telaEntradaDescontoAcrescimo_eventoOK);
            this.telaEntradaDescontoAcrescimo.eventoCancelar += new TelaEntradaDescontoAcrescimo.delegateEventoCancelar(telaEntradaDescontoAcrescimo_eventoCancelar);
        }

        #endregion Construtores

        #region Métodos de Eventos

        void telaEntradaDescontoAcrescimo_eventoCancelar()
        {
            this.ValorDesconto = 0;
            this.DialogResult = false;
            this.Close();
        }

        void telaEntradaDescontoAcrescimo_eventoOK()
        {
            this.ValorDesconto = this.telaEntradaDescontoAcrescimo.ValorDesconto;
            this.DialogResult = true;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Foca o campo de valor
            this.telaEntradaDescontoAcrescimo.FocarCampoValor();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //Para que o sistema não processe o mesmo evento duas vezes, no
            //caso da ActiveSource Window, envia para a tela processar.
            bool cancelEventArgs = false;

            // PreviewKeyDown tunnels from the window downward, so the window sees the key before
            // the focused element. When TratarTeclaPressionada returns true, cancelEventArgs
            // decides whether the key is marked handled and stops there; when it returns false,
            // Handled is left as it was and the key routes on.
            if (this.telaEntradaDescontoAcrescimo.TratarTeclaPressionada(e,
                e.KeyboardDevice.ActiveSource,
                ref cancelEventArgs))
            {
                e.Handled = cancelEventArgs;
            }
        }

        /// <summary>
        /// Every key release goes to the control with its modifiers, whether or not the matching
        /// key down was handled.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            //Verifica se deve liberar qualquer tecla utilizada no pad numerico
           this.telaEntradaDescontoAcrescimo.LiberarBotaoTecladoNumerico(e.Key, e.KeyboardDevice.Modifiers);
        }

        #endregion Métodos de Eventos
    }
}
