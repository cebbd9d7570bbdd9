/*
 * Holds one member, OperacaoFinalizada = 1, and the default 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoRegistroAtendimento
    {
        OperacaoFinalizada = 1
    }
}
