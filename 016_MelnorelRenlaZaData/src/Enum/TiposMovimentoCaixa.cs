namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMovimentoCaixa
    {
        DepositoBanco = 0,
        Despesa = 1,
        OutrasDespesas = 2,
        OutrasReceitas = 3,
        Receita = 4,
        Retirada = 5,
        Sangria = 6,
        Suprimento = 7
    }
}
