/*
 * Cancellation authorisation state of an NFC-e (NFC_E.SITUACAO_AUTORIZACAO_CANC). 0 is no
 * cancellation and 2 an authorised one (the waiting-notes query in NFCe.NumeroDescartado leaves out 0 and 2);
 * the spellings of the pending and of the rejected cancellation share one number each.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAutorizacaoCancelamentoNFCe
    {
        Inicial = 0,
        AutorizadaCancelamento = 1,
        AUTORIZADA_EM_CONTINGENCIA_ONLINE_USO_OFFLINE = 3,
        Autorizado = 2,
        Cancelada = Autorizado,
        CanceladaContigencia = 5,
        CancelamentoRejeitado = 6,
        ErroRetornoServidor = CancelamentoRejeitado,
        FalhaComunicacao = CancelamentoRejeitado,
        NaoAutorizada = 9,
        NaoCancelada = Inicial,
        Pendente = AutorizadaCancelamento,
        RejeitadaComErro = CancelamentoRejeitado,
        RejeitadaSefaz = CancelamentoRejeitado,
        Rejeitado = CancelamentoRejeitado
    }
}
