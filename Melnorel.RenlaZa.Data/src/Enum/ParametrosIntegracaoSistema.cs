/*
 * Holds two Dotz parameter ids, 1 and 2, and 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosIntegracaoSistema
    {
        Dotz_FatorConversaoPontuacao = 1,
        Dotz_IdentificadorCampanha = 2
    }
}
