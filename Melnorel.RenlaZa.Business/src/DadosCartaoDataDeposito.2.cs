/*
 * Pairs a card with the deposit date calculated for it.
 */
using Melnorel.RenlaZa.Data;
using System;

namespace Melnorel.RenlaZa.Business
{
    public class DadosCartaoDataDeposito
    {
        public Cartao Cartao { get; set; }
        public DateTime DataDepositoCalculada { get; set; }
    }
}
