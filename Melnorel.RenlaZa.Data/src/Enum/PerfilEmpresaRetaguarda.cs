/*
 * Numbers profile ids 1 to 6, three of them CRMBonus settings, and 0 names no profile.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PerfilEmpresaRetaguarda
    {
        HabilitarIntegracaoCRMBonus = 1,
        INT15_CadastrarClienteCelularDesconhecido = 2,
        PermitirApagarNotaCriarOutraPDV = 3,
        PermitirDesmarcarIgnorarNaoImpressaoNFePdv = 4,
        TokenAcessoCRMBonus = 5,
        TokenRenovacaoCRMBonus = 6
    }
}
