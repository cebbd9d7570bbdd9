namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposLiberacaoAutorizacao
    {
        TODOS_USUARIOS_PDV = 0
    }
}
