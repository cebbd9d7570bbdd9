using System;

namespace Melnorel.RenlaZa.Replicador.Business
{
	/// <summary>
	/// Tracks, for each shift pump meter, the last value replicated between the register and
	/// back-office ids, along with the calibration and consumption quantities.
	/// </summary>
	public class ControleReplicacaoEncerranteBicoTurno
	{
		public int IdEncerranteCFWin { get; set; }
		public int IdEncerrantePFWin { get; set; }
		public double UltimoEncerranteReplicado { get; set; }
		public double QtdAfericao { get; set; }
		public double QtdConsumo { get; set; }

		//Campo auxiliar para diferenciar a atualização dos encerrantes bicos turno oriundas dos DADOS (limpando o controle de replicação) e das MANUTENÇÕES DE BICO (não limpando o controle de replicação)
		public DateTime DataHoraUltimaAlteracaoManutencaoBico { get; set; }
	}
}
