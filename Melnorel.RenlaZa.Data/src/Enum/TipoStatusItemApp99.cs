/*
 * Item status for the 99 app, with only Ativo, at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoStatusItemApp99
    {
        Ativo = 0
    }
}
