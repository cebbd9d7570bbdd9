/*
 * Holds one member, Liberado, at 0, equal to the default value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoRegistroAnterior
    {
        Liberado = 0
    }
}
