namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoOperacaoTerminalPOS
    {
        Credito = 0,
        Debito = 1
    }
}
