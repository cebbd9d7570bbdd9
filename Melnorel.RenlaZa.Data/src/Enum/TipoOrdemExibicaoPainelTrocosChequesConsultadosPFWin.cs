/*
 * Display order by inclusion date: ascending is 0 and descending is 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOrdemExibicaoPainelTrocosChequesConsultadosPFWin
    {
        DataInclusaoAsc = 0,
        DataInclusaoDesc = 1
    }
}
