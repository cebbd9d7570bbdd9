/*
 * Defines two queue states, and Pendente is 0 and so the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoFilaGenerica
    {
        Pendente = 0,
        Processado = 1
    }
}
