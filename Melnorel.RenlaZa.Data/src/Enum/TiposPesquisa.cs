/*
 * Search kind with the single value Selecao at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPesquisa
    {
        Selecao = 0
    }
}
