/*
 * Numbers four display-order values 0 to 3, so the default 0 equals
 * OrdemExibicaoProdPrateleiraValorOrdemExibicao.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PerfisLogicosValores
    {
        OrdemExibicaoProdPrateleiraValorOrdemExibicao = 0,
        OrdemExibicaoProdPrateleiraValorDescricaoDoProduto = 1,
        OrdemExibicaoProdPrateleiraValorProdutoNivel1 = 2,
        OrdemExibicaoProdPrateleiraValorProdutoNivel2 = 3
    }
}
