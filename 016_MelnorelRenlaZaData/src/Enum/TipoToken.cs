namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoToken
    {
        ApiCep = 0,
        AutenticacaoApp99 = 1,
        BearerJwt = 2,
        SmartPosUsuario = 3,
        TokenAcessoCRMBonus = 4,
        TokenRenovacaoCRMBonus = 5
    }
}
