/*
 * Person parametrization kind with only FormasPagamentoPermitidas at 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposParametrizacoesPessoas
    {
        FormasPagamentoPermitidas = 1
    }
}
