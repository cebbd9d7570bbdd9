/*
 * Token kinds numbered 0 to 5, declared out of numeric order, so only the values matter.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoToken
    {
        ApiCep = 0,
        AutenticacaoApp99 = 3,
        BearerJwt = 2,
        SmartPosUsuario = 1,
        TokenAcessoCRMBonus = 4,
        TokenRenovacaoCRMBonus = 5
    }
}
