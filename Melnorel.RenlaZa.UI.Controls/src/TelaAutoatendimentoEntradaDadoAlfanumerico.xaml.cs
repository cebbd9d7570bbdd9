/*
 * Collects free text on a self-service screen from an on-screen keypad with digit, space and
 * delete buttons. Key presses edit txtNumero at the caret within numeroMaximoDigitos, and
 * BtnContinuar_Click hands the text and both limits to the ValidaDadoDigitado handler. Aguardar
 * blocks the caller, calling Util.DoEvents, until ValorDigitado is set to a non-empty value
 * through its public setter. It then disables the keypad and returns that value with result OK.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaAutoatendimentoEntradaDadoAlfanumerico : UserControl
    {
        public Boolean ContinuarAguardando { get; set; }

        public String ValorDigitado { get; set; }

        public event EventoValidaDadoDigitado ValidaDadoDigitado;

        /// <summary>
        /// Nullable limits: the lifted comparisons in the click handlers are false when the maximum
        /// is null, so a null maximum places no cap on length.
        /// </summary>
        private Int32? numeroMinimoDigitos = 0;
        private Int32? numeroMaximoDigitos = 0;

        public TelaAutoatendimentoEntradaDadoAlfanumerico()
        {
            InitializeComponent();

            this.ControlesHabilitados = true;
        }

        public TelaAutoatendimentoEntradaDadoAlfanumerico(String instrucao, Int32? numeroMinimoDigitos, Int32? numeroMaximoDigitos, EventoValidaDadoDigitado validaDadoDigitado)
        {
            InitializeComponent();

            this.lbTitulo.Text = instrucao;
            this.numeroMinimoDigitos = numeroMinimoDigitos;
            this.numeroMaximoDigitos = numeroMaximoDigitos;
            this.ValidaDadoDigitado += validaDadoDigitado;

            this.ControlesHabilitados = true;
        }

        public delegate void EventoValidaDadoDigitado(String valor, Int32? numeroMinimoDigitos, Int32? numeroMaximoDigitos);

        private void BtnNumero_Click(object sender, RoutedEventArgs e)
        {
            // With numeroMaximoDigitos 8 and 8 characters already typed, the press is ignored.
            if (txtNumero.Text.Length >= numeroMaximoDigitos)
                return;

            // Placement follows the caret: with "AB" and the caret at 1, pressing C gives "ACB",
            // while a caret at 0 appends rather than prepends.
            Button btn = sender as Button;

            // inserir no textbox
            if (txtNumero.SelectionStart > 0)
            {
                // Se o cursor não estiver no começo, insere na posição do cursor
                txtNumero.Text = txtNumero.Text.Insert(txtNumero.SelectionStart, btn.Content.ToString());
            }
            else
            {
                // Inserir no final
                txtNumero.Text += btn.Content.ToString();
            }
        }

        private void BtnApagar_Click(object sender, RoutedEventArgs e)
        {

            // apagar último número do textbox
            if (txtNumero.SelectionStart > 0)
            {
                // Se o cursor não estiver no começo, remove o número na posição atual do cursor
                Int32 posicao = txtNumero.SelectionStart;

                // posicao holds the caret from before Text is replaced; "ABC" with the caret at 2
                // becomes "AC" with the caret at 1.
                txtNumero.Text = txtNumero.Text.Remove((txtNumero.SelectionStart - 1), 1);

                txtNumero.SelectionStart = (posicao - 1);
            }
            else if (!txtNumero.Text.IsNullOrEmpty())
            {
                // Faz o comportamento padrão de arrancar o último número
                txtNumero.Text = txtNumero.Text.Substring(0, txtNumero.Text.Length - 1);
            }

            // Hides the clear-all button once nothing is left.
            if (txtNumero.Text.IsNullOrEmpty())
                this.btnExcluirDocumento.Visibility = Visibility.Collapsed;
        }

        private void BtnEspaco_Click(object sender, RoutedEventArgs e)
        {
            // Spaces count toward numeroMaximoDigitos just as digits do.
            if (txtNumero.Text.Length >= numeroMaximoDigitos)
                return;

            Button btn = sender as Button;

            // inserir no textbox
            if (txtNumero.SelectionStart > 0)
            {
                // Se o cursor não estiver no começo, insere na posição do cursor
                txtNumero.Text = txtNumero.Text.Insert(txtNumero.SelectionStart, " ");
            }
            else
            {
                // Inserir no final
                txtNumero.Text += " ";
            }
        }

        private void BtnContinuar_Click(object sender, RoutedEventArgs e)
        {
            // Validation is left to the handler, which receives the raw text together with both
            // limits.
            this.ValidaDadoDigitado(this.txtNumero.Text, numeroMinimoDigitos, numeroMaximoDigitos);
        }

        private void BtnExcluirDocumento_Click(object sender, RoutedEventArgs e)
        {
            this.txtNumero.Clear();

            this.btnExcluirDocumento.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Mirrors GridMain.IsEnabled; both constructors enable it, and Aguardar disables it once a
        /// value arrives.
        /// </summary>
        Boolean ControlesHabilitados
        {
            get { return this.GridMain.IsEnabled; }
            set
            {
                this.GridMain.IsEnabled = value;
            }
        }

        public RetornoComunicacaoUsuario Aguardar()
        {
            ContinuarAguardando = true;
            do
            {
                // This is recomputed on every pass, so setting ContinuarAguardando from outside
                // cannot end the loop; only a non-empty ValorDigitado does.
                ContinuarAguardando = this.ValorDigitado.IsNullOrEmpty();

                System.Threading.Thread.Sleep(20);
                Util.DoEvents();
            } while (ContinuarAguardando); // Loop até a janela ser fechada

            this.ControlesHabilitados = false;

            // Always returns result OK with the value as Conteudo; this method has no path that
            // produces any other result.
            return new RetornoComunicacaoUsuario() { Conteudo = ValorDigitado, Resultado = TiposRetornoComunicacaoUsuario.OK };
        }
    }
}
