/*
 * Holds one parameter id, CONSULTANDO_EM_PDV = 1, and the default 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosCliente
    {
        CONSULTANDO_EM_PDV = 1
    }
}
