/*
 * Parallel task kind: Nenhum 0, AtualizarAbastecimentos 1, AtualizarStatusPainelAbastecimentos 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposTarefaParalela
    {
        Nenhum = 0,
        AtualizarAbastecimentos = 1,
        AtualizarStatusPainelAbastecimentos = 2
    }
}
