/*
 * Three automation grouping status kinds, numbered 0 to 2, each with its own value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoStatusAgrupamentoAutomacao
    {
        Abastecimentos = 0,
        TipoAgrupamentoAutomacao = 1,
        Todos = 2
    }
}
