/*
 * Collects a deposit date and a payee name for a cheque already issued. IniciarOperacao writes a
 * header built from the cheque's account, number and total value, pre-fills both fields with the
 * suggested values and focuses the date picker. Pressing Enter in the date picker moves focus on
 * to the name box. The caller reads the answers through DataInformada and NomeFavorecido and uses
 * the exposed OK/Cancel bar to know when to read them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.UI;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaInformacoesAdicionaisChequeTroco.xaml
    /// </summary>
    public partial class TelaInformacoesAdicionaisChequeTroco : UserControl
    {
        public BotoesOKCancelar BotoesOKCancelar
        {
            get
            {
                return this.botoesOKCancelar;
            }
        }

        public DateTime DataInformada
        {
            get
            {
                // With no date picked, GetValueOrDefault yields DateTime.MinValue; .Date drops any
                // time part, so only the calendar day is returned.
                return this.datePickerDataDeposito.SelectedDate.GetValueOrDefault().Date;
            }
        }

        public string NomeFavorecido
        {
            get
            {
                return this.textBoxNomeFavorecido.Text;
            }
        }

        public TelaInformacoesAdicionaisChequeTroco()
        {
            InitializeComponent();
        }

        public void IniciarOperacao(DocumentoQuitacaoPostoFacil chequeEmitido, DateTime dataSugerida, string nomeSugerido)
        {
            textBlockDadosCheque.Text = string.Format("Conta: {0} - Cheque: {1} - Valor: {2:c}\r\nInforme os dados adicionais desse cheque",
                        chequeEmitido.IdContaCorrente, chequeEmitido.NumeroDocumento, chequeEmitido.ValorTotal);

            this.datePickerDataDeposito.SelectedDate = dataSugerida;
            this.textBoxNomeFavorecido.Text = nomeSugerido;

            FocusHelper.Focus(this.datePickerDataDeposito);
        }

        public void AcertarFocoCampoDataDeposito()
        {
            FocusHelper.Focus(this.datePickerDataDeposito);
        }

        public void AcertarFocoCampoNomeFavorecido()
        {
            FocusHelper.Focus(this.textBoxNomeFavorecido);
        }

        private void datePickerDataDeposito_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only a bare Enter is caught; marking it handled keeps the picker from also acting on
            // the key, while Enter with Shift or Ctrl passes through unchanged.
            if (e.Key == Key.Enter && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                this.AcertarFocoCampoNomeFavorecido();
            }
        }
    }
}
