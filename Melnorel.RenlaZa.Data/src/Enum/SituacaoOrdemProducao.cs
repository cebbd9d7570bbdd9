/*
 * Pendente aliases Ativa at 0, and Cancelada is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoOrdemProducao
    {
        Ativa = 0,
        Cancelada = 1,
        Pendente = Ativa
    }
}
