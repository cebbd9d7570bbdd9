namespace Melnorel.RenlaZa.Data.Enum
{
    // EmitidaCorretamente is the other screen version's name of Autorizada (the return message is
    // shown while the note is not authorised).
    public enum StatusNfPfWin
    {
        Autorizada = 0,
        Cancelada = 1,
        DenegadaUsoIndevido = 2,
        EmitidaCorretamente = Autorizada,
        NaoImpressa = 4,
        Negada = 5,
        Pendente = 6,
        Recusada = 7,
        TotalmenteCancelada = 8
    }
}
