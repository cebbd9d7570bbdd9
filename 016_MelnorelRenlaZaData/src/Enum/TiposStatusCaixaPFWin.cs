namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposStatusCaixaPFWin
    {
        EmAberto = 0,
        Fechado = 1
    }
}
