/*
 * Search expansion mode. Its only member is 0, the default value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposExpansaoPesquisa
    {
        ColecoesEObjetosEntidadePrincipalComLazyLoadingAtivado = 0
    }
}
