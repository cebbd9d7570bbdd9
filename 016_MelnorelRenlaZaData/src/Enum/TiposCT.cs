namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCT
    {
        Vazio = 0,
        CTTributacaoStrExterno = 1,
        CTTributacaoStrIcmsNaoTributado = 2,
        CTTributacaoStrInternoTodosDispositivos = 3,
        CTTributacaoStrIsento = 4,
        CTTributacaoStrISSQN = 5,
        CTTributacaoStrNaoTributado = 6,
        CTTributacaoStrSubstituicaoTributaria = 7,
        ICMS = 8,
        IcmsNormal = 9,
        ICMSSubstituicaoTributaria = 10,
        ImunesDeImpostos = 11,
        InexistenciaDeOperacoes = 12,
        Isento = 13,
        IsentoDeICMS = 14,
        ISSQN = 15,
        NaoTributavel = 16,
        NTributado = 17,
        Substituicao = 18,
        TributadoIntegral = 19
    }
}
