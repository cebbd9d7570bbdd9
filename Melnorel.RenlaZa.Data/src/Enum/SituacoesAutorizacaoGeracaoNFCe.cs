/*
 * Generation authorisation state of an NFC-e (NFC_E.SITUACAO_AUTORIZACAO_GERACAO). The spellings of
 * one state in the MID-e, InvoiCy and contingency flows share its number: authorised (Autorizada)
 * and rejected (Rejeitada; the waiting-notes query selects rejected notes as ContingenciaOffline
 * and the loop that reads them tests Rejeitada).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAutorizacaoGeracaoNFCe
    {
        Nenhum = 0,
        AguardandoAutorizacao = 1,
        Autorizada = 2,
        AutorizadoComInformacaoProtocolo = Autorizada,
        AutorizadoGeracao = Autorizada,
        ComprovadaUltimoNumeroUsadoAnteriormente_FaltaAutorizacaoNota = 5,
        ContingenciaOffline = Rejeitada,
        Denegada = 7,
        EmContigenciaOnline = 8,
        NaoAutorizada = Rejeitada,
        RejeicaoComInformacaoProtocoloNaoExiste = Rejeitada,
        Rejeitada = 11,
        RejeitadaGeracao = Rejeitada,
        RejeitadaSefaz = Rejeitada,
        SemProtocolo = 14,
        SemTratamento = 15
    }
}
