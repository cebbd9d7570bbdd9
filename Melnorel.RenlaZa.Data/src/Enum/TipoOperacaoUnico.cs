/*
 * Two operation kinds: CreditoPorVenda is 0 and ResgateCampanha is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOperacaoUnico
    {
        CreditoPorVenda = 0,
        ResgateCampanha = 1
    }
}
