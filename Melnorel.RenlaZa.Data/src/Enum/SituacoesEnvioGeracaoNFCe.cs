/*
 * Sending state of an NFC-e generation (NFC_E.SITUACAO_ENVIO_GERACAO). 1, 2 and 3 are the return
 * codes of the NFC-e library's close call that NFCe.ImpostosEncerramento stores as they come: 1 authorised (sent), 2
 * issued entirely off-line, 3 in on-line contingency. The spellings of these states share their
 * number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesEnvioGeracaoNFCe
    {
        NaoSolicitado = 0,
        AGARDANDO_ENVIO_TIMEOUT = 4,
        AguardandoEnvioContingenciaOnline = ProcessandoOnLine,
        AguardandoRespostaOnLine = ProcessandoOnLine,
        AguardandoRetornoContingencia = 5,
        AguardandoRetornoContingenciaSCAN = 6,
        AguardandoRetornoOnLine = 7,
        AguardandoTransmissaoContingencia = AutorizadoOffline,
        AguardandoTransmissaoContingenciaSCAN = 8,
        AUTORIZACAO_OFFLINE = AutorizadoOffline,
        Autorizado = 1,
        AutorizadoEnvio = Autorizado,
        AutorizadoOffline = 2,
        Enviada = Autorizado,
        ErroComConsulta = 14,
        NaoEnviada = NaoSolicitado,
        ProcessandoOnLine = 3,
        Recebida = 17,
        Rejeitado = 18,
        ResultadoEnviadoSefaz = Autorizado,
        ResultadoNaoEnviadoSefazPorErro = 20,
        TotalmenteAutorizada = 21,
        Transmitida_ErroTransmissao = 22
    }
}
