/*
 * Holds one parameter id, SenhaConveniado = 1, and the default 0 is unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosTelaCadastroConveniado
    {
        SenhaConveniado = 1
    }
}
