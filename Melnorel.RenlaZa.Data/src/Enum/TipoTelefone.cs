/*
 * Phone kinds with a single member, Desconhecido, at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoTelefone
    {
        Desconhecido = 0
    }
}
