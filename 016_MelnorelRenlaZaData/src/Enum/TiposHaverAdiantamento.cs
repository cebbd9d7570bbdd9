namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposHaverAdiantamento
    {
        Adiantamento = 0,
        AdiantamentoSal = 1,
        CONCESSAO_ADIANTAMENTO = 2,
        Credito = 3,
        Debito = 4,
        Haver = 5,
        HaverAdiantamento = 6,
        HaverDinheiro = 7,
        PagHaver = 8,
        USO_HAVER = 9
    }
}
