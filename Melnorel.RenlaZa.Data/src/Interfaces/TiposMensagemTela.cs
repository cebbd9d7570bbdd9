/*
 * Where a screen message appears. The values are set explicitly, so reordering the members doesn't
 * change their numbers.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    public enum TiposMensagemTela
    {
        JanelaAguarde=0,
        MensagemPrincipalTela=1, //estilo destaque
        MensagemSecundariaTela=2, //estilo secundário, sem muito destaque
        Area=3,
        EsperarAcao=4,
        SomenteExibir=5,
        Aguardando = 6,
        Aguarde = 7,
        EmCapturaEntradaDados = 8,
        Informacao = 9,
        Push = 10,
        TipoMensagem2 = 11,
        Alerta = 12,
        AvisoCritico = 13,
        AvisoNormal = 14,
        INICIALIZANDO = 15,
        Processando = 16,
        ProcessandoPagto = 17,
        Progresso = 18,
        TEF = 19
    }
}
