/*
 * Holds one member, Valida, at 0, so an unset value reads Valida.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ProgramasFidelidadeSituacoesPontuacoes
    {
        Valida = 0
    }
}
