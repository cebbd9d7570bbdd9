/*
 * Holds one parameter id, SenhaCliente = 1, and the default 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosIncluirAlterarCliente
    {
        SenhaCliente = 1
    }
}
