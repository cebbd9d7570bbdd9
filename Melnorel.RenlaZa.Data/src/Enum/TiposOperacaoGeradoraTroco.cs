/*
 * NaoIdentificada and TROCA_FORMAS_PGTO both equal TrocaFormaPagamento (6). No name takes 0, the
 * default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoGeradoraTroco
    {
        NaoIdentificada = TrocaFormaPagamento,
        AdiantamentoVale = 1,
        Devolucao = 2,
        Quitacao = 3,
        Receita = 4,
        Sangria = 5,
        TrocaFormaPagamento = 6,
        TROCA_FORMAS_PGTO = TrocaFormaPagamento,
        Venda = 8
    }
}
