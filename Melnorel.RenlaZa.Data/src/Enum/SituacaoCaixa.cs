/*
 * Holds one member, Operacao, at 0, so it equals the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoCaixa
    {
        Operacao = 0
    }
}
