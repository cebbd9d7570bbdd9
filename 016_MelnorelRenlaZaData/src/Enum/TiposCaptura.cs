namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCaptura
    {
        AppNaoExistente = 0
    }
}
