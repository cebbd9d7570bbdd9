/*
 * Collects a deposit date and a payee name for a change cheque by hosting an embedded screen whose
 * values the window exposes read-only. The caller sets ChequeEmitido and the suggested values
 * before showing it, and they reach the screen on load. OK closes with a true result only after
 * both values pass the Cheque checks.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using Cheque = Melnorel.RenlaZa.Data.Cheque;

namespace Melnorel.RenlaZa.UI
{
    public partial class InformacoesAdicionaisChequeTroco : BaseWindow
    {
        public DateTime DataInformada
        {
            get { return telaInformacoesAdicionaisChequeTroco.DataInformada; }
        }

        public string NomeFavorecido
        {
            get { return telaInformacoesAdicionaisChequeTroco.NomeFavorecido; }
        }

        public DocumentoQuitacaoPostoFacil ChequeEmitido { get; set; }

        public DateTime DataSugerida { get; set; }

        public string NomeFavorecidoSugerido { get; set; }

        public InformacoesAdicionaisChequeTroco()
        {
            InitializeComponent();

            telaInformacoesAdicionaisChequeTroco.BotoesOKCancelar.EventoCancelarClick += BotoesOKCancelar_eventoCancelarClick;
            telaInformacoesAdicionaisChequeTroco.BotoesOKCancelar.EventoOKClick += BotoesOKCancelar_eventoOKClick;
        }

        #region [ EVENTOS - BARRABOTOES, JANELA, PORTASERIAL ]
        private void BotoesOKCancelar_eventoOKClick()
        {
            // The date is checked before the payee, so only the first failing field gets focus.
            // The dialog then stays open with no result set.
            if (!Business.Cheque.ValidarDataDepositoChequeTrocoProprio(DataInformada, true))
                telaInformacoesAdicionaisChequeTroco.AcertarFocoCampoDataDeposito();
            else if (!Business.Cheque.ValidarNomeFavorecidoChequeTrocoProprio(NomeFavorecido, true))
                telaInformacoesAdicionaisChequeTroco.AcertarFocoCampoNomeFavorecido();
            else
                DialogResult = true;
        }

        private void BotoesOKCancelar_eventoCancelarClick()
        {
            // Cancel needs a yes to the confirmation. A no leaves the dialog open.
            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a seleção desse Cheque Troco?", TiposMensagem.Pergunta))
            {
                DialogResult = false;
            }
        }

        private void BaseWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // This runs on Loaded rather than in the constructor, so values assigned after
            // construction but before showing still reach the screen.
            telaInformacoesAdicionaisChequeTroco.IniciarOperacao(ChequeEmitido, DataSugerida, NomeFavorecidoSugerido);
        }

        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            telaInformacoesAdicionaisChequeTroco.BotoesOKCancelar.TratarTeclaAtalho(e);
        }
        #endregion
    }
}
