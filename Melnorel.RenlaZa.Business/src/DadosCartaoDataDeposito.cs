/*
 * Pairs a card with a computed deposit date, both as settable properties.
 */
namespace Melnorel.RenlaZa.Business
{
    using Melnorel.RenlaZa.Data;

    using System;

    public class DadosCartaoDataDeposito
    { 
        public Data.Cartao Cartao { get; set; }

        public DateTime DataDepositoCalculada { get; set; }
    }
}
