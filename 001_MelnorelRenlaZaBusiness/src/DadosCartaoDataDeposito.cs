/*
 * Pairs a card with a computed deposit date, both as settable properties.
 */
namespace Melnorel.RenlaZa.Business
{
    using Melnorel.RenlaZa.Data;

    using System;

    public class DadosCartaoDataDeposito
    { 
        public Cartao Cartao { get; set; }

        public DateTime DataDepositoCalculada { get; set; }
    }
}
