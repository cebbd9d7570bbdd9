namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StatusNfPfWin
    {
        Autorizada = 0,
        Cancelada = 1,
        DenegadaUsoIndevido = 2,
        EmitidaCorretamente = 3,
        NaoImpressa = 4,
        Negada = 5,
        Pendente = 6,
        Recusada = 7,
        TotalmenteCancelada = 8
    }
}
