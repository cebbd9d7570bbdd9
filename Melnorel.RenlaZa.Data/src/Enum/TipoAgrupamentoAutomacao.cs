/*
 * Two grouping kinds: AutomacaoPonto is 0, the default, and Bico is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoAgrupamentoAutomacao
    {
        AutomacaoPonto = 0,
        Bico = 1
    }
}
