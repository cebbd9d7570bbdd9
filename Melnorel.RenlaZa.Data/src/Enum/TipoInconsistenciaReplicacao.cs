/*
 * Replication inconsistency kinds; Nenhuma is 0, and the three mismatch kinds are 1 to 3.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoInconsistenciaReplicacao
    {
        Nenhuma = 0,
        AtualizacaoRegistroNaoExistente = 1,
        ExclusaoRegistroInexistente = 2,
        InclusaoRegistroJaExistente = 3
    }
}
