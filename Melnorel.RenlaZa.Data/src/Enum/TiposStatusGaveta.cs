namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Estado da gaveta de dinheiro lido do equipamento (impressora não fiscal ou ECF). Zero quando o
    /// equipamento não informa o estado.
    /// </summary>
    public enum TiposStatusGaveta
    {
        Indeterminado = 0,
        Aberta = 1,
        Fechada = 2,
        NaoSuportado = 3
    }
}
