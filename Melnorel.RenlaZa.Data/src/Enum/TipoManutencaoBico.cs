/*
 * A single nozzle maintenance kind, MANUTENCAO, at 2; 0 has no name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoManutencaoBico
    {
        MANUTENCAO = 2
    }
}
