/*
 * Cancellation state of an NFS-e; the spellings of the cancellation waiting to be sent, of the one
 * waiting for the city's answer, of the rejected one and of no cancellation share one number each.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesCancelamentoNFSe
    {
        NaoSolicitado = 0,
        AguardandoProcessamento = 1,
        AguardandoRetorno = EmProcessamentoPelaPrefeitura,
        AguardandoRetornoCancelamento = EmProcessamentoPelaPrefeitura,
        AguardandoTransmissaoCancelamento = AguardandoProcessamento,
        Cancelada = 5,
        CancelamentoRejeitado = Erro,
        EmProcessamentoPelaPrefeitura = 7,
        Erro = 8,
        InutilizadoExterno = 9,
        InutilizadoInterno = 10,
        RegistradoComErros = 11,
        SituacaoOriginal = NaoSolicitado
    }
}
