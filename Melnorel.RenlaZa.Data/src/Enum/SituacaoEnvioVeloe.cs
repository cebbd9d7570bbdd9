/*
 * Numbers three send states 0 to 2, so an unset value reads Erro.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoEnvioVeloe
    {
        Erro = 0,
        PendenteEnvio = 1,
        Sucesso = 2
    }
}
