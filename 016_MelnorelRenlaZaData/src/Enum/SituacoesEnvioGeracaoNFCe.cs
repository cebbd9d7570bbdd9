namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesEnvioGeracaoNFCe
    {
        NaoSolicitado = 0,
        AGARDANDO_ENVIO_TIMEOUT = 1,
        AguardandoEnvioContingenciaOnline = 2,
        AguardandoRespostaOnLine = 3,
        AguardandoRetornoContingencia = 4,
        AguardandoRetornoContingenciaSCAN = 5,
        AguardandoRetornoOnLine = 6,
        AguardandoTransmissaoContingencia = 7,
        AguardandoTransmissaoContingenciaSCAN = 8,
        AUTORIZACAO_OFFLINE = 9,
        Autorizado = 10,
        AutorizadoEnvio = 11,
        AutorizadoOffline = 12,
        Enviada = 13,
        ErroComConsulta = 14,
        NaoEnviada = 15,
        ProcessandoOnLine = 16,
        Recebida = 17,
        Rejeitado = 18,
        ResultadoEnviadoSefaz = 19,
        ResultadoNaoEnviadoSefazPorErro = 20,
        TotalmenteAutorizada = 21,
        Transmitida_ErroTransmissao = 22
    }
}
