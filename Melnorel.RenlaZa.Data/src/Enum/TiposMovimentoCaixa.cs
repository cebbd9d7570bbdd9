/*
 * Till movement kinds 1 to 4, with no name for 0, the default. DepositoBanco is Suprimento and
 * Retirada is Sangria.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMovimentoCaixa
    {
        DepositoBanco = Suprimento,
        Despesa = 3,
        OutrasDespesas = Despesa,
        OutrasReceitas = Receita,
        Receita = 4,
        Retirada = Sangria,
        Sangria = 2,
        Suprimento = 1
    }
}
