/*
 * The product's CT code read as a tax kind (Fiscal casts Produto.CT / Combustivel.CT to it): 1
 * taxed, 2 tax substitution, 3 exempt, 4 not taxed; the other versions' spellings of these share
 * their codes.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCT
    {
        Vazio = 0,
        CTTributacaoStrExterno = 12,
        CTTributacaoStrIcmsNaoTributado = 13,
        CTTributacaoStrInternoTodosDispositivos = TributadoIntegral,
        CTTributacaoStrIsento = IsentoDeICMS,
        CTTributacaoStrISSQN = ISSQN,
        CTTributacaoStrNaoTributado = NaoTributavel,
        CTTributacaoStrSubstituicaoTributaria = ICMSSubstituicaoTributaria,
        ICMS = TributadoIntegral,
        IcmsNormal = TributadoIntegral,
        ICMSSubstituicaoTributaria = 2,
        ImunesDeImpostos = 11,
        InexistenciaDeOperacoes = NaoTributavel,
        Isento = IsentoDeICMS,
        IsentoDeICMS = 3,
        ISSQN = 15,
        NaoTributavel = 4,
        NTributado = NaoTributavel,
        Substituicao = ICMSSubstituicaoTributaria,
        TributadoIntegral = 1
    }
}
