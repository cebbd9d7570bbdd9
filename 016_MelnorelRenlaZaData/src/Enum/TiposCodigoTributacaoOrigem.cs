namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCodigoTributacaoOrigem
    {
        Estrangeira = 0,
        Estrangeira1 = 1,
        Estrangeira2 = 2,
        Nacional = 3
    }
}
