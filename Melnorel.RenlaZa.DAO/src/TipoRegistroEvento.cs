/*
 * Severity levels for event log entries, from informational to error.
 */
namespace Melnorel.RenlaZa.DAO
{
    public enum TipoRegistroEvento
    {
        Informacao,
        Aviso,
        Erro,
        Excecao
    }
}
