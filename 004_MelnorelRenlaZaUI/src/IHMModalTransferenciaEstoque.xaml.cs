using Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Modelo;
using Melnorel.RenlaZa.Business.RegrasDeNegocio;
using Melnorel.RenlaZa.Replicador.Business;

namespace Melnorel.RenlaZa.UI
{
	/// <summary>
	/// Whether the stock transfer screen handles only the transfer or also the remaining balance.
	/// </summary>
	public enum ModosOperacaoTelaTransferenciaEstoque
	{
		ApenasTransferencia,
		TransferenciaESaldoRemanescente
	}
}
