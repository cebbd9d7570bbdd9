/*
 * Movement kinds: Entrada is 0, the default, and Saida is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoMovimentoNaturezaOperacao
    {
        Entrada = 0,
        Saida = 1
    }
}
