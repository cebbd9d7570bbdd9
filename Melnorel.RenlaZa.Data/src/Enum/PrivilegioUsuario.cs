/*
 * Numbers privileges from PROIBIDO 0 up to SUPERVISOR_ADMINISTRADOR 3, plus NAO_NECESSITA 4.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PrivilegioUsuario
    {
        NAO_NECESSITA = 4,
        OPERADOR = 1,
        PROIBIDO = 0,
        SUPERVISOR = 2,
        SUPERVISOR_ADMINISTRADOR = 3
    }
}
