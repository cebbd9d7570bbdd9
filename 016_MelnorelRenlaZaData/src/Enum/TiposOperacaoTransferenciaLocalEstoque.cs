namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoTransferenciaLocalEstoque
    {
        Entrada = 0,
        EntradaNaPrateleira = 1,
        SaidaDaPrateleira = 2
    }
}
