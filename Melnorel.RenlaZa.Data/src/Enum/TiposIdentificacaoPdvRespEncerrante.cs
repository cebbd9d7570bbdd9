/*
 * Four values from 0 to 3, with Nenhum as the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposIdentificacaoPdvRespEncerrante
    {
        Nenhum = 0,
        Esta_Estacao = 1,
        Gerente = 2,
        Proprietario = 3
    }
}
