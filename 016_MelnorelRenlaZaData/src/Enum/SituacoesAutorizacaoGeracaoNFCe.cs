namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAutorizacaoGeracaoNFCe
    {
        Nenhum = 0,
        AguardandoAutorizacao = 1,
        Autorizada = 2,
        AutorizadoComInformacaoProtocolo = 3,
        AutorizadoGeracao = 4,
        ComprovadaUltimoNumeroUsadoAnteriormente_FaltaAutorizacaoNota = 5,
        ContingenciaOffline = 6,
        Denegada = 7,
        EmContigenciaOnline = 8,
        NaoAutorizada = 9,
        RejeicaoComInformacaoProtocoloNaoExiste = 10,
        Rejeitada = 11,
        RejeitadaGeracao = 12,
        RejeitadaSefaz = 13,
        SemProtocolo = 14,
        SemTratamento = 15
    }
}
