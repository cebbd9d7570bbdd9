namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPermissaoUsuario
    {
        Responsavel = 0,
        Supervisor = 1
    }
}
