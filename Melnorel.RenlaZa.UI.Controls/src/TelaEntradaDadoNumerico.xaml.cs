/*
 * Wraps a numeric keypad with a title and an OK/Cancel bar, and reports the entered value through
 * its OK and Cancel events. The configuration properties are only copied onto the keypad in the
 * Loaded handler, so they must be set before the control is loaded. ValorSugerido is the exception
 * and goes straight to the keypad. The OK button is enabled only while the keypad holds a
 * non-blank value. The host forwards key presses and releases, and keys are offered to the keypad
 * first.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaEntradaDadoNumerico.xaml
    /// </summary>
    public partial class TelaEntradaDadoNumerico : UserControl
    {
        public event RoutedEventHandler EventButtonOK_Click;
        public event RoutedEventHandler EventButtonCancelar_Click;
        private string dadoDigitado;
        public string DadoDigitado { get { return dadoDigitado; } }
        public int NumeroCasasDecimais { get; set; }
        public string Instrucao { get; set; }
        public int? NumeroMaximoDigitos { get; set; }
        public bool ValorMonetario { get; set; }
        public double? ValorMinimo { get; set; }
        public double? ValorMaximo { get; set; }
        /// <summary>
        /// Write-only, and passed to the keypad immediately rather than kept until Loaded.
        /// </summary>
        public Object ValorSugerido { set { tecladoNumerico.ValorSugerido = value; } }
        public bool ManterZerosEsquerda { get; set; }
        public bool DigitacaoSenha { get; set; }

        public TelaEntradaDadoNumerico()
        {
            InitializeComponent();

            tecladoNumerico.Limpar();
            tecladoNumerico.EventoAlterouValor += new TecladoNumericoComCaixaTexto.DelegateEventoAlterouValor(tecladoNumerico_EventoAlterouValor);
        }

        private void tecladoNumerico_EventoAlterouValor()
        {
            barraBotoesOKCancelar.HabilitarBotaoOK(!Util.IsNullOrTrimEmpty(tecladoNumerico.ValorInformado));
        }

        /// <summary>
        /// FinalizarEntradaDados runs before ValorInformado is read, so the reported value is the
        /// keypad's finished entry.
        /// </summary>
        private void buttonOK_Click()
        {
            tecladoNumerico.FinalizarEntradaDados();
            dadoDigitado = tecladoNumerico.ValorInformado;
            EventButtonOK_Click(this, null);
        }

        private void buttonCancelar_Click()
        {
            dadoDigitado = string.Empty;
            EventButtonCancelar_Click(this, null);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.textBlockTitulo.Text = Instrucao;
            this.tecladoNumerico.MostrarSimboloMoeda = ValorMonetario;
            this.tecladoNumerico.NumeroCasasDecimais = NumeroCasasDecimais;
            this.tecladoNumerico.NumeroMaximoDigitos = NumeroMaximoDigitos;
            this.tecladoNumerico.ValorMinimo = ValorMinimo;
            this.tecladoNumerico.ValorMaximo = ValorMaximo;
            this.tecladoNumerico.ManterZeroEsquerda = ManterZerosEsquerda;
            this.tecladoNumerico.DigitacaoSenha = DigitacaoSenha;

            tecladoNumerico.HabilitarDigitacao();
        }

        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // Keys arriving before Loaded are ignored, because the keypad has not yet received its
            // settings.
            if (!this.IsLoaded)
                return;

            if (tecladoNumerico.TratarTeclaTecladoNumerico(e.Key, e.KeyboardDevice.Modifiers, e.KeyboardDevice.ActiveSource))
            {
                // Of the keys the keypad consumes, only Backspace is marked handled.
                if (e.Key == Key.Back)
                    e.Handled = true;
            }
            else
            {
                // Enter confirms only when the finished value is non-blank. Otherwise it falls
                // through to the button bar's shortcut handling, as do all other keys the keypad
                // does not take.
                if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None)
                {
                    tecladoNumerico.FinalizarEntradaDados();
                   
                    if (!Util.IsNullOrTrimEmpty(tecladoNumerico.ValorInformado))
                    {
                        e.Handled = true;
                        buttonOK_Click();
                        return;
                    }
                }

                barraBotoesOKCancelar.TratarTeclaAtalho(e);
            }
        }

        public void LiberarTeclaTeclado(KeyEventArgs e)
        {
            tecladoNumerico.LiberarBotaoTecladoNumerico(e.Key, e.KeyboardDevice.Modifiers);
        }
    }
}
