namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesEnvioCancelamentoNFCe
    {
        Inicial = 0,
        AguardandoEnvioContingenciaOffline = 1,
        AguardandoEnvioContingenciaOnline = 2,
        AguardandoRetorno = 3,
        AguardandoTransmissaoContingencia = 4,
        AUTORIZACAO_OFFLINE = 5,
        Autorizado = 6,
        Enviada = 7,
        EnviadoEmContingencia = 8,
        IgnoradoSefaz = 9,
        NaoEnviada = 10,
        Processado = 11,
        ProcessandoOnLine = 12,
        Rejeitado = 13,
        Transmitida_ErroTransmissao = 14
    }
}
