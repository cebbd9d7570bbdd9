/*
 * Sending state of an NFC-e cancellation (NFC_E.SITUACAO_ENVIO_CANC); the spellings of sent, of
 * waiting to be sent off-line and of on-line contingency share one number each.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesEnvioCancelamentoNFCe
    {
        Inicial = 0,
        AguardandoEnvioContingenciaOffline = 1,
        AguardandoEnvioContingenciaOnline = ProcessandoOnLine,
        AguardandoRetorno = 3,
        AguardandoTransmissaoContingencia = AguardandoEnvioContingenciaOffline,
        AUTORIZACAO_OFFLINE = AguardandoEnvioContingenciaOffline,
        Autorizado = 6,
        Enviada = Autorizado,
        EnviadoEmContingencia = ProcessandoOnLine,
        IgnoradoSefaz = 9,
        NaoEnviada = Inicial,
        Processado = Autorizado,
        ProcessandoOnLine = 12,
        Rejeitado = 13,
        Transmitida_ErroTransmissao = 14
    }
}
