/*
 * Moments at which a customer is validated, numbered 0 to 5. An unset field reads as
 * IdentificacaoClienteInicioVenda.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Referências dos momentos em que o cliente é validado
    /// </summary>
    public enum FinalidadesValidacaoCliente
    {
        IdentificacaoClienteInicioVenda = 0,
        IdentificacaoTitularCheque = 1,
        TrocaClienteVenda = 2,
        Adiantamento_Vale = 3,
        CartaFrete = 4,
        TrocaFormasPagamento = 5
    }
}
