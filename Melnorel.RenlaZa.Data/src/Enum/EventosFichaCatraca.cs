/*
 * Turnstile token events: 0 when a token is consumed, 1 when it is released.
 * The turnstile link writes them as ConsumoFicha ("C") and PagamentoFicha ("L"), the same two
 * events.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum EventosFichaCatraca
    {
        Consumo = 0,
        Liberacao = 1,
        ConsumoFicha = Consumo,
        PagamentoFicha = Liberacao
    }
}
