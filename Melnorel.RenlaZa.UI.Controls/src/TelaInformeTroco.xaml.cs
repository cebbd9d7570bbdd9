/*
 * Lets the user split the amount in ValorTotalTroco among the forms of FormasTroco (Dinheiro,
 * ChequeProprio, ChequeTerceiro, Haver), typing each value on tecladoNumerico and confirming it
 * with a button or F1–F4. PrepararTela must run after ValorTotalTroco is set. It enables the
 * buttons for the operation type and profile settings, resets the list and draws the first
 * balance. Each confirmation goes through atualizarValores, which adds the entry, recomputes
 * totals and merges entries per form. It then rejects an overshoot, suggests the remaining
 * balance, or raises eventoEncerramentoInformeTroco when the balance reaches exactly zero. Esc or
 * Cancelar either undoes all entries or raises eventoCancelar. The emProcessamento flag blocks a
 * second handler from starting while one is still running.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using static Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaInformeTroco.xaml
    /// </summary>
    public partial class TelaInformeTroco : UserControl
    {
        /// <summary>
        /// Raised by buttonCancelar_Click only when no value has been entered yet, so the host can
        /// close the whole screen.
        /// </summary>
        public delegate void delegateEventoCancelar();
        public event delegateEventoCancelar eventoCancelar;
        /// <summary>
        /// Raised by atualizarValores once the entered values add up exactly to ValorTotalTroco;
        /// the list passed holds one merged entry per form.
        /// </summary>
        public delegate void delegateEventoEncerramentoInformeTroco(List<ValorFormaTroco> valoresFormasTroco);
        public event delegateEventoEncerramentoInformeTroco eventoEncerramentoInformeTroco;

        /// <summary>
        /// Read by PrepararTela for the first suggestion and the total display, so it has to be
        /// assigned before PrepararTela is called.
        /// </summary>
        public double ValorTotalTroco { get; set; }

        /// <summary>
        /// Entries entered so far. After each atualizarValores call it holds at most one entry per
        /// form, because it is replaced by the merged list.
        /// </summary>
        private List<ValorFormaTroco> valoresFormasTroco;

        TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco;

        /// <summary>
        /// Re-entrancy flag set by every click handler on entry and cleared on every exit path,
        /// including early returns.
        /// </summary>
        private bool emProcessamento { get; set; }

        public TelaInformeTroco()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Saved by PrepararTela and read later by buttonTrocoChequeProprio_Click and
        /// buttonTrocoHaver_Click to decide whether extra authorization or a profile check is
        /// needed.
        /// </summary>
        bool operacaoPossuiPgtoDinheiro = false;
        bool operacaoPossuiApenasPgtoDinheiro = false;

        /// <summary>
        /// Each call restarts the screen: it sets button availability, suggests the full amount on
        /// the keypad and clears earlier entries. If ValorTotalTroco is 0, the initial
        /// atualizarValores call finds a zero balance and raises eventoEncerramentoInformeTroco at
        /// once with an empty list.
        /// </summary>
        public void PrepararTela(TiposOperacaoGeradoraTroco _tipoOperacaoGeradoraTroco, bool _operacaoPossuiPgtoCartaFrete, bool _operacaoPossuiPgtoDinheiro, bool _operacaoPossuiApenasPgtoDinheiro)
        {
            operacaoPossuiPgtoDinheiro = _operacaoPossuiPgtoDinheiro;

            tipoOperacaoGeradoraTroco = _tipoOperacaoGeradoraTroco;

            operacaoPossuiApenasPgtoDinheiro = _operacaoPossuiApenasPgtoDinheiro;

            // For a payment-form exchange, the cheque buttons depend only on their profile flags
            // ("s" enables them), cash is always offered and Haver is hidden.
            if (tipoOperacaoGeradoraTroco == TiposOperacaoGeradoraTroco.TrocaFormaPagamento)
            {
                buttonTrocoChequeProprio.IsEnabled = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocaFormaPagChequeToChequeProprio) == "s";
                buttonTrocoChequeTerceiros.IsEnabled = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocaFormaPagChequeToChequeTerceiro) == "s";

                //Troca de forma de pagamento não pode usar troco em 'Haver', simplesmente porque a abertura de 'Haver' nada mais é do que a troca de Formas de Pagto
                buttonTrocoDinheiro.IsEnabled = true;
                buttonTrocoDinheiro.Visibility = System.Windows.Visibility.Visible;
                buttonTrocoHaver.IsEnabled = false;
                buttonTrocoHaver.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                buttonTrocoDinheiro.IsEnabled = true;
                buttonTrocoDinheiro.Visibility = System.Windows.Visibility.Visible;
                buttonTrocoHaver.IsEnabled = true;
                buttonTrocoHaver.Visibility = System.Windows.Visibility.Visible;
                // When the operation was paid only in cash, the third-party cheque option is
                // always disabled. Own cheque is enabled only in a Sangria whose
                // HabilitarChequeProprioCompradoDinheiro profile is above 0, and in that case cash
                // itself is disabled.
                if (_operacaoPossuiApenasPgtoDinheiro)
                {
                    buttonTrocoChequeTerceiros.IsEnabled = false;
                    if (tipoOperacaoGeradoraTroco == TiposOperacaoGeradoraTroco.Sangria)
                    {
                        buttonTrocoDinheiro.IsEnabled = false;
                        buttonTrocoChequeProprio.IsEnabled = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarChequeProprioCompradoDinheiro).ToInt32() > 0;
                    }
                    else
                        buttonTrocoChequeProprio.IsEnabled = false;
                }
                else
                {
                    // For mixed payments that include a carta frete payment, each cheque button
                    // follows its own profile flag; otherwise both cheque buttons are enabled.
                    if (_operacaoPossuiPgtoCartaFrete)
                    {
                        buttonTrocoChequeTerceiros.IsEnabled = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoCartaFreteChequeTerceiro) == "s";
                        buttonTrocoChequeProprio.IsEnabled = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoCartaFreteChequeProprio) == "s";
                    }
                    else
                    {
                        buttonTrocoChequeTerceiros.IsEnabled = true;
                        buttonTrocoChequeProprio.IsEnabled = true;
                    }
                }
            }

            tecladoNumerico.SugerirValor(this.ValorTotalTroco);
            tecladoNumerico.HabilitarDigitacao();

            // The list is created here, so the click handlers and atualizarValores assume
            // PrepararTela has already run.
            valoresFormasTroco = new List<ValorFormaTroco>();
            textBlockTotalTroco.Text = this.ValorTotalTroco.ToString("c");
            // A zero value adds nothing, so this call only draws the totals and balance for the
            // empty list.
            atualizarValores(FormasTroco.Dinheiro, 0);
        }

        #region Controle das teclas do PDV

        public void LiberarBotaoTecladoNumerico(System.Windows.Input.Key key, ModifierKeys modifierKeys)
        {
            tecladoNumerico.LiberarBotaoTecladoNumerico(key, modifierKeys);
        }

        /// <summary>
        /// Returns true when this screen consumed the key and false to pass it on. The handled flag
        /// is set to true only for Esc and F1–F4, not for keys used by the numeric keypad.
        /// </summary>
        public bool TratarTeclaPressionada(KeyEventArgs keyEventArgs, PresentationSource presentationSource, ref bool handled)
        {
            handled = false;

            System.Windows.Input.Key k = keyEventArgs.Key;

            #region Esc - Cancelar Informe de Troco

            if ((keyEventArgs.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None) &&
                (keyEventArgs.Key == System.Windows.Input.Key.Escape)
               )
            {
                handled = true;
                buttonCancelar_Click(this, null);
                return true;
            }

            #endregion

            #region F1 - Forma Pagamento em Dinheiro

            // Each F-key shortcut fires only when its button is both visible and enabled, so the
            // keyboard offers exactly what the mouse does under the availability set in
            // PrepararTela.
            if (keyEventArgs.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None &&
                keyEventArgs.Key == System.Windows.Input.Key.F1 &&
                buttonTrocoDinheiro.Visibility == Visibility.Visible &&
                buttonTrocoDinheiro.IsEnabled)
            {
                handled = true;
                this.buttonTrocoDinheiro_Click(this, null);
                return true;
            }

            #endregion

            #region F2 - Forma Pagamento em Cheque Próprio

            if (keyEventArgs.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None &&
                keyEventArgs.Key == System.Windows.Input.Key.F2 &&
                buttonTrocoChequeProprio.Visibility == Visibility.Visible &&
                buttonTrocoChequeProprio.IsEnabled)
            {
                handled = true;
                this.buttonTrocoChequeProprio_Click(this, null);
                return true;
            }

            #endregion

            #region F3 - Forma Pagamento em Cheque de Terceiro

            if (keyEventArgs.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None &&
                keyEventArgs.Key == System.Windows.Input.Key.F3 &&
                buttonTrocoChequeTerceiros.Visibility == Visibility.Visible &&
                buttonTrocoChequeTerceiros.IsEnabled)
            {
                handled = true;
                this.buttonTrocoChequeTerceiros_Click(this, null);
                return true;
            }

            #endregion

            #region F4 - Forma Pagamento em Haver

            if (keyEventArgs.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None &&
                keyEventArgs.Key == System.Windows.Input.Key.F4 &&
                buttonTrocoHaver.Visibility == Visibility.Visible &&
                buttonTrocoHaver.IsEnabled)
            {
                handled = true;
                this.buttonTrocoHaver_Click(this, null);
                return true;
            }

            #endregion

            #region Teclado numérico

            // Keys accepted by the keypad, plus Back and Delete, are kept from the PDV even when
            // the keypad did not process them; focus is returned to the keypad if it had lost it.
            if ((tecladoNumerico.TratarTeclaTecladoNumerico(k, keyEventArgs.KeyboardDevice.Modifiers, presentationSource) == true) ||
                (k == System.Windows.Input.Key.Back) || (k == System.Windows.Input.Key.Delete))
            {
                if (tecladoNumerico.IsFocused() == false)
                {
                    tecladoNumerico.HabilitarDigitacao();
                }

                return true; //Trata a tecla e não deixa ela passar
            }

            #endregion

            return false; //Repassa para o PDV
        }

        #endregion

        #region Processadores de eventos

        /// <summary>
        /// With entries present, this acts as undo (the button text is "Desfazer") and clears every
        /// entry at once; with no entries it cancels the whole screen.
        /// </summary>
        private void buttonCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (emProcessamento) return;

            emProcessamento = true;

            buttonCancelar.IsEnabled = false;

            if (valoresFormasTroco.Count > 0)
            {
                //Limpa os valores informados e reinicia o processo
                valoresFormasTroco.Clear();
                atualizarValores(FormasTroco.Dinheiro, 0);

                emProcessamento = false;
                buttonCancelar.IsEnabled = true;
            }
            else
            {
                //Cancela toda a tela de informe de troco
                eventoCancelar();

                emProcessamento = false;
                buttonCancelar.IsEnabled = true;
            }
        }
        private void buttonTrocoDinheiro_Click(object sender, RoutedEventArgs e)
        {
            if (emProcessamento) return;

            emProcessamento = true;

            buttonTrocoDinheiro.IsEnabled = false;
            // Reads the current keypad text as the value; a value of 0 or less is ignored by
            // atualizarValores apart from redrawing.
            atualizarValores(FormasTroco.Dinheiro, Util.ToDouble(tecladoNumerico.ValorInformado));

            emProcessamento = false;
            buttonTrocoDinheiro.IsEnabled = true;
        }

        /// <summary>
        /// The own-cheque button and F2 both come here. In a Sangria that included cash, the
        /// profile value selects the rule: 0 refuses the operation, 4 needs no password, 1 asks for
        /// a Caixa, 3 for Financeiro and any other value for a Supervisor. Example: a value of 2
        /// requires Supervisor credentials.
        /// </summary>
        private void buttonTrocoChequeProprio_Click(object sender, RoutedEventArgs e)
        {
            if (emProcessamento) return;

            emProcessamento = true;

            buttonTrocoChequeProprio.IsEnabled = false;

            //Exige autorização (segundo os criterios existentes para o caso) para a troca de dinheiro (ou parte dele) em cheque (proprio)
            if (tipoOperacaoGeradoraTroco == TiposOperacaoGeradoraTroco.Sangria && operacaoPossuiPgtoDinheiro)
            {
                int perfilLiberacaoCheque = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarChequeProprioCompradoDinheiro).ToInt32();
                if (perfilLiberacaoCheque == 0)
                {
                    ComunicacaoUsuario.ApresentarMensagemOK("A troca de dinheiro por Cheque Troco (próprio) não está autorizada.", TiposMensagem.Aviso);
                    emProcessamento = false;
                    buttonTrocoChequeProprio.IsEnabled = true;
                    return;
                }

                if (perfilLiberacaoCheque != 4) //autorizacao automatica, sem senhas
                {
                    PapeisUsuario papelUsuarioAutorizado = PapeisUsuario.Supervisor;
                    if (perfilLiberacaoCheque == 1) papelUsuarioAutorizado = PapeisUsuario.Caixa;
                    else if (perfilLiberacaoCheque == 3) papelUsuarioAutorizado = PapeisUsuario.Financeiro;

                    Data.Usuario usuarioAutorizado = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Troca de dinheiro por Cheque Troco (próprio)", papelUsuarioAutorizado);
                    // A null user means authorization was not granted, so nothing is added and the
                    // button is restored.
                    if (usuarioAutorizado == null)
                    {
                        emProcessamento = false;
                        buttonTrocoChequeProprio.IsEnabled = true;
                        return;
                    }
                    // The authorizing user's Id is written to the audit trail before the value is
                    // added.
                    Business.Auditoria.Registrar("Autorizada troca de forma de pagamento 'Dinheiro' por 'Cheque Troco (próprio)' através da senha de usuário autorizado", OperacoesTrilhaAuditoria.TrocaConclusaoFormasPagtoSangriaQuitacaoCr, usuarioAutorizado.Id);
                }
            }

            atualizarValores(FormasTroco.ChequeProprio, Util.ToDouble(tecladoNumerico.ValorInformado));

            emProcessamento = false;
            buttonTrocoChequeProprio.IsEnabled = true;
        }

        private void buttonTrocoChequeTerceiros_Click(object sender, RoutedEventArgs e)
        {
            if (emProcessamento) return;

            emProcessamento = true;

            buttonTrocoChequeTerceiros.IsEnabled = false;
            atualizarValores(FormasTroco.ChequeTerceiro, Util.ToDouble(tecladoNumerico.ValorInformado));

            emProcessamento = false;
            buttonTrocoChequeTerceiros.IsEnabled = true;
        }

        /// <summary>
        /// Haver is accepted only when a sale has started or a payment-form exchange is in
        /// progress. The active operation must have a client with Id &gt; 0. In an exchange that
        /// included cash, the PermitirTrocaDinheiroHaver profile must also be "s". Each failed
        /// check shows a warning and restores the button.
        /// </summary>
        private void buttonTrocoHaver_Click(object sender, RoutedEventArgs e)
        {
            if (emProcessamento) return;

            emProcessamento = true;

            buttonTrocoHaver.IsEnabled = false;

            if ((Business.PDV.VendaAtual == null || !Business.PDV.VendaAtual.Iniciada) && (Business.PDV.TrocaFormasPgtoAtual == null))
            {
                ComunicacaoUsuario.ApresentarMensagemOK("O troco em Haver só pode ser usado em vendas e em trocas de formas de pagamento", TiposMensagem.Aviso);
                emProcessamento = false;
                buttonTrocoHaver.IsEnabled = true;
                return;
            }

            // A started sale is checked for a client first; an exchange in progress is checked
            // separately below, so both are validated when both exist.
            if ((Business.PDV.VendaAtual != null && Business.PDV.VendaAtual.Iniciada) && (Business.PDV.VendaAtual.Cliente == null || !(Business.PDV.VendaAtual.Cliente.Id > 0)))
            {
                ComunicacaoUsuario.ApresentarMensagemOK("O troco em Haver não poderá ser usado, pois o cliente não foi identificado no início da venda", TiposMensagem.Aviso);
                emProcessamento = false;
                buttonTrocoHaver.IsEnabled = true;
                return;
            }

            if ((Business.PDV.TrocaFormasPgtoAtual != null) && (Business.PDV.TrocaFormasPgtoAtual.Cliente == null || !(Business.PDV.TrocaFormasPgtoAtual.Cliente.Id > 0)))
            {
                ComunicacaoUsuario.ApresentarMensagemOK("O troco em Haver não poderá ser usado, pois o cliente não foi identificado no início da operação", TiposMensagem.Aviso);
                emProcessamento = false;
                buttonTrocoHaver.IsEnabled = true;
                return;
            }

            if (Business.PDV.TrocaFormasPgtoAtual != null && operacaoPossuiPgtoDinheiro && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirTrocaDinheiroHaver) != "s")
            {
                ComunicacaoUsuario.ApresentarMensagemOK("A troca de dinheiro por 'Haver' não está autorizada", TiposMensagem.Aviso);
                emProcessamento = false;
                buttonTrocoHaver.IsEnabled = true;
                return;
            }

            atualizarValores(FormasTroco.Haver, Util.ToDouble(tecladoNumerico.ValorInformado));

            emProcessamento = false;
            buttonTrocoHaver.IsEnabled = true;
        }

        #endregion Processadores de eventos

        /// <summary>
        /// Adds a positive value for the given form, recomputes and shows totals, then acts on the
        /// balance. Example with ValorTotalTroco 50: adding Dinheiro 20 gives a balance of 30,
        /// which is suggested on the keypad. Adding ChequeTerceiro 30 then gives a balance of 0 and
        /// raises the closing event.
        /// </summary>
        private void atualizarValores(FormasTroco formaTroco, double valorTroco)
        {
            #region Incorpora o valor informado a lista

            // A copy taken before the addition, kept so an overshoot can be rolled back to the
            // previous entries.
            var valoresFormasTrocoAnteriores = new List<ValorFormaTroco>(valoresFormasTroco);
            if (valorTroco > 0) valoresFormasTroco.Add(new ValorFormaTroco { Forma = formaTroco, Valor = valorTroco });

            #endregion

            #region Calcula e exibe os valores

            // The running sum is rounded to 2 decimals at each step so double arithmetic does not
            // leave a tiny nonzero balance that would block the exact-zero check.
            double valoresFormasTrocoTotal = 0.00;
            foreach (var item in valoresFormasTroco)
                valoresFormasTrocoTotal = Math.Round(valoresFormasTrocoTotal + item.Valor, 2);

            var saldoTroco = Math.Round(this.ValorTotalTroco - valoresFormasTrocoTotal, 2);
            this.textBlockSaldoTroco.Text = saldoTroco.ToString("c");
            this.textBlockValorAtribuidoTiposTroco.Text = valoresFormasTrocoTotal.ToString("c");

            // The empty list hides the forms panel and turns the cancel button into a full cancel;
            // any entry turns it into "Desfazer".
            if (valoresFormasTroco.IsNullOrEmpty())
            {
                borderTiposTroco.Visibility = Visibility.Collapsed;
                textBlockButtonCancelar.Text = "Cancelar";
            }
            else
            {
                borderTiposTroco.Visibility = Visibility.Visible;
                textBlockButtonCancelar.Text = "Desfazer";
            }

            //Sumariza os itens do troco em um unico item por tipo e apresenta no grid
            valoresFormasTroco = sumarizarValoresTrocoPorForma(valoresFormasTroco);

            // The grid is bound to the merged list that replaced valoresFormasTroco, so it shows
            // one row per form.
            dataGridTiposTroco.ItemsSource = valoresFormasTroco;
            dataGridTiposTroco.Items.Refresh();
            // With two or more rows the grid scrolls to the last row and the totals panel moves
            // up; otherwise the panel keeps its larger top margin.
            if ((dataGridTiposTroco.Items != null) && (dataGridTiposTroco.Items.Count > 1))
            {
                dataGridTiposTroco.ScrollIntoView(this.dataGridTiposTroco.Items[this.dataGridTiposTroco.Items.Count - 1]);
                borderValoresFormasTroco.Margin = new Thickness(0, 2, 15, 0);
            }
            else
                borderValoresFormasTroco.Margin = new Thickness(0, 45, 15, 0);

            // Runs before the balance checks below, so the refreshed totals are on screen before a
            // warning or the closing event.
            UIFunctions.ForcarAtualizacaoTela(this);

            #endregion

            #region Verifica o estado e eventualmente conclui a tela de informe de troco

            // Overshoot: with a balance of 30, entering 40 gives -10. The warning is shown, the
            // earlier entries are restored, and a zero-value recursive call redraws the state with
            // a balance of 30.
            if (saldoTroco < 0)
            {
                ComunicacaoUsuario.ApresentarMensagemOK("A soma das formas de troco não pode ultrapassar o valor total do troco", TiposMensagem.Aviso);
                valoresFormasTroco = valoresFormasTrocoAnteriores;
                atualizarValores(FormasTroco.Dinheiro, 0);
            }
            else if (saldoTroco > 0)
            {
                // A positive balance is pre-filled on the keypad so the next confirmation can use
                // exactly what remains.
                tecladoNumerico.SugerirValor(saldoTroco);
                tecladoNumerico.HabilitarDigitacao();
            }
            else eventoEncerramentoInformeTroco(valoresFormasTroco);

            #endregion
        }

        /// <summary>
        /// Merges entries by form, summing with 2-decimal rounding. Example: Dinheiro 10, Haver 5
        /// and Dinheiro 7.5 become Dinheiro 17.5 and Haver 5.
        /// </summary>
        private List<ValorFormaTroco> sumarizarValoresTrocoPorForma(List<ValorFormaTroco> valoresFormasTroco)
        {
            //Sumariza os valores por formas de troco
            Dictionary<FormasTroco, double> dicValoresFormasTroco = new Dictionary<FormasTroco, double>();
            foreach (var item in valoresFormasTroco)
            {
                if (!dicValoresFormasTroco.ContainsKey(item.Forma)) dicValoresFormasTroco.Add(item.Forma, 0.00);
                dicValoresFormasTroco[item.Forma] = Math.Round(dicValoresFormasTroco[item.Forma] + item.Valor, 2);
            }

            List<ValorFormaTroco> valoresFormasTrocoPorForma = new List<ValorFormaTroco>();
            foreach (var item in dicValoresFormasTroco)
                valoresFormasTrocoPorForma.Add(new ValorFormaTroco { Forma = item.Key, Valor = item.Value });

            return valoresFormasTrocoPorForma;
        }

        /// <summary>
        /// Focus is never allowed to stay on the grid. The focus change is cancelled and keypad
        /// typing is re-enabled at Render priority, after the current input processing finishes.
        /// </summary>
        private void dataGridTiposTroco_PreviewGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            e.Handled = true;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render,
                   new Action(() => acertarFocoTelaPagamento()));
        }

        /// <summary>
        /// A selection change also hands focus back to the keypad, so typed digits keep reaching
        /// tecladoNumerico.
        /// </summary>
        private void dataGridTiposTroco_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render,
                   new Action(() => acertarFocoTelaPagamento()));
        }

        private void acertarFocoTelaPagamento()
        {
            tecladoNumerico.HabilitarDigitacao();
        }
    }
}
