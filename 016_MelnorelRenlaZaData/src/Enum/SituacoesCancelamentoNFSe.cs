namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesCancelamentoNFSe
    {
        NaoSolicitado = 0,
        AguardandoProcessamento = 1,
        AguardandoRetorno = 2,
        AguardandoRetornoCancelamento = 3,
        AguardandoTransmissaoCancelamento = 4,
        Cancelada = 5,
        CancelamentoRejeitado = 6,
        EmProcessamentoPelaPrefeitura = 7,
        Erro = 8,
        InutilizadoExterno = 9,
        InutilizadoInterno = 10,
        RegistradoComErros = 11,
        SituacaoOriginal = 12
    }
}
