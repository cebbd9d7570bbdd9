/*
 * Product CT codes: 1 taxed, 2 tax substitution, 4 not taxed (the values Produto.CT takes).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CodigosTributariosPAF
    {
        NaoTributado = 4,
        SubstituicaoTributaria = 2,
        Tributado = 1
    }
}
