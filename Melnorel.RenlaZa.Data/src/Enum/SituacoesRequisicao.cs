/*
 * Gives SituacoesRequisicao a single member, Aberto, stored as 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesRequisicao
    {
        Aberto = 0
    }
}
