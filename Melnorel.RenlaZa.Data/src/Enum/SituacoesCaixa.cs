/*
 * Holds one member, Aberto, at 0, so an unset value is Aberto.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesCaixa
    {
        Aberto = 0
    }
}
