namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoAliquotaImpostoTotal
    {
        Estadual = 0,
        Federal = Nacional,
        Iva = Todos,
        Municipal = 3,
        Nacional = 4,
        SemImposto = Todos,
        Todos = 6
    }
}
