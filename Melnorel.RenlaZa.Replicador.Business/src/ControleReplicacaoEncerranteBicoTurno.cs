/*
 * Plain data holder that pairs a shift meter's IdEncerranteCFWin and IdEncerrantePFWin with its
 * last replicated reading, calibration and consumption quantities, and last nozzle maintenance
 * time.
 */
using Melnorel.RenlaZa.Data;
using System;

namespace Melnorel.RenlaZa.Replicador.Business
{
	public class ControleReplicacaoEncerranteBicoTurno
	{
		public Int32 IdEncerranteCFWin { get; set; }
		public Int32 IdEncerrantePFWin { get; set; }
		public Double UltimoEncerranteReplicado { get; set; }
		public Double QtdAfericao { get; set; }
		public Double QtdConsumo { get; set; }
		public DateTime DataHoraUltimaAlteracaoManutencaoBico { get; set; }
	}
}
