/*
 * Fuel derivative type codes; 1 and 4 have no named member here.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CodigosTipoDerivadoCombustivel
    {
        Etanol = 2,
        Gasolina = 3,
        GNV = 5
    }
}
