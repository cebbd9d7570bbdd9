namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAutorizacaoCancelamentoNFCe
    {
        Inicial = 0,
        AutorizadaCancelamento = 1,
        AUTORIZADA_EM_CONTINGENCIA_ONLINE_USO_OFFLINE = 2,
        Autorizado = 3,
        Cancelada = 4,
        CanceladaContigencia = 5,
        CancelamentoRejeitado = 6,
        ErroRetornoServidor = 7,
        FalhaComunicacao = 8,
        NaoAutorizada = 9,
        NaoCancelada = 10,
        Pendente = 11,
        RejeitadaComErro = 12,
        RejeitadaSefaz = 13,
        Rejeitado = 14
    }
}
