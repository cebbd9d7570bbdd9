namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSituacaoItemVenda
    {
        Registrado = 0
    }
}
