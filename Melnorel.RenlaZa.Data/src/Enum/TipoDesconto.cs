/*
 * Discount kinds: MoedaAlteraValorDesconto is 0, Percentual is 1 and Valor is 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoDesconto
    {
        MoedaAlteraValorDesconto = 0,
        Percentual = 1,
        Valor = 2
    }
}
