namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposStatusCaixa
    {
        Aberto = 0,
        EmAndamento = 1,
        Fechado = 2,
        Finalizado = 3,
        Terminado = 4,
        TurnoFechado = 5
    }
}
