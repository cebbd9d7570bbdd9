/*
 * Holds a tank's fuel quantity and last update time, keyed by tank and fuel ids.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class EstoqueTanqueCombustivel
    {
        public int IdTanque { get; set; }
        public int IdCombustivel { get; set; }
        public double Quantidade { get; set; }
        public DateTime DataHoraUltimaAtualizacao { get; set; }
    }
}
