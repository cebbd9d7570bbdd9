namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CodigosTipoDerivadoCombustivel
    {
        Etanol = 1,
        Gasolina = 2,
        GNV = 3
    }
}
