/*
 * Event behind a Ficha Catraca record. Consumo is 0, so an unset field reads as Consumo, and
 * Liberacao is 1.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Referência do evento que originou o registro da Ficha Catraca
    /// </summary>
    public enum EventosFichaCatraca
    {
        Consumo = 0,
        Liberacao = 1
    }
}
