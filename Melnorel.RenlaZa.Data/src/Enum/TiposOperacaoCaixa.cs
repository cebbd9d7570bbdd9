/*
 * Till operation kind, from Quitacao at 0 to Venda at 3, each distinct.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoCaixa
    {
        Quitacao = 0,
        Receita = 1,
        TrocaFormasPgto = 2,
        Venda = 3
    }
}
