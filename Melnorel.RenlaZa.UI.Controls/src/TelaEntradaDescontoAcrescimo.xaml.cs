/*
 * Lets the operator enter a discount on a sale, either as an amount or as a percentage of the
 * sale's net total. It shows the resulting percentage, amount and presumed net value, and raises
 * OK or Cancel for the hosting screen. Digits go into the embedded numeric keypad, and any change
 * there resets the calculation. The typed number is applied only when F1/F2 or the amount and
 * percentage buttons call AtualizarValores. Every applied value and every confirmation passes
 * through validarDescontoAcrescimo.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using System.Windows.Threading;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaEntradaDescontoAcrescimo.xaml
    /// </summary>
    public partial class TelaEntradaDescontoAcrescimo : UserControl
    {
        private List<ItemGridSelecao> opcoesListBox;
        /// <summary>
        /// Must be set before any value is applied or the keypad changes, because AtualizarValores
        /// and validarDescontoAcrescimo read its ValorTotalLiquido.
        /// </summary>
        public Venda Venda { get; set; }
        public TelaEntradaDescontoAcrescimo()
        {
            InitializeComponent();
            // Every edit of the typed number runs ZerarValores, so the displayed discount is
            // cleared until the operator applies the new number with F1/F2 or the buttons.
            tecladoNumerico.EventoAlterouValor += new TecladoNumericoComCaixaTexto.DelegateEventoAlterouValor(tecladoNumerico_EventoAlterouValor);
            ValorDesconto = 0;
        }

        private void tecladoNumerico_EventoAlterouValor()
        {
            ZerarValores();
        }

        /// <summary>
        /// Switches back to amount mode and recomputes with 0, which stores a zero discount, shows
        /// zero values and disables OK, then returns focus to the keypad. validarDescontoAcrescimo
        /// also calls it whenever it rejects a value.
        /// </summary>
        public void ZerarValores()
        {
            TipoCalculo = TiposCalculoDescontoAcrescimo.Valor;
            AtualizarValores(0);
            tecladoNumerico.HabilitarDigitacao();
        }


        public double ValorDesconto
        {
            get;
            set;
        }
        public double ValorLiquidoPresumido
        {
            get;
            set;
        }
        /// <summary>
        /// Chooses how AtualizarValores reads the entered number: Valor treats it as the amount,
        /// Percentual as a rate on the net total.
        /// </summary>
        public TiposCalculoDescontoAcrescimo TipoCalculo
        {
            get;
            set;
        }

        private void acatarSelecaoOpcaoGrid()
        {
            
        }
        public delegate void delegateEventoOK();
        /// <summary>
        /// Aciona o evento de OK na tela inteira
        /// </summary>
        public event delegateEventoOK eventoOK;
        private void barraBotoesOkCancelar_eventoCancelarClick()
        {
            eventoCancelar();
        }
        public delegate void delegateEventoCancelar();
        /// <summary>
        /// Aciona o evento de Cancelar na tela inteira
        /// </summary>
        public event delegateEventoCancelar eventoCancelar;
        private void barraBotoesOkCancelar_eventoOKClick()
        {
            // Checked again here because the stored value is what gets confirmed; a rejection
            // shows a message, zeroes the screen and keeps eventoOK from being raised.
            if (!validarDescontoAcrescimo(ValorDesconto))
                return;

            eventoOK();
        }

        /// <summary>
        /// Turns the entered number into both an amount and a percentage according to TipoCalculo,
        /// validates the amount, and only then stores it and refreshes the labels. In amount mode,
        /// 25.00 on a 200.00 sale gives 12.5%. When validation fails the method returns early, and
        /// the stored discount is the zero left by ZerarValores inside the validation, not the
        /// rejected value.
        /// </summary>
        public void AtualizarValores(double valorInformado)
        {
            double valorPercentual = 0;
            double valorDesconto = 0;
            if (TipoCalculo == TiposCalculoDescontoAcrescimo.Valor)
            {
                valorDesconto = valorInformado;
                valorPercentual = Math.Round(valorDesconto / Venda.ValorTotalLiquido * 100, 2);
            }
            else
            {
                valorPercentual = valorInformado;
                // The rate is applied as entered and only the amount is rounded: 12.5 on a 200.00
                // sale gives 25.00.
                valorDesconto = Math.Round(Venda.ValorTotalLiquido * valorPercentual / 100, 2);
            }

            if (!validarDescontoAcrescimo(valorDesconto))
                return;

            ValorDesconto = valorDesconto;
            textBlockValorVenda.Text = Venda.ValorTotalLiquido.ToString("c");
            textBlockTituloDescontoAcrescimo.Text = string.Format("Desconto ({0}%):", valorPercentual);
            textBlockValorDesconto.Text = ValorDesconto.ToString("c");
            ValorLiquidoPresumido = Math.Round(Venda.ValorTotalLiquido - ValorDesconto, 2);
            textBlockValorLiquido.Text = ValorLiquidoPresumido.ToString("c");

            // OK is offered only once a nonzero discount has been applied.
            if(ValorDesconto == 0)
                barraBotoesOkCancelar.HabilitarBotaoOK(false);
            else
                barraBotoesOkCancelar.HabilitarBotaoOK(true);
        }

        /// <summary>
        /// Rejects negative values and values above the sale's net total times the percentage read
        /// from the generic profile setting; a setting of 10 on a 200.00 sale allows at most 20.00.
        /// On rejection it alerts the operator and calls ZerarValores before returning false, so
        /// callers only need to stop.
        /// </summary>
        private bool validarDescontoAcrescimo(double valor)
        {
            //O valor do desconto deve ser maior que zero
            if (valor < 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O valor do desconto deve ser maior que 0 (zero)", TiposMensagem.Alerta);
                ZerarValores();
                return false;
            }

            //O desconto nao pode ultrapassar um percentual do valor da venda
            double percentualMaximoDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Melnorel.RenlaZa.Data.Enum.PerfisLogicos.PercentualMaximoDescontoOuAcrescimo));
            double valorMaximoDesconto = Math.Round(Venda.ValorTotalLiquido * Math.Round(percentualMaximoDesconto / 100, 2), 2);
            if (valor > valorMaximoDesconto)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor do desconto sobre o subtotal não pode ultrapassar {0}% do valor da venda ({1:c})", percentualMaximoDesconto, valorMaximoDesconto), TiposMensagem.Alerta);
                ZerarValores();
                return false;
            }
            return true;
        }

        public void FocarCampoValor()
        {
            tecladoNumerico.HabilitarDigitacao();
        }

        /// <summary>
        /// Tries keys in a fixed order: the OK/Cancel bar shortcuts, then unmodified Enter, then
        /// keypad keys with Back and Delete, then unmodified F1 and F2. Enter confirms only when a
        /// positive discount is stored and still passes validation; otherwise it falls through to
        /// the keypad. Keypad keys return true with handled left false, while F1 and F2 set handled
        /// but return false.
        /// </summary>
        public bool TratarTeclaPressionada(KeyEventArgs keyEventArgs, PresentationSource presentationSource, ref bool handled)
        {
            handled = false;
            Key key = keyEventArgs.Key;
            if (barraBotoesOkCancelar.TratarTeclaAtalho(keyEventArgs))
            {
                handled = true;
                return true;
            }
            else
            {
                //Tecla Enter confirma o valor do desconto e fecha a tela de entrada de desconto
                if (keyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    if (key == Key.Return)
                    {
                        if (ValorDesconto > 0)
                        {
                            if (validarDescontoAcrescimo(ValorDesconto))
                            {
                                handled = true;
                                eventoOK();
                                return true;
                            }
                        }
                    }
                }
            }


            if (tecladoNumerico.TratarTeclaTecladoNumerico(key, keyEventArgs.KeyboardDevice.Modifiers, presentationSource) || key == Key.Back || key == Key.Delete)
            {
                if (!tecladoNumerico.IsFocused())
                {
                    tecladoNumerico.HabilitarDigitacao();
                }
                return true;
            }
            else
            {
                
                // F1 and F2 apply the typed number as an amount or a percentage, the same as the
                // two buttons.
                if (key == Key.F1 && keyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    buttonValor_Click(this, null);
                    handled = true;
                }
                else if (key == Key.F2 && keyEventArgs.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    buttonPercentual_Click(this, null);
                    handled = true;
                }
                return false;
            }
        }

        public void LiberarBotaoTecladoNumerico(Key key, ModifierKeys modifierKeys)
        {
            tecladoNumerico.LiberarBotaoTecladoNumerico(key, modifierKeys);
        }

        private void listBoxOpcoesDescontoAcrescimo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            acatarSelecaoOpcaoGrid();
        }

        private void buttonPercentual_Click(object sender, RoutedEventArgs e)
        {
            TipoCalculo = TiposCalculoDescontoAcrescimo.Percentual;
            AtualizarValores(Util.ToDouble(tecladoNumerico.ValorInformado));
        }

        private void buttonValor_Click(object sender, RoutedEventArgs e)
        {
            TipoCalculo = TiposCalculoDescontoAcrescimo.Valor;
            AtualizarValores(Util.ToDouble(tecladoNumerico.ValorInformado));
        }
    }

    /// <summary>
    /// Nova classe de opção do grid de desconto / acréscimo
    /// </summary>
    class OpcaoGrid
    {
        public System.Windows.Media.ImageSource Imagem { get; set; }
        public string Descricao { get; set; }
        public System.Windows.Input.Key TeclaAtalho { get; set; }
        public System.Windows.Input.ModifierKeys ModificadorTecla { get; set; }
        /// <summary>
        /// Built on each read from TeclaAtalho and ModificadorTecla through
        /// Util.ObterDescricaoTecla, so it follows later changes to either.
        /// </summary>
        public string DescricaoTeclaAtalho
        {
            get
            {
                return Util.ObterDescricaoTecla(TeclaAtalho, ModificadorTecla);
            }
        }
    }
}
