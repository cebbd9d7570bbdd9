/*
 * Holds one member, CancelarOperacao, at 0, so it equals the default value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum OperacoesFinanceiraDesconto
    {
        CancelarOperacao = 0
    }
}
