/*
 * Turnstile token events: 0 when a token is consumed, 1 when it is released.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum EventosFichaCatraca
    {
        Consumo = 0,
        Liberacao = 1,
        ConsumoFicha = 2,
        PagamentoFicha = 3
    }
}
