/*
 * Adiantamento, AdiantamentoSal, CONCESSAO_ADIANTAMENTO and Debito share 0. Haver, Credito,
 * PagHaver and USO_HAVER share 5.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposHaverAdiantamento
    {
        Adiantamento = 0,
        AdiantamentoSal = Adiantamento,
        CONCESSAO_ADIANTAMENTO = Adiantamento,
        Credito = Haver,
        Debito = Adiantamento,
        Haver = 5,
        HaverAdiantamento = 6,
        HaverDinheiro = 7,
        PagHaver = Haver,
        USO_HAVER = Haver
    }
}
