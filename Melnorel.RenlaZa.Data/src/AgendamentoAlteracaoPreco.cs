/*
 * A price change of a Produto scheduled for a movement date and shift: the cash, credit and cost
 * prices that replace the product's prices once that shift is reached.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class AgendamentoAlteracaoPreco
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual double? PrecoAVista { get; set; }
        public virtual double? PrecoCusto { get; set; }
        public virtual double? PrecoPrazo { get; set; }
        public virtual Produto Produto { get; set; }
    }
}
