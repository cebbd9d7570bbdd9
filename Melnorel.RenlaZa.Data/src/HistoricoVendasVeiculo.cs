/*
 * Holds one cached sale entry for a vehicle: cash-movement date, kilometrage and document id.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class HistoricoVendasVeiculo
    {
        public DateTime DataMovimentoCaixa { get; set; }
        public Int32 UltimaKilometragem { get; set; }
        public Int32 IdDocumento { get; set; }        
    }
}
