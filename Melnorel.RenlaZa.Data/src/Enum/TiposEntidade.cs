namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposEntidade
    {
        Cliente = 0,
        Conveniado = 1
    }
}
