/*
 * SAT return codes; only success, 10000, is named.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CodigoRetornoSat
    {
        Sucesso = 10000
    }
}
