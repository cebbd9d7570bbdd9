/*
 * Names three kinds of data: numeric, alphanumeric and monetary, with default values 0, 1 and 2.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    public enum TiposDados
    {
        Numerico,
        Alfanumerico,
        Monetario
    }
}
