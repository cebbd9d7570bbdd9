namespace Melnorel.RenlaZa.Data.Enum
{
    // FECHAMENTO_CAIXA.STATUS of the back office: 0 planned, 1 closed, 2 blocked, 3 open
    // (RetaguardaCaixa.processarCaixa).
    public enum TiposStatusCaixaPFWin
    {
        EmAberto = 3,
        Fechado = 1
    }
}
