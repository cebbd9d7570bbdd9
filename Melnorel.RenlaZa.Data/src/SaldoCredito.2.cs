using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class SaldoCredito
    {
        public TiposCredito TipoCredito { get; set; }
        public TiposEntidadeCredito TipoEntidadeCredito { get; set; }        
        /// <summary>
        /// Se esta propriedade retornada efetuar Match... Então Conveniado ou Cliente (TipoEntidadeCredito)
        /// </summary>
        public Object EntidadeCredito { get; set; }
        public double ValorSaldo { get; set; }
    }
}
