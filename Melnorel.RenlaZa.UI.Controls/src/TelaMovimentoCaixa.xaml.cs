/*
 * Form for a cash movement whose visible lookup fields, focus and note length depend on the
 * movement type passed to PrepararTela. The host calls PrepararTela after construction and reads
 * the lookups and the value and note text boxes. It listens to EventoOK and EventoCancelar, which
 * are raised from the button bar's handlers or through AcionarBotaoOK and AcionarBotaoCancelar.
 * Enter in the text boxes clicks the bar's OK button, and the value is rewritten with two decimals
 * when it loses focus.
 */
using System;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System.Windows.Resources;
using ContaCorrente = Melnorel.RenlaZa.Data.ContaCorrente;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaMovimentoCaixa : UserControl
    {
        public CampoPesquisa CampoPesquisaConta { get { return campoPesquisaConta; } }
        public CampoPesquisa CampoPesquisaTipoRetirada { get { return campoPesquisaTipoRetirada; } }
        public CampoPesquisa CampoPesquisaDespesaNivel3 { get { return campoPesquisaDespesaNivel3; } }
        public CampoPesquisa CampoPesquisaReceita { get { return campoPesquisaReceita; } }
        public TextBox TextBoxValor { get { return textBoxValor; } }
        public TextBox TextBoxObservacao { get { return textBoxObservacao; } }

        /// <summary>
        /// Each branch changes visibility only for the fields it names, so a field collapsed by one
        /// call is not shown again by a later call with another type; the account lookup, for one,
        /// is never set visible.
        /// </summary>
        public void PrepararTela(TiposMovimentoCaixa tipoMovCaixa, ContaCorrente contaCorrenteCaixa, Boolean permiteContaCorrenteTipoBanco)
        {
            if (tipoMovCaixa == TiposMovimentoCaixa.Retirada)
            {
                campoPesquisaDespesaNivel3.Visibility = Visibility.Collapsed;
                campoPesquisaReceita.Visibility = Visibility.Collapsed;

                // Notes for a withdrawal are capped at 10 characters, against 30 for other
                // expenses and 40 for other revenues.
                textBoxObservacao.MaxLength = 10;
                if (permiteContaCorrenteTipoBanco == false)
                {
                    // When bank accounts are not allowed, contaCorrenteCaixa is filled in and
                    // locked, and focus skips ahead to the withdrawal type.
                    campoPesquisaConta.AtribuirObjeto(contaCorrenteCaixa);
                    campoPesquisaConta.AlterarPermissaoAlteracao(false);
                    campoPesquisaTipoRetirada.SetFocus();
                }
                else
                    campoPesquisaConta.SetFocus();
            }
            else if (tipoMovCaixa == TiposMovimentoCaixa.DepositoBanco)
            {
                campoPesquisaDespesaNivel3.Visibility = Visibility.Collapsed;
                campoPesquisaTipoRetirada.Visibility = Visibility.Collapsed;
                campoPesquisaReceita.Visibility = Visibility.Collapsed;

                campoPesquisaConta.SetFocus();
            }
            else if (tipoMovCaixa == TiposMovimentoCaixa.OutrasDespesas)
            {
                campoPesquisaDespesaNivel3.Visibility = Visibility.Visible;
                campoPesquisaTipoRetirada.Visibility = Visibility.Collapsed;
                campoPesquisaConta.Visibility = Visibility.Collapsed;
                campoPesquisaReceita.Visibility = Visibility.Collapsed;

                textBoxObservacao.TextBoxInfo = "Descrição";
                textBoxObservacao.MaxLength = 30;

                campoPesquisaDespesaNivel3.SetFocus();
            }
            else if (tipoMovCaixa == TiposMovimentoCaixa.OutrasReceitas)
            {
                campoPesquisaReceita.Visibility = Visibility.Visible;
                campoPesquisaTipoRetirada.Visibility = Visibility.Collapsed;
                campoPesquisaDespesaNivel3.Visibility = Visibility.Collapsed;
                campoPesquisaConta.Visibility = Visibility.Collapsed;

                textBoxObservacao.TextBoxInfo = "Descrição";
                textBoxObservacao.MaxLength = 40;

                campoPesquisaReceita.SetFocus();
            }
            else
            {
                // An unknown type only shows a message; the fields keep the state they had before.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Tipo de movimento de caixa desconhecido.");
            }
        }

        public delegate void DelegateEventoOK();
        public event DelegateEventoOK EventoOK;
        void barraBotoesOkCancelar_eventoOKClick()
        {
            EventoOK();
        }
        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;
        void barraBotoesOkCancelar_eventoCancelarClick()
        {
            EventoCancelar();
        }

        public void AcionarBotaoOK()
        {
            barraBotoesOkCancelar_eventoOKClick();
        }

        public void AcionarBotaoCancelar()
        {
            barraBotoesOkCancelar_eventoCancelarClick();
        }
        public TelaMovimentoCaixa()
        {
            InitializeComponent();
        }

        private void textBoxValor_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites the text with exactly two decimals, e.g. a parsed 12.5 becomes "12.50" with
            // the current culture's separator.
            textBoxValor.Text = Util.ToDouble(textBoxValor.Text).ToString("0.00"); 
        }

        private void textBoxValor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When the note panel is visible, Enter here does not confirm, which leaves
            // confirmation to Enter in the note box.
            if ((stackPanelObservacao.IsVisible == false) && (e.Key == Key.Return) && (e.KeyboardDevice.Modifiers == ModifierKeys.None)) barraBotoesOKCancelar.buttonOK_Click(this, null);
        }

        private void textBoxObservacao_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) && (e.KeyboardDevice.Modifiers == ModifierKeys.None)) barraBotoesOKCancelar.buttonOK_Click(this, null);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling Escape in the preview phase stops it from reaching any control inside this
            // one.
            if ((e.Key == Key.Escape) && (e.KeyboardDevice.Modifiers == ModifierKeys.None)) e.Handled = true;
        }

        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            // Only Enter, Up, Down and Tab are consumed, which suppresses the caller's default
            // handling of those keys; every other key passes through.
            if (e.Key != Key.Return && e.Key != Key.Up && e.Key != Key.Down && e.Key != Key.Tab) return;

            e.Handled = true;           
        }
    }
}
