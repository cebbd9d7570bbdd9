/*
 * Fuel kinds; each TipoCombustivel name equals its plain counterpart, OleoLubrificante takes 4
 * between Gasolina and GNV, and 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCombustivel
    {
        Diesel = 1,
        Etanol = 2,
        Gasolina = 3,
        GNV = 5,
        OleoLubrificante = 4,
        TipoCombustivelDiesel = Diesel,
        TipoCombustivelEtanol = Etanol,
        TipoCombustivelGasolina = Gasolina,
        TipoCombustivelGNV = GNV
    }
}
