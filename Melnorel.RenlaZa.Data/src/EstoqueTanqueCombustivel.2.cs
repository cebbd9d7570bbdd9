/*
 * Carries two integer ids, a quantity and a timestamp, compared by reference.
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
