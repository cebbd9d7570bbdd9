/*
 * Lets the operator link a manually issued invoice number and series to a sale, change an existing
 * link or remove it. The caller passes the current link, or null, to the constructor and shows the
 * window as a dialog. Afterwards it reads the public VinculoNotaCupomFiscal field. OK writes the
 * validated values into it, Cancel leaves it as it was passed in, and unlinking sets it to null
 * while still returning true.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for VinculaNotaCupomFiscal.xaml
    /// </summary>
    public partial class VinculaNotaCupomFiscal : BaseWindow
    {
        public VinculoNotaFiscalManual VinculoNotaCupomFiscal;

        public VinculaNotaCupomFiscal(VinculoNotaFiscalManual pVinculoNFManual)
        {
            InitializeComponent();

            // A null argument is replaced by an empty link, so the code below can read Numero and
            // Serie without null checks.
            this.VinculoNotaCupomFiscal = pVinculoNFManual;
            if (this.VinculoNotaCupomFiscal == null)
                this.VinculoNotaCupomFiscal = new VinculoNotaFiscalManual();

            telaVinculaNotaCupomFiscal.BotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(Ok_Executed);
            telaVinculaNotaCupomFiscal.BotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(Cancelar_Executed);
            telaVinculaNotaCupomFiscal.EnventoDesvincularNF += new TelaVinculaNotaCupomFiscal.DelegateEventoDesvincularNF(DesvincularNF_Executed);

            // The unlink button shows only when the incoming link already has a number above zero.
            // With zero, the number box stays empty instead of showing 0.
            if (VinculoNotaCupomFiscal.Numero > 0)
            {
                telaVinculaNotaCupomFiscal.TextBoxNumero.Text = this.VinculoNotaCupomFiscal.Numero.ToString();
                telaVinculaNotaCupomFiscal.BotaoDesvincularNF.Visibility = System.Windows.Visibility.Visible;
            }
            else
                telaVinculaNotaCupomFiscal.BotaoDesvincularNF.Visibility = System.Windows.Visibility.Collapsed;

            telaVinculaNotaCupomFiscal.TextBoxSerie.Text = this.VinculoNotaCupomFiscal.Serie;
        }

        private void Ok_Executed()
        {
            if (!validarDadosNF())
                return;

            this.VinculoNotaCupomFiscal.Numero = Util.ToInt64(telaVinculaNotaCupomFiscal.TextBoxNumero.Text);
            this.VinculoNotaCupomFiscal.Serie = telaVinculaNotaCupomFiscal.TextBoxSerie.Text;

            this.DialogResult = true;
        }

        private bool validarDadosNF()
        {
            // Both fields are required: the number must convert through Util.ToInt64 to a value
            // above zero, and the series must not be blank. Focus goes to the first field that
            // fails, so with number 0 and an empty series the number box gets focus.
            if (Util.ToInt64(telaVinculaNotaCupomFiscal.TextBoxNumero.Text) <= 0
                || Util.IsNullOrTrimEmpty(telaVinculaNotaCupomFiscal.TextBoxSerie.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o número e a série da nota fiscal", Data.Enum.TiposMensagem.Informacao);

                if (!(Util.ToInt64(telaVinculaNotaCupomFiscal.TextBoxNumero.Text) > 0))
                    FocusHelper.Focus(telaVinculaNotaCupomFiscal.TextBoxNumero);
                else
                    FocusHelper.Focus(telaVinculaNotaCupomFiscal.TextBoxSerie);

                return false;
            }

            return true;
        }

        private void Cancelar_Executed()
        {
            this.DialogResult = false;
        }

        private void DesvincularNF_Executed()
        {
            this.telaVinculaNotaCupomFiscal.TextBoxNumero.Text = String.Empty;
            this.telaVinculaNotaCupomFiscal.TextBoxSerie.Text = String.Empty;
            // With DialogResult true, a null field is how the caller tells an unlink apart from a
            // confirmed link.
            this.VinculoNotaCupomFiscal = null;

            this.DialogResult = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The OK/Cancel shortcuts are tried first, and Alt+D is tested only when they did not
            // handle the key. While Alt is held, WPF reports the letter in SystemKey. The
            // visibility check means Alt+D does nothing when there was no link to remove.
            if (!this.telaVinculaNotaCupomFiscal.BotoesOKCancelar.TratarTeclaAtalho(e))
            {
                if (e.SystemKey == Key.D && e.KeyboardDevice.Modifiers == (ModifierKeys.Alt) &&
                     telaVinculaNotaCupomFiscal.BotaoDesvincularNF.Visibility == System.Windows.Visibility.Visible && telaVinculaNotaCupomFiscal.BotaoDesvincularNF.IsEnabled)
                {
                    e.Handled = true;
                    this.DesvincularNF_Executed();
                }
            }
        }
    }
}
