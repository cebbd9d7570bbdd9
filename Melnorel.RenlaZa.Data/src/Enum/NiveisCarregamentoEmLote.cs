/*
 * Defines two loading levels, 3 and 6, so a default 0 matches neither member.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NiveisCarregamentoEmLote
    {
        CarregarApenasObjetosPrincipal = 3,
        CarregarProximoNivel = 6
    }
}
