/*
 * Data maintenance operation: Alterar 0, Excluir 1, Incluir 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoManutencaoDados
    {
        Alterar = 0,
        Excluir = 1,
        Incluir = 2
    }
}
