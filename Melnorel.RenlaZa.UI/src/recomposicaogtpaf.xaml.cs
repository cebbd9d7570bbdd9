/*
 * Modal dialog that sets a new grand total for the fiscal printer. OK validates the typed value,
 * asks for confirmation and hands it to Business.Fiscal. Cancel closes the dialog with
 * DialogResult false.
 */
using System.Windows.Controls;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    public partial class RecomposicaoGTPAF : BaseWindow
    {
        public RecomposicaoGTPAF()
        {
            InitializeComponent();
            this.telaRecomposicaoGTPAF.EventoCancelar += new TelaRecomposicaoGTPAF.DelegateEventoCancelar(telaRecomposicaoGTPAF_EventoCancelar);
            this.telaRecomposicaoGTPAF.EventoOK += new TelaRecomposicaoGTPAF.DelegateEventoOK(telaRecomposicaoGTPAF_EventoOK);
        }

        private void telaRecomposicaoGTPAF_EventoOK()
        {
            // Only empty text is rejected here; the message is shown and the dialog stays open.
            if (Util.IsNullOrEmpty(telaRecomposicaoGTPAF.TextboxNovoValorGt.Text))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O novo valor do GT PAF-ECF tem que ser maior que zero");
            }
            else
            {
                bool ok = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirmar entrada de dados ?", Data.Enum.TiposMensagem.AlertaPergunta);
                if (ok)
                {
                    double novogt = Util.ToDouble(telaRecomposicaoGTPAF.TextboxNovoValorGt.Text);
                    // ValorAtualGt is passed as out, so this call sets the current total
                    // held by the inner control.
                    Business.Fiscal.AtualizarControleTotalizadorGeralECF(false, out telaRecomposicaoGTPAF.ValorAtualGt, novogt);

                    // Setting DialogResult closes the dialog; answering No to the confirmation
                    // leaves it open for correction.
                    DialogResult = true;
                }
            }
        }

        private void telaRecomposicaoGTPAF_EventoCancelar()
        {
            DialogResult = false;
        }
    }
}
