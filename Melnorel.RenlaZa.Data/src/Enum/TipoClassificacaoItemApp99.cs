/*
 * Three item classifications for the 99 app, numbered 0 to 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoClassificacaoItemApp99
    {
        Esfrecante = 0,
        Fluido = 1,
        Lubrificante = 2
    }
}
