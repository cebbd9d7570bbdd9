/*
 * Surcharge and discount value kinds; the only member is Porcentagem, at 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoValorAcrescimoDesconto
    {
        Porcentagem = 0
    }
}
