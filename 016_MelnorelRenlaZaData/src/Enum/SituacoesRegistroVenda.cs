namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesRegistroVenda
    {
        Confirmado = 0
    }
}
