namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCombustivel
    {
        Diesel = 1,
        Etanol = 2,
        Gasolina = 3,
        GNV = 4,
        OleoLubrificante = 5,
        TipoCombustivelDiesel = 6,
        TipoCombustivelEtanol = 7,
        TipoCombustivelGasolina = 8,
        TipoCombustivelGNV = 9
    }
}
