namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PerfisLogicosValores
    {
        OrdemExibicaoProdPrateleiraValorDescricaoDoProduto = 0,
        OrdemExibicaoProdPrateleiraValorOrdemExibicao = 1,
        OrdemExibicaoProdPrateleiraValorProdutoNivel1 = 2,
        OrdemExibicaoProdPrateleiraValorProdutoNivel2 = 3
    }
}
