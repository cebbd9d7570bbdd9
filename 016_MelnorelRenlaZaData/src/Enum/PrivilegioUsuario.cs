namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PrivilegioUsuario
    {
        NAO_NECESSITA = 0,
        OPERADOR = 1,
        PROIBIDO = 2,
        SUPERVISOR = 3,
        SUPERVISOR_ADMINISTRADOR = 4
    }
}
