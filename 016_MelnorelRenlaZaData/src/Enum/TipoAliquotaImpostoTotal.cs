namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoAliquotaImpostoTotal
    {
        Estadual = 0,
        Federal = 1,
        Iva = 2,
        Municipal = 3,
        Nacional = 4,
        SemImposto = 5,
        Todos = 6
    }
}
